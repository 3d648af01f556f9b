using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using static SpectreEasy.Tests.Local;

namespace SpectreEasy.Tests {
  public class BridgeTests {
    [Fact]
    public void BridgeLoopCarriesTheGameToTheGatewayAndBack() {
      var endpoint = Gateway(Temp());
      using (Game a = new Game(endpoint), b = new Game(endpoint)) {
        var matchId = Pair(a.Player, b.Player);
        var inbound = a.Inbound(frame => List(frame["peers"]).Count > 0 && frame["sharedMatch"] != null);
        var peer = Map(List(inbound["peers"])[0]);
        Assert.Equal(new object[] { b.Name, 0, 3 }, new[] { peer["nickname"], peer["body"], List(peer["position"])[2] });
        Assert.Equal(new object[] { true, a.PlayerId, matchId }, new[] { inbound["connected"], inbound["localPlayerId"], Map(inbound["sharedMatch"])["matchId"] });
        Assert.True(Convert.ToInt64(inbound["roundTripMs"]) >= 0);
        Assert.NotNull(Wait(() => File.Exists(Path.Combine(a.Folder, "transport-timing.json")) ? "" : null));
        Assert.Equal(0, a.Stop());
        Assert.Equal(false, Transport.Parse(a.Read()[0])["connected"]);
        Assert.False(File.Exists(Path.Combine(a.Folder, "connection.json")));
        Assert.Contains("bridge-start", File.ReadAllText(Path.Combine(a.Folder, "bridge-events.jsonl")));
      }
    }

    [Fact]
    public void BridgeEndsWithOneWhenTheSessionIsRejected() {
      var folder = Temp();
      File.WriteAllText(Path.Combine(folder, "connection.json"), Transport.Json(new { endpoint = Gateway(Temp()), certificateSha256 = Pin, room = "", token = Transport.RandomId() }));
      Assert.Equal(1, Transport.Bridge(folder));
      Assert.Contains("session-rejected", File.ReadAllText(Path.Combine(folder, "bridge-events.jsonl")));
    }

    [Fact]
    public void LobbyBridgeForwardsPartyCallsForItsCapabilityOnly() {
      var a = new Game(Gateway(Temp()));
      var file = Path.Combine(a.Folder, "party-bridge.json");
      using (a) {
        var lobby = Wait(() => Transport.Parse(File.ReadAllText(file)));
        Assert.Equal(a.PlayerId, Map(lobby["account"])["playerId"]);
        var local = "http://127.0.0.1:" + lobby["port"];
        var created = Transport.Request(local, null, "/party/rpc", Transport.Json(new { type = "PartyRpc.CreateV1Request", payload = new { } }), (string)lobby["capability"]);
        Assert.Equal(a.PlayerId, Map(List(Map(Transport.Parse(created.Body)["party"])["players"])[0])["playerId"]);
        var refused = Transport.Request(local, null, "/party/rpc", "{}", Transport.RandomId());
        Assert.Equal(401, refused.Status);
        Assert.Equal("invalid_local_capability", Transport.Parse(refused.Body)["error"]);
      }
      Assert.False(File.Exists(file));
    }

    [Fact]
    public void PortraitIsRepairedUploadedAndSavedByTheOtherPlayer() {
      var endpoint = Gateway(Temp());
      using (Game a = new Game(endpoint), b = new Game(endpoint)) {
        var matchId = Pair(a.Player, b.Player);
        Directory.CreateDirectory(Path.Combine(a.Folder, "portraits"));
        File.WriteAllBytes(Path.Combine(a.Folder, "portraits", "self0.png"), Portrait());
        var avatar = new { alive = true, health = 100, maxHealth = 100, portrait = "", preview = false };
        a.Extra = new { roster = new { matchId, kills = 0, deaths = 0, assists = 0, money = 800, roundStartMoney = 800, damage = 0, avatars = new[] { avatar, avatar } } };
        var repaired = Gateway.NormalizePortrait(Portrait());
        Assert.NotEqual(Portrait(), repaired);
        var hash = Transport.Hash(repaired);
        Assert.NotNull(Wait(() => File.Exists(Path.Combine(b.Folder, "portraits", hash + ".png")) ? "" : null, 15000));
        b.Inbound(frame => List(Map(frame["sharedMatch"])["players"]).Cast<Dictionary<string, object>>().Any(player => player.ContainsKey("presentation")
          && Map(List(Map(player["presentation"])["avatars"])[0]).TryGetValue("localPortraitHash", out var local) && Equals(local, hash)));
      }
    }

    [Fact]
    public void ChatGoesOutThroughTheGatewayAndComesBackInInbound() {
      var endpoint = Gateway(Temp());
      using (Game a = new Game(endpoint), b = new Game(endpoint)) {
        Pair(a.Player, b.Player);
        a.Extra = new { chat = new { send = new { id = "c1", channel = "party", text = "hello party" } } };
        var chat = Map(a.Inbound(frame => frame.ContainsKey("chat") && List(Map(frame["chat"])["messages"]).Count > 0)["chat"]);
        Assert.Equal(new object[] { true, "hello party", a.Name }, new[] { chat["connected"], Map(List(chat["messages"])[0])["text"], Map(List(chat["messages"])[0])["displayName"] });
      }
    }

