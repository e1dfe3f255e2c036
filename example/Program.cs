/*
 * Runs one calibration round as the reader does: parses a recognition response, validates its
 * clock boxes against the capture's size, checks the non-clock boxes, fingerprints the capture
 * with the clock masks blanked, and calibrates a clock proof with the result.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Web.Script.Serialization;

internal static class Program {
  static int Main(string[] args) {
    if (args.Length != 2) {
      Console.Error.WriteLine("usage: Example response.json capture.png");
      return 2;
    }
    string body = File.ReadAllText(args[0]);
    var response = new JavaScriptSerializer().DeserializeObject(body) as
      Dictionary<string, object>;
    byte[] png = File.ReadAllBytes(args[1]);
    Rectangle bounds;
    using (var stream = new MemoryStream(png))
    using (var image = new Bitmap(stream))
      bounds = new Rectangle(0, 0, image.Width, image.Height);
    Rectangle[] boxes = ClockEvidence.Boxes(response, bounds);
    if (boxes == null) {
      Console.WriteLine("clock boxes: invalid");
      return 1;
    }
    foreach (Rectangle box in boxes)
      Console.WriteLine("clock box: " + box.Left + "," + box.Top + "," +
        box.Right + "," + box.Bottom);
    if (Wire.Get(response, "nonclock_boxes") != null)
      Console.WriteLine("non-clock boxes clear: " +
        ClockEvidence.ClearOfRows(boxes, response, bounds));
    string hash = ClockEvidence.Hash(png, boxes);
    Console.WriteLine("masked hash: " + hash);
    long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    var proof = new ClockProof();
    proof.Calibrate(boxes, bounds, hash, body, Wire.Text(response, "status"),
      now, now + 1000);
    Console.WriteLine("proof: " + proof.State + ", publication: " +
      proof.Publication(proof.Version, now));
    return 0;
  }
}
