/*
 * Builds a per-player map of on/off flags from a settings file parsed by Transport.Parse,
 * rereading the file only when its last-write time changes. For starts every name in Names at
 * false, overlays the "default" section, then overlays every "accounts" entry whose key matches
 * the nickname or player id case-insensitively, so a later match wins. Only boolean values under
 * listed names are copied.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace SpectreEasy {
// Client features are read from a settings file. Every feature defaults to off. The "default"
// section and each matching entry under "accounts" must name every key they enable.
public sealed class ClientFeatures {
  public static readonly string[] Names = { "udpNative", "nativeMotion", "pawnEngine" };
  private readonly string file;
  private readonly object gate = new object();
  private Dictionary<string, object> data;
  private DateTime stamp = DateTime.MinValue;
  public ClientFeatures(string file) { this.file = file; }
  private static void Apply(Dictionary<string, object> result, object values) {
    var map = values as Dictionary<string, object>;
    if (map == null) return;
    foreach (var name in Names) {
      object value;
      if (map.TryGetValue(name, out value) && value is bool) result[name] = value;
    }
  }
  public Dictionary<string, object> For(string playerId, string nickname) {
    var result = new Dictionary<string, object>();
    foreach (var name in Names) result[name] = false;
    Dictionary<string, object> local;
    DateTime changed;
    lock (gate) {
      try {
        changed = File.Exists(file) ? File.GetLastWriteTimeUtc(file) : DateTime.MinValue;
        if (changed != stamp) {
          // The stamp is updated before parsing, so a file that fails to parse leaves data null
          // and all flags off until its write time changes again.
          stamp = changed; data = null;
          if (changed != DateTime.MinValue) data = Transport.Parse(File.ReadAllText(file));
        }
      } catch {
        data = null;
      }
      // The reference is copied under the lock so the overlay below reads one stable map while
      // another call may replace data.
      local = data;
    }
    if (local == null) return result;
    object values;
    if (local.TryGetValue("default", out values)) Apply(result, values);
    if (local.TryGetValue("accounts", out values) && values is Dictionary<string, object>) {
      foreach (var item in (Dictionary<string, object>)values) {
        if (string.Equals(item.Key, nickname, StringComparison.OrdinalIgnoreCase)
            || string.Equals(item.Key, playerId, StringComparison.OrdinalIgnoreCase))
          Apply(result, item.Value);
      }
    }
    return result;
  }
}
}
