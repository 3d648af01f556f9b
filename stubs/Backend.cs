// Stand-in for the game's backend (http://127.0.0.1:<backendPort>), which is not part of this
// project: accounts, sign-in tokens, parties with their match, and profiles with playtime and
// match checkpoints, all kept in memory.
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace SpectreEasy.Stubs {
  public sealed class Backend {
    private sealed class Account { public string PlayerId, DisplayName, Password; }
    private sealed class Party {
      public string Id, InviteCode;
      public Dictionary<string, object> Settings = new Dictionary<string, object>();
      public List<Dictionary<string, object>> Players = new List<Dictionary<string, object>>();
      public Dictionary<string, object> Match;
    }
    private sealed class Profile {
      public Dictionary<string, long> Runs = new Dictionary<string, long>();
      public int Checkpoints, Completed;
      public Dictionary<string, object> LastResult;
    }
    private readonly object gate = new object();
    private readonly Dictionary<string, Account> accounts = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Account> launches = new Dictionary<string, Account>();
    private readonly Dictionary<string, Account> sessions = new Dictionary<string, Account>();
    private readonly Dictionary<string, Party> parties = new Dictionary<string, Party>();
    private readonly Dictionary<string, Party> memberOf = new Dictionary<string, Party>();
    private readonly Dictionary<string, Profile> profiles = new Dictionary<string, Profile>();

    private static Reply Answer(int status, object value) { return Stubs.Answer(status, value); }
    private static string NewId(string prefix) { return prefix + Transport.RandomId().Substring(0, 16); }

    public Reply Handle(string method, string path, string body, string token) {
      lock (gate) {
        Account account = null;
        if (token != null) sessions.TryGetValue(token, out account);
        if (method == "GET" && path == "/v1/loginqueue/getinqueuev1") return Answer(200, new { token = Transport.RandomId() });
        if (method == "GET" && path == "/local/session") return account == null ? Answer(401, new { error = "invalid_session" }) : Answer(200, new { playerId = account.PlayerId });
        if (method != "POST") return Answer(404, new { error = "not_found" });
        var request = Transport.Parse(body);
        if (path == "/local/accounts/register") return Register((string)request["username"], (string)request["password"]);
        if (path == "/local/accounts/login") {
          return accounts.TryGetValue((string)request["username"], out account) && account.Password == (string)request["password"]
            ? SignedIn(200, account) : Answer(401, new { error = "invalid_nickname_or_password" });
        }
        if (path == "/v1/account/authenticateorcreatev2") {
          var launch = Transport.Parse((string)request["payload"])["migrationToken"] as string;
          if (launch == null || !launches.TryGetValue(launch, out account)) return Answer(401, new { error = "invalid_migration_token" });
          launches.Remove(launch);
          // One session an account: signing in again ends the earlier game token.
          foreach (var ended in new List<string>(sessions.Keys)) if (sessions[ended] == account) sessions.Remove(ended);
          var game = Transport.RandomId();
          sessions[game] = account;
          return Answer(200, new { pragmaTokens = new { pragmaGameToken = game } });
        }
        if (account == null) return Answer(401, new { error = "invalid_session" });
        if (path == "/local/logout") { sessions.Remove(token); return Answer(200, new { }); }
        if (path == "/local/party/rpc") return PartyRpc(account, (string)request["type"], Stubs.Field(request, "payload") as Dictionary<string, object> ?? new Dictionary<string, object>());
        var profile = ProfileOf(account.PlayerId);
        if (path == "/local/match/checkpoint") {
          var result = (Dictionary<string, object>)request["result"];
          profile.Checkpoints++;
          profile.LastResult = new Dictionary<string, object> { { "matchId", result["matchId"] }, { "round", result["round"] }, { "phase", result["phase"] }, { "score", result["score"] } };
          return Answer(200, new { });
        }
        if (path == "/local/profile/playtime") {
          var progress = (Dictionary<string, object>)request["progress"];
          string run = (string)progress["run"];
          long seconds = Convert.ToInt64(progress["seconds"]), before;
          profile.Runs.TryGetValue(run, out before);
          profile.Runs[run] = Math.Max(before, seconds);
          return Answer(200, new { update = new { matchId = request["matchId"], run, seconds, addedSeconds = Math.Max(0, seconds - before), playtimeSeconds = Playtime(profile) } });
        }
        // Every profile call answers the caller's profile as recorded here.
        if (path == "/local/profile/rpc") return Answer(200, new { profile = new { playerId = account.PlayerId, displayName = account.DisplayName, playtimeSeconds = Playtime(profile), checkpoints = profile.Checkpoints, completedMatches = profile.Completed, lastResult = profile.LastResult } });
        return Answer(404, new { error = "not_found" });
      }
    }

    private Reply Register(string name, string password) {
      if (name == null || !Regex.IsMatch(name, "\\A[A-Za-z0-9._-]{3,24}\\z")) return Answer(400, new { error = "nickname_requires_3_to_24_ascii_characters" });
      int bytes = password == null ? 0 : Encoding.UTF8.GetByteCount(password);
      if (bytes < 8 || bytes > 128) return Answer(400, new { error = "password_requires_8_to_128_bytes" });
      if (accounts.ContainsKey(name)) return Answer(409, new { error = "nickname_already_registered" });
      var account = new Account { PlayerId = NewId("player-"), DisplayName = name, Password = password };
      accounts[name] = account;
      return SignedIn(201, account);
    }

    private Reply SignedIn(int status, Account account) {
      var launch = Transport.RandomId();
      launches[launch] = account;
      return Answer(status, new { account = new { playerId = account.PlayerId, displayName = account.DisplayName }, launchId = launch });
    }

    private Profile ProfileOf(string playerId) {
      Profile profile;
      if (!profiles.TryGetValue(playerId, out profile)) profiles[playerId] = profile = new Profile();
      return profile;
    }

    private static long Playtime(Profile profile) {
      long total = 0;
      foreach (var seconds in profile.Runs.Values) total += seconds;
      return total;
    }

    private static Dictionary<string, object> State(Party party) {
      var state = new Dictionary<string, object>();
      if (party == null) return state;
      var information = new Dictionary<string, object>(party.Settings);
      information["partyId"] = party.Id;
      information["inviteCode"] = party.InviteCode;
      information["players"] = party.Players;
      state["party"] = information;
      if (party.Match != null) state["sharedMatch"] = party.Match;
      return state;
    }

    private void Leave(string playerId) {
      Party party;
      if (!memberOf.TryGetValue(playerId, out party)) return;
      memberOf.Remove(playerId);
      party.Players.RemoveAll(player => Equals(player["playerId"], playerId));
      if (party.Players.Count == 0) parties.Remove(party.Id);
    }

    private Party Join(Party party, Account account) {
      Leave(account.PlayerId);
      party.Players.Add(new Dictionary<string, object> { { "playerId", account.PlayerId }, { "displayName", account.DisplayName }, { "ready", false } });
      memberOf[account.PlayerId] = party;
      return party;
    }

    private Reply PartyRpc(Account account, string type, Dictionary<string, object> payload) {
      Party party;
      memberOf.TryGetValue(account.PlayerId, out party);
      if (type == "MultiplayerRpc.SyncPartyV1Request" || type == "MultiplayerRpc.InitializePartyV1Request") return Answer(200, State(party));
      if (type == "PartyRpc.CreateV1Request") {
        party = new Party { Id = NewId("party-"), InviteCode = Transport.RandomId().Substring(0, 6).ToUpperInvariant() };
        parties[party.Id] = party;
        return Answer(200, State(Join(party, account)));
      }
      if (type == "PartyRpc.JoinWithInviteCodeV1Request" || type == "PartyRpc.JoinWithPartyIdV1Request") {
        foreach (var candidate in parties.Values)
          if (type == "PartyRpc.JoinWithPartyIdV1Request" ? Equals(Stubs.Field(payload, "partyId"), candidate.Id) : Equals(Stubs.Field(payload, "inviteCode"), candidate.InviteCode))
            return Answer(200, State(candidate == party ? party : Join(candidate, account)));
        return Answer(404, new { error = "party_not_found" });
      }
      if (party == null || (payload.ContainsKey("partyId") && !Equals(payload["partyId"], party.Id)) || (payload.ContainsKey("localPartyId") && !Equals(payload["localPartyId"], party.Id))) return Answer(404, new { error = "party_not_found" });
      var self = party.Players.Find(player => Equals(player["playerId"], account.PlayerId));
      switch (type) {
        case "PartyRpc.LeaveV1Request":
          Leave(account.PlayerId);
          return Answer(200, new { });
        case "PartyRpc.UpdatePartyV1Request":
          foreach (var entry in payload) if (entry.Key != "partyId") party.Settings[entry.Key] = entry.Value;
          return Answer(200, State(party));
        case "PartyRpc.UpdatePartyPlayerV1Request":
          foreach (var entry in payload) if (entry.Key != "partyId" && entry.Key != "playerId") self[entry.Key] = entry.Value;
          return Answer(200, State(party));
        case "PartyRpc.SetReadyStateV1Request":
          self["ready"] = Equals(Stubs.Field(payload, "ready"), true);
          return Answer(200, State(party));
        case "PartyRpc.EnterMatchmakingV1Request": {
          var players = new List<object>();
          for (int index = 0; index < party.Players.Count; index++) players.Add(new Dictionary<string, object> { { "playerId", party.Players[index]["playerId"] }, { "team", index % 2 }, { "sponsor", null } });
          party.Match = new Dictionary<string, object> {
            { "matchId", NewId("match-") }, { "phase", "TRAVEL_READY" }, { "map", Equals(Stubs.Field(payload, "map"), "Metro_P") ? "Metro_P" : "Greenbelt_P" },
            { "earnsProgress", !Equals(Stubs.Field(payload, "earnsProgress"), false) }, { "players", players }
          };
          return Answer(200, State(party));
        }
      }
      if (type != "SpectreMatch.ReportSelectionV1Request" && type != "SpectreMatch.CompleteV1Request") return Answer(400, new { error = "unsupported_type" });
      if (party.Match == null || !Equals(Stubs.Field(payload, "matchId"), party.Match["matchId"])) return Answer(404, new { error = "match_not_found" });
      if (type == "SpectreMatch.CompleteV1Request") {
        party.Match = null;
        foreach (var player in party.Players) ProfileOf((string)player["playerId"]).Completed++;
        return Answer(200, new { });
      }
      foreach (Dictionary<string, object> player in (List<object>)party.Match["players"])
        if (Equals(player["playerId"], account.PlayerId)) player["sponsor"] = Stubs.Field(payload, "sponsor") as string;
      return Answer(200, new { sharedMatch = party.Match });
    }
  }
}
