/*
 * Classifies accessibility proof for a request frame: a context change drops it, an unsafe event
 * is a hard fault, masked requests defer to CachedPixelsReason, and unmasked requests need an
 * unmasked after frame that matches the request field by field.
 */
using System.Drawing;

static partial class ClockEvidence {
  internal static ProofDecision AccessibilityDecision(
      Frame request, Frame after, bool sameContext, bool unsafeEvent,
      bool active, Target target, long context, long generation,
      string scope, string practice, Rectangle[] masks,
      Rectangle bounds, string expectedHash) {
    // Context is checked before unsafeEvent, so a changed context drops the proof even when an
    // unsafe event also occurred.
    if (!sameContext) return ProofDecision.DROP;
    if (unsafeEvent) return ProofDecision.HARD;
    if (request.ClockBoxes != null) {
      return CachedPixelsReason(request, after, active, target, context,
        generation, scope, practice, masks, bounds, expectedHash) ==
        ReaderReason.NONE ? ProofDecision.ACCEPT : ProofDecision.HARD;
    }
    if (after == null || after.Context != request.Context ||
        after.Target != request.Target ||
        after.Generation != request.Generation ||
        after.Scope != request.Scope || after.Practice != request.Practice ||
        after.Bounds != request.Bounds || after.ClockBoxes != null ||
        after.ContentHash != request.ContentHash)
      return ProofDecision.HARD;
    return ProofDecision.ACCEPT;
  }
}