    [Fact]
    public void UdpTicketOfThePlayersMatchIsWrittenToUdpJson() {
      var endpoint = Gateway(Temp());
      using (Game a = new Game(endpoint), b = new Game(endpoint)) {
        Pair(a.Player, b.Player);
        var udp = Wait(() => Transport.Parse(File.ReadAllText(Path.Combine(b.Folder, "udp.json"))), 15000);
        Assert.Equal(new object[] { "127.0.0.1", VdsPort }, new[] { udp["host"], udp["port"] });
        var ticket = Convert.FromBase64String((string)udp["ticket"]);
        Assert.Equal(new object[] { (byte)1, Convert.ToInt64(udp["expiresMs"]) }, new object[] { ticket[9], BitConverter.ToInt64(ticket, 1) });
        Assert.Equal(Convert.ToBase64String(VdsTickets.SessionKey(VdsTickets.LoadSecret(VdsSecretFile), ticket)), udp["key"]);
      }
    }

    [Fact]
    public void FreshUdpPositionsReachTheMotionPatchAndStaleOnesDoNot() {
      var endpoint = Gateway(Temp());
      using (Game a = new Game(endpoint), b = new Game(endpoint)) {
        Pair(a.Player, b.Player);
        a.Inbound(frame => List(frame["peers"]).Count > 0);
        Action<long> udp = writtenAtMs => Transport.Atomic(Path.Combine(a.Folder, "udp-inbound.json"), new { connected = true, writtenAtMs, peers = new[] { new { nickname = b.Name, body = 0, position = new[] { 7, 8, 9 }, rotation = new[] { 0, 90, 0 }, velocity = new[] { 1, 0, 0 }, sample = writtenAtMs } } });
        udp(Transport.Now() - 1000);
        Assert.Null(Wait(() => Patch(a, b.Name).ContainsKey("p") ? "" : null, 500));
        udp(Transport.Now());
        Assert.Equal(new object[] { 7, 8, 9 }, Wait(() => Patch(a, b.Name).TryGetValue("p", out var position) ? List(position) : null, 2000).Cast<object>());
      }
    }

    private static Dictionary<string, object> Patch(Game game, string nickname) {
      return List(Transport.Parse(game.Read()[1])["m"]).Cast<Dictionary<string, object>>().Single(entry => (string)entry["k"] == nickname + ":0");
    }
    [Fact]
    public void SyncTraceReachesLogsLiveWithAnAckAndPawnTraceReachesLogsDiag() {
      var root = Temp();
      var endpoint = Gateway(root);
      using (var a = new Game(endpoint, game => File.WriteAllText(Path.Combine(root, "state", "live-trace-accounts.txt"), game.PlayerId + "\n"))) {
        a.Extra = new { syncTrace = new { sid = "s1", ev = new[] { new { q = 1, k = "hit" } } }, diagnostic = new { pawnTrace = new[] { new { k = "capsule", ago = 3 } } } };
        var ack = Map(a.Inbound(frame => frame.ContainsKey("syncAck"))["syncAck"]);
        Assert.Equal(new object[] { "s1", 1 }, new[] { ack["sid"], ack["q"] });
        Assert.NotNull(Wait(() => File.ReadAllText(Directory.GetFiles(Path.Combine(root, "logs", "live"), a.PlayerId + ".jsonl", SearchOption.AllDirectories).Single()).Contains("\"k\":\"hit\"") ? "" : null, 15000));
        Assert.NotNull(Wait(() => File.Exists(Path.Combine(root, "logs", "diag", a.PlayerId + ".json")) ? "" : null));
      }
    }
  }

  public class BridgeRuleTests {
    private static Dictionary<string, object> Peer(string id, int activeBody, object appearance, object pose) {
      return new Dictionary<string, object> { { "peerId", id }, { "body", 0 }, { "activeBody", activeBody }, { "appearance", appearance }, { "pose", pose } };
    }

    [Fact]
    public void FitNativeFrameTrimsChatDeliveredAppearancesAndLoserPosesFirst() {
      var peers = Enumerable.Range(0, 4).Select(index => (object)Peer("p" + index, index == 3 ? 1 : 0, new string('a', 2400), new string('p', 400))).ToList();
      var frame = new Dictionary<string, object> { { "peers", peers }, { "chat", new string('c', 500) } };
      var appearances = Transport.BudgetNativeAppearances(frame, new Dictionary<string, string>(), new Dictionary<string, long>(), new Dictionary<string, long>(), 0);
      var sent = new Dictionary<string, string> { { "p0:0", appearances["p0:0"] } };
      var poses = Transport.BudgetNativePoses(frame, new Dictionary<string, string>(), new Dictionary<string, long>(), int.MaxValue);
      Transport.FitNativeFrame(frame, appearances, poses, sent);
      Assert.True(System.Text.Encoding.UTF8.GetByteCount(Transport.Json(frame)) <= 8192);
      Assert.False(frame.ContainsKey("chat"));
      Assert.Equal(new[] { false, true, true, true }, peers.Select(peer => Map(peer).ContainsKey("appearance")));
      Assert.Equal(new[] { true, false }, new[] { Map(peers[0]).ContainsKey("pose"), Map(peers[3]).ContainsKey("pose") });
      Assert.Equal(new[] { "p1:0", "p2:0", "p3:0" }, appearances.Keys.OrderBy(key => key));
      Assert.DoesNotContain("p3:0", poses.Keys);
    }

