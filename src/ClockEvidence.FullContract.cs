/*
 * Checks a full recognition payload against a rule catalog. The response must not be marked
 * accessibility_only or ocr_reused, and must be ok with at least one cue or no_match with none.
 * Each cue must name a distinct catalog rule whose product ids equal the catalog set and carry one
 * to 32 evidence rows, each with a four-point box inside the bounds. The desktop flag makes ids
 * positive integers instead of strings and raises the cue cap from 26 to 128.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

static partial class ClockEvidence {
  internal static bool FullPayloadValid(
      Dictionary<string, object> response,
      Dictionary<string, HashSet<string>> catalog,
      bool desktop, Rectangle bounds) {
    if (response == null) return false;
    object earlyAccessibilityOnly, earlyReused;
    // These flags may be absent, but when present they must be the boolean false; any other value
    // rejects.
    if (response.TryGetValue("accessibility_only", out earlyAccessibilityOnly) &&
        (!(earlyAccessibilityOnly is bool) || (bool)earlyAccessibilityOnly))
      return false;
    if (response.TryGetValue("ocr_reused", out earlyReused) &&
        (!(earlyReused is bool) || (bool)earlyReused))
      return false;
    object[] cues = Wire.Get(response, "cues") as object[];
    if (catalog == null || cues == null ||
        cues.Length > (desktop ? 128 : 26)) return false;
    string status = Wire.Text(response, "status");
    if (status != "ok" && status != "no_match") return false;
    if ((status == "ok" && cues.Length == 0) ||
        (status == "no_match" && cues.Length != 0)) return false;
    var rules = new HashSet<string>();
    foreach (object rawCue in cues) {
      var cue = rawCue as Dictionary<string, object>;
      if (cue == null) return false;
      string rule = Wire.Text(cue, "rule_id");
      object[] ids = Wire.Get(cue, "product_ids") as object[];
      object[] evidence = Wire.Get(cue, "evidence") as object[];
      HashSet<string> expected;
      if (string.IsNullOrEmpty(rule) || !rules.Add(rule) ||
          !catalog.TryGetValue(rule, out expected) || expected.Count == 0 ||
          ids == null || ids.Length == 0 || ids.Length > 20000 ||
          evidence == null || evidence.Length == 0 ||
          evidence.Length > 32) return false;
      var copied = new HashSet<string>();
      foreach (object id in ids) {
        // Desktop ids become decimal strings so they compare with catalog entries; e.g. 42 and 42L
        // both become "42", and a repeat rejects.
        if (desktop) {
          if (!(id is int || id is long) || Convert.ToInt64(id) <= 0 ||
              !copied.Add(Convert.ToInt64(id).ToString()))
            return false;
        } else if (!(id is string) || !copied.Add((string)id)) {
          return false;
        }
      }
      // The ids must equal the catalog set exactly, not merely fall within it.
      if (!copied.SetEquals(expected)) return false;
      foreach (object rawEvidence in evidence) {
        var row = rawEvidence as Dictionary<string, object>;
        if (row == null) return false;
        string text = Wire.Text(row, "text");
        string source = Wire.Text(row, "source");
        object[] box = Wire.Get(row, "box") as object[];
        if (text == null || text.Length > 8192 ||
            (source != "ocr" && source != "uia") || box == null ||
            box.Length != 4) return false;
        // Starting the minimums at the bounds size and the maximums at zero lets the four points
        // narrow them to the box's true extent.
        double minX = bounds.Width, maxX = 0, minY = bounds.Height, maxY = 0;
        foreach (object point in box) {
          object[] pair = point as object[];
          if (pair == null || pair.Length != 2) return false;
          for (int n = 0; n < 2; n++)
            if (!(pair[n] is int || pair[n] is long || pair[n] is float ||
                  pair[n] is double || pair[n] is decimal)) return false;
          double x = Convert.ToDouble(pair[0]), y = Convert.ToDouble(pair[1]);
          if (double.IsNaN(x) || double.IsInfinity(x) ||
              double.IsNaN(y) || double.IsInfinity(y) ||
              x < 0 || y < 0 || x > bounds.Width || y > bounds.Height)
            return false;
          minX = Math.Min(minX, x); maxX = Math.Max(maxX, x);
          minY = Math.Min(minY, y); maxY = Math.Max(maxY, y);
        }
        // The points must span a positive width and height, so a box whose points share one x or
        // one y fails.
        if (maxX <= minX || maxY <= minY) return false;
      }
    }
    object identity = Wire.Get(response, "identity");
    if (identity != null) {
      var packet = identity as Dictionary<string, object>;
      if (packet == null ||
          !true.Equals(Wire.Get(packet,
            "manual_confirmation_required"))) return false;
      foreach (string field in new[] { "name", "phone" }) {
        object value = Wire.Get(packet, field);
        // A name may have up to 256 characters and a phone up to 64, and either may be missing or
        // null.
        if (value != null && !(value is string &&
            ((string)value).Length <= (field == "name" ? 256 : 64)))
          return false;
      }
    }
    return true;
  }
}
