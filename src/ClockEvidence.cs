/*
 * Validates clock-box and non-clock-box geometry from recognition responses, compares two
 * calibration responses, and fingerprints images with SHA-256 after blanking the clock masks.
 * Boxes is the single geometry gate. Corresponds, Union and HashPixels pack rectangles into
 * wire-shaped lists and run them back through it, so every path applies the same limits. Hash
 * decodes PNG bytes and passes the pixels through MaskedHash to HashPixels, which hashes a size
 * header and then each row with its masked spans zeroed. The timing helpers compare millisecond
 * ticks supplied by the caller.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

static partial class ClockEvidence {
  // A refresh is due once four seconds have passed since the capture.
  internal static bool RefreshDue(long now, long captured) {
    // Requires now to be no earlier than captured, so a clock that goes backwards never makes a
    // refresh due; e.g. captured 10000 gives true at now 14000 and false at 13999.
    return now >= captured && now - captured >= 4000;
  }

  /// <summary>
  /// The lease holds only for a non-negative capture taken less than one second before now, and
  /// only while now is still before priorLease; e.g. captured 5000 and priorLease 6000 are valid at
  /// now 5999 but not at 6000.
  /// </summary>
  internal static bool LeaseValid(long captured, long now, long priorLease) {
    return captured >= 0 && now >= captured && now - captured < 1000 &&
      now < priorLease;
  }

  /// <summary>
  /// Equality is by index, so callers should pass sets already sorted by Boxes; a null on either
  /// side is never equal, not even null against null.
  /// </summary>
  internal static bool Equal(Rectangle[] a, Rectangle[] b) {
    if (a == null || b == null || a.Length != b.Length) return false;
    for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
    return true;
  }

  /// <summary>
  /// Containment is also by index: each outer box must fully contain the inner box at the same
  /// position, and both arrays must have the same length.
  /// </summary>
  internal static bool Contains(Rectangle[] outer, Rectangle[] inner) {
    if (outer == null || inner == null || outer.Length != inner.Length)
      return false;
    for (int i = 0; i < outer.Length; i++)
      if (!outer[i].Contains(inner[i])) return false;
    return true;
  }

  /// <summary>
  /// Two calibration responses carry the same decision when they share an ok or no_match status,
  /// both demand manual identity confirmation, map the same rules to the same product sets, and
  /// hold the same identity name and phone.
  /// </summary>
  internal static bool CalibrationDecisionsEqual(
      Dictionary<string, object> a,
      Dictionary<string, object> b) {
    if (a == null || b == null ||
        (Wire.Text(a, "status") != "ok" &&
         Wire.Text(a, "status") != "no_match") ||
        Wire.Text(a, "status") != Wire.Text(b, "status") ||
        !true.Equals(Wire.Get(a,
          "identity_manual_confirmation_required")) ||
        !true.Equals(Wire.Get(b,
          "identity_manual_confirmation_required")))
      return false;
    // One rule-to-ids map per response; index 0 holds a and index 1 holds b.
    var byRepresentation = new Dictionary<string,
      HashSet<string>>[2];
    int rep = 0;
    foreach (var response in new[] { a, b }) {
      var cues = Wire.Get(response, "cues") as object[];
      // At most 128 cues per response and 20000 ids per cue bound the work; a repeated rule id, an
      // empty id list or a non-dictionary cue rejects the whole comparison.
      if (cues == null || cues.Length > 128) return false;
      var rules = new Dictionary<string, HashSet<string>>(
        StringComparer.Ordinal);
      foreach (var rawCue in cues) {
        var cue = rawCue as Dictionary<string, object>;
        if (cue == null) return false;
        string rule = Wire.Text(cue, "rule_id");
        var rawIds = Wire.Get(cue, "product_ids") as object[];
        if (string.IsNullOrEmpty(rule) || rules.ContainsKey(rule) ||
            rawIds == null || rawIds.Length == 0 || rawIds.Length > 20000)
          return false;
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (object raw in rawIds) {
          // Ids are tagged by type so the string "5" and the number 5 stay distinct, while int 5
          // and long 5 both become the n: form and match; any other type, such as a double,
          // rejects.
          string id = raw is string ? "s:" + ((string)raw) :
            (raw is int || raw is long) ?
              "n:" + Convert.ToInt64(raw).ToString(
                System.Globalization.CultureInfo.InvariantCulture) : null;
          if (id == null || !ids.Add(id)) return false;
        }
        rules.Add(rule, ids);
      }
      byRepresentation[rep++] = rules;
    }
    // Equal rule counts plus every rule of a found in b with an equal id set make the two maps
    // equal regardless of cue order.
    if (byRepresentation[0].Count != byRepresentation[1].Count) return false;
    foreach (var pair in byRepresentation[0])
      if (!byRepresentation[1].TryGetValue(pair.Key, out HashSet<string> ids) ||
          !pair.Value.SetEquals(ids)) return false;
    object oldIdentity = Wire.Get(a, "identity");
    object newIdentity = Wire.Get(b, "identity");
    // A missing identity counts as equal only when it is missing on both sides.
    if (oldIdentity == null || newIdentity == null)
      return oldIdentity == null && newIdentity == null;
    var oi = oldIdentity as Dictionary<string, object>;
    var ni = newIdentity as Dictionary<string, object>;
    if (oi == null || ni == null ||
        !true.Equals(Wire.Get(oi,
          "manual_confirmation_required")) ||
        !true.Equals(Wire.Get(ni,
          "manual_confirmation_required")))
      return false;
    foreach (var key in new[] { "name", "phone" }) {
      object x = Wire.Get(oi, key), y = Wire.Get(ni, key);
      // Name and phone must each be null or a string, and must be equal by value across the two
      // responses.
      if (x != null && !(x is string) || y != null && !(y is string) ||
          !Equals(x, y)) return false;
    }
    return true;
  }

  // Both box sets must be valid, and every original clock box must match
  // exactly one observed box within eight pixels on each edge.
  internal static bool Corresponds(Rectangle[] original,
      Rectangle[] observed, Rectangle bounds) {
    if (original == null || observed == null ||
        original.Length != observed.Length) return false;
    // Each set is revalidated through Boxes as left, top, right, bottom lists, so a set that is
    // empty, has more than two boxes, overlaps itself or leaves the bounds fails here.
    foreach (var set in new[] { original, observed }) {
      var boxes = new object[set.Length];
      for (int j = 0; j < set.Length; j++)
        boxes[j] = new object[] { set[j].Left, set[j].Top,
          set[j].Right, set[j].Bottom };
      if (Boxes(new Dictionary<string, object> {
          { "status", "ok" }, { "clock_boxes", boxes } }, bounds) == null)
        return false;
    }
    // used counts how many original boxes claim each observed box, so two originals that match the
    // same observed box fail on the second claim.
    int[] used = new int[observed.Length];
    foreach (Rectangle rect in original) {
      int count = 0, last = -1;
      for (int j = 0; j < observed.Length; j++) {
        Rectangle candidate = observed[j];
        // e.g. original (10,10,110,30) matches observed (15,4,118,38), because the edge
        // differences 5, 6, 8 and 8 are each within 8.
        if (Math.Abs(rect.Left - candidate.Left) <= 8 &&
            Math.Abs(rect.Top - candidate.Top) <= 8 &&
            Math.Abs(rect.Right - candidate.Right) <= 8 &&
            Math.Abs(rect.Bottom - candidate.Bottom) <= 8) {
          count++; last = j;
          if (count > 1) return false;
        }
      }
      if (count != 1 || ++used[last] != 1) return false;
    }
    return true;
  }

  /// <summary>
  /// Merges paired boxes index by index into their bounding union, but only when every edge pair is
  /// within 8 pixels; the result goes back through Boxes, so a union wider than 320, taller than
  /// 48, outside the bounds or overlapping its neighbour yields null.
  /// </summary>
  internal static Rectangle[] Union(Rectangle[] a, Rectangle[] b,
      Rectangle bounds) {
    if (a == null || b == null || a.Length != b.Length) return null;
    var values = new object[a.Length];
    for (int i = 0; i < a.Length; i++) {
      if (Math.Abs(a[i].Left - b[i].Left) > 8 ||
          Math.Abs(a[i].Top - b[i].Top) > 8 ||
          Math.Abs(a[i].Right - b[i].Right) > 8 ||
          Math.Abs(a[i].Bottom - b[i].Bottom) > 8) return null;
      Rectangle u = Rectangle.Union(a[i], b[i]);
      values[i] = new object[] { u.Left, u.Top, u.Right, u.Bottom };
    }
    return Boxes(new Dictionary<string, object> {
        { "status", "ok" }, { "clock_boxes", values } }, bounds);
  }

  // Non-clock boxes must be valid geometry inside the bounds and stay clear
  // of every clock mask.
  internal static bool ClearOfRows(Rectangle[] masks,
      Dictionary<string, object> response, Rectangle bounds) {
    // A missing or non-array nonclock_boxes returns false, so callers that treat the field as
    // optional must check for it first.
    object raw = Wire.Get(response, "nonclock_boxes");
    object[] boxes = raw as object[];
    if (boxes == null || boxes.Length > 4096) return false;
    foreach (object item in boxes) {
      object[] b = item as object[];
      if (b == null || b.Length != 4) return false;
      var v = new double[4];
      for (int i = 0; i < 4; i++) {
        // Unlike clock boxes, these coordinates may be fractional; only finite, non-negative
        // numbers pass.
        if (!(b[i] is int) && !(b[i] is long) && !(b[i] is double) &&
            !(b[i] is decimal)) return false;
        try { v[i] = Convert.ToDouble(b[i]); } catch { return false; }
        if (double.IsNaN(v[i]) || double.IsInfinity(v[i]) || v[i] < 0)
          return false;
      }
      // Boxes are left, top, right, bottom relative to the bounds size; bounds.X and bounds.Y play
      // no part.
      if (v[0] >= v[2] || v[1] >= v[3] ||
          v[2] > bounds.Width || v[3] > bounds.Height) return false;
      // Strict comparisons mean a box that only touches a mask edge counts as clear; e.g. a mask
      // right of 110 and a box left of 110 do not overlap.
      foreach (Rectangle mask in masks)
        if (mask.Left < v[2] && mask.Right > v[0] &&
            mask.Top < v[3] && mask.Bottom > v[1]) return false;
    }
    return true;
  }

  // Validates one or two disjoint, whole-pixel clock boxes inside the bounds
  // and returns them sorted top to bottom, then left to right.
  internal static Rectangle[] Boxes(Dictionary<string, object> response,
                                    Rectangle bounds) {
    // no_match must still carry clock boxes; any other status yields null.
    string status = Wire.Text(response, "status");
    if (status != "ok" && status != "no_match") return null;
    object raw = Wire.Get(response, "clock_boxes");
    if (!(raw is object[]) || ((object[])raw).Length == 0 ||
        ((object[])raw).Length > 2) return null;
    var result = new List<Rectangle>();
    long area = 0;
    foreach (object item in (object[])raw) {
      var coords = item as object[];
      if (coords == null || coords.Length != 4) return null;
      var values = new int[4];
      for (int i = 0; i < 4; i++) {
        if (!(coords[i] is int) && !(coords[i] is long) &&
            !(coords[i] is double) && !(coords[i] is decimal)) return null;
        double d;
        try { d = Convert.ToDouble(coords[i]); }
        catch { return null; }
        // Coordinates must be whole numbers from 0 to 8192 before the int cast, so 12.0 passes,
        // 12.5 fails and the cast cannot overflow.
        if (double.IsNaN(d) || double.IsInfinity(d) || d != Math.Floor(d) ||
            d < 0 || d > 8192) return null;
        values[i] = (int)d;
      }
      var r = Rectangle.FromLTRB(values[0], values[1], values[2], values[3]);
      // Each box is capped at 320 wide by 48 high and must end within the bounds size.
      if (r.Width <= 0 || r.Height <= 0 || r.Width > 320 ||
          r.Height > 48 || r.Right > bounds.Width ||
          r.Bottom > bounds.Height) return null;
      // Boxes may not overlap, but two boxes that share only an edge pass, because IntersectsWith
      // needs an overlap of positive area.
      foreach (Rectangle prior in result)
        if (prior.IntersectsWith(r)) return null;
      area += (long)r.Width * r.Height;
      result.Add(r);
    }
    // The clock boxes together may cover at most 1% of the bounds; e.g. 1000 by 500 bounds allow
    // 5000 square pixels, so a single 320 by 16 box (5120) fails.
    if (area * 100 > (long)bounds.Width * bounds.Height) return null;
    // Sorting gives the canonical order that Equal, Corresponds and Union rely on when they pair
    // boxes by index.
    result.Sort((a, b) => a.Y == b.Y ? a.X.CompareTo(b.X) : a.Y.CompareTo(b.Y));
    return result.ToArray();
  }

  // Hash original pixels outside validated clock masks, preserving the masked
  // area size and position in the image.
  internal static string Hash(byte[] png, Rectangle[] boxes) {
    // With null boxes the encoded PNG bytes are hashed as they are, so this digest is not
    // comparable with a masked pixel hash.
    if (boxes == null) {
      using (var sha = SHA256.Create())
        return BitConverter.ToString(sha.ComputeHash(png));
    }
    // A non-null box array always takes the pixel path, and HashPixels throws ArgumentException
    // for an empty array or for masks that fail Boxes.
    using (var raw = new MemoryStream(png))
    using (var image = new Bitmap(raw)) return MaskedHash(image, boxes);
  }

  internal static string MaskedHash(Bitmap image, Rectangle[] boxes) {
    // Dimensions over 8192 are rejected before any lock is taken.
    if (image == null || image.Width > 8192 || image.Height > 8192)
      throw new ArgumentException("Invalid pixel dimensions");
    // Locking as 32-bit ARGB makes the hashed bytes independent of the source pixel format;
    // UnlockBits in finally releases the lock even when validation throws.
    var data = image.LockBits(new Rectangle(0, 0, image.Width, image.Height),
      ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
    try {
      return HashPixels(image.Width, image.Height, data.Stride,
        data.Scan0, boxes);
    } finally { image.UnlockBits(data); }
  }

  // Pure hash of a caller-owned BGRA buffer. Scan0 and Stride are explicit so
  // contiguous and padded layouts are separately testable.
  internal static string HashPixels(int width, int height, int stride,
      IntPtr scan0, Rectangle[] boxes) {
    // Exactly one or two masks are required, so this path never hashes pixels without a mask.
    if (width <= 0 || height <= 0 || width > 8192 || height > 8192 ||
        scan0 == IntPtr.Zero || boxes == null || boxes.Length == 0 ||
        boxes.Length > 2) throw new ArgumentException("Invalid pixel layout");
    // checked guards the row byte count; the stride may be negative for bottom-up layouts, so only
    // its magnitude has to cover a full row.
    int rowBytes = checked(width * 4);
    if (Math.Abs((long)stride) < rowBytes) throw new ArgumentException(
      "Invalid pixel stride");
    object[] wireBoxes = new object[boxes.Length];
    for (int i = 0; i < boxes.Length; i++) {
      Rectangle r = boxes[i];
      // Each mask must first lie inside the pixel area; Boxes then applies the size, overlap and
      // 1% area rules.
      if (r.X < 0 || r.Y < 0 || r.Width <= 0 || r.Height <= 0 ||
          (long)r.X + r.Width > width || (long)r.Y + r.Height > height)
        throw new ArgumentException("Invalid pixel mask");
      wireBoxes[i] = new object[] { r.Left, r.Top, r.Right, r.Bottom };
    }
    if (Boxes(new Dictionary<string, object> {
        { "status", "ok" }, { "clock_boxes", wireBoxes } },
        new Rectangle(0, 0, width, height)) == null)
      throw new ArgumentException("Invalid pixel masks");
    using (var sha = SHA256.Create()) {
      // The header binds width and height into the digest, so the same bytes in a different shape
      // hash differently; bytes 6 to 9 take the width and bytes 10 to 13 the height, least
      // significant byte first.
      var header = new byte[] { 69, 80, 82, 80, 88, 1, 0, 0, 0, 0, 0, 0,
                                0, 0 };
      for (int i = 0; i < 4; i++) {
        header[6 + i] = (byte)(width >> (i * 8));
        header[10 + i] = (byte)(height >> (i * 8));
      }
      sha.TransformBlock(header, 0, header.Length, header, 0);
      var row = new byte[rowBytes];
      for (int y = 0; y < height; y++) {
        // Row y starts at scan0 plus y times stride, and checked arithmetic throws on a bad stride
        // or pointer instead of wrapping.
        long rowOffset = checked((long)y * stride);
        Marshal.Copy(new IntPtr(checked(scan0.ToInt64() + rowOffset)), row,
          0, rowBytes);
        // Masked spans are zeroed only in the row copy, so the caller's buffer is unchanged, and
        // the row keeps its full length so mask size and position still shape the hash.
        foreach (var mask in boxes)
          if (y >= mask.Top && y < mask.Bottom)
            Array.Clear(row, mask.Left * 4, mask.Width * 4);
        sha.TransformBlock(row, 0, row.Length, row, 0);
      }
      sha.TransformFinalBlock(new byte[0], 0, 0);
      // The digest comes back as uppercase hex pairs joined by hyphens, as BitConverter formats
      // it.
      return BitConverter.ToString(sha.Hash);
    }
  }

}
