using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using static SpectreEasy.Tests.Local;

namespace SpectreEasy.Tests {
  public class CombatTests {
    private static object[] Score(Dictionary<string, object> snapshot) { return new[] { snapshot["round"], snapshot["phase"], snapshot["winner"], snapshot["reason"], List(snapshot["score"])[0], List(snapshot["score"])[1] }; }

    [Fact]
    public void RoundStartsAndKillsWinItWithScoreAndEvents() {
      var arena = new Arena();
      Assert.Null(arena.Report("a"));
      var buy = arena.Tick();
      Assert.Equal(new object[] { 0, 3, -1, 0, 0, 0 }, Score(buy));
      Assert.Equal(arena.Now + 40000, Convert.ToInt64(buy["deadline"]));
      arena.Tick(40000);
      arena.Fire("a", "b", 0, head: true);
      arena.Tick(100);
      var won = arena.Fire("a", "b", 1, head: true);
      Assert.Equal(new object[] { 0, 5, 0, 2, 1, 0 }, Score(won));
      var events = List(won["events"]).Cast<Dictionary<string, object>>().ToList();
      Assert.Equal(new object[] { true, 100, true }, new[] { events[0]["head"], events[0]["damage"], events[0]["kill"] });
      Assert.Equal(new object[] { 1, true }, new[] { events[1]["body"], events[1]["kill"] });
      Assert.Equal(2, arena.Avatar("a", won)["kills"]);
      Assert.Empty(List(arena.Report("a", new { eventAck = events[1]["id"] })["events"]));
    }

    [Fact]
    public void PhasesRunOnTheClockAndTwelveRoundsEndTheMatch() {
      var arena = new Arena();
      arena.Tick();
      Assert.Equal(3, arena.Wait(39999)["phase"]);
      Assert.Equal(4, arena.Wait(1)["phase"]);
      Assert.Equal(4, arena.Wait(119999)["phase"]);
      Assert.Equal(new object[] { 0, 5, 1, 1, 0, 1 }, Score(arena.Wait(1)));
      var next = arena.Wait(7000);
      Assert.Equal(new object[] { 1, 3 }, new[] { next["round"], next["phase"] });
      Assert.Equal(0, next["offense"]);
      for (int round = 1; round < 6; round++) { arena.Wait(40000); arena.Wait(120000); next = arena.Wait(7000); }
      Assert.Equal(new object[] { 6, 1, 0, 6 }, new[] { next["round"], next["offense"], List(next["score"])[0], List(next["score"])[1] });
      for (int round = 6; round < 12; round++) { arena.Wait(40000); arena.Wait(120000); next = arena.Wait(7000); }
      Assert.Equal(new object[] { 11, 6, 6, 6, -1 }, new[] { next["round"], next["phase"], List(next["score"])[0], List(next["score"])[1], next["matchWinner"] });
    }

    [Fact]
    public void SevenRoundWinsEndTheMatchEarly() {
      var arena = new Arena();
      arena.Tick();
      for (int round = 0; round < 6; round++) { arena.Wait(40000); arena.Wait(120000); arena.Wait(7000); }
      arena.Tick();
      arena.Tick(40000);
      arena.Fire("b", "a", 0, head: true);
      arena.Tick(100);
      Assert.Equal(new object[] { 6, 5, 1, 2, 0, 7 }, Score(arena.Fire("b", "a", 1, head: true)));
      var ended = arena.Wait(7000);
      Assert.Equal(new object[] { 6, 1 }, new[] { ended["phase"], ended["matchWinner"] });
    }
    [Fact]
    public void ShotsAreRefusedByTheFireRateTimeOriginAndTargetChecks() {
      var arena = new Arena();
      arena.Live();
      arena.Fire("a", "b");
      arena.Now += 50;
      arena.Fire("a", "b");
      Assert.Equal(65, arena.Health("b"));
      arena.Now += 30;
      arena.Fire("a", "b");
      Assert.Equal(30, arena.Health("b"));
      arena.Tick(200);
      arena.Fire("a", "b", 0, new { at = arena.Now - 1600 });
      arena.Tick(200);
      arena.Fire("a", "b", 0, new { origin = new[] { 0, 300, 0 } });
      arena.Tick(200);
      arena.Fire("a", "b", 0, new { target = "a" });
      arena.Now += 1100;
      arena.Fire("a", "b");
      Assert.Equal(30, arena.Health("b"));
      arena.Tick(200);
      arena.Fire("a", "b", 0, head: true);
      arena.Tick(200);
      var dead = arena.Fire("a", "b");
      Assert.Equal(new object[] { 0, 100, 1 }, new[] { arena.Health("b"), arena.Avatar("a", dead)["damage"], arena.Avatar("b", dead)["deaths"] });
    }

