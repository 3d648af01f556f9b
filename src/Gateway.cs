/*
 * Runs a TLS front door that turns game client requests into calls on a local backend, a peer
 * relay, an optional chat server and a UDP ticket signer, keeping one in-memory session record per
 * signed-in account. Serve accepts sockets, Client wraps each in TLS and hands requests to Handle,
 * and Handle looks up the session, runs the route and saves state on the way out. Every session
 * route runs under one lock, so ResolveParty, PeerState and Portrait can read and change other
 * sessions' records directly. Sessions are encrypted to disk, at most once every five seconds, and
 * restored at startup if the backend still knows them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Authentication;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace SpectreEasy
{
 public sealed class Gateway
 {
  /// <summary>
  /// Per-account session record; the key in the claims dictionary is Name, and all public fields
  /// except the ScriptIgnore ones are written to the saved state file.
  /// </summary>
  private sealed class Claim
  {
   /// <summary>
   /// Random id the gateway gives the client; requests are matched to a claim by comparing it with
   /// the caller's token.
   /// </summary>
   public string Token;
   /// <summary>
   /// Game token from the backend, sent with every backend and party call made for this account.
   /// </summary>
   public string BackendToken;
   public string Name;
   public string PartyId;
   public string RelayRoom;
   public string RelayToken;
   /// <summary>
   /// Time of the last request in Transport.Now milliseconds; claims idle for more than 45000 are
   /// dropped and are not restored at startup.
   /// </summary>
   public long Seen;
   /// <summary>
   /// Time of the last party sync; ResolveParty skips syncing within 1000 of it, and setting it to
   /// 0 forces a fresh sync on the next call.
   /// </summary>
   public long SyncAt;
   public Dictionary<string,object> Account;
   public Dictionary<string,object> Match;
   /// <summary>
   /// JSON of the last selection reported for the current match, so an unchanged selection is not
   /// reported again.
   /// </summary>
   public string SelectionSent;
   public string PresentationMatchId;
   /// <summary>
   /// Match just completed for this party; kept while Match is null so PeerState can tell the
   /// client the match ended.
   /// </summary>
   public string CompletedMatchId;
   public Dictionary<string,object> Presentation;
   /// <summary>
   /// Match, round and phase of the last stored checkpoint, so each phase 5 or 6 of a round is
   /// recorded once.
   /// </summary>
   public string CheckpointId;
   public long ProfileStateAt;
   public Dictionary<string,object> ProfileState;
   /// <summary>
   /// Playtime fields track one run per match: the match they belong to, a random run id,
   /// accumulated active milliseconds, the last active tick and the last award time.
   /// </summary>
   public string PlaytimeMatch;
   public string PlaytimeRun;
   public long PlaytimeMillis;
   public long PlaytimeLast;
   public long PlaytimeAward;
   /// <summary>
   /// Starts at -2000 so the first pawn trace passes the two-second check at once: 0 minus -2000 is
   /// 2000.
   /// </summary>
   [ScriptIgnore] public long DiagnosticAt = -2000;
   /// <summary>
   /// Progress updates waiting for the client to fetch through /profile/progress; AccrueProgress
   /// stops calling the backend once 16 are queued.
   /// </summary>
   [ScriptIgnore] public List<object> ProgressUpdates = new List<object>();
   /// <summary>
   /// The two uploaded avatar images, index 0 and 1; kept in memory only.
   /// </summary>
   [ScriptIgnore] public byte[][] Portraits = new byte[2][];
  }
  /// <summary>
  /// Relay room id and join key shared by all claims with the same group key (party, plus match
  /// when there is one).
  /// </summary>
  private sealed class Group { public string Room, Key; }
  private sealed class Saved { public Dictionary<string,Claim> Claims; public Dictionary<string,Group> Groups; }
  private readonly string backend, relay;
  private readonly X509Certificate2 certificate;
  private readonly string stateFile;
  private readonly string diagnosticDirectory;
  private long savedAt;
  private readonly PawnTraceWriter diagnosticWriter;
  /// <summary>
  /// Caps concurrent connections at 16; Serve takes a slot without waiting and Client returns it.
  /// </summary>
  private readonly Semaphore slots = new Semaphore(16, 16);
  private readonly CombatService combat;
  private readonly ReportStore reports;
  private readonly LiveTraceStore liveTrace;
  private readonly ClientFeatures features;
  private readonly object gate = new object();
  private readonly Dictionary<string,Claim> claims = new Dictionary<string,Claim>(StringComparer.OrdinalIgnoreCase);
  /// <summary>
  /// Login timestamps per remote address, used for the /session rate limit.
  /// </summary>
  private readonly Dictionary<string,List<long>> attempts = new Dictionary<string,List<long>>();
  private readonly Dictionary<string,Group> groups = new Dictionary<string,Group>();
  private readonly byte[] vdsSecret;
  private readonly int vdsPort;
  private readonly Stopwatch diagnosticClock = Stopwatch.StartNew();
  private readonly string chatEndpoint, chatKey;
  /// <summary>
  /// Builds the backend and relay base URLs on loopback, then derives the state and log root from
  /// the session file's parent directory or, without one, from the directory above the program.
  /// </summary>
  public Gateway(string pfx, int backendPort, int relayPort, string sessionState = null)
  {
   certificate = new X509Certificate2(pfx, "", X509KeyStorageFlags.MachineKeySet);
   backend = "http://127.0.0.1:" + backendPort;
   relay = "http://127.0.0.1:" + relayPort;
   stateFile = sessionState;
   var root = sessionState == null ? Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..")) : Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(sessionState)), ".."));
   diagnosticDirectory = Path.Combine(root, "logs", "diag");
   diagnosticWriter = new PawnTraceWriter(diagnosticDirectory);
   reports = new ReportStore(Path.Combine(root, "state", "reports"), 21474836480L);
   liveTrace = new LiveTraceStore(Path.Combine(root, "logs", "live"), Path.Combine(root, "state", "live-trace-accounts.txt"));
   features = new ClientFeatures(Path.Combine(root, "state", "client-features.json"));
   string vdsSecretPath = Environment.GetEnvironmentVariable("SPECTRE_VDS_SECRET_FILE"), vdsPortText = Environment.GetEnvironmentVariable("SPECTRE_VDS_UDP_PORT");
   // The UDP ticket secret is loaded only when both variables are set and the port is 1024 to
   // 65535; otherwise vdsSecret stays null and UdpTicket answers 404.
   if (vdsSecretPath != null && Int32.TryParse(vdsPortText, out vdsPort) && vdsPort >= 1024 && vdsPort <= 65535) vdsSecret = VdsTickets.LoadSecret(vdsSecretPath);
   string chatPortText = Environment.GetEnvironmentVariable("SPECTRE_CHAT_PORT"), chatKeyPath = Environment.GetEnvironmentVariable("SPECTRE_CHAT_KEY_FILE");
   int chatPortValue;
   // Chat is enabled only with a valid port and a key file; a key that is not 64 characters after
   // trimming stops startup with an exception.
   if (Int32.TryParse(chatPortText, out chatPortValue) && chatPortValue >= 1024 && chatPortValue <= 65535 && chatKeyPath != null) {
    chatEndpoint = "http://127.0.0.1:" + chatPortValue;
    chatKey = File.ReadAllText(chatKeyPath).Trim();
    if (chatKey.Length != 64) throw new InvalidDataException("Invalid private chat key");
   }
   var configuration = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "data", "combat-weapons.json");
   // The abilities file is optional and passed as null when absent, while the weapons file must
   // exist.
   string abilityPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "data", "combat-abilities.json"), abilities = File.Exists(abilityPath) ? File.ReadAllText(abilityPath) : null;
   combat = new CombatService(File.ReadAllText(configuration), abilities);
   // A logs directory that cannot be created leaves RefusalFile unset instead of failing startup.
   try { Directory.CreateDirectory(Path.Combine(root, "logs")); combat.RefusalFile = Path.Combine(root, "logs", "abilities-refused.jsonl"); } catch (IOException) {}
   if (stateFile != null && File.Exists(stateFile)) {
    try {
     // Files over 1 MiB are refused by throwing, which lands in the catch below and starts with no
     // sessions.
     if (new FileInfo(stateFile).Length > 1048576) throw new InvalidDataException();
     var clear = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(stateFile), null, DataProtectionScope.CurrentUser));
     var saved = new JavaScriptSerializer { MaxJsonLength = 1048576, RecursionLimit = 24 }.Deserialize<Saved>(clear);
     // A saved claim comes back only if it was seen within 45 seconds and the backend still
     // answers for its token with the same playerId; SyncAt is reset so the next request resyncs
     // its party.
     foreach (var pair in saved.Claims) if (Transport.Now() - pair.Value.Seen < 45000) {
      var restored = Transport.Request(backend, null, "/local/session", null, pair.Value.BackendToken);
      if (restored.Status == 200 && (string)Transport.Parse(restored.Body)["playerId"] == (string)pair.Value.Account["playerId"]) { pair.Value.SyncAt = 0; claims[pair.Key] = pair.Value; }
     }
     // Relay groups are kept only when at least one claim survived; any error in this block clears
     // both tables.
     if (claims.Count > 0) foreach (var pair in saved.Groups) groups[pair.Key] = pair.Value;
    }
    catch { claims.Clear(); groups.Clear(); }
   }
  }

  /// <summary>
  /// Returns early when there is no state file or the last save was under 5000 ms ago; callers set
  /// savedAt to 0 to force the next save through.
  /// </summary>
  private void Save()
  {
   if (stateFile == null || Transport.Now() - savedAt < 5000) return;
   Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(stateFile)));
   var serializer = new JavaScriptSerializer { MaxJsonLength = 1048576, RecursionLimit = 24 };
   var json = serializer.Serialize(new Saved { Claims = claims, Groups = groups });
   // Encrypted with DPAPI for the current user, so only the same Windows account can read it back
   // in the constructor.
   var encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes(json), null, DataProtectionScope.CurrentUser);
   // Writing to a temporary file and then replacing or moving it avoids leaving a half-written
   // state file.
   var temp = stateFile + ".tmp";
   File.WriteAllBytes(temp, encrypted);
   if (File.Exists(stateFile)) File.Replace(temp, stateFile, null);
   else File.Move(temp, stateFile);
   savedAt = Transport.Now();
  }

  /// <summary>
  /// Issues a signed UDP ticket for the caller's seat in the current match, after syncing the party
  /// so the match data is fresh.
  /// </summary>
  private Reply UdpTicket(Claim claim)
  {
   if (vdsSecret == null) return Fail(404, "udp_unavailable");
   var partyReply = ResolveParty(claim);
   if (partyReply != null) return partyReply;
   if (claim.Match == null || Equals(claim.Match["phase"], "CANCELLED")) return Fail(409, "not_in_match");
   int slot = 0, seat = -1, team = 0;
   // The seat is the player's position in the match player list, and the team comes from that
   // entry; if the account appears twice the later entry wins.
   foreach (Dictionary<string,object> player in (System.Collections.IList)claim.Match["players"]) {
    if (Equals(player["playerId"], claim.Account["playerId"])) { seat = slot; team = Convert.ToInt32(player["team"]); }
    slot++;
   }
   // Only positions 0 to 5 get a ticket; for example, a seventh listed player has seat 6 and gets
   // 409.
   if (seat < 0 || seat > 5) return Fail(409, "not_in_match");
   long expires = Transport.Now() + VdsTickets.LifetimeMillis;
   string matchId = (string)claim.Match["matchId"];
   var ticket = VdsTickets.Make(vdsSecret, expires, seat, team, (string)claim.Account["playerId"], claim.Name, matchId);
   // The client receives the port, the ticket, a session key derived from secret and ticket, the
   // expiry time and its seat.
   return new Reply(200, Transport.Json(new { port = vdsPort, ticket = Convert.ToBase64String(ticket), key = Convert.ToBase64String(VdsTickets.SessionKey(vdsSecret, ticket)), expiresMs = expires, slot = seat, matchId }));
  }

  private Reply Fail(int status, string error) {
   return new Reply(status, Transport.Json(new { error }));
  }

  /// <summary>
  /// Sends a party RPC to the backend as this account, wrapping the type and payload in one JSON
  /// body.
  /// </summary>
  private Reply Party(Claim claim, string type, object payload) {
   return Transport.Request(backend, null, "/local/party/rpc", Transport.Json(new { type, payload }), claim.BackendToken);
  }

  /// <summary>
  /// Leaves the relay room if joined, ignoring relay errors, and always clears the room and token
  /// so the next PeerState joins again.
  /// </summary>
  private void LeaveRelay(Claim claim)
  {
   if (claim.RelayRoom != null) {
    try { Transport.Request(relay, null, "/peer/leave", Transport.Json(new { room = claim.RelayRoom }), claim.RelayToken); }
    catch {}
   }
   claim.RelayRoom = null;
   claim.RelayToken = null;
  }

  /// <summary>
  /// Best-effort sign-out: leave the relay, leave any party the backend reports, log out, with all
  /// backend errors swallowed.
  /// </summary>
  private void Drop(Claim claim)
  {
   LeaveRelay(claim);
   try
   {
    var party = Party(claim, "MultiplayerRpc.SyncPartyV1Request", new { });
    if (party.Status == 200) {
     var information = Transport.Parse(party.Body);
     if (information.ContainsKey("party")) Party(claim, "PartyRpc.LeaveV1Request", new { partyId = ((Dictionary<string,object>)information["party"])["partyId"] });
    }
    Transport.Request(backend, null, "/local/logout", "{}", claim.BackendToken);
   }
   catch {}
   // Removal is by Name, matching the dictionary key; the forced save and the cleared SyncAt on
   // every other claim make the change persist and let party members see it on their next sync.
   claims.Remove(claim.Name);
   savedAt = 0;
   foreach (var other in claims.Values) other.SyncAt = 0;
  }

  /// <summary>
  /// Refreshes PartyId and Match from the backend at most once per second per claim; it returns
  /// null on success or when skipped, and returns the backend reply when the sync fails.
  /// </summary>
  private Reply ResolveParty(Claim claim)
  {
   if (Transport.Now() - claim.SyncAt < 1000) return null;
   var party = Party(claim, "MultiplayerRpc.SyncPartyV1Request", new { });
   if (party.Status != 200) return party;
   var information = Transport.Parse(party.Body);
   var partyId = information.ContainsKey("party") ? (string)((Dictionary<string,object>)information["party"])["partyId"] : null;
   var match = information.ContainsKey("sharedMatch") ? (Dictionary<string,object>)information["sharedMatch"] : null;
   string oldMatch = claim.Match == null ? null : (string)claim.Match["matchId"], newMatch = match == null ? null : (string)match["matchId"];
   // When the party or match id changes, per-match state is reset and the relay room is left,
   // because the group key depends on both.
   if (claim.PartyId != partyId || oldMatch != newMatch) {
    // CompletedMatchId survives only a change from a match to no match in the same party; a new
    // party or a new match clears it. For example, match A ending leaves it set, while joining
    // match B clears it.
    if (claim.PartyId != partyId || newMatch != null) claim.CompletedMatchId = null;
    LeaveRelay(claim);
    claim.PartyId = partyId;
    claim.SelectionSent = null;
    claim.Presentation = null;
    claim.PresentationMatchId = null;
   }
   claim.Match = match;
   claim.SyncAt = Transport.Now();
   return null;
  }

  /// <summary>
  /// Copies only checked presentation fields out of client data; any missing, wrongly typed or
  /// out-of-range value makes the whole result null and the claim keeps its previous presentation.
  /// </summary>
  private static Dictionary<string,object> Presentation(object raw)
  {
   var source = raw as Dictionary<string,object>;
   if (source == null) return null;
   var result = new Dictionary<string,object>();
   foreach (var name in new[] { "kills", "deaths", "assists", "money", "roundStartMoney", "damage" }) {
    object value;
    // Each of the six counters must be a whole number from 0 to 1000000; 12.5 or -1 rejects the
    // record.
    if (!source.TryGetValue(name, out value) || !(value is int || value is long || value is decimal)) return null;
    decimal integer = Convert.ToDecimal(value);
    if (integer < 0 || integer > 1000000 || integer != decimal.Truncate(integer)) return null;
    result[name] = (int)integer;
   }
   object ping;
   // Ping is optional, but when present must be a whole number from 0 to 10000.
   if (source.TryGetValue("ping", out ping)) {
    if (!(ping is int || ping is long || ping is decimal)) return null;
    decimal integer = Convert.ToDecimal(ping);
    if (integer < 0 || integer > 10000 || integer != decimal.Truncate(integer)) return null;
    result["ping"] = (int)integer;
   }
   object rawAvatars;
   var avatars = source.TryGetValue("avatars", out rawAvatars) ? rawAvatars as System.Collections.IList : null;
   // Exactly two avatars are required, matching the two portrait slots.
   if (avatars == null || avatars.Count != 2) return null;
   var presentedAvatars = new List<object>();
   foreach (var item in avatars) {
    var avatar = item as Dictionary<string,object>;
    if (avatar == null) return null;
    object alive, rawHealth, rawMaximum, rawImage, rawPreview;
    if (!avatar.TryGetValue("alive", out alive) || !(alive is bool)
     || !avatar.TryGetValue("health", out rawHealth) || !avatar.TryGetValue("maxHealth", out rawMaximum)
     || !avatar.TryGetValue("portrait", out rawImage) || !(rawImage is string)
     || !avatar.TryGetValue("preview", out rawPreview) || !(rawPreview is bool)) return null;
    if (!(rawHealth is int || rawHealth is long || rawHealth is decimal) || !(rawMaximum is int || rawMaximum is long || rawMaximum is decimal)) return null;
    decimal health = Convert.ToDecimal(rawHealth), maximum = Convert.ToDecimal(rawMaximum);
    string image = (string)rawImage;
    // Health and maximum must be whole numbers from 0 to 1000, and the image must be empty or a
    // path under /Game/ with a single extension, at most 220 characters.
    if (health < 0 || health > 1000 || maximum < 0 || maximum > 1000 || health != decimal.Truncate(health) || maximum != decimal.Truncate(maximum)
     || image.Length > 220 || (image != "" && !Regex.IsMatch(image, "^/Game/[A-Za-z0-9_/-]+\\.[A-Za-z0-9_]+$"))) return null;
    // The fit defaults to 1, 0, 0; a sent fit needs three finite values each within 4 in size,
    // with the first above 0.
    double[] fit = { 1, 0, 0 };
    object rawFit;
    if (avatar.TryGetValue("fit", out rawFit)) {
     var values = rawFit as System.Collections.IList;
     if (values == null || values.Count != 3) return null;
     for (int index = 0; index < 3; ++index) {
      if (!(values[index] is int || values[index] is long || values[index] is decimal || values[index] is double)) return null;
      fit[index] = Convert.ToDouble(values[index]);
      if (Double.IsNaN(fit[index]) || Double.IsInfinity(fit[index]) || Math.Abs(fit[index]) > 4 || (index == 0 && fit[index] <= 0)) return null;
     }
    }
    presentedAvatars.Add(new { alive, health = (int)health, maximumHealth = (int)maximum, image, preview = rawPreview, fit });
   }
   result["avatars"] = presentedAvatars;
   return result;
  }

  /// <summary>
  /// Returns a copy of the claim's match where each player gains a connected flag and, when known,
  /// that peer's presentation and portrait hashes.
  /// </summary>
  private object Roster(Claim claim)
  {
   if (claim.Match == null) return null;
   // Round-tripping through JSON gives a copy, so the added fields do not change claim.Match.
   var result = Transport.Parse(Transport.Json(claim.Match));
   foreach (var raw in (System.Collections.IList)result["players"]) {
    var player = (Dictionary<string,object>)raw;
    Claim peer = null;
    // A peer must share the caller's party and match id and have the player's id; only one such
    // claim is used.
    foreach (var candidate in claims.Values)
     if (candidate.PartyId == claim.PartyId && candidate.Match != null && Equals(candidate.Match["matchId"], result["matchId"]) && Equals(candidate.Account["playerId"], player["playerId"])) { peer = candidate; break; }
    // Connected means the peer made a request within the last 5000 ms.
    player["connected"] = peer != null && Transport.Now() - peer.Seen < 5000;
    // A presentation left over from another match is not shown.
    if (peer != null && peer.Presentation != null && peer.PresentationMatchId == (string)result["matchId"]) {
     var presentation = Transport.Parse(Transport.Json(peer.Presentation));
     player["presentation"] = presentation;
     var avatars = (System.Collections.IList)presentation["avatars"];
     // The hash lets clients tell when to fetch the image again through /peer/portrait.
     for (int index = 0; index < 2; index++) if (peer.Portraits != null && peer.Portraits[index] != null) ((Dictionary<string,object>)avatars[index])["imageHash"] = Transport.Hash(peer.Portraits[index]);
    }
   }
   return result;
  }

  /// <summary>
  /// Handles one client state tick: store diagnostics, sync the party, take roster and selection
  /// data, join the relay, exchange state with peers, then add roster, combat, checkpoints and
  /// match completion to the reply.
  /// </summary>
  private Reply PeerState(Claim claim, string body)
  {
   var sent = Transport.Parse(body);
   object pawnTrace;
   if (sent.TryGetValue("pawnTrace", out pawnTrace)) {
    // The pawn trace is removed before the body goes to the relay, so peers never receive it.
    sent.Remove("pawnTrace");
    long diagnosticNow = diagnosticClock.ElapsedMilliseconds;
    // Uses the monotonic stopwatch so each claim stores at most one trace every 2000 ms; the timer
    // moves only when the writer accepts it.
    if (diagnosticNow - claim.DiagnosticAt >= 2000) {
     var diagnostic = PawnTraceDiagnostics.Encode(pawnTrace);
     if (diagnostic != null && diagnosticWriter.Offer((string)claim.Account["playerId"], diagnostic)) claim.DiagnosticAt = diagnosticNow;
    }
   }
   var partyReply = ResolveParty(claim);
   if (partyReply != null) return partyReply;
   var nativeState = sent.ContainsKey("state") ? sent["state"] as Dictionary<string,object> : null;
   // Without clientNowMs the server time is used, so the freshness checks below compare the
   // state's write time with now.
   var sentAt = sent.ContainsKey("clientNowMs") ? Convert.ToInt64(sent["clientNowMs"]) : Transport.Now();
   // State is used only if written within 1500 ms of the client's send time; for example, sent at
   // 10000 and written at 8400 differs by 1600 and is ignored.
   if (claim.Match != null && nativeState != null && nativeState.ContainsKey("roster") && nativeState.ContainsKey("writtenAtMs") && Math.Abs(sentAt - Convert.ToInt64(nativeState["writtenAtMs"])) < 1500) {
    var roster = nativeState["roster"] as Dictionary<string,object>;
    if (roster != null && roster.ContainsKey("matchId") && Equals(roster["matchId"], claim.Match["matchId"])) {
     var parsed = Presentation(roster);
     if (parsed != null) { claim.Presentation = parsed; claim.PresentationMatchId = (string)claim.Match["matchId"]; }
    }
   }
   if (claim.Match != null && nativeState != null && nativeState.ContainsKey("selection") && nativeState.ContainsKey("writtenAtMs") && Math.Abs(sentAt - Convert.ToInt64(nativeState["writtenAtMs"])) < 1500) {
    var selection = nativeState["selection"] as Dictionary<string,object>;
    // A selection is reported only for the current match and only once loaded is true.
    if (selection != null && selection.ContainsKey("matchId") && selection.ContainsKey("sponsor") && selection.ContainsKey("loaded") && (string)selection["matchId"] == (string)claim.Match["matchId"] && Equals(selection["loaded"], true)) {
     var json = Transport.Json(selection);
     if (claim.SelectionSent != json) {
      var response = Party(claim, "SpectreMatch.ReportSelectionV1Request", new { localPartyId = claim.PartyId, matchId = selection["matchId"], sponsor = selection["sponsor"], loaded = true });
      if (response.Status == 200) {
       var information = Transport.Parse(response.Body);
       claim.Match = (Dictionary<string,object>)information["sharedMatch"];
       claim.SelectionSent = json;
       // The backend returns the updated shared match, and every claim is marked for resync so
       // party members see the selection.
       foreach (var other in claims.Values) other.SyncAt = 0;
      }
     }
    }
   }
   // Players without a party get an empty peer list and no relay room.
   if (claim.PartyId == null) return new Reply(200, Transport.Json(new { clientType = "visual-bridge-v1", peers = new object[0] }));
   // Rooms are per party, or per party and match, so a new match moves members to a fresh room.
   var groupKey = claim.PartyId + (claim.Match == null ? "" : "/" + (string)claim.Match["matchId"]);
   if (claim.RelayRoom == null)
   {
    Group group;
    // The first member of a group to arrive creates the relay room; later members reuse the stored
    // room and join key.
    if (!groups.TryGetValue(groupKey, out group))
    {
     var created = Transport.Request(relay, null, "/peer/rooms", "{}", null);
     if (created.Status != 200) return created;
     var value = Transport.Parse(created.Body);
     group = new Group { Room = (string)value["room"], Key = (string)value["joinKey"] };
     groups[groupKey] = group;
     savedAt = 0;
    }
    var joined = Transport.Request(relay, null, "/peer/join", Transport.Json(new { room = group.Room, joinKey = group.Key, name = claim.Name }), null);
    // A 404 on join means the relay no longer has the room, so the cached group is dropped and the
    // client is told to retry.
    if (joined.Status == 404) { groups.Remove(groupKey); return Fail(503, "relay_reconnecting"); }
    if (joined.Status != 200) return joined;
    var result = Transport.Parse(joined.Body);
    claim.RelayRoom = group.Room;
    claim.RelayToken = (string)result["token"];
    savedAt = 0;
   }
   sent["room"] = claim.RelayRoom;
   var state = Transport.Request(relay, null, "/peer/state", Transport.Json(sent), claim.RelayToken);
   // A rejected token or missing room clears the relay membership so the next tick joins again.
   if (state.Status == 401 || state.Status == 404) { LeaveRelay(claim); return Fail(503, "relay_reconnecting"); }
   if (state.Status == 200)
   {
    var value = Transport.Parse(state.Body);
    value["sharedMatch"] = Roster(claim);
    value["localPlayerId"] = claim.Account["playerId"];
    value["serverNowMs"] = Transport.Now();
    if (claim.Match != null) {
     // Combat state is updated with this player's reported combat data, server time and client
     // send time, and the result is shared with the client.
     var rawCombat = combat.Update((string)claim.Match["matchId"], claim.Match, (string)claim.Account["playerId"], nativeState == null || !nativeState.ContainsKey("combat") ? null : nativeState["combat"], Transport.Now(), sentAt);
     value["sharedCombat"] = rawCombat;
     if (rawCombat != null) {
     // A parsed copy of the combat result is used for the checks below.
     var visibleCombat = Transport.Parse(Transport.Json(rawCombat));
     AccrueProgress(claim, nativeState, visibleCombat, Transport.Now());
     int combatPhase = Convert.ToInt32(visibleCombat["phase"]);
     var checkpoint = (string)claim.Match["matchId"] + ":" + visibleCombat["round"] + ":" + combatPhase;
     // Phases 5 and 6 are stored once per round and phase; when storing phase 6 fails the reply is
     // 503 so the result is not passed over.
     if ((combatPhase == 5 || combatPhase == 6) && claim.CheckpointId != checkpoint)
     {
      var recorded = Transport.Request(backend, null, "/local/match/checkpoint", Transport.Json(new { match = claim.Match, result = visibleCombat }), claim.BackendToken);
      if (recorded.Status == 200) claim.CheckpointId = checkpoint;
      else if (combatPhase == 6) return Fail(503, "match_result_pending");
     }
     // Completion is requested only after the result phase has been visible for five more seconds,
     // which gives clients time to show the final scoreboard. For example, if the deadline is
     // 100000, completion is first tried at 105000.
     if (combatPhase == 6 && Transport.Now() >= Convert.ToInt64(visibleCombat["deadline"]) + 5000)
     {
      // Completion is sent to the backend as a party RPC naming the local party and match.
      var completed = Party(claim, "SpectreMatch.CompleteV1Request", new { localPartyId = claim.PartyId, matchId = claim.Match["matchId"] });
      if (completed.Status == 200) {
       var finished = (string)claim.Match["matchId"];
       // Every claim is marked for resync, and members in the same party and match lose their
       // match and relay membership while keeping the completed id.
       foreach (var other in claims.Values) {
        other.SyncAt = 0;
        if (other.PartyId == claim.PartyId && other.Match != null && Equals(other.Match["matchId"], finished)) {
         other.CompletedMatchId = finished;
         other.Match = null;
         other.SelectionSent = null;
         other.Presentation = null;
         other.PresentationMatchId = null;
         LeaveRelay(other);
        }
       }
       combat.RetireCompleted(finished, Transport.Now());
       // The group is removed so a later match gets a new room.
       groups.Remove(groupKey); savedAt = 0;
      }
     }
    }
    }
    // After completion the client gets the finished match id with empty match, combat and peer
    // data.
    if (claim.CompletedMatchId != null && claim.Match == null) {
     value["completedMatchId"] = claim.CompletedMatchId;
     value["sharedMatch"] = null;
     value["sharedCombat"] = null;
     value["peers"] = new object[0];
    }
    return new Reply(200, Transport.Json(value));
   }
   return state;
  }

  /// <summary>
  /// Counts active playtime for matches marked as earning progress and reports the running total to
  /// the backend at most every ten seconds.
  /// </summary>
  private void AccrueProgress(Claim claim, Dictionary<string,object> state, Dictionary<string,object> combatState, long now)
  {
   if (claim.Match == null || !claim.Match.ContainsKey("earnsProgress") || !Equals(claim.Match["earnsProgress"], true)) return;
   string matchId = (string)combatState["matchId"];
	// A new match starts a new run with a new random id and zeroed counters.
	if (claim.PlaytimeMatch != matchId) {
    claim.PlaytimeMatch = matchId;
    claim.PlaytimeRun = Transport.RandomId();
    claim.PlaytimeMillis = 0;
    claim.PlaytimeLast = 0;
    claim.PlaytimeAward = 0;
   }
	int phase = Convert.ToInt32(combatState["phase"]);
	// Counts as active only when the client reports active on one of the two listed maps while
	// combat is in phase 3 or 4.
	bool active = state != null && state.ContainsKey("active") && Equals(state["active"], true) && state.ContainsKey("map") &&
	 (Equals(state["map"], "Greenbelt_P") || Equals(state["map"], "Metro_P")) && (phase == 3 || phase == 4);
	// Only gaps up to 1500 ms are credited; for example, ticks at 20000 and 21200 add 1200, while
	// a next tick at 23000 adds nothing but restarts timing.
	if (active && claim.PlaytimeLast > 0 && now > claim.PlaytimeLast && now - claim.PlaytimeLast <= 1500) claim.PlaytimeMillis += now - claim.PlaytimeLast;
	claim.PlaytimeLast = active ? now : 0;
	// Stops when inactive, within 10000 ms of the last award, or with 16 updates queued.
	if (!active || now - claim.PlaytimeAward < 10000 || claim.ProgressUpdates.Count >= 16) return;
   // Seconds are whole and rounded down, so 9999 ms is sent as 9.
   var response = Transport.Request(backend, null, "/local/profile/playtime", Transport.Json(new { matchId, progress = new { run = claim.PlaytimeRun, seconds = claim.PlaytimeMillis / 1000 } }), claim.BackendToken);
   // A null update from the backend is not queued.
   if (response.Status == 200) { claim.PlaytimeAward = now; var result = Transport.Parse(response.Body); if (result["update"] != null) claim.ProgressUpdates.Add(result["update"]); }
  }

  /// <summary>
  /// Party RPC types a client may forward through /party/rpc; any other type is refused with 400.
  /// </summary>
  private static readonly HashSet<string> PartyTypes = new HashSet<string> { "MultiplayerRpc.InitializePartyV1Request", "MultiplayerRpc.SyncPartyV1Request", "PartyRpc.CreateV1Request", "PartyRpc.UpdatePartyV1Request", "PartyRpc.UpdatePartyPlayerV1Request", "PartyRpc.LeaveV1Request", "PartyRpc.SetReadyStateV1Request", "PartyRpc.EnterMatchmakingV1Request", "PartyRpc.JoinWithInviteCodeV1Request", "PartyRpc.JoinWithPartyIdV1Request", "SpectreMatch.ReportSelectionV1Request" };

  /// <summary>
  /// Checks size, signature, header and trailer bytes without decoding the image; sizes outside 45
  /// to 70000 bytes fail.
  /// </summary>
  public static bool ValidPortrait(byte[] png)
  {
   if (png == null || png.Length < 45 || png.Length > 70000) return false;
   var signature = new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 };
   for (int index = 0; index < 8; index++) if (png[index] != signature[index]) return false;
   if (png[12] != 73 || png[13] != 72 || png[14] != 68 || png[15] != 82) return false;
   // These eight bytes must be 0,0,0,128 twice, which under the PNG header layout fixes width and
   // height at 128, the same size RepairPortraitAlpha needs.
   for (int index = 16; index < 24; index++) {
    byte fixedHeaderByte = index == 19 || index == 23 ? (byte)128 : (byte)0;
    if (png[index] != fixedHeaderByte) return false;
   }
   int end = png.Length;
   // The final chunk type must sit eight bytes before the end, leaving four bytes for its
   // checksum.
   return png[end - 8] == 73 && png[end - 7] == 69 && png[end - 6] == 78 && png[end - 5] == 68;
  }

  /// <summary>
  /// Walks PNG chunks from byte 8, each taking its 4-byte big-endian length plus 12 bytes for
  /// length, type and checksum, and cuts the file after the closing chunk.
  /// </summary>
  public static byte[] NormalizePortrait(byte[] bytes)
  {
   if (bytes == null || bytes.Length < 45 || bytes.Length > 262144) return null;
   int offset = 8;
   while (offset <= bytes.Length - 12) {
    long length = ((long)bytes[offset] << 24) | ((long)bytes[offset + 1] << 16) | ((long)bytes[offset + 2] << 8) | bytes[offset + 3];
    // A chunk longer than 70000 or running past the end makes the input unusable.
    if (length > 70000 || offset + length + 12 > bytes.Length) return null;
    int next = offset + (int)length + 12;
    if (bytes[offset + 4] == 73 && bytes[offset + 5] == 69 && bytes[offset + 6] == 78 && bytes[offset + 7] == 68) {
     // The closing chunk must have no data.
     if (length != 0) return null;
     var end = new byte[next];
     Array.Copy(bytes, end, next);
     // The trimmed bytes must pass ValidPortrait before alpha repair; anything after the closing
     // chunk is dropped.
     return ValidPortrait(end) ? RepairPortraitAlpha(end) : null;
    }
    offset = next;
   }
   return null;
  }

  /// <summary>
  /// Applies the standard sRGB transfer curve to one channel; for example, 128 becomes about 0.737
  /// of full scale, which rounds to 188.
  /// </summary>
  private static int LinearPortraitToSrgb(byte value)
  {
   var color = value / 255.0;
   return (int)Math.Round(255 * (color <= 0.0031308 ? color * 12.92 : 1.055 * Math.Pow(color, 1 / 2.4) - 0.055));
  }

  /// <summary>
  /// For images with no alpha at all, makes dark pixels joined to the border transparent and
  /// converts colours to sRGB; other images are returned unchanged.
  /// </summary>
  private static byte[] RepairPortraitAlpha(byte[] png)
  {
   try {
    using (var input = new MemoryStream(png))
    using (var original = new Bitmap(input)) {
     if (original.Width != 128 || original.Height != 128) return null;
     bool anyAlpha = false, anyColor = false;
     var pixels = new Color[128 * 128];
     for (int y = 0; y < 128; ++y)
      for (int x = 0; x < 128; ++x) {
       var value = original.GetPixel(x, y);
       pixels[y * 128 + x] = value;
       anyAlpha |= value.A != 0;
       anyColor |= value.R > 2 || value.G > 2 || value.B > 2;
      }
     // Images that already use alpha, or are entirely dark, are not changed.
     if (anyAlpha || !anyColor) return png;
     var background = new bool[128 * 128];
     var queue = new Queue<int>();
     Action<int> mark = index => {
      var value = pixels[index];
      if (!background[index] && value.R <= 2 && value.G <= 2 && value.B <= 2) { background[index] = true; queue.Enqueue(index); }
     };
     // Flood fill starts from all four edges, and a pixel is background when every channel is at
     // most 2.
     for (int value = 0; value < 128; ++value) { mark(value); mark(127 * 128 + value); mark(value * 128); mark(value * 128 + 127); }
     // Spreads through the four neighbours, so dark areas enclosed by brighter pixels stay opaque.
     while (queue.Count > 0) {
      int current = queue.Dequeue(), x = current % 128, y = current / 128;
      if (x > 0) mark(current - 1);
      if (x < 127) mark(current + 1);
      if (y > 0) mark(current - 128);
      if (y < 127) mark(current + 128);
     }
     using (var repaired = new Bitmap(128, 128, System.Drawing.Imaging.PixelFormat.Format32bppArgb)) {
      for (int y = 0; y < 128; ++y)
       for (int x = 0; x < 128; ++x) {
        int index = y * 128 + x;
        var value = pixels[index];
        repaired.SetPixel(x, y, Color.FromArgb(background[index] ? 0 : 255, LinearPortraitToSrgb(value.R), LinearPortraitToSrgb(value.G), LinearPortraitToSrgb(value.B)));
       }
      using (var output = new MemoryStream()) {
       repaired.Save(output, System.Drawing.Imaging.ImageFormat.Png);
       var result = output.ToArray();
       // The re-encoded image must pass the same check as uploads, or null is returned.
       return ValidPortrait(result) ? result : null;
      }
     }
    }
   } catch (ArgumentException) { return null; } catch (ExternalException) { return null; }
  }

  /// <summary>
  /// Stores an uploaded avatar image or returns a peer's image, both within the caller's current
  /// match.
  /// </summary>
  private Reply Portrait(Claim current, string body)
  {
   var partyReply = ResolveParty(current);
   if (partyReply != null) return partyReply;
   if (current.Match == null) return Fail(409, "match_required");
   var request = Transport.Parse(body);
   int index = Convert.ToInt32(request["index"]);
   if (index < 0 || index > 1) return Fail(400, "invalid_avatar");
   if (request.ContainsKey("upload")) {
    // Uploads are checked but not normalized, and each replaces the image in its slot.
    var image = Convert.FromBase64String((string)request["upload"]);
    if (!ValidPortrait(image)) return Fail(400, "invalid_portrait");
    if (current.Portraits == null) current.Portraits = new byte[2][];
    current.Portraits[index] = image;
    return new Reply(200, Transport.Json(new { hash = Transport.Hash(image) }));
   }
   var playerId = (string)request["playerId"];
   var hash = (string)request["hash"];
   // Downloads need the same party and match, the same slot, and a hash equal to the stored
   // image's hash, so an outdated hash gets 404.
   foreach (var candidate in claims.Values)
    if (candidate.PartyId == current.PartyId && candidate.Match != null && Equals(candidate.Match["matchId"], current.Match["matchId"]) && Equals(candidate.Account["playerId"], playerId) && candidate.Portraits != null && candidate.Portraits[index] != null && Transport.Hash(candidate.Portraits[index]) == hash)
     return new Reply(200, Transport.Json(new { image = Convert.ToBase64String(candidate.Portraits[index]) }));
   return Fail(404, "portrait_unavailable");
  }

  /// <summary>
  /// Routes a request; health, report and trace routes run outside the main lock, and all other
  /// routes run inside it and save state on exit.
  /// </summary>
  private Reply Handle(string method, string path, string body, string token, string address)
  {
   if (method == "GET" && path == "/health")
    return new Reply(200, Transport.Json(new { plugin = "Spectre.Easy", clientType = "visual-bridge-v1", customLobby = false, visualRelay = true, customLobbyVersion = 1, relayVersion = 1, profileVersion = 1, combatVersion = 2, economyVersion = 2, udpVersion = 1, absoluteTimeline = vdsSecret != null }));
   if (method != "POST") return Fail(404, "not_found");
   if (path == "/report/begin" || path == "/report/chunk" || path == "/report/finish") {
    Claim reportClaim = null;
    // Report and trace routes take the lock only to find the caller and update Seen, so large
    // uploads do not block other sessions.
    lock (gate) foreach (var candidate in claims.Values) if (Transport.EqualToken(candidate.Token, token)) { reportClaim = candidate; reportClaim.Seen = Transport.Now(); break; }
    if (reportClaim == null) return reports.Refused(path, null, null, Fail(401, "unknown_session"));
    return reports.Handle(path, (string)reportClaim.Account["playerId"], reportClaim.Name, body);
   }
   if (path == "/trace/live") {
    Claim traceClaim = null;
    lock (gate) foreach (var candidate in claims.Values) if (Transport.EqualToken(candidate.Token, token)) { traceClaim = candidate; traceClaim.Seen = Transport.Now(); break; }
    if (traceClaim == null) return Fail(401, "unknown_session");
    return liveTrace.Handle((string)traceClaim.Account["playerId"], traceClaim.Name, body);
   }
   if (path != "/session" && path != "/session/validate" && path != "/party/rpc" && path != "/peer/state" && path != "/peer/leave" && path != "/peer/portrait" && path != "/profile/rpc" && path != "/profile/progress" && path != "/chat/rpc" && path != "/udp/ticket") return Fail(404, "not_found");
   lock (gate) {
    try {
    var now = Transport.Now();
    // Each locked request first drops sessions idle for over 45000 ms; a copy of the list is used
    // because Drop removes entries.
    foreach (var expired in new List<Claim>(claims.Values))
     if (now - expired.Seen > 45000) Drop(expired);
    if (path == "/session")
    {
     // Addresses whose attempts are all older than 60 seconds are forgotten, so up to 1024
     // addresses can be tracked.
     foreach (var source in new List<string>(attempts.Keys))
      if (attempts[source].TrueForAll(t => now - t > 60000)) attempts.Remove(source);
     if (!attempts.ContainsKey(address)) {
      if (attempts.Count >= 1024) return Fail(429, "rate_limited");
      attempts[address] = new List<long>();
     }
     var history = attempts[address];
     history.RemoveAll(t => now - t > 60000);
     // Each address gets 12 attempts per rolling 60 seconds, counted before credentials are
     // checked, so failed logins count too.
     if (history.Count >= 12) return Fail(429, "rate_limited");
     history.Add(now);
     // At most 64 sessions can exist at once.
     if (claims.Count >= 64) return Fail(429, "session_capacity_reached");
     var request = Transport.Parse(body);
     var nickname = (string)request["nickname"];
     var password = (string)request["password"];
     var nativeBody = Transport.Json(new { username = nickname, password });
     var create = request.ContainsKey("create") && request["create"] is bool && (bool)request["create"];
     var login = Transport.Request(backend, null, create ? "/local/accounts/register" : "/local/accounts/login", nativeBody, null);
     if (login.Status != 200 && login.Status != 201) return login;
     var signedIn = Transport.Parse(login.Body);
     var account = (Dictionary<string,object>)signedIn["account"];
     // The name the backend returns replaces the typed nickname, and since claims ignore case, a
     // second login of the same account in any case gets 409.
     nickname = (string)account["displayName"];
     if (claims.ContainsKey(nickname)) return Fail(409, "account_in_use");
     // After local login, a queue token and authentication call give the game token that later
     // calls use.
     var queue = Transport.Request(backend, null, "/v1/loginqueue/getinqueuev1", null, null);
     if (queue.Status != 200) return queue;
     var authentication = Transport.Request(backend, null, "/v1/account/authenticateorcreatev2", Transport.Json(new
     {
      service = "UNSAFE",
      payload = Transport.Json(new { migrationToken = signedIn["launchId"], nickname }),
      @namespace = "00000000-0000-0000-0000-000000000001",
      loginqueuetoken = Transport.Parse(queue.Body)["token"]
     }), null);
     if (authentication.Status != 200) return authentication;
     var authenticated = Transport.Parse(authentication.Body);
     var claim = new Claim
     {
      Token = Transport.RandomId(),
      BackendToken = (string)((Dictionary<string,object>)authenticated["pragmaTokens"])["pragmaGameToken"],
      Name = nickname,
      Account = account,
      Seen = now
     };
     claims[nickname] = claim;
     savedAt = 0;
     return new Reply(200, Transport.Json(new
     {
      clientType = "",
      launchId = Transport.RandomId(),
      token = claim.Token,
      nickname,
      account,
      features = features.For(Convert.ToString(account["playerId"]), nickname),
      customLobbyVersion = 1,
      relayVersion = 1,
      profileVersion = 1,
      combatVersion = 2,
      economyVersion = 2,
      udpVersion = 1
     }));
    }
    // All routes below need a session token that matches one claim, and using it refreshes Seen.
    Claim active = null;
    foreach (var claim in claims.Values) if (Transport.EqualToken(claim.Token, token)) { active = claim; break; }
    if (active == null) return Fail(401, "unknown_session");
    active.Seen = now;
    if (path == "/session/validate") {
     var native = Transport.Request(backend, null, "/local/session", null, active.BackendToken);
     // Checks that the backend still accepts the game token; if not, the client gets 401 but the
     // claim stays.
     return native.Status == 200 ? new Reply(200, Transport.Json(new { account = active.Account, features = features.For(Convert.ToString(active.Account["playerId"]), active.Name) })) : Fail(401, "session_revoked");
    }
    // Any profile call clears the cached profile time so chat replies fetch fresh profile state.
    if (path == "/profile/rpc") { active.ProfileStateAt = 0; return Transport.Request(backend, null, "/local/profile/rpc", body, active.BackendToken); }
    // Returns and clears the queued progress updates, so each update is delivered once.
    if (path == "/profile/progress") { var pending = active.ProgressUpdates.ToArray(); active.ProgressUpdates.Clear(); return new Reply(200, Transport.Json(new { updates = pending })); }
    if (path == "/chat/rpc") {
     if (chatEndpoint == null) return Fail(503, "chat_server_unavailable");
     var partyReply = ResolveParty(active);
     if (partyReply != null) return partyReply;
     var channels = new Dictionary<string,object>();
     // Channels come from the server's party and match data, and the team channel from the
     // caller's own entry in the players list.
     if (active.PartyId != null) channels["party"] = "party:" + active.PartyId;
     if (active.Match != null && !Equals(active.Match["phase"], "CANCELLED")) {
      string matchId = (string)active.Match["matchId"];
      channels["match"] = "match:" + matchId;
      foreach (Dictionary<string,object> player in (System.Collections.IList)active.Match["players"]) if (Equals(player["playerId"], active.Account["playerId"])) channels["team"] = "team:" + matchId + ":" + player["team"];
     }
     var sentChat = Transport.Parse(body);
     var authenticatedChat = new Dictionary<string,object> { { "identity", active.Account }, { "channels", channels } };
     // Only send, cursor and epoch are taken from the client; identity and channels are set by the
     // gateway.
     foreach (var name in new[] { "send", "cursor", "epoch" }) if (sentChat.ContainsKey(name)) authenticatedChat[name] = sentChat[name];
     var chatReply = Transport.Request(chatEndpoint, null, "/internal/chat", Transport.Json(authenticatedChat), chatKey);
     if (chatReply.Status == 200) {
      // Profile state is fetched at most every 10000 ms and added to successful chat replies.
      if (active.ProfileState == null || now - active.ProfileStateAt > 10000) {
       var profile = Transport.Request(backend, null, "/local/profile/rpc", Transport.Json(new { type = "SpectreProfile.GetServiceStateV1Request", payload = new { } }), active.BackendToken);
       if (profile.Status == 200) { active.ProfileState = Transport.Parse(profile.Body); active.ProfileStateAt = now; }
      }
      var envelope = Transport.Parse(chatReply.Body);
      if (active.ProfileState != null) envelope["profileState"] = active.ProfileState;
      return new Reply(200, Transport.Json(envelope));
     }
     return chatReply;
    }
    if (path == "/udp/ticket") return UdpTicket(active);
    if (path == "/peer/portrait") return Portrait(active, body);
    if (path == "/peer/leave") {
     var fields = Transport.Parse(body);
     // With keepSession only the relay is left and the session stays; otherwise the session is
     // fully dropped.
     if (fields.ContainsKey("keepSession") && fields["keepSession"] is bool && (bool)fields["keepSession"]) { LeaveRelay(active); savedAt = 0; return new Reply(200, "{}"); }
     Drop(active);
     return new Reply(200, "{}");
    }
    if (path == "/peer/state") return PeerState(active, body);
    var forwarded = Transport.Parse(body);
    string type = (string)forwarded["type"];
    if (!PartyTypes.Contains(type)) return Fail(400, "unsupported_party_rpc");
    var result = Party(active, type, forwarded.ContainsKey("payload") ? forwarded["payload"] : new { });
    // Any successful call that can change the party marks all claims for resync so members see the
    // change on their next tick.
    if (result.Status == 200 && type != "MultiplayerRpc.SyncPartyV1Request" && type != "MultiplayerRpc.InitializePartyV1Request") foreach (var other in claims.Values) other.SyncAt = 0;
    return result;
    }
    finally { Save(); }
   }
  }

  /// <summary>
  /// Serves one TLS connection with 15-second timeouts; any error closes it, and the concurrency
  /// slot is always returned.
  /// </summary>
  private void Client(TcpClient client)
  {
   try
   {
    using (client)
    using (var stream = new SslStream(client.GetStream(), false))
    {
     client.NoDelay = true;
     client.ReceiveTimeout = 15000;
     client.SendTimeout = 15000;
     stream.ReadTimeout = 15000;
     stream.WriteTimeout = 15000;
     // No client certificate is requested, and only TLS 1.2 is allowed.
     stream.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false);
     HttpWire.Serve(stream, (method, path, body, token) => Handle(method, path, body, token, ((IPEndPoint)client.Client.RemoteEndPoint).Address.ToString()), 2048);
    }
   }
   catch {}
   finally { slots.Release(); }
  }
  /// <summary>
  /// Accepts connections forever, on loopback or every interface, and runs each on the thread pool.
  /// </summary>
  public void Serve(int port, bool loopback)
  {
   int workerThreads, completionPortThreads;
   ThreadPool.GetMinThreads(out workerThreads, out completionPortThreads);
   // Raising the minimum to 32 worker threads lets up to 16 connection handlers start without
   // waiting for the pool to grow.
   if (workerThreads < 32) ThreadPool.SetMinThreads(32, completionPortThreads);
   var listener = new TcpListener(loopback ? IPAddress.Loopback : IPAddress.Any, port);
   listener.Start(32);
   Console.WriteLine("Spectre TLS ready, port " + port + " (central lobby and visual relay)");
   while (true)
   {
    var client = listener.AcceptTcpClient();
    // When all 16 slots are busy the new connection is closed at once instead of waiting.
    if (!slots.WaitOne(0)) { client.Close(); continue; }
    ThreadPool.QueueUserWorkItem(state => Client(client));
   }
  }
 }
}
