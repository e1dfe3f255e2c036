/*
 * Maps a cached-pixel check to the first failing reader reason in a fixed order: frame context,
 * masks, bounds, request hash, then after hash; NONE means every check passed.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

static partial class ClockEvidence {
  internal static ReaderReason CachedPixelsReason(Frame request,
      Frame after, bool active, Target target, long context,
      long generation, string scope, string practice,
      Rectangle[] masks, Rectangle bounds, string expectedHash) {
    // Both frames must be present, active and tied to the same valid target, context, generation,
    // scope and practice.
    foreach (Frame f in new[] { request, after }) {
      if (f == null || !active || f.Target == null || f.Target.Invalid ||
          f.Target != target || f.Context != context ||
          f.Generation != generation || f.Scope != scope ||
          f.Practice != practice) return ReaderReason.ROI_CURRENT;
    }
    // Masks are compared by index, so both frames must carry the same sorted boxes as the expected
    // masks.
    if (masks == null || masks.Length == 0 ||
        !Equal(request.ClockBoxes, masks) ||
        !Equal(after.ClockBoxes, masks)) return ReaderReason.ROI_MASK_CHANGED;
    if (request.Bounds != bounds || after.Bounds != bounds)
      return ReaderReason.ROI_BOUNDS;
    if (string.IsNullOrEmpty(expectedHash) ||
        string.IsNullOrEmpty(request.ContentHash) ||
        request.ContentHash != expectedHash)
      return ReaderReason.ROI_REQUEST_HASH;
    if (string.IsNullOrEmpty(after.ContentHash) ||
        after.ContentHash != expectedHash)
      return ReaderReason.ROI_AFTER_HASH;
    return ReaderReason.NONE;
  }
}