    [Fact]
    public void DamageFollowsHeadBodyArmourAndShotgunPellets() {
      var arena = new Arena { Armor = 150 };
      arena.Live();
      arena.Fire("a", "b", 1);
      Assert.Equal(new[] { 88, 127 }, Body(arena, "b", 1));
      arena.Tick(200);
      arena.Fire("a", "b", 1, head: true);
      Assert.Equal(new[] { 41, 34 }, Body(arena, "b", 1));
      arena.Tick(700);
      arena.Fire("a", "b", 0, new { weapon = "weapon_shotgun_heavy" });
      // Fifteen pellets of 12: armour takes 120 of the 180.
      Assert.Equal(new[] { 40, 30 }, Body(arena, "b", 0));
    }

    private static int[] Body(Arena arena, string player, int body) {
      var state = Map(List(arena.Avatar(player)["bodies"])[body]);
      return new[] { (int)state["health"], (int)state["armor"] };
    }

    [Fact]
    public void ShotsHitWhereTheTargetStoodUpTo250MsAgo() {
      var arena = new Arena();
      arena.Live();
      arena.Positions["b"][0] = new double[] { 1000, 500, 0 };
      arena.Tick(100);
      arena.Fire("a", "b", 0, new { dir = new[] { 1, 0, 0 } });
      Assert.Equal(65, arena.Health("b"));
      arena.Tick(200);
      arena.Fire("a", "b", 0, new { dir = new[] { 1, 0, 0 } });
      Assert.Equal(65, arena.Health("b"));
    }

    private static Dictionary<string, object> Objective(Dictionary<string, object> snapshot) { return Map(snapshot["objective"]); }

    private static Dictionary<string, object> Act(Arena arena, string player, object objective) { return Objective(arena.Report(player, new { objective })); }

    /// <summary>a picks the bomb up in the buy phase, and plants it on site 0 once live.</summary>
    private static Arena Planted() {
      var arena = new Arena();
      arena.Positions["a"][0] = new double[] { -4533, -1200, -20 };
      arena.Tick();
      Act(arena, "a", new { action = "pickup" });
      arena.Positions["a"][0] = new double[] { 3295, 2155, 84 };
      arena.Tick(40000);
      for (int step = 0; step < 8; step++) { Act(arena, "a", new { action = "plant", site = 0 }); arena.Tick(500); }
      Act(arena, "a", new { action = "plant", site = 0 });
      return arena;
    }

    [Fact]
    public void BombIsPickedUpDroppedAndPlantedAfterFourSecondsOnASite() {
      var arena = new Arena();
      arena.Positions["a"][0] = new double[] { -4533, -1200, -20 };
      arena.Tick();
      Assert.Equal(new object[] { "held", "a" }, new[] { Act(arena, "a", new { action = "pickup" })["stage"], Objective(arena.Snapshot("a"))["carrier"] });
      var dropped = Act(arena, "a", new { action = "drop", position = new[] { -4500, -1200, -100 } });
      Assert.Equal(new object[] { "dropped", null, -4500 }, new[] { dropped["stage"], dropped["carrier"], List(dropped["position"])[0] });
      Assert.Equal("dropped", Act(arena, "a", new { action = "pickup" })["stage"]);
      arena.Positions["a"][0] = new double[] { -4533, -1600, -20 };
      Act(arena, "a", new { action = "pickup" });
      arena.Positions["a"][0] = new double[] { -4533, -1200, -20 };
      arena.Tick(1000);
      Assert.Equal("held", Act(arena, "a", new { action = "pickup" })["stage"]);
      arena.Tick(40000);
      Assert.Equal("held", Act(arena, "a", new { action = "plant", site = 0 })["stage"]);
      arena.Positions["a"][0] = new double[] { 3295, 2155, 84 };
      for (int step = 0; step < 7; step++) { Act(arena, "a", new { action = "plant", site = 0 }); arena.Tick(500); }
      var planting = Act(arena, "a", new { action = "plant", site = 0 });
      Assert.Equal(new object[] { "planting", 3500 }, new[] { planting["stage"], planting["progress"] });
      arena.Tick(500);
      var planted = Act(arena, "a", new { action = "plant", site = 0 });
      Assert.Equal(new object[] { "planted", "a", 0 }, new[] { planted["stage"], planted["planter"], planted["site"] });
      Assert.Equal(arena.Now + 50000, Convert.ToInt64(planted["fuse"]));
    }

