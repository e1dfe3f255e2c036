/*
 * Decides whether a window's process is the reader, its host, or part of a parent chain that can
 * be shown to loop, and builds the data that travels with captured frames. ReaderProcess first
 * checks the process id directly, then takes one parent-map snapshot from the probe and hands it
 * to Native.OwnedAncestor. If that gives no answer, VerifyCycle pins every process on the looping
 * path, checks that their births and parent links stay the same across a second snapshot, then
 * rereads the pinned handles. RecommendationSourceIdentity turns a target, its bounds and a
 * content hash into a keyed HMAC under a secret held behind a lock. ReaderQa keeps saturating
 * per-reason counters.
 */
using System;
using System.Collections.Generic;
internal static class AncestryEvidence {
  /// <summary>
  /// Needs a positive expected birth; an observed value of zero passes. Expected 500 with observed
  /// 0 or 500 gives true, observed 600 gives false, and an expected value of 0 always gives false.
  /// </summary>
  internal static bool TargetBirthMatches(long observed, long expected) {
    return expected > 0 && (observed == 0 || observed == expected);
  }
  /// <summary>
  /// Returns true only when a decision was reached, with owned carrying the answer; any snapshot
  /// failure or exception returns false.
  /// </summary>
  internal static bool ReaderProcess(uint pid, uint mine, uint host, long expectedBirth, IAncestryProbe probe, out bool owned, out long observedBirth, Func<long, bool> bindTarget = null) {
    owned = false; observedBirth = 0;
    // Known readers keep the fast, non-invasive direct-identity path.
    if (pid == mine || (host != 0 && pid == host)) { owned = true; return true; }
    try {
      Dictionary<uint,uint> first; long started; if (!probe.Snapshot(out first, out started) || first == null) return false;
      if (Native.OwnedAncestor(pid,mine,host,first,out owned)) return true;
      return owned = VerifyCycle(pid,mine,host,expectedBirth,first,started,probe,out observedBirth,bindTarget);
    } catch { return false; }
  }
  /// <summary>
  /// Follows parent links for at most 64 steps. It returns null when the chain reaches 0, mine,
  /// host, or an id with no parent entry. For 5→10, 10→20, 20→10 it returns [5,10,20] once 10
  /// repeats.
  /// </summary>
  internal static List<uint> CyclePath(uint pid, uint mine, uint host, Dictionary<uint,uint> parents) {
    var path = new List<uint>(); var seen = new HashSet<uint>();
    for (int i=0;i<64;i++) {
      if (pid == 0 || pid == mine || (host != 0 && pid == host)) return null;
      if (!seen.Add(pid)) return path;
      uint parent; if (!parents.TryGetValue(pid,out parent)) return null; path.Add(pid); pid=parent;
    }
    return null;
  }
  // A/B/A only proves recent parentage. Pin and reread the cycle-owned handles; unchanged process, parent, and snapshots are required.
  internal static bool VerifyCycle(uint pid, uint mine, uint host, long expectedBirth, Dictionary<uint,uint> first, long started, IAncestryProbe probe, out long observedBirth, Func<long, bool> bindTarget = null) {
    observedBirth=0; bool owned=false; var retained=new List<IAncestryProcess>();
    try {
      // A path of 64 or more ids, or a nonpositive snapshot start, is rejected.
      var path=CyclePath(pid,mine,host,first); if (path==null || path.Count==0 || path.Count>=64 || started<=0) return false;
      var births=new Dictionary<uint,long>();
      // Each handle joins retained before it is checked, so the finally block disposes it even on
      // early return. Every birth must be positive and earlier than the first snapshot's start.
      foreach(var q in path) { var handle=probe.Pin(q); if (handle==null) return false; retained.Add(handle); long b; if (handle.Pid!=q || !handle.Read(out b) || b<=0 || b>=started) return false; if (q==pid && expectedBirth!=0 && b!=expectedBirth) return false; births.Add(q,b); }
      Dictionary<uint,uint> second; long ended;
      // The second snapshot must not be timed before the first.
      if (!probe.Snapshot(out second,out ended) || second==null || ended<started) return false;
      // Any parent link that changed between the two snapshots makes the proof fail.
      foreach(var q in path) { uint parent; if (!second.TryGetValue(q,out parent) || parent!=first[q]) return false; }
      bool advance=false;
      foreach(var q in path) {
        var parent=first[q];
        // Every parent must itself lie on the path and have a birth different from its child's.
        long parentBirth; if (!births.TryGetValue(parent,out parentBirth) || parentBirth==births[q]) return false;
        // A parent born after its child, such as child 100 and parent 200, shows that the recorded
        // parent id was reused by a later process.
        if (parentBirth>births[q]) advance=true;
      }
      if (!advance) return false;
      // The caller can reject the target's pinned birth before the handles are reread.
      if (bindTarget!=null && !bindTarget(births[pid])) return false;
      // Reread retained targets only after target/content bindings; unchanged birth proves those same handles.
      foreach(var handle in retained) { long b; if (!handle.Read(out b) || b!=births[handle.Pid]) return false; }
      observedBirth=births[pid]; owned=true;
    } catch { return false; } finally { foreach(var handle in retained) { try { handle.Dispose(); } catch { owned=false; observedBirth=0; } } }
    return owned;
  }
}
internal sealed class Target { internal IntPtr Handle; internal uint Pid; internal long ProcessStart; internal long ProcessBirth; internal volatile bool Invalid = false; }
internal sealed class Frame { internal Dictionary<string,object> DesktopConfig;
  internal Target Target; internal long Generation; internal string Scope; internal string Practice; internal string Id; internal string Hash;
  internal long Context; internal long ProofVersion; internal bool ProofActive; internal string ContentHash; internal System.Drawing.Rectangle[] ClockBoxes; internal byte[] Png; internal System.Drawing.Rectangle Bounds;
  internal long Captured, Tick; internal string SourceKey;
  /// <summary>
  /// Uses Target without a null check; the window id is the handle written as a decimal string.
  /// </summary>
  internal Dictionary<string,object> Capture() { return new Dictionary<string,object>{ {"window_id",Target.Handle.ToInt64().ToString()}, {"frame_id",Id}, {"generation",Generation}, {"coordinate_basis","image_pixels"}, {"image_width",Bounds.Width}, {"image_height",Bounds.Height}}; }
}
internal sealed class RecommendationSourceIdentity {
  /// <summary>
  /// Each instance gets a random 32-byte key at construction; identityGate serializes keying
  /// against ConfigureSeed.
  /// </summary>
  readonly byte[] secret=new byte[32]; readonly object identityGate=new object();
  internal RecommendationSourceIdentity() { using(var r=System.Security.Cryptography.RandomNumberGenerator.Create()) r.GetBytes(secret); }
  /// <summary>
  /// Non-matching input throws IOException; each pair of hex digits becomes one of 32 bytes.
  /// </summary>
  internal static byte[] DecodeSeed(object value) { var hex=value as string; if (!FullHash(hex)) throw new System.IO.IOException(); var s=new byte[32]; for(int i=0;i<s.Length;i++) s[i]=Convert.ToByte(hex.Substring(i*2,2),16); return s; }
  /// <summary>
  /// A null seed installs fresh random bytes. The staging copy is cleared even if copying fails,
  /// and the swap happens under the same lock that Key uses.
  /// </summary>
  internal void ConfigureSeed(byte[] seed) { if (seed!=null && seed.Length!=32) throw new System.IO.IOException(); var d=new byte[32]; try { if (seed==null) using(var r=System.Security.Cryptography.RandomNumberGenerator.Create()) r.GetBytes(d); else Buffer.BlockCopy(seed,0,d,0,d.Length); lock(identityGate){ Array.Clear(secret,0,secret.Length); Buffer.BlockCopy(d,0,secret,0,secret.Length); } } finally { Array.Clear(d,0,d.Length); } }
  /// <summary>
  /// Uppercase hex fails the pattern.
  /// </summary>
  internal static bool FullHash(string hash) { return hash!=null && hash.Length==64 && System.Text.RegularExpressions.Regex.IsMatch(hash,"^[0-9a-f]{64}$"); }
  internal string Key(Target selected, System.Drawing.Rectangle bounds, string fullHash, bool masked) {
    // Masked, malformed or incomplete inputs give no key at all.
    if (masked || !FullHash(fullHash) || selected==null || selected.Invalid || selected.Handle==IntPtr.Zero || selected.Pid==0 || selected.ProcessStart<=0 || bounds.Width<=0 || bounds.Height<=0) return null;
    // Serializes a format tag of 2, the handle, pid, start, size and the length-prefixed hash,
    // then writes the HMAC-SHA256 as 64 lowercase hex digits. The same inputs under the same
    // secret always yield the same key.
    lock(identityGate) using(var payload=new System.IO.MemoryStream()) using(var writer=new System.IO.BinaryWriter(payload)) { writer.Write(2); writer.Write(selected.Handle.ToInt64()); writer.Write(selected.Pid); writer.Write(selected.ProcessStart); writer.Write(bounds.Width); writer.Write(bounds.Height); writer.Write(fullHash); writer.Flush(); using(var hmac=new System.Security.Cryptography.HMACSHA256(secret)) return BitConverter.ToString(hmac.ComputeHash(payload.ToArray())).Replace("-","").ToLowerInvariant(); }
  }
}
/// <summary>
/// QA counters. When disabled, recording and snapshots do nothing.
/// Known reasons are stored as bounded counts and exported as pipe-separated fields.
/// </summary>
internal sealed class ReaderQa {
  internal const int MaxCount=999999; internal const int MaxPayload=4096; private readonly bool enabled;
  /// <summary>
  /// Slot 0 is never counted; valid reasons are 1 to 77.
  /// </summary>
  private ReaderReason latest; private readonly object sync=new object(); private readonly int[] counts=new int[78];
  internal ReaderQa(bool enabledValue) { enabled=enabledValue; }
  internal void Record(ReaderReason reason) {
    if(!enabled) return;
    // Out-of-range reasons neither count nor update latest.
    if((int)reason<=0 || (int)reason>=78) return;
    // A count stops rising at 999999.
    lock(sync) { latest=reason; int slot=(int)reason; if(counts[slot]<MaxCount) counts[slot]++; }
  }
  internal string Snapshot() {
    if(!enabled) return "";
    lock(sync) {
      // Before any Record, latest holds reason value 0.
      var fields=new System.Text.StringBuilder("QA1|LATEST=");
      fields.Append(latest.ToString());
      // Always emits all 77 name=count pairs, zeros included, with invariant-culture digits.
      for(int reason=1; reason<78; reason++) {
        fields.Append('|'); fields.Append(((ReaderReason)reason).ToString()); fields.Append('=');
        fields.Append(counts[reason].ToString(System.Globalization.CultureInfo.InvariantCulture));
      }
      return fields.ToString();
    }
  }
}
