using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;
using static SpectreEasy.Tests.Local;

namespace SpectreEasy.Tests {
  public class GatewayTests {
    /// <summary>
    /// A minimal outbound frame: the current time and one body at (x, 0, 0).
    /// </summary>
    private static object Bodies(double x) { return new { writtenAtMs = Transport.Now(), bodies = new[] { new { position = new[] { x, 0, 0 } } } }; }

    [Fact]
    public void SessionRegistersWithFeaturesAndRelaysEveryRefusal() {
      var root = Temp();
      Directory.CreateDirectory(Path.Combine(root, "state"));
      var name = Name();
      // The account override turns pawnEngine on and udpNative off over the default. The expected
      // features also list nativeMotion as false, which neither entry sets.
      File.WriteAllText(Path.Combine(root, "state", "client-features.json"), "{\"default\":{\"udpNative\":true},\"accounts\":{\"" + name + "\":{\"pawnEngine\":true,\"udpNative\":false}}}");
      var endpoint = Gateway(root);
      var created = Transport.Parse(Player.SignIn(endpoint, name, create: true).Body);
      Assert.Equal(name, created["nickname"]);
      Assert.Equal(new Dictionary<string, object> { { "udpNative", false }, { "nativeMotion", false }, { "pawnEngine", true } }, Map(created["features"]));
      Func<string, string, string> refusal = (nickname, password) => Assert.Throws<InvalidOperationException>(() => Transport.Login(endpoint, Pin, nickname, password)).Message;
      // This login uses the correct password for an account already signed in, so its refusal
      // differs from the wrong-password message on the next line.
      Assert.Equal("Bu hesap baska bir oturumda acik.", refusal(name, "password1"));
      Assert.Equal("ID veya sifre hatali.", refusal(name, "password2"));
      Assert.Equal("ID: 3-24 harf, rakam, nokta, tire veya alt cizgi.", Transport.Error(Player.SignIn(endpoint, "a b", create: true)));
      // Creating an account under a name that already exists gets the same message as a wrong
      // password.
      Assert.Equal("ID veya sifre hatali.", Transport.Error(Player.SignIn(endpoint, name, create: true)));
      // Five attempts so far; an address may make twelve a minute.
      for (int attempt = 6; attempt <= 12; attempt++) Assert.Equal(401, Player.SignIn(endpoint, Name()).Status);
      // This is the thirteenth attempt from the address. It is refused even with a new name, so
      // the limit counts attempts per address, not per account.
      Assert.Equal("Cok fazla giris denemesi. Bir dakika sonra tekrar dene.", refusal(Name(), "password1"));
    }

    [Fact]
    public void ValidateAnswersUntilTheBackendEndsTheToken() {
      var a = Player.Create(Gateway(Temp()));
      Assert.Equal(a.Id, Map(a.Call("/session/validate", new { })["account"])["playerId"]);
      // Signing in elsewhere makes the backend end this session's token.
      Assert.Equal(200, Player.SignIn(Gateway(Temp()), a.Name).Status);
      // The old token now gets 401 with session_revoked rather than a plain error.
      var revoked = a.Post("/session/validate", new { });
      Assert.Equal(401, revoked.Status);
      Assert.Equal("session_revoked", Transport.Parse(revoked.Body)["error"]);
    }

    [Fact]
    public void SessionIsKeptAcrossARestartWithTheStateFile() {
      var root = Temp();
      var a = Player.Create(Gateway(root));
      // A second gateway on the same root reads the session back from the state file, so the token
      // issued by the first one still validates.
      a.Endpoint = Gateway(root);
      Assert.Equal(a.Id, Map(a.Call("/session/validate", new { })["account"])["playerId"]);
    }

    [Fact]
    public void PartyRpcForwardsPartyTypesOnly() {
      var endpoint = Gateway(Temp());
      Player a = Player.Create(endpoint), b = Player.Create(endpoint);
      var matchId = Pair(a, b);
      var synced = b.Party("MultiplayerRpc.SyncPartyV1Request", new { });
      Assert.Equal(2, List(Map(synced["party"])["players"]).Count);
      Assert.Equal(matchId, Map(synced["sharedMatch"])["matchId"]);
      // A request type outside the forwarded set is refused with 400 and unsupported_party_rpc.
      var refused = a.Post("/party/rpc", new { type = "PartyRpc.KickV1Request", payload = new { } });
      Assert.Equal(400, refused.Status);
      Assert.Equal("unsupported_party_rpc", Transport.Parse(refused.Body)["error"]);
    }

