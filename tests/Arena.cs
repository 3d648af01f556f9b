using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SpectreEasy.Tests {
  /// <summary>
  /// Drives a CombatService as the gateway does: the match roster, each player's combat report,
  /// and times the test chooses. Players stand 1000 units apart on the x axis, their second body
  /// 300 units aside.
  /// </summary>
  public sealed class Arena {
    public readonly CombatService Combat;
    public readonly Dictionary<string, object> Roster;
    public readonly string Id;
    public long Now = 1000000000;
    public int Armor;
    public readonly Dictionary<string, double[][]> Positions = new Dictionary<string, double[][]>();
    private long shotId, commandId;

    public static string Data(string name) { return File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "data", name)); }

    public Arena(CombatService combat, Dictionary<string, object> roster) {
      Combat = combat;
      Roster = roster;
      Id = (string)roster["matchId"];
      int index = 0;
      foreach (Dictionary<string, object> player in (IList)roster["players"]) {
        Positions[(string)player["playerId"]] = new[] { new double[] { 1000 * index, 0, 0 }, new double[] { 1000 * index, -300, 0 } };
        index++;
      }
    }

    /// <summary>Players are "id:team" or "id:team:sponsor"; a on team 0 and b on team 1 by default.</summary>
    public Arena(string map = "Greenbelt_P", params string[] players)
      : this(new CombatService(Data("combat-weapons.json"), Data("combat-abilities.json")), Transport.Parse(Transport.Json(new {
          matchId = "m1", phase = "TRAVEL_READY", map,
          players = (players.Length == 0 ? new[] { "a:0", "b:1" } : players).Select(text => text.Split(':')).Select(part => new { playerId = part[0], team = int.Parse(part[1]), sponsor = part.Length > 2 ? part[2] : null })
        }))) { }

    private static Dictionary<string, object> Tree(object value) { return value == null ? null : Transport.Parse(Transport.Json(value)); }

    public Dictionary<string, object> Snapshot(string viewer) { return Tree(Combat.Snapshot(Id, viewer)); }

    /// <summary>The player's report at Now, in the match's round and phase, with extra fields.</summary>
    public Dictionary<string, object> Report(string player, object extra = null) {
      var snapshot = Snapshot(player);
      var report = new Dictionary<string, object> {
        { "v", 1 }, { "matchId", Id }, { "round", snapshot == null ? 0 : snapshot["round"] }, { "phase", snapshot == null ? 3 : snapshot["phase"] },
        { "avatars", Positions[player].Select(position => new { position, crouched = false, armor = Armor }) }, { "shots", new object[0] }
      };
      if (extra != null) foreach (var field in Tree(extra)) report[field.Key] = field.Value;
      return Tree(Combat.Update(Id, Roster, player, Tree(report), Now, Now));
    }

    /// <summary>Moves the clock on, then every player reports.</summary>
    public Dictionary<string, object> Tick(long milliseconds = 0) {
      Now += milliseconds;
      foreach (var player in Positions.Keys.ToList()) Report(player);
      return Snapshot(Positions.Keys.First());
    }

    /// <summary>Moves the clock on with no report, as a /peer/state without one does.</summary>
    public Dictionary<string, object> Wait(long milliseconds) {
      Now += milliseconds;
      return Tree(Combat.Update(Id, Roster, Positions.Keys.First(), null, Now, Now));
    }

    /// <summary>Every player reports in the buy phase of round 0, then, 40 s later, live.</summary>
    public Dictionary<string, object> Live() { Tick(); return Tick(40000); }

    /// <summary>A shot at the target body from the shooter's first body, level with the head or the chest, with fields changed.</summary>
    public Dictionary<string, object> Fire(string shooter, string target, int targetBody = 0, object changes = null, bool head = false) {
      double[] origin = (double[])Positions[shooter][0].Clone(), aim = (double[])Positions[target][targetBody].Clone();
      if (head) { origin[2] += 70; aim[2] += 70; }
      double length = Math.Sqrt(Enumerable.Range(0, 3).Sum(i => (aim[i] - origin[i]) * (aim[i] - origin[i])));
      var shot = new Dictionary<string, object> {
        { "id", ++shotId }, { "round", Snapshot(shooter)["round"] }, { "at", Now }, { "body", 0 }, { "targetBody", targetBody }, { "weapon", "weapon_rifle_assault" },
        { "origin", origin }, { "dir", Enumerable.Range(0, 3).Select(i => (aim[i] - origin[i]) / length).ToArray() }, { "maxDistance", 10000 }, { "target", target }
      };
      if (changes != null) foreach (var field in Tree(changes)) shot[field.Key] = field.Value;
      return Report(shooter, new { shots = new[] { shot } });
    }

    /// <summary>An ability command of the player's first body; returns its id.</summary>
    public long Command(string player, string item, string action, object fields = null) {
      var snapshot = Snapshot(player);
      var command = new Dictionary<string, object> { { "id", ++commandId }, { "item", item }, { "action", action }, { "round", snapshot["round"] }, { "at", Now }, { "body", 0 }, { "origin", Positions[player][0] }, { "dir", new[] { 1, 0, 0 } } };
      if (fields != null) foreach (var field in Tree(fields)) command[field.Key] = field.Value;
      Report(player, new { abilities = new { commands = new[] { command } } });
      return commandId;
    }

    /// <summary>Starts and places an ability at a position; returns its zone's id.</summary>
    public long Place(string player, string item, double[] position) {
      long cast = Command(player, item, "start");
      Command(player, item, "place", new { cast, position });
      return Convert.ToInt64(Zone(player, item)["id"]);
    }

    public Dictionary<string, object> Zone(string viewer, string item) {
      return ((IList)Snapshot(viewer)["abilityZones"]).Cast<Dictionary<string, object>>().Last(zone => (string)zone["item"] == item);
    }

    public Dictionary<string, object> Avatar(string player, Dictionary<string, object> snapshot = null) {
      return ((IList)(snapshot ?? Snapshot(player))["avatars"]).Cast<Dictionary<string, object>>().Single(avatar => (string)avatar["playerId"] == player);
    }

    public int Health(string player, int body = 0) { return (int)((Dictionary<string, object>)((IList)Avatar(player)["bodies"])[body])["health"]; }

    public int Stock(string player, string item) {
      var stock = (Dictionary<string, object>)Avatar(player)["abilityStock"];
      return stock.ContainsKey(item) ? (int)stock[item] : 0;
    }
  }
}
