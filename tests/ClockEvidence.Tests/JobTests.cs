/*
 * One short test for each job the library offers its caller, numbered as in the jobs list, each
 * through the library's own entry point with the result its comments promise.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

/// <summary>
/// Each fact calls one library entry point with inputs built by Given and asserts the result. The
/// static helpers Completed, Calibrated and Window are shared with RuleTests, so changing their
/// values changes those tests too.
/// </summary>
public class JobTests {
  [Fact]
  public void J01_BoxesValidatesAndSortsClockBoxes() {
    // The wire array reads as left, top, right, bottom. The box at 200,40 comes first here but is
    // expected back second, so Boxes orders its result rather than keeping wire order.
    Rectangle[] boxes = ClockEvidence.Boxes(Given.Json(
      "{'status':'ok','clock_boxes':[[200,40,300,60],[10,10,110,30]]}"),
      Given.Bounds);
    var expected = new[] { Rectangle.FromLTRB(10, 10, 110, 30),
      Rectangle.FromLTRB(200, 40, 300, 60) };
    Assert.True(ClockEvidence.Equal(expected, boxes));
    // Both boxes count as contained: 0,0,120,40 encloses 10,10,110,30, and a box equal to the
    // container also passes.
    Assert.True(ClockEvidence.Contains(new[] { Rectangle.FromLTRB(0, 0, 120, 40),
      Rectangle.FromLTRB(200, 40, 300, 60) }, boxes));
  }

  [Fact]
  public void J02_CorrespondsAndUnionPairBoxesWithinEightPixels() {
    // Against the mask 10,10,110,30 the edges move by 5, 6, 8 and 8 pixels, so every edge stays
    // within eight. Union takes the outer edges of the pair: left 10, top 4, right 118, bottom 38.
    var observed = new[] { Rectangle.FromLTRB(15, 4, 118, 38) };
    Assert.True(ClockEvidence.Corresponds(Given.Mask, observed, Given.Bounds));
    Assert.Equal(new[] { Rectangle.FromLTRB(10, 4, 118, 38) },
      ClockEvidence.Union(Given.Mask, observed, Given.Bounds));
  }

  [Fact]
  public void J03_ClearOfRowsLetsTouchingBoxesPassAndRefusesOverlap() {
    // The first box shares the edge x = 110 with the mask, and the second lies below it and has a
    // fractional top of 40.5; both are clear.
    Assert.True(ClockEvidence.ClearOfRows(Given.Mask, Given.Json(
      "{'nonclock_boxes':[[110,10,200,30],[0,40.5,50,60]]}"), Given.Bounds));
    // This box covers x 100 to 110 and y 20 to 30 inside the mask, so the check refuses it.
    Assert.False(ClockEvidence.ClearOfRows(Given.Mask, Given.Json(
      "{'nonclock_boxes':[[100,20,200,30]]}"), Given.Bounds));
  }

  [Fact]
  public void J04_CalibrationResponsesWithTheSameDecisionAreEqual() {
    // Both responses share this head and its identity object. They differ only in the order of
    // cues and of product ids, and the ids mix strings and numbers; the test expects them to
    // compare equal.
    const string head = "{'status':'ok','identity_manual_confirmation_required':true," +
      "'identity':{'manual_confirmation_required':true,'name':'Ann','phone':null},'cues':";
    Assert.True(ClockEvidence.CalibrationDecisionsEqual(
      Given.Json(head + "[{'rule_id':'r1','product_ids':['a',5]},{'rule_id':'r2','product_ids':[7]}]}"),
      Given.Json(head + "[{'rule_id':'r2','product_ids':[7]},{'rule_id':'r1','product_ids':[5,'a']}]}")));
  }

  [Fact]
  public void J05_HashIgnoresPixelsInsideTheMask() {
    // The red pixel at 20,20 in the second capture lies inside this mask.
    var mask = new[] { Rectangle.FromLTRB(10, 10, 50, 30) };
    string hash = ClockEvidence.Hash(Given.Png(), mask);
    // A 32-byte SHA-256 digest written by BitConverter.ToString has 64 hex digits and 31 dashes,
    // which gives 95 characters.
    Assert.Equal(95, hash.Length);
    Assert.Equal(hash, ClockEvidence.Hash(Given.Png(20, 20), mask));
  }

  [Fact]
  public void J06_FullPayloadValidAcceptsACueMatchingTheCatalog() {
    // The cue lists the ids b and a in a different order from the catalog's a and b, and its
    // evidence box has fractional corners.
    var catalog = new Dictionary<string, HashSet<string>> { { "r1", new HashSet<string> { "a", "b" } } };
    Assert.True(ClockEvidence.FullPayloadValid(Given.Json(
      "{'status':'ok','ocr_reused':false,'cues':[{'rule_id':'r1','product_ids':['b','a'],'evidence':" +
      "[{'text':'x','source':'ocr','box':[[0,0],[10,0],[10,5.5],[0,5.5]]}]}]}"),
      catalog, false, Given.Bounds));
  }

  /// <summary>
  /// The response names frame f1, captured at 100. Its clock box starts 2 pixels right of
  /// Given.Mask, inside the eight-pixel pairing, and its non-clock box at x 200 to 300 is clear of
  /// the mask. Any extra text must begin with a comma.
  /// </summary>
  internal static Dictionary<string, object> Completed(string extra = "") {
    return Given.Json("{'status':'ok','frame_id':'f1','image_sha256':'h','captured_at_ms':100," +
      "'clock_boxes':[[12,10,110,30]],'nonclock_boxes':[[200,10,300,30]],'cues':[]" + extra + "}");
  }

  [Fact]
  public void J07_CompletedFullClassifyAcceptsAMatchingResponse() {
    // The frame's id and tick match the response's frame_id and captured_at_ms, and it carries the
    // mask that the response's clock box pairs with.
    Frame frame = Given.Frame(new Target(), "f1", 100, Given.Mask);
    Assert.Equal(ProofDecision.ACCEPT, ClockEvidence.CompletedFullClassify(
      frame, Completed(), true, true, true, () => true));
  }

  [Fact]
  public void J08_AccessibilityDecisionChecksCachedPixels() {
    // Both frames share one target. The second has a content hash of D while the last argument
    // expects C.
    var target = new Target();
    Frame request = Given.Frame(target, "f1", 100, Given.Mask);
    Frame after = Given.Frame(target, "f2", 200, Given.Mask, "D");
    // ROI_AFTER_HASH is the last reason in enum order, so every earlier check passes with these
    // arguments.
    Assert.Equal(ReaderReason.ROI_AFTER_HASH, ClockEvidence.CachedPixelsReason(
      request, after, true, target, 4, 1, "s", "p", Given.Mask, Given.Bounds, "C"));
    // Once the after frame's hash matches, the same inputs pass the full decision.
    after.ContentHash = "C";
    Assert.Equal(ProofDecision.ACCEPT, ClockEvidence.AccessibilityDecision(
      request, after, true, false, true, target, 4, 1, "s", "p", Given.Mask, Given.Bounds, "C"));
  }

  [Fact]
  public void J09_AccessibilityPacketDecision() {
    Dictionary<string, object> packet;
    // A packet is returned through the out parameter only with ACCEPT. A false flag gives DROP,
    // and a throwing factory gives HARD instead of an exception.
    Assert.Equal(ProofDecision.ACCEPT, ClockEvidence.AccessibilityPacketDecision(
      () => Given.Json("{'status':'ok'}"), true, out packet));
    Assert.Equal("ok", Wire.Text(packet, "status"));
    Assert.Equal(ProofDecision.DROP, ClockEvidence.AccessibilityPacketDecision(
      () => Given.Json("{'status':'ok'}"), false, out packet));
    Assert.Equal(ProofDecision.HARD, ClockEvidence.AccessibilityPacketDecision(
      () => { throw new FormatException(); }, true, out packet));
  }

  internal static ClockProof Calibrated() {
    // The proof is calibrated at 1000 with its lease ending at 2000. Program passes now and now +
    // 1000 in these two places.
    var proof = new ClockProof();
    proof.Calibrate(Given.Mask, Given.Bounds, "C", "body", "ok", 1000, 2000);
    return proof;
  }

  [Fact]
  public void J10_CompletedFullHoldCommitsOnceTheProofAllows() {
    ClockProof proof = Calibrated();
    // The frame falls inside the proof's 1000 to 2000 window, and Begin runs at 1600.
    Frame frame = Given.Frame(new Target(), "f1", 1500, Given.Mask);
    var hold = ClockEvidence.CompletedFullHold.Begin(frame, Completed(), new Dictionary<string, object>(), proof, 1600);
    Frame after = Given.Frame(frame.Target, "f2", 1650);
    // The after frame claims the current proof version and an active proof, which CommitOnce
    // checks.
    after.ProofVersion = proof.Version; after.ProofActive = true;
    // A signalled event lets PrepareWait move straight to CAPTURE at 1700, which is still before
    // the lease ends at 2000.
    Assert.Equal(ClockEvidence.HeldFullStep.CAPTURE, hold.PrepareWait(new ManualResetEvent(true), true, false, proof, 1700));
    Assert.True(hold.CommitOnce(true, false, proof, after, 1700, false));
    Assert.True(hold.Committed);
    // After the commit the hold no longer keeps the response.
    Assert.Null(hold.Response);
  }

  [Fact]
  public void J11_FullRefreshSchedulerOffersAndClaimsADueFrame() {
    // Refresh falls due once 4000 has passed, counted inclusively: 14000 minus 10000 is due, and
    // 13999 is not.
    Assert.True(ClockEvidence.RefreshDue(14000, 10000));
    Assert.False(ClockEvidence.RefreshDue(13999, 10000));
    // The second value must be strictly below the lease end: 5999 is valid, but 6000 with an end
    // of 6000 is not.
    Assert.True(ClockEvidence.LeaseValid(5000, 5999, 6000));
    Assert.False(ClockEvidence.LeaseValid(5000, 6000, 6000));
    Frame pending = null, frame = Given.Frame(new Target(), "f1", 2500);
    long capture = 0;
    // The frame, captured at 2500, is eligible at 3000 with every optional input null or zero.
    Assert.True(ClockEvidence.FullRefreshScheduler.Eligible(frame, true, false, 0, 3000, true,
      null, 0, 0, null, null, null, Given.Bounds, null));
    Assert.True(ClockEvidence.FullRefreshScheduler.Offer(ref pending, frame, true, 3000, capture));
    // Claim hands back the offered frame and writes its capture time of 2500 into capture.
    Assert.Same(frame, ClockEvidence.FullRefreshScheduler.Claim(ref pending, null, true, ref capture, true));
    Assert.Equal(2500, capture);
  }

  [Fact]
  public void J12_ClockProofCalibratesLeasesSuspendsAndResets() {
    ClockProof proof = Calibrated();
    // At 1500 the lease, which runs until 2000, is still open.
    Assert.True(proof.Publication(proof.Version, 1500));
    // Expire at the lease end itself, 2000, gives SUSPEND.
    Assert.Equal(ProofDecision.SUSPEND, proof.Expire(2000));
    Assert.True(proof.Suspend());
    Assert.Equal(ProofState.SUSPENDED, proof.State);
    Assert.False(proof.Publication(proof.Version, 1500));
    // A suspended proof gives EXPIRED at 9000. After HardReset the state returns to NONE, and
    // Expire gives DROP.
    Assert.Equal(ProofDecision.EXPIRED, proof.Expire(9000));
    proof.HardReset();
    Assert.Equal(ProofState.NONE, proof.State);
    Assert.Equal(ProofDecision.DROP, proof.Expire(1500));
  }

  [Fact]
  public void J13_ReaderProcessFindsTheReaderUpTheParentChain() {
    // The parent chain is 30, 20, 10, 1, and the reader is 10. From 30 the walk reaches 10, so the
    // process is owned. From 1 it finds no parent entry, so it is not owned.
    var probe = new MapProbe { First = new Dictionary<uint, uint> { { 30, 20 }, { 20, 10 }, { 10, 1 } } };
    bool owned; long birth;
    Assert.True(AncestryEvidence.ReaderProcess(30, 10, 0, 500, probe, out owned, out birth));
    Assert.True(owned);
    Assert.True(AncestryEvidence.ReaderProcess(1, 10, 0, 500, probe, out owned, out birth));
    Assert.False(owned);
    // A birth of 0 matches 500, while 600 against 500 does not.
    Assert.True(AncestryEvidence.TargetBirthMatches(0, 500));
    Assert.False(AncestryEvidence.TargetBirthMatches(600, 500));
  }

  [Fact]
  public void J14_FrameCaptureDescribesTheFrame() {
    // Capture reports the window handle as the decimal string 77, and the image size from Bounds
    // (1000 by 500), not from the one-byte PNG.
    Frame frame = Given.Frame(new Target { Handle = new IntPtr(77) }, "f1", 100);
    Dictionary<string, object> capture = frame.Capture();
    Assert.Equal("77", capture["window_id"]);
    Assert.Equal("f1", capture["frame_id"]);
    Assert.Equal("image_pixels", capture["coordinate_basis"]);
    Assert.Equal(1000, capture["image_width"]);
    Assert.Equal(500, capture["image_height"]);
  }

  internal static Target Window() {
    // Fixed values, so keys built from two calls can be compared.
    return new Target { Handle = new IntPtr(5), Pid = 9, ProcessStart = 100 };
  }

  [Fact]
  public void J15_RecommendationSourceKeyDependsOnlyOnTheSeedAndInputs() {
    // The seed is 64 lowercase characters; RuleTests shows that uppercase ones make DecodeSeed
    // throw.
    byte[] seed = RecommendationSourceIdentity.DecodeSeed(new string('a', 64));
    var one = new RecommendationSourceIdentity();
    var two = new RecommendationSourceIdentity();
    one.ConfigureSeed(seed); two.ConfigureSeed(seed);
    string key = one.Key(Window(), Given.Bounds, new string('b', 64), false);
    Assert.True(RecommendationSourceIdentity.FullHash(key));
    // Two identities with the same seed give the same key for the same window, bounds and hash.
    Assert.Equal(key, two.Key(Window(), Given.Bounds, new string('b', 64), false));
  }

  [Fact]
  public void J16_ReaderQaCountsAndExportsReasons() {
    var qa = new ReaderQa(true);
    qa.Record(ReaderReason.ROI_BOUNDS); qa.Record(ReaderReason.ROI_BOUNDS);
    string snapshot = qa.Snapshot();
    // The snapshot starts with QA1, then LATEST with the last reason, then a NAME=count pair per
    // reason. Reason 77 has no name and appears last as a number.
    Assert.StartsWith("QA1|LATEST=ROI_BOUNDS|ROI_CURRENT=0|ROI_MASK_CHANGED=0|ROI_BOUNDS=2|", snapshot);
    Assert.EndsWith("|77=0", snapshot);
    // A disabled ReaderQa exports the empty string.
    Assert.Equal("", new ReaderQa(false).Snapshot());
  }

  [Fact]
  public void J17_OcrThreadBudget() {
    // The budget halves the count but never goes below one: 8 gives 4, 4 gives 2, and both 1 and 0
    // give 1.
    Assert.Equal(new[] { 4, 2, 1, 1 }, Array.ConvertAll(new[] { 8, 4, 1, 0 }, OcrThreadBudget.Full));
  }

  [Fact]
  public void J18_FullWorkerStartupTracksOneAttempt() {
    var startup = new FullWorkerStartup();
    object worker = new object(), token = startup.Begin(1000);
    // Bind needs the token from Begin and takes only one worker. After the first bind, a different
    // worker is refused.
    Assert.False(startup.Bind(new object(), worker));
    Assert.True(startup.Bind(token, worker));
    Assert.False(startup.Bind(token, new object()));
    // Begun at 1000, the attempt counts as expired at 21000, which is 20000 later. Complete at
    // 20999 still succeeds, and the worker is no longer active afterward.
    Assert.True(startup.Expired(worker, 21000));
    Assert.True(startup.Complete(worker, 20999));
    Assert.False(startup.Active(worker));
  }

  [Fact]
  public void J19_FullWorkerWarmupBecomesReady() {
    var warmup = new FullWorkerWarmup();
    object process = new object();
    Assert.True(warmup.Due(0));
    warmup.Begin(process, 0);
    Assert.False(warmup.Due(0));
    // While one warmup is running, a second Begin throws.
    Assert.Throws<InvalidOperationException>(() => warmup.Begin(new object(), 0));
    Assert.True(warmup.Complete(process, 100));
    Assert.True(warmup.Ready(process));
  }

  [Fact]
  public void J20_FirstFullReadNeedsAStrictlyGreaterContext() {
    var allowance = new FirstFullReadAllowance();
    object worker = new object();
    allowance.Bind(worker);
    // A first read is allowed at context 3, but not a second one while it is open.
    object token = allowance.Begin(worker, 3, 0);
    Assert.NotNull(token);
    Assert.Null(allowance.Begin(worker, 4, 0));
    allowance.End(worker, token);
    // After End, the next read needs a context above 3: 3 is refused and 4 is allowed.
    Assert.Null(allowance.Begin(worker, 3, 0));
    Assert.NotNull(allowance.Begin(worker, 4, 0));
  }

  [Fact]
  public void J21_StartupFrameIsReplacedByANewerIdenticalCapture() {
    var target = new Target();
    // Both frames have content hash C, so the newer capture at 200 matches the older one.
    Frame old = Given.Frame(target, "f1", 100), fresh = Given.Frame(target, "f2", 200);
    Frame frame = old, inflight = old;
    Assert.True(StartupFrameReplacement.TryReplace(ref frame, ref inflight, fresh,
      true, true, true, new ClockProof(), 300));
    // TryReplace updates both the current frame and the in-flight reference.
    Assert.Same(fresh, frame);
    Assert.Same(fresh, inflight);
  }

  [Fact]
  public void J22_MemoScopeSkipsTheResetForTheSameFrame() {
    var scope = new FullWorkerMemoScope();
    object worker = new object();
    Frame frame = Given.Frame(Window(), "f1", 100);
    int resets = 0;
    // The reset runs for the first Establish and for a new generation, but not when the same
    // worker, frame and generation repeat.
    Assert.True(scope.Establish(worker, frame, 1, () => ++resets > 0));
    Assert.True(scope.Establish(worker, frame, 1, () => ++resets > 0));
    Assert.Equal(1, resets);
    Assert.True(scope.Establish(worker, frame, 2, () => ++resets > 0));
    Assert.Equal(2, resets);
  }

  [Fact]
  public void J23_ReaderStatusReasonsAreNormalized() {
    // An unknown reason normalizes to none. A null reason and foo therefore do not count as a
    // change, while processing against null does.
    Assert.Equal("none", ReaderStatusReason.Normalize("foo"));
    Assert.False(ReaderStatusReason.Changed("ok", null, "ok", "foo"));
    Assert.True(ReaderStatusReason.Changed("ok", "processing", "ok", null));
    // GuardReason maps this guard message to covered_window.
    Assert.Equal("covered_window",
      ReaderStatusReason.GuardReason("Active content is covered; move covering windows aside"));
  }

  [Fact]
  public void J24_CueIsPublishedAfterItsWatchingAction() {
    var order = new List<string>();
    // The watching action runs before the cue. If it throws, the exception reaches the caller and
    // the cue is not published, so the count stays at 2.
    DesktopCuePublication.Publish(() => order.Add("watch"), () => order.Add("cue"));
    Assert.Equal(new[] { "watch", "cue" }, order);
    Assert.Throws<InvalidOperationException>(() => DesktopCuePublication.Publish(
      () => { throw new InvalidOperationException(); }, () => order.Add("cue")));
    Assert.Equal(2, order.Count);
  }

  [Fact]
  public void J25_FullResponseDiagnosesOncePerCodePerWorker() {
    var diagnostics = new FullResponseDiagnostics();
    object worker = new object();
    // A capture age of 4500 falls in the 4 to 5 band.
    FullResponseCode code = FullResponseDiagnostics.CaptureAge(0, 4500).Value;
    Assert.Equal(FullResponseCode.READER_FULL_CAPTURE_4_5, code);
    // Each code is issued once per worker, and a new worker can issue it again.
    Assert.True(diagnostics.TryIssue(worker, code, true, true));
    Assert.False(diagnostics.TryIssue(worker, code, true, true));
    Assert.True(diagnostics.TryIssue(new object(), code, true, true));
    // With a false flag, stale_scope maps to the scope code; RuleTests shows that a true flag maps
    // it to the frame code.
    Assert.Equal(FullResponseCode.READER_FULL_SCOPE, FullResponseDiagnostics.Classify("stale_scope", false));
  }

  [Fact]
  public void J26_CaptureEncodingMemoCachesOneEncodingPerEpoch() {
    var pixels = GCHandle.Alloc(new byte[12], GCHandleType.Pinned);
    try {
      // The buffer holds 2 rows by 2 pixels at 3 bytes each, so the stride is 6 and the buffer is
      // 12 bytes.
      string key = CaptureEncodingMemo.Pixels24(2, 2, 6, pixels.AddrOfPinnedObject());
      var memo = new CaptureEncodingMemo();
      int encodes = 0;
      var first = memo.Get(memo.Version, key, () => { encodes++; return new byte[] { 1, 2 }; });
      // The second Get returns the cached encoding for the same version and key without calling
      // its factory.
      Assert.Same(first, memo.Get(memo.Version, key, () => { encodes++; return new byte[] { 3 }; }));
      Assert.Equal(1, encodes);
      // Hash is the content hash with its dashes removed and its letters in lower case.
      Assert.Equal(first.Hash, first.ContentHash.Replace("-", "").ToLowerInvariant());
    } finally { pixels.Free(); }
  }
}