    [Fact]
    public void DefuseTakesSevenSecondsAndKeepsHalfAfterAnInterrupt() {
      var arena = Planted();
      arena.Positions["b"][0] = new double[] { 3295, 2255, 84 };
      Func<int, Dictionary<string, object>> defuse = steps => {
        for (int step = 0; step < steps; step++) { Act(arena, "b", new { action = "defuse" }); arena.Tick(500); }
        return Act(arena, "b", new { action = "defuse" });
      };
      Assert.Equal(3000, defuse(6)["progress"]);
      arena.Tick(500);
      Assert.Equal(new object[] { "planted", 0 }, new[] { Objective(arena.Tick(500))["stage"], Objective(arena.Snapshot("b"))["progress"] });
      Assert.Equal(4000, defuse(8)["progress"]);
      arena.Tick(500);
      Assert.Equal(3500, Objective(arena.Tick(500))["progress"]);
      Assert.Equal("defused", defuse(7)["stage"]);
      Assert.Equal(new object[] { 0, 5, 1, 4, 0, 1 }, Score(arena.Snapshot("b")));
    }

    [Fact]
    public void ExplosionKillsWithinRangeAndBeatsASameTickDefuse() {
      var arena = Planted();
      long fuse = Convert.ToInt64(Objective(arena.Snapshot("a"))["fuse"]);
      arena.Positions["b"][0] = new double[] { 3295, 2255, 84 };
      while (arena.Now < fuse - 7000) arena.Tick(500);
      while (arena.Now < fuse) { Act(arena, "b", new { action = "defuse" }); arena.Tick(500); }
      var exploded = Objective(arena.Report("b", new { objective = new { action = "defuse" } }));
      Assert.Equal("exploded", exploded["stage"]);
      Assert.Equal(new object[] { 0, 5, 0, 3, 1, 0 }, Score(arena.Snapshot("b")));
      Assert.Equal(new[] { 0, 100, 0, 100 }, new[] { arena.Health("a", 0), arena.Health("a", 1), arena.Health("b", 0), arena.Health("b", 1) });
    }

    [Fact]
    public void SightAndTheGreenbeltSecurityRevealTheDefense() {
      var arena = new Arena();
      arena.Live();
      var seen = arena.Report("a", new { spotted = new[] { new { playerId = "b", body = 0 } } });
      Assert.Equal(new object[] { "b", 0 }, new[] { Map(List(seen["spotted"])[0])["playerId"], Map(List(seen["spotted"])[0])["body"] });
      Assert.Empty(List(arena.Snapshot("b")["spotted"]));
      arena.Wait(400);
      Assert.Empty(List(arena.Snapshot("a")["spotted"]));
      arena.Positions["b"][0] = new double[] { 0, 2400, 100 };
      arena.Tick(100);
      var breach = Map(List(arena.Snapshot("a")["security"]).Cast<object>().Single());
      Assert.Equal(new object[] { "security", "b", 0 }, new[] { breach["source"], breach["playerId"], breach["body"] });
      Assert.Single(List(arena.Snapshot("a")["spotted"]));
      Assert.Empty(List(arena.Snapshot("b")["security"]));
      arena.Tick(40000);
      Assert.Empty(List(arena.Snapshot("a")["security"]));
    }

    private static Arena Stocked(string item, params string[] players) {
      var arena = new Arena("Greenbelt_P", players);
      arena.Tick();
      foreach (var player in players.Where(text => text.Split(':').Length > 2)) arena.Report(player.Split(':')[0], new { abilities = new { inventory = new Dictionary<string, int> { { item, 1 } } } });
      arena.Tick(40000);
      return arena;
    }

