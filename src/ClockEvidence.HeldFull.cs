/*
 * Holds a completed full result while a clock proof decides whether it may be committed. Begin
 * opens a hold only for a fresh frame no older than the proof's clinical tick, with a deadline
 * eight seconds after the earlier of the two ticks. Probe and After turn each wake into a step.
 * PrepareWait resets the event before probing, so a change signalled after the probe still wakes
 * the wait. CommitOnce or Cancel finish the hold and release the held request and response.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Web.Script.Serialization;

static partial class ClockEvidence {
  internal enum HeldFullStep {
    CANCEL, EXPIRED, WAIT_SUSPENDED, WAIT_LEASE,
    WAIT_AFTER_VERSION, WAIT_AFTER_INACTIVE, CAPTURE,
    COMMIT, HARD
  }

  internal sealed class CompletedFullHold {
    internal readonly Frame Frame;
    internal Dictionary<string, object> Response { get; private set; }
    internal Dictionary<string, object> Request { get; private set; }
    /// <summary>
    /// Limit is the earlier deadline; e.g. candidate tick 1000 and frame tick 3000 give 9000 and
    /// 11000, so Limit is 9000.
    /// </summary>
    internal readonly long CandidateLimit, FullLimit, Limit;
    internal bool Finished { get; private set; }
    internal bool Committed { get; private set; }
    private CompletedFullHold(Frame frame,
        Dictionary<string, object> response,
        Dictionary<string, object> request,
        long candidateTick) {
      Frame = frame; Response = response; Request = request;
      CandidateLimit = candidateTick + 8000;
      FullLimit = frame.Tick + 8000;
      Limit = Math.Min(CandidateLimit, FullLimit);
    }

    internal static CompletedFullHold Begin(Frame frame,
        Dictionary<string, object> response,
        Dictionary<string, object> request,
        ClockProof proof, long now) {
      return frame == null || proof.State == ProofState.OFF ||
        !proof.ClinicalFresh(now) ||
        now < frame.Tick || now - frame.Tick >= 8000 ||
        frame.Tick < proof.ClinicalTick ? null :
        new CompletedFullHold(frame, response, request, proof.ClinicalTick);
    }

    // Non-waiting probe of whether the held result may go on to capture.
    internal HeldFullStep Probe(bool current, bool closing,
        ClockProof proof, long now, bool workerHealthy = true) {
      // Checks run by priority: cancellation first, then worker health, proof loss, expiry,
      // suspension and lease, so an expired hold on an unhealthy worker reports HARD.
      if (Finished || !current || closing) return HeldFullStep.CANCEL;
      if (!workerHealthy) return HeldFullStep.HARD;
      if (proof.State == ProofState.OFF ||
          Frame.Tick < proof.ClinicalTick) return HeldFullStep.CANCEL;
      if (now >= Limit || now < Frame.Tick || !proof.ClinicalFresh(now))
        return HeldFullStep.EXPIRED;
      if (proof.State != ProofState.ACTIVE) return HeldFullStep.WAIT_SUSPENDED;
      if (now >= proof.Lease) return HeldFullStep.WAIT_LEASE;
      return HeldFullStep.CAPTURE;
    }

    internal HeldFullStep After(bool current, bool closing,
        ClockProof proof, Frame after, long now, bool adverse) {
      if (!current || Finished || closing) return HeldFullStep.CANCEL;
      if (adverse) return HeldFullStep.HARD;
      // After probes with the worker assumed healthy, so worker health is judged only by Probe
      // callers such as PrepareWait.
      HeldFullStep probe = Probe(current, closing, proof, now);
      if (probe != HeldFullStep.CAPTURE) return probe;
      if (after == null || after.ProofVersion != proof.Version)
        return HeldFullStep.WAIT_AFTER_VERSION;
      if (!after.ProofActive) return HeldFullStep.WAIT_AFTER_INACTIVE;
      // Final acceptance goes through proof.Full with the held frame's tick and the after frame's
      // version and activity, and any result other than ACCEPT cancels.
      return proof.Full(current, Frame.Tick, after.ProofVersion,
          after.ProofActive, now, false, false) != ProofDecision.ACCEPT
        ? HeldFullStep.CANCEL : HeldFullStep.COMMIT;
    }

    internal bool CommitOnce(bool current, bool closing,
        ClockProof proof, Frame after, long now, bool adverse) {
      if (After(current, closing, proof, after, now, adverse) !=
          HeldFullStep.COMMIT) return false;
      // Once committed the hold is finished, so later calls return CANCEL and CommitOnce cannot
      // succeed twice.
      Finished = Committed = true;
      Response = Request = null;
      return true;
    }

    internal void Cancel() { Finished = true; Response = Request = null; }

    // Waits between 1 and 100 milliseconds, never past the hold's limit.
    internal int WaitMilliseconds(long now) {
      // e.g. with Limit 9000 it waits 50 ms at now 8950 and 100 ms at 8000, and at or past 9000 it
      // still waits 1 ms.
      return (int)Math.Max(1L, Math.Min(100L, Limit - now));
    }

    internal static bool InferenceHung(Frame inflight, Frame completed,
        long now) {
      // An in-flight frame other than the completed one counts as hung after more than 12 seconds
      // since its tick.
      return inflight != null && !object.ReferenceEquals(inflight, completed) &&
        now - inflight.Tick > 12000;
    }

    internal HeldFullStep PrepareWait(ManualResetEvent changed, bool current,
        bool closing, ClockProof proof, long now,
        bool workerHealthy = true) {
      changed.Reset();
      return Probe(current, closing, proof, now, workerHealthy);
    }
  }
}
