/*
 * Classifies a completed full recognition response for its frame. A context change drops it, and
 * any mismatch of envelope, frame id, pixels, image hash or capture time is a hard fault. An ok or
 * no_match result must carry clock boxes matching the frame's and non-clock boxes clear of them,
 * and then validatePayload decides whether it is accepted.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

static partial class ClockEvidence {
  internal static ProofDecision CompletedFullClassify(
      Frame frame, Dictionary<string, object> response, bool sameContext,
      bool envelopeMatches, bool exactPixels,
      Func<bool> validatePayload) {
    if (!sameContext) return ProofDecision.DROP;
    // A stale expired_frame response is a soft outcome: its box fields are checked only when
    // present, it must carry an empty cue list and no identity, and it is then dropped.
    bool expired = Wire.Text(response, "status") == "stale" &&
      Wire.Text(response, "error_code") == "expired_frame";
    if (!envelopeMatches || Wire.Text(response, "frame_id") != frame.Id ||
        !exactPixels) return ProofDecision.HARD;
    object captured = Wire.Get(response, "captured_at_ms");
    if ((Wire.Get(response, "image_sha256") != null &&
         Wire.Text(response, "image_sha256") != frame.Hash) ||
        (captured != null && (!(captured is int || captured is long) ||
         Convert.ToInt64(captured) != frame.Captured)))
      return ProofDecision.HARD;
    string status = Wire.Text(response, "status");
    if (!expired && status != "ok" && status != "no_match")
      return ProofDecision.HARD;
    if (!expired || Wire.Get(response, "clock_boxes") != null) {
      Rectangle[] boxes = Boxes(response, frame.Bounds);
      if (boxes == null || !Corresponds(frame.ClockBoxes, boxes,
                                        frame.Bounds))
        return ProofDecision.HARD;
    }
    if (!expired || Wire.Get(response, "nonclock_boxes") != null) {
      if (!ClearOfRows(frame.ClockBoxes, response, frame.Bounds))
        return ProofDecision.HARD;
    }
    if (expired) {
      object[] cues = Wire.Get(response, "cues") as object[];
      if (cues == null || cues.Length != 0 ||
          Wire.Get(response, "identity") != null)
        return ProofDecision.HARD;
      return ProofDecision.DROP;
    }
    // A validator that throws counts as a hard fault.
    try {
      if (!validatePayload())
        return ProofDecision.HARD;
    } catch { return ProofDecision.HARD; }
    return ProofDecision.ACCEPT;
  }
}