    [Fact]
    public void PeerStateJoinsTheRelayAndCarriesRosterPresentationAndSelection() {
      var endpoint = Gateway(Temp());
      Player a = Player.Create(endpoint), b = Player.Create(endpoint);
      // Before pairing, the first state call already joins the relay and sees no peers.
      var alone = a.State(Bodies(1));
      Assert.Equal("visual-bridge-v1", alone["clientType"]);
      Assert.Empty(List(alone["peers"]));
      var matchId = Pair(a, b);
      var avatar = new { alive = true, health = 100, maxHealth = 100, portrait = "", preview = false };
      // b sends a roster and a sponsor selection for the shared match along with its bodies.
      b.State(new {
        writtenAtMs = Transport.Now(), bodies = new[] { new { position = new[] { 5, 6, 7 } } },
        roster = new { matchId, kills = 2, deaths = 1, assists = 0, money = 800, roundStartMoney = 800, damage = 150, avatars = new[] { avatar, avatar } },
        selection = new { matchId, sponsor = "Sponsor_Test", loaded = true }
      });
      // a's next state shows b as a peer. In sharedMatch, b is marked connected and carries the
      // sponsor from its selection and the damage from its roster, under presentation.
      var seen = a.State(Bodies(1));
      var peer = Map(List(seen["peers"]).Cast<object>().Single());
      Assert.Equal(b.Name, peer["nickname"]);
      Assert.Equal(0, peer["body"]);
      Assert.Equal(a.Id, seen["localPlayerId"]);
      var players = List(Map(seen["sharedMatch"])["players"]).Cast<Dictionary<string, object>>().ToList();
      var other = players.Single(player => (string)player["playerId"] == b.Id);
      Assert.Equal(true, other["connected"]);
      Assert.Equal("Sponsor_Test", other["sponsor"]);
      Assert.Equal(150, Map(other["presentation"])["damage"]);
      // a never sent a roster, so its own entry has no presentation.
      Assert.False(players.Single(player => (string)player["playerId"] == a.Id).ContainsKey("presentation"));
    }

    [Fact]
    public void PawnTraceInPeerStateLandsInLogsDiag() {
      var root = Temp();
      var a = Player.Create(Gateway(root));
      // The second argument carries pawn trace records. The gateway writes them as JSON to
      // logs/diag/<playerId>.json, and the test polls until that file exists.
      a.State(Bodies(0), new[] { new Dictionary<string, object> { { "k", "capsule" }, { "ago", 12 } } });
      var file = Path.Combine(root, "logs", "diag", a.Id + ".json");
      Assert.Equal("[{\"k\":\"capsule\",\"ago\":12}]", Wait(() => File.Exists(file) ? File.ReadAllText(file) : null));
    }

    [Fact]
    public void PortraitUploadedIsDownloadedByAPartyMember() {
      var endpoint = Gateway(Temp());
      Player a = Player.Create(endpoint), b = Player.Create(endpoint), outsider = Player.Create(endpoint);
      Pair(a, b);
      var png = Portrait();
      // The upload answers with Transport.Hash of the image bytes. A party member then fetches the
      // same bytes by player, index and hash.
      var hash = (string)a.Call("/peer/portrait", new { index = 1, upload = Convert.ToBase64String(png) })["hash"];
      Assert.Equal(Transport.Hash(png), hash);
      Assert.Equal(png, Convert.FromBase64String((string)b.Call("/peer/portrait", new { index = 1, playerId = a.Id, hash })["image"]));
      // Index 0 was never uploaded, so it is 404. A player outside the party gets 409 even for a
      // valid index and hash.
      Assert.Equal(404, b.Post("/peer/portrait", new { index = 0, playerId = a.Id, hash }).Status);
      Assert.Equal(409, outsider.Post("/peer/portrait", new { index = 1, playerId = a.Id, hash }).Status);
    }

    [Fact]
    public void LeaveKeepsTheSessionOnlyWhenAsked() {
      var a = Player.Create(Gateway(Temp()));
      a.State(Bodies(0));
      // With keepSession the token still validates after leaving. A plain leave ends it.
      a.Call("/peer/leave", new { keepSession = true });
      Assert.Equal(200, a.Post("/session/validate", new { }).Status);
      a.Call("/peer/leave", new { });
      Assert.Equal(401, a.Post("/session/validate", new { }).Status);
    }

    [Fact]
    public void ProfileRpcAnswersTheCallersProfile() {
      var a = Player.Create(Gateway(Temp()));
      // The profile in the answer belongs to the caller, and the payload names no player.
      var state = a.Call("/profile/rpc", new { type = "SpectreProfile.GetServiceStateV1Request", payload = new { } });
      Assert.Equal(a.Id, Map(state["profile"])["playerId"]);
    }