    [Fact]
    public void AppearanceBudgetHoldsBackARepeatUntilASecondHasPassed() {
      Dictionary<string, string> sent = new Dictionary<string, string>();
      Dictionary<string, long> at = new Dictionary<string, long>(), warm = new Dictionary<string, long>();
      Func<long, bool> kept = now => {
        var peer = Peer("p", 0, new { skin = 3 }, null);
        var delivery = Transport.BudgetNativeAppearances(new Dictionary<string, object> { { "peers", new List<object> { peer } } }, sent, at, warm, now);
        if (now == 1000) Transport.AcknowledgeNativeAppearances(delivery, sent, at, warm, now);
        return peer.ContainsKey("appearance");
      };
      Assert.Equal(new[] { true, true, false, true }, new[] { kept(1000), kept(1200), kept(1500), kept(2000) });
    }

    [Fact]
    public void PoseBudgetDropsRecentLoserPosesThenRecentRepeatsFirst() {
      var now = Transport.Now();
      Func<Dictionary<string, object>> frame = () => new Dictionary<string, object> { { "peers", new List<object> { Peer("p0", 0, null, new string('0', 1000)), Peer("p1", 1, null, new string('1', 1000)), Peer("p2", 0, null, new string('2', 1000)) } } };
      var signatures = Transport.BudgetNativePoses(frame(), new Dictionary<string, string>(), new Dictionary<string, long>(), int.MaxValue);
      var sent = new Dictionary<string, string> { { "p1:0", "old" }, { "p2:0", signatures["p2:0"] } };
      var at = new Dictionary<string, long> { { "p1:0", now - 500 }, { "p2:0", now - 200 } };
      int size = System.Text.Encoding.UTF8.GetByteCount(Transport.Json(frame()));
      Assert.Equal(new[] { "p0:0", "p2:0" }, Transport.BudgetNativePoses(frame(), sent, at, size - 500).Keys.OrderBy(key => key));
      Assert.Equal(new[] { "p0:0" }, Transport.BudgetNativePoses(frame(), sent, at, size - 1500).Keys);
    }

    [Fact]
    public void NativeFrameIsReadOnlyWithinItsAgeWindowAndSize() {
      var folder = Temp();
      var read = typeof(Transport).GetMethod("ReadNativeFrame", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
      Func<object, bool> connected = frame => {
        File.WriteAllText(Path.Combine(folder, "outbound.json"), Transport.Json(frame));
        return read.Invoke(null, new object[] { folder }) is Dictionary<string, object>;
      };
      var now = Transport.Now();
      Assert.Equal(new[] { true, true, false, false, false }, new[] {
        connected(new { writtenAtMs = now - 1300 }), connected(new { writtenAtMs = now + 400 }), connected(new { writtenAtMs = now - 1700 }),
        connected(new { writtenAtMs = now + 700 }), connected(new { writtenAtMs = now, pad = new string('x', 8200) })
      });
    }

    private static object Batch(string sid, params int[] numbers) { return Transport.Parse(Transport.Json(new { sid, ev = numbers.Select(q => new { q, k = "e" + q }) })); }

    private static object Ack(Transport.LiveTraceBridge trace) {
      var frame = new Dictionary<string, object>();
      trace.Decorate(frame);
      var ack = Map(Transport.Parse(Transport.Json(frame))["syncAck"]);
      return ack["sid"] + ":" + ack["q"];
    }

    [Fact]
    public void LiveTraceKeepsEventsAboveTheAckAndStopsOnForbidden() {
      var posted = new List<Dictionary<string, object>>();
      var status = 200;
      using (var trace = new Transport.LiveTraceBridge(Temp(), body => { posted.Add(Transport.Parse(Transport.Json(body))); return new Reply(status, "{}"); }, false)) {
        trace.Offer(Batch("s1", 1, 2));
        trace.Offer(Batch("s1", 2, 3));
        Assert.Equal(new object[] { 3, "s1:3" }, new[] { trace.Pending, Ack(trace) });
        trace.Offer(Batch("s2", 1));
        Assert.Equal(new object[] { 4, "s2:1" }, new[] { trace.Pending, Ack(trace) });
        Assert.True(trace.Flush());
        Assert.Equal(new object[] { "s2", 4, 0 }, new[] { posted[0]["sid"], List(posted[0]["events"]).Count, trace.Pending });
        status = 403;
        trace.Offer(Batch("s2", 2));
        Assert.False(trace.Flush());
        trace.Offer(Batch("s2", 3));
        Assert.Equal(new object[] { true, 0, "s2:3" }, new[] { trace.Disabled, trace.Pending, Ack(trace) });
      }
    }
  }
}
