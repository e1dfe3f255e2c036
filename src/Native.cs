/*
 * The process-ancestry seams of ReaderProcess. IAncestryProbe, handed in by the caller, snapshots
 * the pid-to-parent map and pins processes; IAncestryProcess is one pinned process whose birth can
 * be reread. Native.OwnedAncestor walks one snapshot's parent links and answers owned or not
 * owned, or gives no answer for a loop, which VerifyCycle then has to prove.
 */
using System;
using System.Collections.Generic;

internal interface IAncestryProbe {
  // started is when the snapshot began, in the unit of births.
  bool Snapshot(out Dictionary<uint,uint> parents, out long started);
  // Holds the process open; null when it cannot.
  IAncestryProcess Pin(uint pid);
}

internal interface IAncestryProcess : IDisposable {
  uint Pid { get; }
  bool Read(out long birth);
}

internal static class Native {
  /// <summary>
  /// Follows parent links for at most 64 steps, as CyclePath does. Reaching mine or a non-zero host
  /// is owned; reaching 0 or an id with no parent entry is not. A repeated id or 64 steps return
  /// false, with no answer.
  /// </summary>
  internal static bool OwnedAncestor(uint pid, uint mine, uint host, Dictionary<uint,uint> parents, out bool owned) {
    owned = false; var seen = new HashSet<uint>();
    for (int i=0;i<64;i++) {
      if (pid == 0) return true;
      if (pid == mine || (host != 0 && pid == host)) { owned = true; return true; }
      uint parent; if (!seen.Add(pid)) return false; if (!parents.TryGetValue(pid,out parent)) return true; pid=parent;
    }
    return false;
  }
}