    [Fact]
    public void ChatReachesPartyAndMatchButTeamOnlyForTheTeam() {
      var endpoint = Gateway(Temp());
      Player a = Player.Create(endpoint), b = Player.Create(endpoint);
      Pair(a, b);
      // a sends on team and then party. The reply to a send also lists the messages visible to the
      // sender, in cursor order, together with a profileState.
      a.Call("/chat/rpc", new { send = new { id = "t1", channel = "team", text = "team only" } });
      var sent = a.Call("/chat/rpc", new { send = new { id = "p1", channel = "party", text = "hello party" } });
      Assert.Equal(new[] { "team", "party" }, List(sent["messages"]).Cast<Dictionary<string, object>>().Select(message => (string)message["channel"]));
      Assert.Equal(a.Id, Map(Map(sent["profileState"])["profile"])["playerId"]);
      b.Call("/chat/rpc", new { send = new { id = "m1", channel = "match", text = "hello match" } });
      var read = b.Call("/chat/rpc", new { });
      // b sees party and match messages but not a's team message. Reading again with the returned
      // cursor and epoch yields nothing new.
      Assert.Equal(new[] { "hello party", "hello match" }, List(read["messages"]).Cast<Dictionary<string, object>>().Select(message => (string)message["text"]));
      Assert.Empty(List(b.Call("/chat/rpc", new { cursor = read["cursor"], epoch = read["epoch"] })["messages"]));
    }

    [Fact]
    public void UdpTicketCarriesTheSeatAndTeamOnlyWithASecret() {
      var endpoint = Gateway(Temp());
      Player a = Player.Create(endpoint), b = Player.Create(endpoint);
      var matchId = Pair(a, b);
      var answer = b.Call("/udp/ticket", new { });
      // The ticket is checked byte by byte. Bytes 1 to 8 hold expiresMs, and bytes 9 and 10 are
      // both 1 for b, who holds slot 1.
      var ticket = Convert.FromBase64String((string)answer["ticket"]);
      var secret = VdsTickets.LoadSecret(VdsSecretFile);
      Assert.Equal(VdsPort, answer["port"]);
      Assert.Equal(1, answer["slot"]);
      Assert.Equal(new byte[] { 1, 1 }, new[] { ticket[9], ticket[10] });
      Assert.Equal(Convert.ToInt64(answer["expiresMs"]), BitConverter.ToInt64(ticket, 1));
      var texts = new MemoryStream();
      foreach (var text in new[] { b.Id, b.Name, matchId }) { texts.WriteByte((byte)text.Length); texts.Write(Encoding.UTF8.GetBytes(text), 0, text.Length); }
      // After the 11 leading bytes come b's id, name and the match id, each prefixed by a one-byte
      // length. The last 32 bytes are an HMAC-SHA256 over all that precedes them, so the texts
      // span ticket.Length - 11 - 32 bytes.
      Assert.Equal(texts.ToArray(), ticket.Skip(11).Take(ticket.Length - 43).ToArray());
      Assert.Equal(new HMACSHA256(secret).ComputeHash(ticket, 0, ticket.Length - 32), ticket.Skip(ticket.Length - 32).ToArray());
      // The session key in the answer must match what VdsTickets derives from the same secret and
      // ticket.
      Assert.Equal(Convert.ToBase64String(VdsTickets.SessionKey(secret, ticket)), answer["key"]);
      // Without a secret file, a new gateway answers the ticket call with 404 and udp_unavailable.
      // The finally block restores the variable for the other tests.
      Environment.SetEnvironmentVariable("SPECTRE_VDS_SECRET_FILE", null);
      try {
        var none = Player.Create(Gateway(Temp())).Post("/udp/ticket", new { });
        Assert.Equal(404, none.Status);
        Assert.Equal("udp_unavailable", Transport.Parse(none.Body)["error"]);
      } finally { Environment.SetEnvironmentVariable("SPECTRE_VDS_SECRET_FILE", VdsSecretFile); }
    }
    /// <summary>A minidump with an access violation at 0x10001a2b inside game.exe, loaded at 0x10000000.</summary>
    private static byte[] Minidump() {
      var stream = new MemoryStream();
      var writer = new BinaryWriter(stream);
      writer.Write(0x504D444D); writer.Write(0); writer.Write(2); writer.Write(32);
      stream.Position = 32;
      writer.Write(6); writer.Write(168); writer.Write(56);
      writer.Write(4); writer.Write(112); writer.Write(224);
      stream.Position = 56 + 8;
      writer.Write(0xC0000005); writer.Write(0); writer.Write(0L); writer.Write(0x10001a2bL);
      stream.Position = 224;
      // The crash address 0x10001a2b minus this module base 0x10000000 leaves the offset 0x1a2b
      // that the expected signature shows.
      writer.Write(1); writer.Write(0x10000000L); writer.Write(0x10000); writer.Write(0); writer.Write(0); writer.Write(336);
      stream.Position = 336;
      // The module name is written in UTF-16 after its byte length. The signature keeps only the
      // file name game.exe, not the path.
      var name = Encoding.Unicode.GetBytes("C:\\game\\game.exe");
      writer.Write(name.Length); writer.Write(name);
      return stream.ToArray();
    }

