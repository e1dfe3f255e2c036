/*
 * Decodes an accessibility packet, treating a decode exception, a null packet or a non-ok status
 * as a hard fault; otherwise the packet is accepted for the same raw image and dropped for any
 * other.
 */
using System;
using System.Collections.Generic;

static partial class ClockEvidence {
  internal static ProofDecision AccessibilityPacketDecision(
      Func<Dictionary<string, object>> decode, bool sameRawImage,
      out Dictionary<string, object> packet) {
    packet = null;
    try {
      packet = decode();
      if (packet == null || Wire.Text(packet, "status") != "ok")
        return ProofDecision.HARD;
    } catch {
      return ProofDecision.HARD;
    }
    return sameRawImage ? ProofDecision.ACCEPT : ProofDecision.DROP;
  }
}
