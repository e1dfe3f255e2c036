/*
 * What the tests hand the library, made as its caller makes it: wire objects parsed from JSON by
 * JavaScriptSerializer, PNG captures drawn with System.Drawing, frames of one target, and a probe
 * that answers from a parent map and a table of births.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Web.Script.Serialization;

internal static class Given {
  internal static readonly Rectangle Bounds = new Rectangle(0, 0, 1000, 500);
  internal static readonly Rectangle[] Mask = { Rectangle.FromLTRB(10, 10, 110, 30) };

  // Single quotes stand for double quotes, so the JSON reads inline.
  internal static Dictionary<string, object> Json(string text) {
    return (Dictionary<string, object>)new JavaScriptSerializer()
      .DeserializeObject(text.Replace('\'', '"'));
  }

  // A 400 by 300 capture with a gradient, and one pixel painted where the caller asks.
  internal static byte[] Png(int x = -1, int y = -1) {
    using (var image = new Bitmap(400, 300, PixelFormat.Format32bppArgb)) {
      for (int i = 0; i < 400; i++)
        for (int j = 0; j < 300; j++)
          image.SetPixel(i, j, Color.FromArgb(255, i % 256, j % 256, 7));
      if (x >= 0) image.SetPixel(x, y, Color.Red);
      using (var stream = new MemoryStream()) {
        image.Save(stream, ImageFormat.Png);
        return stream.ToArray();
      }
    }
  }

  internal static Frame Frame(Target target, string id, long tick,
      Rectangle[] boxes = null, string contentHash = "C") {
    return new Frame { Target = target, Id = id, Tick = tick, Captured = tick,
      Generation = 1, Scope = "s", Practice = "p", Context = 4, Hash = "h",
      ContentHash = contentHash, Bounds = Bounds, ClockBoxes = boxes,
      Png = new byte[] { 1 } };
  }
}

internal sealed class MapProbe : IAncestryProbe {
  internal Dictionary<uint, uint> First, Second;
  internal Dictionary<uint, long> Births = new Dictionary<uint, long>();
  // A pid whose birth reads one higher on every read after the first.
  internal uint Reborn;
  int snapshots;

  public bool Snapshot(out Dictionary<uint, uint> parents, out long started) {
    parents = snapshots++ == 0 ? First : Second ?? First;
    started = 1000 + snapshots;
    return true;
  }

  public IAncestryProcess Pin(uint pid) {
    return Births.ContainsKey(pid) ? new Pinned(this, pid) : null;
  }

  sealed class Pinned : IAncestryProcess {
    readonly MapProbe probe; int reads;
    internal Pinned(MapProbe owner, uint pid) { probe = owner; Pid = pid; }
    public uint Pid { get; }
    public bool Read(out long birth) {
      birth = probe.Births[Pid] + (Pid == probe.Reborn && reads++ > 0 ? 1 : 0);
      return true;
    }
    public void Dispose() { }
  }
}
