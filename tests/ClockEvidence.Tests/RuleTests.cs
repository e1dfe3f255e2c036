/*
 * Tests of the rules, branches and error paths the jobs rest on, taken from the code's own
 * comments; related cases share one test where they take one path.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Xunit;

/// <summary>
/// These facts cover the branches and limits behind JobTests and reuse its Completed, Calibrated
/// and Window helpers.
/// </summary>
public class RuleTests {
  /// <summary>
  /// Builds a response from a status and raw clock-box JSON, checked against Given.Bounds (1000 by
  /// 500).
  /// </summary>
  static Rectangle[] Boxes(string status, string boxes) {
    return ClockEvidence.Boxes(Given.Json(
      "{'status':'" + status + "','clock_boxes':" + boxes + "}"), Given.Bounds);
  }

  [Fact]
  public void BoxesRefusesBadStatusAndGeometry() {
    // A no_match status still yields boxes, while an error status does not.
    Assert.NotNull(Boxes("no_match", "[[10,10,110,30]]"));
    Assert.Null(Boxes("error", "[[10,10,110,30]]"));
    // A fractional clock-box coordinate is refused, unlike the 40.5 that non-clock boxes accept in
    // J03.
    Assert.Null(Boxes("ok", "[[10,10,110.5,30]]"));
    // Three boxes are refused where two passed in J01, and two boxes that overlap at x 100 to 110
    // and y 20 to 30 are refused.
    Assert.Null(Boxes("ok", "[[0,0,10,10],[20,0,30,10],[40,0,50,10]]"));
    Assert.Null(Boxes("ok", "[[10,10,110,30],[100,20,150,40]]"));
    // These sizes are refused: a width of 321, a height of 49, and a 320 by 16 box. The 100 by 20
    // mask passes.
    Assert.Null(Boxes("ok", "[[0,0,321,10]]"));
    Assert.Null(Boxes("ok", "[[0,0,10,49]]"));
    Assert.Null(Boxes("ok", "[[0,0,320,16]]"));
  }

  [Fact]
  public void CorrespondsAndUnionRefuseDistantOrSharedBoxes() {
    // The left edge is 9 pixels from the mask's, one more than the eight allowed, so the boxes
    // neither correspond nor unite.
    var far = new[] { Rectangle.FromLTRB(19, 10, 110, 30) };
    Assert.False(ClockEvidence.Corresponds(Given.Mask, far, Given.Bounds));
    Assert.Null(ClockEvidence.Union(Given.Mask, far, Given.Bounds));
    var originals = new[] { Rectangle.FromLTRB(10, 10, 110, 20), Rectangle.FromLTRB(10, 20, 110, 30) };
    // The first observed box lies within eight pixels of both originals (4 and 6 away), and the
    // second matches neither. No one-to-one pairing exists, so the check fails.
    var observed = new[] { Rectangle.FromLTRB(10, 14, 110, 24), Rectangle.FromLTRB(400, 400, 500, 420) };
    Assert.False(ClockEvidence.Corresponds(originals, observed, Given.Bounds));
  }

  [Fact]
  public void CalibrationIdsAreTypedAndIdentityMustMatch() {
    const string head = "{'status':'ok','identity_manual_confirmation_required':true,'cues':[{'rule_id':'r1','product_ids':";
    // The serializer reads 5 as a number and '5' as a string, and the two ids do not compare
    // equal.
    Dictionary<string, object> number = Given.Json(head + "[5]}]}"), text = Given.Json(head + "['5']}]}");
    Assert.False(ClockEvidence.CalibrationDecisionsEqual(number, text));
    Dictionary<string, object> wide = Given.Json(head + "[0]}]}");
    ((object[])((Dictionary<string, object>)((object[])wide["cues"])[0])["product_ids"])[0] = 5L;
    Assert.True(ClockEvidence.CalibrationDecisionsEqual(number, wide));
    // An identity object present on one side only makes the decisions differ, while the same
    // response compares equal to itself.
    Dictionary<string, object> named = Given.Json(head +
      "[5]}],'identity':{'manual_confirmation_required':true,'name':'Ann'}}");
    Assert.False(ClockEvidence.CalibrationDecisionsEqual(number, named));
    Assert.True(ClockEvidence.CalibrationDecisionsEqual(named, named));
  }

  [Fact]
  public void HashCoversPixelsOutsideTheMaskAndRefusesBadLayouts() {
    var mask = new[] { Rectangle.FromLTRB(10, 10, 50, 30) };
    byte[] png = Given.Png();
    // With no mask, Hash is the SHA-256 of the whole PNG file's bytes in BitConverter.ToString
    // form.
    using (var sha = SHA256.Create())
      Assert.Equal(BitConverter.ToString(sha.ComputeHash(png)), ClockEvidence.Hash(png, null));
    // The pixel at 60,20 lies right of the mask's edge at 50, so it changes the hash.
    Assert.NotEqual(ClockEvidence.Hash(png, mask), ClockEvidence.Hash(Given.Png(60, 20), mask));
    var pixels = GCHandle.Alloc(new byte[400 * 4 * 300], GCHandleType.Pinned);
    try {
      IntPtr scan0 = pixels.AddrOfPinnedObject();
      // At 4 bytes per pixel, a 400-pixel row needs a stride of 1600; 1599 throws.
      Assert.Throws<ArgumentException>(() => ClockEvidence.HashPixels(400, 300, 1599, scan0, mask));
      // A mask that reaches x 420 on a 400-pixel image throws.
      Assert.Throws<ArgumentException>(() => ClockEvidence.HashPixels(400, 300, 1600, scan0,
        new[] { Rectangle.FromLTRB(380, 10, 420, 30) }));
    } finally { pixels.Free(); }
  }

  [Fact]
  public void FullPayloadRejectsFlagsForeignIdsRepeatsAndFlatBoxes() {
    var catalog = new Dictionary<string, HashSet<string>> { { "r1", new HashSet<string> { "1", "2" } } };
    // flag is added to the top-level object, and cue is inserted before the tested cue. desktop
    // switches the ids from strings to numbers. The evidence source here is uia.
    Func<string, string, string, bool, bool> valid = (flag, cue, box, desktop) =>
      ClockEvidence.FullPayloadValid(Given.Json("{'status':'ok'" + flag + ",'cues':[" + cue +
        "{'rule_id':'r1','product_ids':" + (desktop ? "[1,2]" : "['1','2']") + ",'evidence':" +
        "[{'text':'x','source':'uia','box':" + box + "}]}]}"), catalog, desktop, Given.Bounds);
    const string box = "[[0,0],[10,0],[10,5],[0,5]]";
    // Numeric ids with the desktop flag are valid, and the accessibility_only flag is refused.
    Assert.True(valid("", "", box, true));
    Assert.False(valid(",'accessibility_only':true", "", box, false));
    // All four corners of this box share x = 5, so it is flat and refused.
    Assert.False(valid("", "", "[[5,0],[5,1],[5,5],[5,2]]", false));
    // A second cue for the same rule is refused.
    Assert.False(valid("", "{'rule_id':'r1','product_ids':['1','2'],'evidence':[{'text':'x','source':'ocr','box':" +
      box + "}]},", box, false));
    // Once the catalog also holds 3, the cue's ids 1 and 2 no longer cover the rule's set, and the
    // cue is refused.
    catalog["r1"].Add("3");
    Assert.False(valid("", "", box, false));
    catalog["r1"] = new HashSet<string> { "0", "1" };
    // Refused. This case differs from the first accepted one in its ocr source and its ids 0 and
    // 1.
    Assert.False(ClockEvidence.FullPayloadValid(Given.Json("{'status':'ok','cues':[{'rule_id':'r1'," +
      "'product_ids':[0,1],'evidence':[{'text':'x','source':'ocr','box':" + box + "}]}]}"),
      catalog, true, Given.Bounds));
  }

  [Fact]
  public void CompletedFullClassifyDropsHardensAndKeepsExpiredSoft() {
    Frame frame = Given.Frame(new Target(), "f1", 100, Given.Mask);
    // A false first flag gives DROP.
    Assert.Equal(ProofDecision.DROP, ClockEvidence.CompletedFullClassify(
      frame, JobTests.Completed(), false, true, true, () => true));
    frame.Id = "f2";
    // A frame id that differs from the response's f1 gives HARD.
    Assert.Equal(ProofDecision.HARD, ClockEvidence.CompletedFullClassify(
      frame, JobTests.Completed(), true, true, true, () => true));
    frame.Id = "f1";
    // A callback that throws gives HARD rather than an exception.
    Assert.Equal(ProofDecision.HARD, ClockEvidence.CompletedFullClassify(
      frame, JobTests.Completed(), true, true, true, () => { throw new IOException(); }));
    // A stale response with expired_frame, and a callback returning false, stays soft as DROP.
    Assert.Equal(ProofDecision.DROP, ClockEvidence.CompletedFullClassify(frame, Given.Json(
      "{'status':'stale','error_code':'expired_frame','frame_id':'f1','cues':[]}"),
      true, true, true, () => false));
  }

  [Fact]
  public void CompletedFullHoldBeginsOnlyForAFreshFrame() {
    ClockProof proof = JobTests.Calibrated();
    var target = new Target();
    // A frame at 900 is older than the calibration at 1000, and a frame checked at 9000 is too
    // late. Both give no hold, and null response objects are accepted.
    Assert.Null(ClockEvidence.CompletedFullHold.Begin(Given.Frame(target, "f", 900), null, null, proof, 1100));
    Assert.Null(ClockEvidence.CompletedFullHold.Begin(Given.Frame(target, "f", 1000), null, null, proof, 9000));
    Assert.NotNull(ClockEvidence.CompletedFullHold.Begin(Given.Frame(target, "f", 1000), null, null, proof, 1100));
  }

  [Fact]
  public void HoldProbeFollowsItsPriorityOrder() {
    ClockProof proof = JobTests.Calibrated();
    var hold = ClockEvidence.CompletedFullHold.Begin(Given.Frame(new Target(), "f", 1500), null, null, proof, 1600);
    // A false first flag cancels even at 9500, ahead of every other outcome. Next comes HARD, then
    // EXPIRED at 9000, then waiting for the lease at its end of 2000.
    Assert.Equal(ClockEvidence.HeldFullStep.CANCEL, hold.Probe(false, false, proof, 9500, false));
    Assert.Equal(ClockEvidence.HeldFullStep.HARD, hold.Probe(true, false, proof, 9500, false));
    Assert.Equal(ClockEvidence.HeldFullStep.EXPIRED, hold.Probe(true, false, proof, 9000));
    Assert.Equal(ClockEvidence.HeldFullStep.WAIT_LEASE, hold.Probe(true, false, proof, 2000));
    proof.Suspend();
    // A suspended proof makes the hold wait. After UpdateClinical, even with the calibration's
    // body and status, the probe cancels.
    Assert.Equal(ClockEvidence.HeldFullStep.WAIT_SUSPENDED, hold.Probe(true, false, proof, 1700));
    proof.UpdateClinical("body", "ok", 1600);
    Assert.Equal(ClockEvidence.HeldFullStep.CANCEL, hold.Probe(true, false, proof, 1700));
    // A cancelled hold keeps answering CANCEL.
    hold.Cancel();
    Assert.Equal(ClockEvidence.HeldFullStep.CANCEL, hold.Probe(true, false, proof, 1700));
  }

  [Fact]
  public void RoiRenewsTheLeaseFromTheCaptureAndRevivesASuspendedProof() {
    ClockProof proof = JobTests.Calibrated();
    proof.Suspend();
    // Full on a suspended proof gives DROP.
    Assert.Equal(ProofDecision.DROP, proof.Full(true, 1900, proof.Version, true, 2000, false));
    // Roi for a capture at 5000 revives the proof to ACTIVE and moves the lease end to 6000. This
    // is the same 1000 gap as from 1000 to 2000 at calibration.
    Assert.Equal(ProofDecision.ACCEPT, proof.Roi(true, proof.Version, 5000, proof.Version, 5300, false, false));
    Assert.Equal(ProofState.ACTIVE, proof.State);
    Assert.Equal(6000, proof.Lease);
    Assert.Equal(ProofDecision.ACCEPT, proof.Full(true, 5000, proof.Version, true, 5500, false));
    // A true second-to-last flag makes Roi give HARD.
    Assert.Equal(ProofDecision.HARD, proof.Roi(true, proof.Version, 5000, proof.Version, 5300, true, false));
  }

  [Fact]
  public void FinalPublicationOfAStaleCapture() {
    ClockProof proof = JobTests.Calibrated();
    // The fourth flag and the two times choose the outcome: 1000,1000 gives ACCEPT; 1000,400 gives
    // SUSPEND; false with 1000,400 gives HARD; false with 0,1400 gives EXPIRED.
    Assert.Equal(ProofDecision.ACCEPT, proof.FinalPublication(true, true, proof.Version, true, 1000, 1000, 1500));
    Assert.Equal(ProofDecision.SUSPEND, proof.FinalPublication(true, true, proof.Version, true, 1000, 400, 1500));
    Assert.Equal(ProofDecision.HARD, proof.FinalPublication(true, true, proof.Version, false, 1000, 400, 1500));
    Assert.Equal(ProofDecision.EXPIRED, proof.FinalPublication(true, true, proof.Version, false, 0, 1400, 1500));
  }

  /// <summary>
  /// Pid 5 leads to 10, and 10 and 20 point at each other, so the parent walk meets a repeated id
  /// and ReaderProcess has to prove the loop.
  /// </summary>
  static MapProbe Loop() {
    return new MapProbe {
      First = new Dictionary<uint, uint> { { 5, 10 }, { 10, 20 }, { 20, 10 } },
      Births = new Dictionary<uint, long> { { 5, 50 }, { 10, 100 }, { 20, 200 } } };
  }

  [Fact]
  public void ReaderProcessProvesALoopOnlyWhileItHoldsStill() {
    bool owned; long birth;
    // The loop holds still across both snapshots, so pid 5 counts as owned with its birth of 50.
    Assert.True(AncestryEvidence.ReaderProcess(5, 1, 0, 50, Loop(), out owned, out birth));
    Assert.True(owned);
    Assert.Equal(50, birth);
    MapProbe moved = Loop();
    // In the second snapshot 10's parent changes to 30, so the loop is not proven.
    moved.Second = new Dictionary<uint, uint> { { 5, 10 }, { 10, 30 }, { 20, 10 } };
    Assert.False(AncestryEvidence.ReaderProcess(5, 1, 0, 50, moved, out owned, out birth));
    MapProbe reborn = Loop();
    // Pid 20's birth reads higher on the reread, so the proof fails and owned stays false.
    reborn.Reborn = 20;
    Assert.False(AncestryEvidence.ReaderProcess(5, 1, 0, 50, reborn, out owned, out birth));
    Assert.False(owned);
  }

  [Fact]
  public void SourceKeyFollowsTheSeedAndRefusesMaskedInput() {
    var identity = new RecommendationSourceIdentity();
    identity.ConfigureSeed(RecommendationSourceIdentity.DecodeSeed(new string('a', 64)));
    string key = identity.Key(JobTests.Window(), Given.Bounds, new string('b', 64), false);
    // A true masked flag yields no key.
    Assert.Null(identity.Key(JobTests.Window(), Given.Bounds, new string('b', 64), true));
    identity.ConfigureSeed(RecommendationSourceIdentity.DecodeSeed(new string('c', 64)));
    // A different seed changes the key, and uppercase seed text throws.
    Assert.NotEqual(key, identity.Key(JobTests.Window(), Given.Bounds, new string('b', 64), false));
    Assert.Throws<IOException>(() => RecommendationSourceIdentity.DecodeSeed(new string('A', 64)));
  }

  [Fact]
  public void ReaderQaStartsAtNoneIgnoresStrayReasonsAndSaturates() {
    var qa = new ReaderQa(true);
    // Reason 78 is outside the recorded range and is ignored, so LATEST stays NONE.
    qa.Record((ReaderReason)78);
    Assert.StartsWith("QA1|LATEST=NONE|ROI_CURRENT=0|", qa.Snapshot());
    // After MaxCount + 1 records of reason 77, its count shows 999999 instead of growing further.
    for (int i = 0; i <= ReaderQa.MaxCount; i++) qa.Record((ReaderReason)77);
    string snapshot = qa.Snapshot();
    Assert.StartsWith("QA1|LATEST=77|", snapshot);
    Assert.EndsWith("|77=999999", snapshot);
  }

  [Fact]
  public void WarmupBacksOffByFailureCount() {
    var warmup = new FullWorkerWarmup();
    long now = 0;
    // Back-off after each loss: the first loss with a false flag waits 1000. With a true flag the
    // waits are 1000, then 5000, then 30000, and they stay at 30000.
    foreach (long delay in new[] { 1000L, 1000L, 5000L, 30000L, 30000L }) {
      object process = new object();
      warmup.Begin(process, now);
      warmup.Lost(process, now, delay != 1000L || now > 0);
      // Warmup becomes due exactly when the delay has passed, and not a millisecond before.
      Assert.False(warmup.Due(now + delay - 1));
      Assert.True(warmup.Due(now + delay));
      now += delay;
    }
  }

  [Fact]
  public void CancelledFirstReadWaitsForAnotherWorker() {
    var allowance = new FirstFullReadAllowance();
    object worker = new object(), next = new object();
    allowance.Bind(worker);
    // Once the bound worker is cancelled, it cannot start a first read even at context 9. A newly
    // bound worker can start one at context 0.
    allowance.Cancel(worker);
    Assert.Null(allowance.Begin(worker, 9, 0));
    allowance.Bind(next);
    Assert.NotNull(allowance.Begin(next, 0, 0));
  }

  [Fact]
  public void DiagnosticsRefuseStaleIssuesAndBandAges() {
    var diagnostics = new FullResponseDiagnostics();
    // A false third flag refuses the issue, as does code 21, which is outside 0 to 20.
    Assert.False(diagnostics.TryIssue(new object(), FullResponseCode.READER_FULL_FRAME, false, true));
    Assert.False(diagnostics.TryIssue(new object(), (FullResponseCode)21, true, true));
    // 7999 with the accept flag falls in the 6 to 7 accept band, and 8000 is past every band.
    Assert.Equal(FullResponseCode.READER_FULL_ACCEPT_CAPTURE_6_7, FullResponseDiagnostics.CaptureAge(0, 7999, true));
    Assert.Null(FullResponseDiagnostics.CaptureAge(0, 8000));
    // With a true flag, stale_scope maps to the frame code. A null code maps to RESPONSE_OTHER.
    Assert.Equal(FullResponseCode.READER_FULL_FRAME, FullResponseDiagnostics.Classify("stale_scope", true));
    Assert.Equal(FullResponseCode.READER_FULL_RESPONSE_OTHER, FullResponseDiagnostics.Classify(null, false));
  }

  [Fact]
  public void EncodingOfAStaleEpochIsReturnedButNotCached() {
    var memo = new CaptureEncodingMemo();
    string key = new string('d', 64);
    long version = memo.Version;
    // Clear moves to a new version, so this Get uses a stale one.
    memo.Clear();
    memo.Get(version, key, () => new byte[] { 1 });
    int encodes = 0;
    // The stale encoding was not cached, so the current version encodes again.
    memo.Get(memo.Version, key, () => { encodes++; return new byte[] { 2 }; });
    Assert.Equal(1, encodes);
    // This key with an empty encoding throws IOException.
    Assert.Throws<IOException>(() => memo.Get(memo.Version, new string('e', 64), () => new byte[0]));
  }

  [Fact]
  public void ClaimDropsAnIneligibleFrame() {
    Frame pending = Given.Frame(new Target(), "f1", 100);
    long capture = 0;
    // An ineligible frame is not returned: Claim clears pending and leaves capture at 0.
    Assert.Null(ClockEvidence.FullRefreshScheduler.Claim(ref pending, null, false, ref capture, true));
    Assert.Null(pending);
    Assert.Equal(0, capture);
  }
}