    [Fact]
    public void ReportUploadKeepsFilesManifestIndexAndCrashSignature() {
      var root = Temp();
      var a = Player.Create(Gateway(root));
      var dump = Minidump();
      // begin declares each file's name, SHA-256 and size. A single chunk at offset 0 then carries
      // the whole dump.
      var id = (string)a.Call("/report/begin", new { kind = "crash", release = "1.2.3", files = new[] { new { name = "game.dmp", sha256 = Transport.Hash(dump), size = dump.Length } } })["report"];
      a.Call("/report/chunk", new { report = id, file = 0, offset = 0, data = Convert.ToBase64String(dump) });
      Assert.Equal("C0000005 game.exe+0x1a2b", a.Call("/report/finish", new { report = id })["signature"]);
      var reports = Path.Combine(root, "state", "reports");
      // The report folder is found anywhere below reports by its id. It holds the file exactly as
      // sent and a manifest with the release.
      var folder = Directory.GetDirectories(reports, id, SearchOption.AllDirectories).Single();
      Assert.Equal(dump, File.ReadAllBytes(Path.Combine(folder, "game.dmp")));
      Assert.Equal("1.2.3", Transport.Parse(File.ReadAllText(Path.Combine(folder, "manifest.json")))["release"]);
      Assert.Equal(id, Transport.Parse(File.ReadAllLines(Path.Combine(reports, "index.jsonl")).Single())["report"]);
      // crashes.json groups finished reports by signature. Here one group has a count of 1.
      var group = Map(List(Transport.Parse(File.ReadAllText(Path.Combine(reports, "crashes.json")))["signatures"])[0]);
      Assert.Equal(new object[] { "C0000005 game.exe+0x1a2b", 1 }, new[] { group["signature"], group["count"] });
      // Once finished, the report no longer takes chunks. The 404 is also logged in refused.jsonl
      // with path, error and player.
      Assert.Equal(404, a.Post("/report/chunk", new { report = id, file = 0, offset = 0, data = "AA==" }).Status);
      var refused = Transport.Parse(File.ReadAllLines(Path.Combine(reports, "refused.jsonl")).Single());
      Assert.Equal(new object[] { "/report/chunk", "report_not_found", a.Id }, new[] { refused["path"], refused["error"], refused["playerId"] });
      // This begin has no kind or release and names a file that differs from manifest.json only in
      // case. It is answered 400.
      Assert.Equal(400, a.Post("/report/begin", new { files = new[] { new { name = "Manifest.json", sha256 = Transport.Hash(dump), size = dump.Length } } }).Status);
    }

    [Fact]
    public void LiveTraceIsKeptOnlyForAllowedAccounts() {
      var root = Temp();
      var endpoint = Gateway(root);
      Player a = Player.Create(endpoint), b = Player.Create(endpoint);
      // The allow list is written after the gateway has started, so this test passes only if the
      // gateway reads it when a trace arrives. A line starting with # sits beside the id.
      File.WriteAllText(Path.Combine(root, "state", "live-trace-accounts.txt"), "# developers\n" + a.Id + "\n");
      Assert.Equal(1, a.Call("/trace/live", new { sid = "s1", events = new[] { new { q = 1 } } })["events"]);
      // The live log holds a single JSON record for this one batch, found below logs/live under
      // the player's id.
      var record = Transport.Parse(File.ReadAllText(Directory.GetFiles(Path.Combine(root, "logs", "live"), a.Id + ".jsonl", SearchOption.AllDirectories).Single()));
      Assert.Equal("s1", record["sid"]);
      // b is not on the list, so even an empty batch is refused with 403 and not_dev_account.
      var refused = b.Post("/trace/live", new { sid = "s1", events = new object[0] });
      Assert.Equal(403, refused.Status);
      Assert.Equal("not_dev_account", Transport.Parse(refused.Body)["error"]);
    }
  }
}
