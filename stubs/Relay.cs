// Stand-in for the visual relay (http://127.0.0.1:<relayPort>), which is not part of this project:
// rooms with a join key, members with a token, and each member's latest state handed to the
// other members of the room as peers, one per body. Kept in memory.
using System.Collections;
using System.Collections.Generic;

namespace SpectreEasy.Stubs {
  public sealed class Relay {
    private sealed class Member { public string Id, Name, Room; public Dictionary<string, object> State; }
    private readonly object gate = new object();
    private readonly Dictionary<string, string> rooms = new Dictionary<string, string>();
    private readonly Dictionary<string, Member> members = new Dictionary<string, Member>();

    public Reply Handle(string method, string path, string body, string token) {
      if (method != "POST") return Stubs.Answer(404, new { error = "not_found" });
      var request = Transport.Parse(body);
      lock (gate) {
        if (path == "/peer/rooms") {
          var room = "room-" + Transport.RandomId().Substring(0, 16);
          rooms[room] = Transport.RandomId();
          return Stubs.Answer(200, new { room, joinKey = rooms[room] });
        }
        if (path == "/peer/join") {
          string key, room = request["room"] as string;
          if (room == null || !rooms.TryGetValue(room, out key)) return Stubs.Answer(404, new { error = "unknown_room" });
          if (!Equals(request["joinKey"], key)) return Stubs.Answer(403, new { error = "wrong_join_key" });
          var joined = Transport.RandomId();
          members[joined] = new Member { Id = "peer-" + Transport.RandomId().Substring(0, 16), Name = request["name"] as string, Room = room };
          return Stubs.Answer(200, new { token = joined });
        }
        Member member;
        if (token == null || !members.TryGetValue(token, out member)) return Stubs.Answer(401, new { error = "unknown_member" });
        if (path == "/peer/leave") {
          members.Remove(token);
          return Stubs.Answer(200, new { });
        }
        if (path != "/peer/state") return Stubs.Answer(404, new { error = "not_found" });
        if (!rooms.ContainsKey(member.Room) || !Equals(request["room"], member.Room)) return Stubs.Answer(404, new { error = "unknown_room" });
        member.State = Stubs.Field(request, "state") as Dictionary<string, object>;
        var peers = new List<object>();
        foreach (var other in members.Values) {
          var bodies = other == member || other.Room != member.Room || other.State == null || !other.State.ContainsKey("bodies") ? null : other.State["bodies"] as IList;
          if (bodies == null) continue;
          for (int index = 0; index < bodies.Count; index++) {
            var peer = bodies[index] is Dictionary<string, object> fields ? new Dictionary<string, object>(fields) : new Dictionary<string, object>();
            peer["peerId"] = other.Id;
            peer["nickname"] = other.Name;
            peer["body"] = index;
            peers.Add(peer);
          }
        }
        return Stubs.Answer(200, new { clientType = "visual-bridge-v1", peers });
      }
    }
  }
}
