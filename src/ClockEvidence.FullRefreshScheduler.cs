/*
 * Times and gates full refreshes of captured frames. CaptureFresh, Due and UnmaskedDue decide when
 * a refresh is due, and Eligible checks that a frame is current, under eight seconds old and,
 * under calibration, still passes its pixel proof. Offer, RefreshUnmaskedPending and Claim move
 * frames through one pending slot passed by reference, and Claim hands a frame out only while
 * nothing is in flight.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

static partial class ClockEvidence {
  internal static class FullRefreshScheduler {
    /// <summary>
    /// Fresh means taken under eight seconds ago and not in the future.
    /// </summary>
    internal static bool CaptureFresh(long tick, long now) {
      return now >= tick && now - tick < 8000;
    }

    /// <summary>
    /// The frame must have been stable for at least half a second, and then either have changed or
    /// have waited out the four-second refresh interval since it was offered.
    /// </summary>
    internal static bool UnmaskedDue(long now, long stableSince,
        long offeredAt, bool changed) {
      return now >= stableSince && now - stableSince >= 500 &&
        (changed || RefreshDue(now, offeredAt));
    }

    /// <summary>
    /// Calibrated capture refreshes every two seconds, uncalibrated capture every four.
    /// </summary>
    internal static bool Due(long now, long capture, bool calibrated) {
      return calibrated ? now >= capture && now - capture >= 2000 :
        RefreshDue(now, capture);
    }

    internal static bool Eligible(Frame frame, bool current, bool calibrated,
        long proofVersion, long now, bool active, Target target,
        long context, long generation, string scope, string practice,
        Rectangle[] masks, Rectangle bounds, string hash) {
      if (frame == null || !current || frame.Tick < 0 || now < frame.Tick ||
          now - frame.Tick >= 8000) return false;
      // Uncalibrated frames only need to be current and fresh; calibrated ones must match the
      // proof version and pass CachedPixelsReason with the frame standing as both request and
      // after.
      return !calibrated || (frame.ProofVersion == proofVersion &&
        CachedPixelsReason(frame, frame, active, target, context,
          generation, scope, practice, masks, bounds, hash) ==
        ReaderReason.NONE);
    }

    internal static bool Offer(ref Frame pending, Frame observed,
        bool eligible, long now, long capture) {
      // Offer always applies the calibrated two-second interval, whatever the calibration state.
      if (!eligible || !Due(now, capture, true)) return false;
      pending = observed;
      return true;
    }

    internal static bool RefreshUnmaskedPending(ref Frame pending,
        Frame observed, bool pendingCurrent, bool observedCurrent,
        bool proofNone) {
      // The pending unmasked frame is replaced only by a strictly newer capture of identical
      // content: the same valid target, context, generation, scope, practice, bounds and hashes, a
      // different id, and a later tick and capture time.
      if (pending == null || observed == null ||
          object.ReferenceEquals(pending, observed) ||
          !pendingCurrent || !observedCurrent || !proofNone ||
          pending.ClockBoxes != null || observed.ClockBoxes != null ||
          pending.ProofActive || observed.ProofActive ||
          pending.Target == null || pending.Target.Invalid ||
          observed.Target != pending.Target ||
          pending.Context != observed.Context ||
          pending.Generation != observed.Generation ||
          pending.Scope != observed.Scope ||
          pending.Practice != observed.Practice ||
          pending.ProofVersion != observed.ProofVersion ||
          string.IsNullOrEmpty(pending.Scope) ||
          string.IsNullOrEmpty(pending.Practice) ||
          string.IsNullOrEmpty(pending.Hash) ||
          string.IsNullOrEmpty(pending.ContentHash) ||
          pending.Bounds != observed.Bounds ||
          pending.Hash != observed.Hash ||
          pending.ContentHash != observed.ContentHash ||
          string.IsNullOrEmpty(pending.Id) ||
          string.IsNullOrEmpty(observed.Id) ||
          pending.Id == observed.Id ||
          pending.Tick < 0 || pending.Captured < 0 ||
          observed.Tick <= pending.Tick ||
          observed.Captured <= pending.Captured) return false;
      pending = observed;
      return true;
    }

    internal static Frame Claim(ref Frame pending, Frame inflight,
        bool eligible, ref long capture, bool calibrated) {
      if (inflight != null) return null;
      // The slot is emptied whenever nothing is in flight, even when the claim is refused as
      // ineligible, so a refused frame is dropped rather than retried.
      Frame claimed = pending; pending = null;
      if (claimed == null || !eligible) return null;
      // A calibrated claim moves the capture tick to the claimed frame, so the Due interval
      // restarts from it.
      if (calibrated) capture = claimed.Tick;
      return claimed;
    }
  }
}
