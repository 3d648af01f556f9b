/*
 * Accepts live trace uploads from allow-listed players and appends each accepted one as a single
 * JSON line to a per-day, per-player file. Handle checks the allow list, the per-player interval
 * and the daily byte budget under one lock before looking at the body. The interval and budget are
 * therefore charged even when the body is later rejected as invalid. The allow list is re-statted
 * at most once per 5000 clock units and reread only when its write time changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SpectreEasy {
// On-disk store for bounded live collision diagnostics. Only player ids listed in the allow
// file may write. Fixed per-client intervals and a fixed daily byte cap; no unbounded trace
// memory or broadcast feed.
public sealed class LiveTraceStore {
  public const int MinIntervalMs = 900;
  public const int MaxEvents = 800;
  public const long DailyBytes = 96L * 1024 * 1024;
  private readonly string directory;
  private readonly string allowFile;
  private HashSet<string> allowed = new HashSet<string>(StringComparer.Ordinal);
  private DateTime allowedAt = DateTime.MinValue;
  private long allowedChecked;
  private readonly object gate = new object();
  /// <summary>
  /// Last accepted request time per player, in the same clock as MinIntervalMs.
  /// </summary>
  private readonly Dictionary<string, long> last = new Dictionary<string, long>();
  private readonly Dictionary<string, long> spent = new Dictionary<string, long>();
  private string spentDay = "";
  public LiveTraceStore(string directory, string allowFile) {
    this.directory = Path.GetFullPath(directory);
    this.allowFile = allowFile;
  }
  private static Reply Fail(int status, string error) {
    return new Reply(status, Transport.Json(new Dictionary<string, object>{{ "ok", false }, { "error", error }}));
  }
  private bool Allowed(string playerId, long now) {
    // Throttles file checks: with allowedChecked at 10000, calls up to 15000 reuse the cached set
    // without touching the disk.
    if (now - allowedChecked > 5000) {
      allowedChecked = now;
      try {
        DateTime changed = File.Exists(allowFile) ? File.GetLastWriteTimeUtc(allowFile) : DateTime.MinValue;
        if (changed != allowedAt) {
          var next = new HashSet<string>(StringComparer.Ordinal);
          if (changed != DateTime.MinValue) {
            foreach (var raw in File.ReadAllLines(allowFile)) {
              var id = raw.Trim();
              // Entries are trimmed, and blank lines, ids over 80 characters and lines starting
              // with "#" are skipped; matching is ordinal and case-sensitive.
              if (id.Length > 0 && id.Length <= 80 && !id.StartsWith("#")) next.Add(id);
            }
          }
          // The set is swapped only after a full read, so an IO error mid-read keeps the previous
          // list, and the unchanged allowedAt makes the next window retry.
          allowed = next;
          allowedAt = changed;
        }
      } catch (IOException) {
      } catch (UnauthorizedAccessException) {}
    }
    return allowed.Contains(playerId);
  }
  public Reply Handle(string playerId, string nickname, string body) {
    long now = Transport.Now();
    // The UTC day string drives both the budget reset and the storage folder name.
    var day = DateTime.UtcNow.ToString("yyyy-MM-dd");
    lock (gate) {
      if (!Allowed(playerId, now)) return Fail(403, "not_dev_account");
      long prior;
      // With prior 10000 and now 10800, 800 is under 900, so the request is refused; refused
      // requests do not move last forward.
      if (last.TryGetValue(playerId, out prior) && now - prior < MinIntervalMs)
        return Fail(429, "live_trace_rate_limited");
      // A new UTC day clears the budget for every player at once.
      if (spentDay != day) { spentDay = day; spent.Clear(); }
      spent.TryGetValue(playerId, out prior);
      // The budget counts body.Length characters against DailyBytes, summed over the day's
      // accepted requests.
      if (prior + body.Length > DailyBytes) return Fail(429, "live_trace_daily_limit");
      last[playerId] = now; spent[playerId] = prior + body.Length;
    }
    Dictionary<string, object> data;
    try { data = Transport.Parse(body); } catch { return Fail(400, "invalid_trace"); }
    var events = data.ContainsKey("events") ? data["events"] as IList : null;
    var bridge = data.ContainsKey("bridge") ? data["bridge"] as IList : null;
    var custom = data.ContainsKey("custom") ? data["custom"] as IList : null;
    // A body needs an events list of at most 800 items; bridge (up to 40) and custom (up to 2) are
    // optional.
    if (events == null || events.Count > MaxEvents || (bridge != null && bridge.Count > 40)
        || (custom != null && custom.Count > 2)) return Fail(400, "invalid_trace");
    foreach (var item in events) if (!(item is Dictionary<string, object>)) return Fail(400, "invalid_trace");
    if (bridge != null) foreach (var item in bridge) if (!(item is string) || ((string)item).Length > 2048)
      return Fail(400, "invalid_trace");
    if (custom != null) foreach (var item in custom) if (!(item is string) || ((string)item).Length > 12000)
      return Fail(400, "invalid_trace");
    var sid = data.ContainsKey("sid") ? data["sid"] as string : "";
    // A non-string or over-long sid is stored as an empty string instead of refusing the trace.
    if (sid == null || sid.Length > 40) sid = "";
    var record = Transport.Json(new Dictionary<string, object> {
      { "recv", now }, { "player", playerId }, { "nick", nickname ?? "" }, { "sid", sid },
      { "clientNowMs", data.ContainsKey("clientNowMs") ? data["clientNowMs"] : null },
      { "dropped", data.ContainsKey("dropped") ? data["dropped"] : 0 },
      { "events", events }, { "bridge", bridge ?? new ArrayList() }, { "custom", custom ?? new ArrayList() }
    });
    try {
      var dir = Path.Combine(directory, day);
      Directory.CreateDirectory(dir);
      // The per-player file name comes from PawnTraceDiagnostics.FileName with its ".json" swapped
      // for ".jsonl".
      var file = PawnTraceDiagnostics.FileName(playerId).Replace(".json", ".jsonl");
      // The gate serializes appends so concurrent uploads never interleave within a line; UTF-8
      // without a byte-order mark keeps each line plain.
      lock (gate) File.AppendAllText(Path.Combine(dir, file), record + "\n", new UTF8Encoding(false));
    } catch (IOException) { return Fail(503, "live_trace_storage"); }
    return new Reply(200, Transport.Json(new Dictionary<string, object> { { "ok", true }, { "events", events.Count } }));
  }
}
}
