/*
 * The outcomes and states shared by the clock-evidence checks: what a proof check decides, the
 * state a ClockProof is in, the reason a cached-pixel check fails (also counted by ReaderQa), and
 * the full-response codes that FullResponseDiagnostics issues once per worker.
 */
internal enum ProofDecision { ACCEPT, DROP, SUSPEND, EXPIRED, HARD }

// NONE is 0, so a new ClockProof starts with no proof.
internal enum ProofState { NONE, ACTIVE, SUSPENDED, OFF }

// NONE means every check passed; the ROI reasons follow in the order CachedPixelsReason checks them.
internal enum ReaderReason { NONE, ROI_CURRENT, ROI_MASK_CHANGED, ROI_BOUNDS, ROI_REQUEST_HASH, ROI_AFTER_HASH }

// Every code stays inside 0..20, one bit each in FullResponseDiagnostics.TryIssue.
internal enum FullResponseCode
{
    READER_FULL_CAPTURE_0_1, READER_FULL_CAPTURE_2_3, READER_FULL_CAPTURE_4_5, READER_FULL_CAPTURE_6_7,
    READER_FULL_ACCEPT_CAPTURE_0_1, READER_FULL_ACCEPT_CAPTURE_2_3, READER_FULL_ACCEPT_CAPTURE_4_5, READER_FULL_ACCEPT_CAPTURE_6_7,
    READER_FULL_FRAME, READER_FULL_EVALUATION_FAILED, READER_FULL_INVALID_GEOMETRY, READER_FULL_INVALID_OCR,
    READER_FULL_INVALID_CAPTURE, READER_FULL_SCOPE, READER_FULL_CATALOG_EXPIRED, READER_FULL_RESPONSE_OTHER
}
