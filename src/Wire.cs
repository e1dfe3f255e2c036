/*
 * Reads fields of wire objects as JavaScriptSerializer.DeserializeObject shapes them: objects as
 * Dictionary<string,object>, arrays as object[]. A missing object or key reads as null, and Text
 * gives a value only when it is a string.
 */
using System.Collections.Generic;

internal static class Wire {
  internal static object Get(Dictionary<string, object> d, string key) {
    object value;
    return d != null && d.TryGetValue(key, out value) ? value : null;
  }

  internal static string Text(Dictionary<string, object> d, string key) {
    return Get(d, key) as string;
  }
}
