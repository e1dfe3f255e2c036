/*
 * Decides whether timestamped on-screen clock evidence may still be accepted, suspended, dropped
 * or hard-reset, and paces the startup, warm-up and first full read of background recognition
 * workers. ClockProof holds the current ClockCandidate together with a lease and a version number.
 * The Roi, Full and final-publication checks compare caller-captured ticks and versions against
 * that state before anything is used. Worker helpers tie each attempt to an object identity or
 * token, so only the matching worker can complete or clear it. CaptureEncodingMemo hashes raw
 * 24-bit pixels into a key and caches one encoded capture per epoch.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Web.Script.Serialization;
using System.Windows.Automation;
using System.Windows.Forms;

/// <summary>
/// Immutable snapshot of one clock reading; the box array is cloned on the way in and on the way
/// out, so callers can never alter the stored mask.
/// </summary>
internal sealed class ClockCandidate
{
    private readonly Rectangle[] boxes;
    internal readonly Rectangle Bounds;
    internal readonly string Hash;
    internal readonly string Body;
    internal readonly string Status;
    internal readonly long ClinicalTick;
    internal ClockCandidate(Rectangle[] mask, Rectangle bounds, string hash, string body, string status, long tick)
    {
        boxes = (Rectangle[])mask.Clone();
        Bounds = bounds;
        Hash = hash;
        Body = body;
        Status = status;
        ClinicalTick = tick;
    }
    internal Rectangle[] CopyBoxes() { return (Rectangle[])boxes.Clone(); }
}

/// <summary>
/// Version rises only in HardReset and Suspend, so a caller holding an older version is rejected by
/// Roi, FinalPublication and Publication.
/// </summary>
internal sealed class ClockProof
{
    private ClockCandidate candidate;
    internal ProofState State { get; private set; }
    internal long Version { get; private set; }
    internal long Lease { get; private set; }
    internal Rectangle[] Boxes { get { return candidate == null ? null : candidate.CopyBoxes(); } }
    internal Rectangle Bounds { get { return candidate == null ? Rectangle.Empty : candidate.Bounds; } }
    internal string Hash { get { return candidate == null ? null : candidate.Hash; } }
    internal string Body { get { return candidate == null ? null : candidate.Body; } }
    internal string Status { get { return candidate == null ? null : candidate.Status; } }
    internal long ClinicalTick { get { return candidate == null ? 0 : candidate.ClinicalTick; } }
    /// <summary>
    /// Fresh means no more than 7999 ms since the clinical tick; a tick in the future, or no
    /// candidate, counts as stale.
    /// </summary>
    internal bool ClinicalFresh(long now) { return candidate != null && now >= ClinicalTick && now - ClinicalTick < 8000; }
    internal void HardReset() { ++Version; State = ProofState.NONE; Lease = 0; candidate = null; }
    /// <summary>
    /// Calibrate sets the state to ACTIVE with the given lease but leaves Version unchanged.
    /// </summary>
    internal void Calibrate(Rectangle[] boxes, Rectangle bounds, string hash, string body, string status, long tick, long lease) { candidate = new ClockCandidate(boxes, bounds, hash, body, status, tick); State = ProofState.ACTIVE; Lease = lease; }
    /// <summary>
    /// Keeps the existing mask, bounds and hash and replaces only the clinical text, status and
    /// tick.
    /// </summary>
    internal void UpdateClinical(string body, string status, long tick) { candidate = new ClockCandidate(Boxes, Bounds, Hash, body, status, tick); }
    internal bool Suspend()
    {
        if (State != ProofState.ACTIVE) return false; State = ProofState.SUSPENDED; ++Version; Lease = 0; return true;
    }
    /// <summary>
    /// Only reports a decision and changes no state; SUSPEND is returned only when the proof is
    /// ACTIVE, still clinically fresh and its lease has run out.
    /// </summary>
    internal ProofDecision Expire(long now)
    {
        if (State == ProofState.NONE) return ProofDecision.DROP;
        if (!ClinicalFresh(now)) return ProofDecision.EXPIRED;
        return State == ProofState.ACTIVE && now >= Lease ? ProofDecision.SUSPEND : ProofDecision.DROP;
    }
    /// <summary>
    /// Adverse when provenance is missing, when the pixels are not exact, or when neither
    /// knownExpired nor strict is set.
    /// </summary>
    internal static bool RoiAdverse(bool provenance, bool knownExpired, bool strict, bool exactPixels) { return !provenance || (!knownExpired && !strict) || !exactPixels; }
    /// <summary>
    /// Checks run in a fixed order: wrong context, adverse input, no proof, stale clinical time,
    /// then a lapsed lease. Each check outranks the ones after it.
    /// </summary>
    internal ProofDecision Roi(bool sameContext, long version, long captured, long afterVersion, long now, bool adverse, bool knownExpired)
    {
        if (!sameContext) return ProofDecision.DROP; if (adverse) return ProofDecision.HARD; if (State == ProofState.NONE) return ProofDecision.DROP;
        if (!ClinicalFresh(now)) return ProofDecision.EXPIRED;
        if (State == ProofState.ACTIVE && now >= Lease) return ProofDecision.SUSPEND;
        // The capture must be under 1000 ms old, and both the caller's version and the
        // post-capture version must equal the current Version.
        if (version != Version || afterVersion != Version || knownExpired || captured < 0 || now < captured || now - captured >= 1000 || (State == ProofState.ACTIVE && !ClockEvidence.LeaseValid(captured, now, Lease))) return ProofDecision.DROP;
        // Accepting renews the lease from the capture time, not from now: captured 5000 and now
        // 5300 give a lease of 6000. The proof also becomes ACTIVE again if it was SUSPENDED.
        State = ProofState.ACTIVE; Lease = captured + 1000; return ProofDecision.ACCEPT;
    }
    internal ProofDecision Full(bool sameContext, long captured, long afterVersion, bool afterActive, long now, bool adverse, bool knownExpired = false)
    {
        if (!sameContext) return ProofDecision.DROP; if (adverse) return ProofDecision.HARD; if (State == ProofState.NONE) return ProofDecision.DROP;
        if (!ClinicalFresh(now)) return ProofDecision.EXPIRED;
        if (State == ProofState.ACTIVE && now >= Lease) return ProofDecision.SUSPEND;
        // Unlike Roi, this accepts only an already ACTIVE proof and allows captures up to 7999 ms
        // old, without renewing the lease.
        if (knownExpired || State != ProofState.ACTIVE || !afterActive || afterVersion != Version || now < captured || now - captured >= 8000) return ProofDecision.DROP;
        return ProofDecision.ACCEPT;
    }
    internal ProofDecision FinalPublication(bool sameContext, bool queueCurrent, long version, bool masked, long clinicalTick, long captureTick, long now)
    {
        if (!sameContext || !queueCurrent || version != Version) return ProofDecision.DROP;
        // A clinical tick of 0 always counts as expired, so a frame with no clinical reading can
        // never be published.
        if (clinicalTick == 0 || now < clinicalTick || now - clinicalTick >= 8000) return ProofDecision.EXPIRED;
        if (masked && !ClinicalFresh(now)) return ProofDecision.EXPIRED;
        if (masked && (State != ProofState.ACTIVE || now >= Lease)) return ProofDecision.SUSPEND;
        // A stale capture (1000 ms or more) demotes masked output to SUSPEND but is a HARD result
        // for unmasked output.
        if (now < captureTick || now - captureTick >= 1000) return masked ? ProofDecision.SUSPEND : ProofDecision.HARD;
        return ProofDecision.ACCEPT;
    }
    internal bool Publication(long version, long now) { return version == Version && State == ProofState.ACTIVE && now < Lease && ClinicalFresh(now); }
}

/// <summary>
/// For example, 8 or more logical processors give 4 threads, 4 give 2, 1 gives 1, and 0 or negative
/// counts still give 1.
/// </summary>
internal static class OcrThreadBudget { internal static int Full(int logicalProcessors) { return logicalProcessors >= 8 ? 4 : Math.Min(2, Math.Max(1, logicalProcessors)); } }

internal sealed class FullWorkerStartup
{
    /// <summary>
    /// The attempt token comes from Begin, and process is the worker later bound to that token.
    /// started is the Begin time used for the 20000 ms limit.
    /// </summary>
    private object attempt; private object process; private long started;
    internal object Begin(long now) { attempt = new object(); process = null; started = now; return attempt; }
    /// <summary>
    /// Binding succeeds once per attempt: a foreign or stale token, or a second bind, returns
    /// false.
    /// </summary>
    internal bool Bind(object token, object worker) { if (token == null || worker == null || !ReferenceEquals(attempt, token) || process != null) return false; process = worker; return true; }
    internal bool Active(object worker) { return worker != null && attempt != null && ReferenceEquals(process, worker); }
    internal bool Expired(object worker, long now) { return Active(worker) && (now < started || now - started >= 20000); }
    /// <summary>
    /// Completion clears the attempt only while it is still within its 20000 ms window; an expired
    /// attempt stays in place.
    /// </summary>
    internal bool Complete(object worker, long now) { if (!Active(worker) || Expired(worker, now)) return false; Clear(worker); return true; }
    internal void Clear(object worker) { if (Active(worker)) { attempt = process = null; started = 0; } }
    // Cancel is for a specific startup attempt, never a later reused worker.
    internal void CancelAttempt(object token) { if (token != null && ReferenceEquals(attempt, token)) { attempt = process = null; started = 0; } }
    internal void Cancel() { attempt = process = null; started = 0; }
    /// <summary>
    /// While a startup attempt is active, hang means the startup has expired; otherwise the
    /// decision is left to ClockEvidence.CompletedFullHold.InferenceHung.
    /// </summary>
    internal bool Hung(object worker, Frame inflight, Frame completed, long now) { return Active(worker) ? Expired(worker, now) : ClockEvidence.CompletedFullHold.InferenceHung(inflight, completed, now); }
}

internal sealed class FullWorkerWarmup
{
    /// <summary>
    /// identity is the process being warmed up or already ready; nextAttempt is the earliest tick
    /// at which Due allows another Begin.
    /// </summary>
    private object identity; private bool ready; private long started, nextAttempt; private int failures;
    internal bool Due(long now) { return identity == null && now >= nextAttempt; }
    internal bool Ready(object process) { return process != null && ReferenceEquals(identity, process) && ready; }
    internal bool Active(object process) { return process != null && ReferenceEquals(identity, process) && !ready; }
    internal bool Expired(object process, long now) { return Active(process) && (now < started || now - started >= 60000); }
    /// <summary>
    /// Only one warm-up may exist at a time; Begin throws if one is already tracked or if the
    /// process is null.
    /// </summary>
    internal void Begin(object process, long now) { if (process == null || identity != null) throw new InvalidOperationException(); identity = process; ready = false; started = now; }
    /// <summary>
    /// A successful warm-up resets the failure count, so the next loss backs off by only 1000 ms.
    /// </summary>
    internal bool Complete(object process, long now) { if (!Active(process) || Expired(process, now)) return false; ready = true; started = 0; failures = 0; return true; }
    /// <summary>
    /// A null process, or the tracked one, releases the slot. Failures are capped at 3, and the
    /// backoff is 1000, 1000, 5000 or 30000 ms for 0 to 3 failures. For example, a third
    /// consecutive failure delays the next attempt to now + 30000.
    /// </summary>
    internal void Lost(object process, long now, bool failed) { if (process != null && !ReferenceEquals(identity, process)) return; identity = null; ready = false; started = 0; if (failed) failures = Math.Min(failures + 1, 3); nextAttempt = now + (failures == 0 ? 1000 : failures == 1 ? 1000 : failures == 2 ? 5000 : 30000); }
}

internal sealed class FirstFullReadAllowance
{
    /// <summary>
    /// context starts at -1 so that any non-negative context is accepted for the first Begin;
    /// consumed and cancelled survive until a different worker is bound.
    /// </summary>
    private object workerIdentity, token; private long context = -1, started; private bool consumed, cancelled;
    /// <summary>
    /// Binding the same worker again keeps its state; only a new identity resets the allowance.
    /// </summary>
    internal void Bind(object worker) { if (worker != null && !ReferenceEquals(workerIdentity, worker)) { workerIdentity = worker; token = null; consumed = cancelled = false; started = 0; context = -1; } }
    /// <summary>
    /// Hands out at most one token at a time. After the first use, a new token needs a strictly
    /// greater context: with context 3 consumed, a Begin with 3 returns null and one with 4
    /// succeeds.
    /// </summary>
    internal object Begin(object worker, long currentContext, long now)
    {
        if (worker == null || !ReferenceEquals(workerIdentity, worker) || cancelled || token != null || currentContext < 0 || (consumed && currentContext <= context)) return null;
        consumed = true; context = currentContext; started = now; return token = new object();
    }
    internal bool Active(object worker) { return worker != null && ReferenceEquals(workerIdentity, worker) && token != null; }
    internal bool Expired(object worker, long now) { return Active(worker) && (now < started || now - started >= 20000); }
    /// <summary>
    /// While a first-read token is out, its own 20000 ms limit decides hang; otherwise the caller's
    /// ordinary verdict is used.
    /// </summary>
    internal bool Hung(object worker, long now, bool ordinaryHung) { return Active(worker) ? Expired(worker, now) : ordinaryHung; }
    internal void End(object worker, object completed) { if (Active(worker) && completed != null && ReferenceEquals(token, completed)) { token = null; started = 0; } }
    /// <summary>
    /// Cancel marks the allowance consumed and cancelled, so Begin refuses this worker until a
    /// different worker is bound.
    /// </summary>
    internal void Cancel(object worker) { if (worker != null && ReferenceEquals(workerIdentity, worker)) { consumed = cancelled = true; token = null; started = 0; } }
}

internal static class StartupFrameReplacement
{
    /// <summary>
    /// Swaps the queued frame and the in-flight reference together for a newer capture of the same
    /// target, only when every identity, timing and proof check passes. On false both references
    /// are left untouched.
    /// </summary>
    internal static bool TryReplace(ref Frame frame, ref Frame inflight, Frame fresh, bool oldCurrent, bool newCurrent, bool workerCurrent, ClockProof proof, long now)
    {
        Frame old = frame; if (!oldCurrent || !newCurrent || !workerCurrent || old == null || fresh == null || !ReferenceEquals(inflight, old) || ReferenceEquals(old, fresh) || old.Target == null || !ReferenceEquals(old.Target, fresh.Target) || fresh.Target.Invalid) return false;
        // The fresh frame must keep the old context, generation, scope, practice and bounds. It
        // needs a new id and its own non-empty PNG, with tick and capture times no earlier than
        // the old ones, and must be under 1000 ms old.
        if (old.Context != fresh.Context || old.Generation != fresh.Generation || old.Scope != fresh.Scope || old.Practice != fresh.Practice || old.Bounds != fresh.Bounds || string.IsNullOrEmpty(fresh.Id) || string.IsNullOrEmpty(fresh.Hash) || string.IsNullOrEmpty(fresh.ContentHash) || old.Id == fresh.Id || fresh.Png == null || fresh.Png.Length == 0 || ReferenceEquals(old.Png, fresh.Png) || fresh.Tick < old.Tick || fresh.Captured < old.Captured || now < fresh.Tick || now - fresh.Tick >= 1000) return false;
        if (old.ProofVersion != fresh.ProofVersion || fresh.ProofVersion != proof.Version) return false;
        // An unmasked frame may be replaced only while no proof exists, and only with
        // byte-identical content, because both hashes must match.
        if (old.ClockBoxes == null)
        {
            if (fresh.ClockBoxes != null || proof.State != ProofState.NONE || old.Hash != fresh.Hash || old.ContentHash != fresh.ContentHash) return false;
        }
        // A masked frame needs an active, fresh, unexpired proof. Both frames' boxes and
        // content hashes must equal the proof's, and the fresh bounds must equal the proof
        // bounds.
        else if (!old.ProofActive || !fresh.ProofActive || proof.State != ProofState.ACTIVE || !proof.ClinicalFresh(now) || now >= proof.Lease || fresh.Bounds != proof.Bounds || !ClockEvidence.Equal(old.ClockBoxes, fresh.ClockBoxes) || !ClockEvidence.Equal(fresh.ClockBoxes, proof.Boxes) || old.ContentHash != proof.Hash || fresh.ContentHash != proof.Hash) return false;
        frame = fresh; inflight = fresh; return true;
    }
}

internal sealed class FullWorkerMemoScope
{
    /// <summary>
    /// Remembers which worker, frame scope, window, process and desktop epoch the last reset was
    /// done for, so repeated frames can skip the reset.
    /// </summary>
    private object workerIdentity; private string scope, practice; private long generation, window, processStart, desktopEpoch; private uint pid;
    internal void Forget() { workerIdentity = null; scope = practice = null; generation = window = processStart = desktopEpoch = 0; pid = 0; }
    /// <summary>
    /// Returns true when the worker is already set up for this frame. Otherwise it calls reset, and
    /// records the new scope only if reset succeeds.
    /// </summary>
    internal bool Establish(object worker, Frame frame, long epoch, Func<bool> reset)
    {
        if (worker == null || frame == null || frame.Target == null) { Forget(); return false; }
        // Frames carrying clock boxes are never memoized: the memo is cleared and reset runs on
        // every such frame.
        if (frame.ClockBoxes != null) { Forget(); return reset(); }
        Target target = frame.Target;
        // Every field must match, including the process start time and desktop epoch, so a reused
        // pid or window handle still forces a reset.
        if (ReferenceEquals(workerIdentity, worker) && scope == frame.Scope && generation == frame.Generation && practice == frame.Practice && window == target.Handle.ToInt64() && pid == target.Pid && processStart == target.ProcessStart && desktopEpoch == epoch) return true;
        Forget(); if (!reset()) return false;
        workerIdentity = worker; scope = frame.Scope; generation = frame.Generation; practice = frame.Practice; window = target.Handle.ToInt64(); pid = target.Pid; processStart = target.ProcessStart; desktopEpoch = epoch;
        return true;
    }
}

internal static class ReaderStatusReason
{
    /// <summary>
    /// Any reason outside the four known values collapses to "none", so null and unknown strings
    /// compare as equal.
    /// </summary>
    internal static string Normalize(string value) { return value == "own_app_focus" || value == "covered_window" || value == "processing" || value == "expired_frame" ? value : "none"; }
    /// <summary>
    /// Status is compared exactly, but reasons only after Normalize: a change from null to "foo" is
    /// not a change.
    /// </summary>
    internal static bool Changed(string status, string reason, string nextStatus, string nextReason) { return status != nextStatus || Normalize(reason) != Normalize(nextReason); }
    /// <summary>
    /// Only the exact covered-window guard message maps to a reason; every other guard text yields
    /// "none".
    /// </summary>
    internal static string GuardReason(string guard) { return guard == "Active content is covered; move covering windows aside" ? "covered_window" : "none"; }
}

internal static class DesktopCuePublication
{
    /// <summary>
    /// The watching action always runs before the cue; if watching throws, the cue is not raised.
    /// </summary>
    internal static void Publish(Action watching, Action cue) { watching(); cue(); }
}

internal sealed class FullResponseDiagnostics
{
    /// <summary>
    /// seen is a bit set of codes already issued for workerIdentity; it starts empty again whenever
    /// the worker changes.
    /// </summary>
    private object workerIdentity;
    private uint seen;
    /// <summary>
    /// Buckets a capture younger than 8000 ms into 2-second bands; for example, an age of 4500 ms
    /// gives the 4_5 code. Negative, future or older captures give null.
    /// </summary>
    internal static FullResponseCode? CaptureAge(long captured, long now, bool unmaskedAccept = false)
    {
        if (captured < 0 || now < captured || now - captured >= 8000) return null;
        long age = now - captured;
        if (unmaskedAccept) return age < 2000 ? FullResponseCode.READER_FULL_ACCEPT_CAPTURE_0_1 : age < 4000 ? FullResponseCode.READER_FULL_ACCEPT_CAPTURE_2_3 : age < 6000 ? FullResponseCode.READER_FULL_ACCEPT_CAPTURE_4_5 : FullResponseCode.READER_FULL_ACCEPT_CAPTURE_6_7;
        return age < 2000 ? FullResponseCode.READER_FULL_CAPTURE_0_1 : age < 4000 ? FullResponseCode.READER_FULL_CAPTURE_2_3 : age < 6000 ? FullResponseCode.READER_FULL_CAPTURE_4_5 : FullResponseCode.READER_FULL_CAPTURE_6_7;
    }
    internal static FullResponseCode Classify(string error, bool mismatchedFrame)
    {
        // A mismatched frame takes precedence over any error string, and a null error falls
        // through to RESPONSE_OTHER.
        if (mismatchedFrame) return FullResponseCode.READER_FULL_FRAME;
        switch (error ?? "")
        {
            case "evaluation_failed": return FullResponseCode.READER_FULL_EVALUATION_FAILED;
            case "invalid_geometry": return FullResponseCode.READER_FULL_INVALID_GEOMETRY;
            case "invalid_ocr_result": return FullResponseCode.READER_FULL_INVALID_OCR;
            case "invalid_capture": case "invalid_image": case "image_dimensions_mismatch": case "image_hash_mismatch": return FullResponseCode.READER_FULL_INVALID_CAPTURE;
            case "stale_scope": case "invalid_metadata": return FullResponseCode.READER_FULL_SCOPE;
            case "expired_desktop_config": return FullResponseCode.READER_FULL_CATALOG_EXPIRED;
            default: return FullResponseCode.READER_FULL_RESPONSE_OTHER;
        }
    }
    /// <summary>
    /// A retry is allowed only for an ambiguous result on the expected, non-empty frame that
    /// produced no cues.
    /// </summary>
    internal static bool RetryAmbiguous(string status, string error, string actualFrame, string expectedFrame, int cueCount) { return status == "error" && error == "ambiguous_ocr_result" && !string.IsNullOrEmpty(expectedFrame) && actualFrame == expectedFrame && cueCount == 0; }
    /// <summary>
    /// Lets each code through once per worker. Codes 0 to 20 each use one bit of the uint, and
    /// values outside that range are refused.
    /// </summary>
    internal bool TryIssue(object worker, FullResponseCode code, bool current, bool epochCurrent)
    {
        int value = (int)code;
        if (!current || !epochCurrent || worker == null || value < 0 || value >= 21) return false;
        if (!ReferenceEquals(workerIdentity, worker))
        {
            workerIdentity = worker;
            seen = 0;
        }
        uint bit = 1u << value;
        if ((seen & bit) != 0) return false;
        seen |= bit;
        return true;
    }
}

internal sealed class CaptureEncodingMemo
{
    /// <summary>
    /// sync guards epoch, pixelsKey and encoded, but the encode callback itself runs outside the
    /// lock.
    /// </summary>
    private readonly object sync = new object();
    private long epoch;
    private string pixelsKey;
    private Encoded encoded;
    internal long Version { get { lock (sync) return epoch; } }
    /// <summary>
    /// Bumping epoch invalidates callers holding an older version, so an encode that completes
    /// later is not cached; unchecked lets the counter wrap.
    /// </summary>
    internal void Clear() { lock (sync) unchecked { ++epoch; pixelsKey = null; encoded = null; } }
    internal Encoded Get(long version, string key, Func<byte[]> encode)
    {
        // The key must be 64 characters, which matches the lowercase SHA-256 hex returned by
        // Pixels24.
        if (key == null || key.Length != 64 || encode == null) throw new ArgumentException();
        lock (sync) if (version == epoch && key == pixelsKey && encoded != null) return encoded;
        // This pure computation is immutable; only its completed cache slot
        // is serialized. A stale completion is returned but never published.
        Encoded completed = new Encoded(encode());
        // Only stores the result if no Clear happened since the caller read Version; two racing
        // encodes for the same epoch leave the last writer cached.
        lock (sync) if (version == epoch) { pixelsKey = key; encoded = completed; }
        return completed;
    }
    /// <summary>
    /// Hashes exactly width*3 bytes from each row, so stride padding is excluded. A negative stride
    /// walks bottom-up rows, and the absolute stride must cover a row.
    /// </summary>
    internal static string Pixels24(int width, int height, int stride, IntPtr scan0)
    {
        // Limits are 8192 per side and 16,000,000 pixels in total, so 8192 x 8192 is rejected even
        // though each side is allowed.
        if (width <= 0 || height <= 0 || width > 8192 || height > 8192 || (long)width * height > 16000000 || scan0 == IntPtr.Zero) throw new ArgumentException();
        int row = checked(width * 3);
        if (Math.Abs((long)stride) < row) throw new ArgumentException();
        using (SHA256 hash = SHA256.Create())
        {
            byte[] header = { 69, 80, 82, 69, 78, 67, 1, 3, 0, 0, 0, 0, 0, 0, 0, 0 };
            // Width and height are written little-endian into bytes 8 to 11 and 12 to 15, so the
            // same pixel bytes at other dimensions hash differently.
            for (int b = 0; b < 4; ++b) { header[8 + b] = (byte)((uint)width >> (b * 8)); header[12 + b] = (byte)((uint)height >> (b * 8)); }
            hash.TransformBlock(header, 0, header.Length, header, 0);
            byte[] buffer = new byte[row];
            for (int y = 0; y < height; ++y)
            {
                // checked arithmetic turns an overflowing row offset or address into an exception
                // instead of a wrapped pointer.
                long offset = checked((long)y * stride);
                Marshal.Copy(new IntPtr(checked(scan0.ToInt64() + offset)), buffer, 0, row);
                hash.TransformBlock(buffer, 0, buffer.Length, buffer, 0);
            }
            hash.TransformFinalBlock(new byte[0], 0, 0);
            // Produces 64 lowercase hex characters with no separators.
            return BitConverter.ToString(hash.Hash).Replace("-", "").ToLowerInvariant();
        }
    }
    internal sealed class Encoded
    {
        internal readonly byte[] Png;
        internal readonly string Hash;
        internal readonly string ContentHash;
        /// <summary>
        /// Returns a copy so that callers cannot change the cached PNG bytes.
        /// </summary>
        internal byte[] CopyPng() { return (byte[])Png.Clone(); }
        internal Encoded(byte[] png)
        {
            // Empty, null, or larger than 20971520-byte output throws IOException, so nothing
            // oversized is cached.
            if (png == null || png.Length == 0 || png.Length > 20971520) throw new IOException();
            Png = png;
            // ContentHash keeps BitConverter's uppercase, dash-separated form, while Hash is the
            // same digest as 64 lowercase hex characters.
            using (SHA256 sha = SHA256.Create()) ContentHash = BitConverter.ToString(sha.ComputeHash(png));
            Hash = ContentHash.Replace("-", "").ToLowerInvariant();
        }
    }
}