    [Fact]
    public void AbilityStartSpendsAChargeAndStartsTheCooldownAndRefusalsAreLogged() {
      var arena = new Arena("Greenbelt_P", "a:0:Sponsor_Soldier", "b:1");
      arena.Combat.RefusalFile = Path.Combine(Temp(), "abilities-refused.jsonl");
      arena.Tick();
      Assert.Equal(1, arena.Snapshot("a")["abilityCatalogReady"]);
      arena.Report("a", new { abilities = new { inventory = new Dictionary<string, int> { { "Equippable_Soldier_Flash", 3 }, { "Equippable_Remnant_Forcefield", 1 } } } });
      Assert.Equal(new[] { 2, 0 }, new[] { arena.Stock("a", "Equippable_Soldier_Flash"), arena.Stock("a", "Equippable_Remnant_Forcefield") });
      arena.Command("a", "Equippable_Soldier_Flash", "start");
      arena.Tick(40000);
      arena.Command("a", "Equippable_Soldier_Flash", "start");
      arena.Command("a", "Equippable_Soldier_Flash", "start");
      Assert.Equal(1, arena.Stock("a", "Equippable_Soldier_Flash"));
      Assert.Equal(new[] { "sponsor_phase_or_body", "cooldown" }, File.ReadAllLines(arena.Combat.RefusalFile).Select(line => (string)Transport.Parse(line)["reason"]));
    }

    [Fact]
    public void HealingAbilityHealsItsTargetOverTime() {
      var arena = Stocked("Equippable_Guardian_Heal_TS", "a:0:Sponsor_Guardian", "b:1");
      arena.Fire("b", "a");
      arena.Command("a", "Equippable_Guardian_Heal_TS", "start", new { target = "a" });
      arena.Tick(2000);
      Assert.Equal(85, arena.Health("a"));
    }

    [Fact]
    public void DamagingZoneHurtsAnEnemyInContactButNotAnAlly() {
      var arena = Stocked("Equippable_Molotov", "a:0:Sponsor_Soldier", "b:1", "c:0");
      arena.Positions["c"][0] = new double[] { 1000, 0, 0 };
      arena.Tick();
      var zone = arena.Place("a", "Equippable_Molotov", new double[] { 1000, 0, -84 });
      foreach (var player in new[] { "b", "c" }) arena.Report(player, new { abilities = new { contacts = new[] { new { zone, body = 0, at = arena.Now } } } });
      arena.Wait(100);
      Assert.Equal(new[] { 92, 100 }, new[] { arena.Health("b"), arena.Health("c") });
    }

    [Fact]
    public void ForcefieldMakesTheBodyInvulnerableWhileItLasts() {
      var arena = Stocked("Equippable_Remnant_Forcefield", "a:0", "b:1:Sponsor_Remnant");
      arena.Command("b", "Equippable_Remnant_Forcefield", "start");
      arena.Fire("a", "b");
      Assert.Equal(100, arena.Health("b"));
      arena.Tick(2500);
      arena.Fire("a", "b");
      Assert.Equal(65, arena.Health("b"));
    }

    [Fact]
    public void PlacedDeviceTakesShotDamage() {
      var arena = Stocked("Equippable_Trapper_ProxMine", "a:0", "b:1:Sponsor_Trapper");
      var mine = arena.Place("b", "Equippable_Trapper_ProxMine", new double[] { 500, 0, -20 });
      Assert.Equal(40, arena.Zone("a", "Equippable_Trapper_ProxMine")["health"]);
      arena.Fire("a", "b", 0, new { entity = mine });
      Assert.Equal(new[] { 5, 100 }, new[] { (int)arena.Zone("a", "Equippable_Trapper_ProxMine")["health"], arena.Health("b") });
    }

    [Fact]
    public void ReconRevealListsTheEnemyUnderSecurity() {
      var arena = Stocked("Equippable_Recon_Reveal", "a:0:Sponsor_Recon", "b:1");
      arena.Place("a", "Equippable_Recon_Reveal", new double[] { 1000, 0, 0 });
      arena.Tick(1300);
      var revealed = Map(List(arena.Snapshot("a")["security"]).Cast<object>().Single());
      Assert.Equal(new object[] { "a", "Equippable_Recon_Reveal", "b" }, new[] { revealed["source"], revealed["item"], revealed["playerId"] });
    }

