/*
 * Receives a player's report in three steps: begin declares file names, sizes and hashes and
 * returns an id, chunk appends base64 pieces at exact offsets, and finish verifies every file,
 * derives a crash signature, writes manifest.json, appends to index.jsonl and rebuilds
 * crashes.json. Open uploads live in memory keyed by id. The store-wide gate guards the uploads
 * map, hourly begin times, the stored-byte total and the shared index files, while each upload's
 * own lock serializes its chunks and finish. Uploads idle for 30 minutes are removed with their
 * folder on the next request.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace SpectreEasy {
// Authenticated no-SQL storage for one player's small manual report or crash-handler bundle.
// The client chunks and hashes all files; storage enforces size, rate, and age limits.
public sealed class ReportStore {
  /// <summary>
  /// Names are 1 to 96 characters, start with a letter or digit and contain no path separator, so
  /// every file stays inside its upload folder.
  /// </summary>
  private static readonly Regex SafeName = new Regex(@"\A[A-Za-z0-9][A-Za-z0-9._-]{0,95}\z");
  public const int ChunkBytes = 768 * 1024;
  public const long FileLimit = 128L * 1024 * 1024;
  public const long ReportLimit = 256L * 1024 * 1024;
  private const int MaxFiles = 24;
  public const int PerHour = 30;
  private const long UploadMillis = 30 * 60 * 1000;
  private readonly string directory;
  private readonly long capacity;
  /// <summary>
  /// Written counts bytes appended so far; Name, Sha256 and Size are fixed at begin.
  /// </summary>
  private sealed class Item { public string Name, Sha256; public long Size, Written; }
  private sealed class Upload {
    public string Id, PlayerId, Nickname, Folder, Kind, Release;
    public long Started, Touched, Bytes;
    public List<Item> Files = new List<Item>();
    public List<object> Skipped = new List<object>();
    /// <summary>
    /// A per-upload lock lets chunks for different reports write at the same time without holding
    /// the store-wide gate.
    /// </summary>
    public object Lock = new object();
  }
  private readonly object gate = new object();
  private readonly Dictionary<string, Upload> uploads = new Dictionary<string, Upload>();
  private readonly Dictionary<string, List<long>> begun = new Dictionary<string, List<long>>();
  /// <summary>
  /// -1 means not yet measured; Stored scans the disk once, after which begin adds declared totals
  /// and Expire subtracts them.
  /// </summary>
  private long stored = -1;
  public ReportStore(string directory, long capacity = 20L * 1024 * 1024 * 1024) {
    this.directory = Path.GetFullPath(directory);
    this.capacity = capacity;
  }
  private static Reply Fail(int status, string error) {
    return new Reply(status, Transport.Json(new Dictionary<string, object>{{"ok", false}, {"error", error}}));
  }
  private static bool Reserved(string name) {
    // Device names such as "con.txt" and names with a trailing dot are rejected because Windows
    // cannot create them as ordinary files, and "manifest.json" because Finish writes its own there.
    return Regex.IsMatch(name, @"\A(CON|PRN|AUX|NUL|COM[0-9]|LPT[0-9])(\.|\z)", RegexOptions.IgnoreCase)
      || name.EndsWith(".", StringComparison.Ordinal) || name.Equals("manifest.json", StringComparison.OrdinalIgnoreCase);
  }
  // Best-effort log of every refused request. Logging failures are swallowed, so it can never
  // alter a response.
  public Reply Refused(string path, string playerId, string nickname, Reply reply) {
    if (reply.Status == 200) return reply;
    try {
      var code = "";
      try { var data = Transport.Parse(reply.Body); if (data.ContainsKey("error")) code = Convert.ToString(data["error"]); }
      catch {}
      var record = Transport.Json(new Dictionary<string, object> {
        { "utc", DateTime.UtcNow.ToString("o") }, { "path", path }, { "http", reply.Status },
        { "error", code }, { "playerId", playerId ?? "" }, { "nickname", nickname ?? "" }
      });
      lock (gate) {
        Directory.CreateDirectory(directory);
        var file = Path.Combine(directory, "refused.jsonl");
        // Once the log reaches 4 MiB, further refusals are not recorded.
        if (!File.Exists(file) || new FileInfo(file).Length < 4L * 1024 * 1024)
          File.AppendAllText(file, record + "\n", new UTF8Encoding(false));
      }
    } catch {}
    return reply;
  }
  public Reply Handle(string path, string playerId, string nickname, string body) {
    return Refused(path, playerId, nickname, HandleCore(path, playerId, nickname, body));
  }
  private Reply HandleCore(string path, string playerId, string nickname, string body) {
    var data = Transport.Parse(body);
    // Only begin works without an id; every other path must name an open report owned by the
    // caller.
    if (path == "/report/begin") return Begin(playerId, nickname, data);
    var id = data.ContainsKey("report") ? data["report"] as string : null;
    Upload upload;
    lock (gate) {
      // Expiring before the lookup makes an idle report answer 404 rather than accept more chunks.
      Expire(Transport.Now());
      // A report owned by another player is answered exactly like a missing one.
      if (id == null || !uploads.TryGetValue(id, out upload) || upload.PlayerId != playerId)
        return Fail(404, "report_not_found");
    }
    // Chunk and finish run outside the gate and rely on upload.Lock.
    if (path == "/report/chunk") return Chunk(upload, data);
    if (path == "/report/finish") return Finish(upload);
    return Fail(404, "not_found");
  }
  private void Expire(long now) {
    // Keys are copied first because entries are removed during the loop.
    foreach (var id in new List<string>(uploads.Keys)) {
      // With Touched at 1000 and now at 1801001, 1800001 exceeds 1800000, so the upload, its
      // folder and its reserved bytes are released.
      if (now - uploads[id].Touched > UploadMillis) {
        var old = uploads[id]; uploads.Remove(id);
        try { Directory.Delete(old.Folder, true); } catch {}
        stored -= old.Bytes;
      }
    }
  }
  private long Stored() {
    if (stored < 0) {
      stored = 0;
      // The scan counts every file under the directory, including logs, manifests and summaries.
      if (Directory.Exists(directory))
        foreach (var file in Directory.GetFiles(directory, "*", SearchOption.AllDirectories))
          stored += new FileInfo(file).Length;
    }
    return stored;
  }
  private Reply Begin(string playerId, string nickname, Dictionary<string, object> data) {
    var files = data.ContainsKey("files") ? data["files"] as IList : null;
    if (files == null || files.Count == 0 || files.Count > MaxFiles) return Fail(400, "invalid_files");
    var upload = new Upload { Id = Transport.RandomId(), PlayerId = playerId, Nickname = nickname, Started = Transport.Now() };
    upload.Touched = upload.Started;
    // Any kind other than "crash" is recorded as "manual".
    upload.Kind = data.ContainsKey("kind") && data["kind"] as string == "crash" ? "crash" : "manual";
    // An empty release means none was supplied; a supplied release is validated before being
    // trusted in the signature index.
    upload.Release = data.ContainsKey("release") && data["release"] is string
      && Regex.IsMatch((string)data["release"], @"\A[A-Za-z0-9._-]{1,64}\z") ? (string)data["release"] : "";
    // Names are compared case-insensitively, so "Log.txt" and "log.txt" in one report are refused.
    long total = 0; var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    foreach (var raw in files) {
      var row = raw as Dictionary<string, object>;
      if (row == null) return Fail(400, "invalid_files");
      var name = row.ContainsKey("name") ? row["name"] as string : null;
      var hash = row.ContainsKey("sha256") ? row["sha256"] as string : null;
      // Each row needs a safe, non-reserved, unique name, a lowercase 64-digit hex hash and a
      // whole size from 0 to 128 MiB.
      if (name == null || !SafeName.IsMatch(name) || Reserved(name) || !names.Add(name) || hash == null
        || !Regex.IsMatch(hash, @"\A[a-f0-9]{64}\z") || !row.ContainsKey("size")
        || !long.TryParse(Convert.ToString(row["size"], CultureInfo.InvariantCulture), out long size)
        || size < 0 || size > FileLimit) return Fail(400, "invalid_files");
      total += size;
      upload.Files.Add(new Item { Name = name, Sha256 = hash, Size = size });
    }
    // The total is checked after all rows: three files of 100 MiB sum to 300 MiB, over 256 MiB,
    // giving 413.
    if (total > ReportLimit) return Fail(413, "report_too_large");
    // Skipped files are only listed in the manifest; bad rows are dropped silently and at most 24
    // are kept.
    if (data.ContainsKey("skipped") && data["skipped"] is IList)
      foreach (var raw in (IList)data["skipped"]) {
        var row = raw as Dictionary<string, object>;
        if (row != null && upload.Skipped.Count < MaxFiles && row.ContainsKey("name")
            && row["name"] is string && SafeName.IsMatch((string)row["name"]))
          upload.Skipped.Add(new{name = row["name"], size = row.ContainsKey("size") ? row["size"] : null});
      }
    lock (gate) {
      var now = Transport.Now(); Expire(now);
      if (!begun.TryGetValue(playerId, out List<long> times)) begun[playerId] = times = new List<long>();
      // A sliding one-hour window: begin times older than 3600000 are dropped, and with 30 left
      // the next begin is refused; refused begins are not recorded.
      times.RemoveAll(t => now - t > 3600000);
      if (times.Count >= PerHour) return Fail(429, "report_rate_limited");
      // A player may have only one open upload.
      foreach (var item in uploads.Values) if (item.PlayerId == playerId) return Fail(409, "report_in_progress");
      // Capacity is reserved from declared sizes at begin, not from bytes actually received.
      if (Stored() + total > capacity) return Fail(507, "report_storage_full");
      times.Add(now);
      upload.Folder = Path.Combine(directory, DateTime.UtcNow.ToString("yyyy-MM-dd"), upload.Id);
      Directory.CreateDirectory(upload.Folder);
      // Empty files are created so chunk appends start at zero and finish can measure zero-size
      // files that never receive a chunk.
      foreach (var item in upload.Files) File.WriteAllBytes(Path.Combine(upload.Folder, item.Name), new byte[0]);
      // Bytes keeps the reserved total so Expire can return exactly that amount.
      uploads[upload.Id] = upload; stored += total; upload.Bytes = total;
    }
    return new Reply(200, Transport.Json(new Dictionary<string, object>{{"ok", true}, {"report", upload.Id}, {"chunkBytes", ChunkBytes}}));
  }
  private Reply Chunk(Upload upload, Dictionary<string, object> data) {
    if (!data.ContainsKey("file") || !int.TryParse(Convert.ToString(data["file"]), out int index)
        || !data.ContainsKey("offset") || !long.TryParse(Convert.ToString(data["offset"]), out long offset)
        || !data.ContainsKey("data") || !(data["data"] is string)) return Fail(400, "invalid_chunk");
    byte[] chunk;
    try { chunk = Convert.FromBase64String((string)data["data"]); }
    catch (FormatException) { return Fail(400, "invalid_chunk"); }
    lock (upload.Lock) {
      // The limit applies to decoded bytes, so a chunk must hold 1 to 768 KiB after base64
      // decoding.
      if (index < 0 || index >= upload.Files.Count || chunk.Length == 0 || chunk.Length > ChunkBytes)
        return Fail(400, "invalid_chunk");
      var item = upload.Files[index];
      // A resent chunk lying wholly below Written is acknowledged without writing: with Written
      // 1000, offset 0 and length 1000 it returns 200 with written 1000.
      if (offset < item.Written && offset + chunk.Length <= item.Written)
        return new Reply(200, Transport.Json(new Dictionary<string, object>{{"ok", true}, {"written", item.Written}}));
      // Any other gap or overlap, such as offset 500 with Written 1000 and length 1000, returns
      // the current Written so the client can resume from there.
      if (offset != item.Written) return new Reply(409, Transport.Json(new Dictionary<string, object>{{"ok", false}, {"error", "unexpected_offset"}, {"written", item.Written}}));
      if (item.Written + chunk.Length > item.Size) return Fail(400, "chunk_past_end");
      using (var stream = new FileStream(Path.Combine(upload.Folder, item.Name), FileMode.Append, FileAccess.Write, FileShare.None)) stream.Write(chunk, 0, chunk.Length);
      // Only successful writes refresh Touched, so an upload that stops progressing still expires.
      item.Written += chunk.Length; upload.Touched = Transport.Now();
      return new Reply(200, Transport.Json(new Dictionary<string, object>{{"ok", true}, {"written", item.Written}}));
    }
  }
  private Reply Finish(Upload upload) {
    lock (upload.Lock) {
      foreach (var item in upload.Files) {
        var file = Path.Combine(upload.Folder, item.Name);
        // Both the in-memory counter and the on-disk length must equal the declared size.
        if (item.Written != item.Size || new FileInfo(file).Length != item.Size) return Fail(409, "report_incomplete");
        using (var stream = File.OpenRead(file))
        using (var sha = SHA256.Create()) {
          // The computed hash is lowercased to match the lowercase-only format accepted at begin.
          if (BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant() != item.Sha256)
            return Fail(409, "report_hash_mismatch");
        }
      }
      // Any number of dumps is accepted; the first dump that parses gives the signature.
      var signature = "sem-dump";
      // "sem-dump" remains when no .dmp exists; the loop moves on only after "dump-invalido", so a
      // dump giving "sem-excecao" also ends it.
      foreach (var item in upload.Files) if (item.Name.EndsWith(".dmp", StringComparison.OrdinalIgnoreCase)) {
        signature = Signature(Path.Combine(upload.Folder, item.Name));
        if (signature != "dump-invalido") break;
      }
      var fileRows = new List<object>();
      foreach (var item in upload.Files) fileRows.Add(new { name = item.Name, size = item.Size, sha256 = item.Sha256 });
      var manifest = new Dictionary<string, object> {
        { "report", upload.Id }, { "utc", DateTime.UtcNow.ToString("o") }, { "playerId", upload.PlayerId },
        { "nickname", upload.Nickname }, { "kind", upload.Kind }, { "release", upload.Release }, { "signature", signature }, { "bytes", upload.Bytes },
        { "files", fileRows }, { "skipped", upload.Skipped }
      };
      var json = Transport.Json(manifest);
      // The gate keeps index lines and the crashes.json rewrite from interleaving when different
      // reports finish together.
      lock (gate) {
        // A concurrent finish of the same report has already stored it.
        if (!uploads.ContainsKey(upload.Id)) return Fail(404, "report_not_found");
        File.WriteAllText(Path.Combine(upload.Folder, "manifest.json"), json, new UTF8Encoding(false));
        File.AppendAllText(Path.Combine(directory, "index.jsonl"), json + "\n", new UTF8Encoding(false));
        // The entry leaves the open-upload map, but stored keeps its bytes because the files
        // remain on disk.
        uploads.Remove(upload.Id);
        var groups = WriteSummary();
        // The count comes from the rebuilt summary, so it already includes this report.
        return new Reply(200, Transport.Json(new Dictionary<string, object>{{"ok", true}, {"report", upload.Id}, {"signature", signature}, {"signatureCount", CountFor(groups, signature)}}));
      }
    }
  }
  private static int CountFor(List<Dictionary<string, object>> groups, string signature) {
    // Returns 0 when the signature has no group.
    foreach (var item in groups) if ((string)item["signature"] == signature) return (int)item["count"];
    return 0;
  }
  private List<Dictionary<string, object>> WriteSummary() {
    var groups = Summarize(File.ReadAllLines(Path.Combine(directory, "index.jsonl")));
    // Writing to a uniquely named temp file and then replacing means readers never see a partly
    // written summary.
    var path = Path.Combine(directory, "crashes.json"); var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
    File.WriteAllText(temp, Transport.Json(new Dictionary<string, object>{{"updated", DateTime.UtcNow.ToString("o")}, {"signatures", groups}}), new UTF8Encoding(false));
    if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
    return groups;
  }
  public static List<Dictionary<string, object>> Summarize(IEnumerable<string> lines) {
    var groups = new Dictionary<string, Dictionary<string, object>>();
    foreach (var line in lines) {
      // Blank lines, lines that fail to parse and lines without a string signature are skipped.
      if (string.IsNullOrWhiteSpace(line)) continue;
      Dictionary<string, object> item;
      try { item = Transport.Parse(line); } catch { continue; }
      var signature = item.ContainsKey("signature") ? item["signature"] as string : null;
      if (signature == null) continue;
      if (!groups.TryGetValue(signature, out Dictionary<string, object> group)) groups[signature] = group = new Dictionary<string, object> {
        { "signature", signature }, { "count", 0 }, { "players", new List<string>() }, { "releases", new List<string>() },
        { "first", item["utc"] }, { "last", item["utc"] }, { "reports", new List<string>() }
      };
      // Lines are read in file order, so first keeps the utc of the earliest line and last the
      // latest one.
      group["count"] = (int)group["count"] + 1; group["last"] = item["utc"];
      var players = (List<string>)group["players"];
      var nick = item.ContainsKey("nickname") ? item["nickname"] as string : null;
      if (nick != null && !players.Contains(nick)) players.Add(nick);
      var releases = (List<string>)group["releases"];
      var release = item.ContainsKey("release") ? item["release"] as string : null;
      if (!string.IsNullOrEmpty(release) && !releases.Contains(release)) releases.Add(release);
      // Only the 20 most recent report ids are kept per group, dropping the oldest.
      var reports = (List<string>)group["reports"]; reports.Add((string)item["report"]); if (reports.Count > 20) reports.RemoveAt(0);
    }
    var rows = new List<Dictionary<string, object>>(groups.Values);
    // Groups sort by count descending, then by last timestamp descending; counts 5 and 3 put the 5
    // first.
    rows.Sort((a, b) => (int)b["count"] != (int)a["count"] ? ((int)b["count"]).CompareTo((int)a["count"]) : string.CompareOrdinal((string)b["last"], (string)a["last"]));
    return rows;
  }
  // Reads the minidump exception stream and module list to build a crash signature. Read
  // failures yield "dump-invalido" so the raw upload is still kept.
  public static string Signature(string dump) {
    try { using (var stream = File.OpenRead(dump)) using (var reader = new BinaryReader(stream)) {
      // Files shorter than 32 bytes or without the minidump signature value are rejected.
      if (stream.Length < 32 || reader.ReadUInt32() != 0x504D444D) return "dump-invalido";
      // The header's second field is skipped; the directory of 12-byte entries must fit inside the
      // file.
      reader.ReadUInt32(); uint count = reader.ReadUInt32(); uint directory = reader.ReadUInt32();
      if (count > 4096 || directory + 12L * count > stream.Length) return "dump-invalido";
      long exceptionAt = -1, moduleAt = -1;
      stream.Position = directory;
      for (uint i = 0; i < count; i++) {
        uint type = reader.ReadUInt32(), size = reader.ReadUInt32(), rva = reader.ReadUInt32();
        // Type 6 is the exception stream and type 4 the module list; a later entry of the same
        // type replaces an earlier one.
        if (type == 6 && size >= 168) exceptionAt = rva;
        if (type == 4 && size >= 4) moduleAt = rva;
      }
      if (exceptionAt < 0 || exceptionAt + 168 > stream.Length) return "sem-excecao";
      // Skipping the thread id and its padding reaches the exception record: code, flags, record
      // pointer, then faulting address.
      stream.Position = exceptionAt + 8;
      uint code = reader.ReadUInt32(); reader.ReadUInt32(); reader.ReadUInt64();
      ulong address = reader.ReadUInt64(); string module = "0x" + address.ToString("x");
      if (moduleAt >= 0 && moduleAt + 4 <= stream.Length) {
        stream.Position = moduleAt; uint modules = reader.ReadUInt32();
        // Each module entry is 108 bytes; a table that does not fit is treated as empty, leaving
        // the raw address.
        if (modules > 4096 || moduleAt + 4 + 108L * modules > stream.Length) modules = 0;
        for (uint i = 0; i < modules; i++) {
          stream.Position = moduleAt + 4 + 108L * i;
          // After base and size come two skipped fields, then the offset of the module's name.
          ulong start = reader.ReadUInt64(); uint length = reader.ReadUInt32(); reader.ReadUInt32(); reader.ReadUInt32();
          uint nameRva = reader.ReadUInt32();
          if (address < start || address >= start + length) continue;
          string name = "?";
          if ((long)nameRva + 4 <= stream.Length) {
            stream.Position = nameRva; uint bytes = reader.ReadUInt32();
            // The name length is in bytes of UTF-16 text, capped at 1024.
            if (bytes <= 1024 && (long)nameRva + 4 + bytes <= stream.Length) name = Encoding.Unicode.GetString(reader.ReadBytes((int)bytes));
          }
          int slash = Math.Max(name.LastIndexOf('\\'), name.LastIndexOf('/')); if (slash >= 0) name = name.Substring(slash + 1);
          // An address of 0x7ff612345678 in a module based at 0x7ff612340000 named C:\x\game.exe
          // gives "game.exe+0x5678".
          module = name + "+0x" + (address - start).ToString("x"); break;
        }
      }
      return code.ToString("X8") + " " + module;
    }} catch (IOException) { return "dump-invalido"; }
  }
}
}