    private static object Report(string matchId) {
      var avatar = new { position = new[] { 0, 0, 0 }, crouched = false, armor = 0 };
      return new { v = 1, matchId, round = 0, phase = 3, avatars = new[] { avatar, avatar }, shots = new object[0] };
    }

    [Fact]
    public void CombatRunsThroughPeerStateForTheMatchPlayers() {
      var endpoint = Gateway(Temp());
      Player a = Player.Create(endpoint), b = Player.Create(endpoint);
      var matchId = Pair(a, b);
      Assert.Null(a.State(new { writtenAtMs = Transport.Now(), combat = Report(matchId) })["sharedCombat"]);
      var combat = Map(b.State(new { writtenAtMs = Transport.Now(), combat = Report(matchId) })["sharedCombat"]);
      Assert.Equal(new object[] { matchId, 0, 3, 2 }, new[] { combat["matchId"], combat["round"], combat["phase"], List(combat["avatars"]).Count });
    }

    [Fact]
    public void CheckpointsAtRoundAndMatchEndAndCompletionFiveSecondsLater() {
      var endpoint = Gateway(Temp(), out var gateway);
      Player a = Player.Create(endpoint), b = Player.Create(endpoint);
      Pair(a, b);
      a.State(new { });
      var arena = new Arena(Combat(gateway), Map(a.Party("MultiplayerRpc.SyncPartyV1Request", new { })["sharedMatch"])) { Now = Transport.Now() - 160500 };
      arena.Tick();
      arena.Wait(40000);
      arena.Wait(120000);
      Assert.Equal(5, Map(a.State(new { })["sharedCombat"])["phase"]);
      Func<Dictionary<string, object>> profile = () => Map(a.Call("/profile/rpc", new { type = "SpectreProfile.GetServiceStateV1Request", payload = new { } })["profile"]);
      Assert.Equal(new object[] { 1, 5, 0 }, new[] { profile()["checkpoints"], Map(profile()["lastResult"])["phase"], profile()["completedMatches"] });
      var second = (string)Map(a.Party("PartyRpc.EnterMatchmakingV1Request", new { })["sharedMatch"])["matchId"];
      a.State(new { });
      b.State(new { });
      arena = new Arena(Combat(gateway), Map(a.Party("MultiplayerRpc.SyncPartyV1Request", new { })["sharedMatch"])) { Now = Transport.Now() - 12 * 167000 - 21000 };
      arena.Tick();
      for (int round = 0; round < 12; round++) { arena.Wait(40000); arena.Wait(120000); arena.Wait(7000); }
      var done = a.State(new { });
      Assert.Equal(new object[] { second, null, null }, new[] { done["completedMatchId"], done["sharedMatch"], done["sharedCombat"] });
      Assert.Equal(new object[] { 2, 6, 1 }, new[] { profile()["checkpoints"], Map(profile()["lastResult"])["phase"], profile()["completedMatches"] });
      Assert.Equal(second, b.State(new { })["completedMatchId"]);
      Assert.Null(Combat(gateway).Snapshot(second));
      Assert.DoesNotContain(((IDictionary)Field(gateway, "groups")).Keys.Cast<string>(), key => key.EndsWith("/" + second));
    }

    [Fact]
    public void PlaytimeProgressIsQueuedOnceForAMatchThatEarnsIt() {
      var endpoint = Gateway(Temp(), out var gateway);
      Player a = Player.Create(endpoint), b = Player.Create(endpoint);
      var matchId = Pair(a, b);
      a.State(new { });
      new Arena(Combat(gateway), Map(a.Party("MultiplayerRpc.SyncPartyV1Request", new { })["sharedMatch"])) { Now = Transport.Now() - 1000 }.Tick();
      a.State(new { writtenAtMs = Transport.Now(), active = true, map = "Greenbelt_P" });
      var update = Map(List(a.Call("/profile/progress", new { })["updates"]).Cast<object>().Single());
      Assert.Equal(matchId, update["matchId"]);
      Assert.Empty(List(a.Call("/profile/progress", new { })["updates"]));
    }
  }
}
