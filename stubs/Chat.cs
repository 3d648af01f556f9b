// Stand-in for the chat server (http://127.0.0.1:<chatPort>), which is not part of this project:
// messages kept in memory per channel and read after a cursor, for callers that present the
// private key as a bearer token.
using System;
using System.Collections.Generic;

namespace SpectreEasy.Stubs {
  public sealed class Chat {
    private readonly string key;
    private readonly string epoch = Transport.RandomId().Substring(0, 16);
    private readonly object gate = new object();
    private readonly List<Dictionary<string, object>> messages = new List<Dictionary<string, object>>();
    private long sequence;

    public Chat(string key) { this.key = key; }

    public Reply Handle(string method, string path, string body, string token) {
      if (method != "POST" || path != "/internal/chat") return Stubs.Answer(404, new { error = "not_found" });
      if (!Transport.EqualToken(token, key)) return Stubs.Answer(401, new { error = "invalid_chat_key" });
      var request = Transport.Parse(body);
      var identity = (Dictionary<string, object>)request["identity"];
      var channels = (Dictionary<string, object>)request["channels"];
      lock (gate) {
        if (request.ContainsKey("send")) {
          var send = (Dictionary<string, object>)request["send"];
          var name = Stubs.Field(send, "channel") as string;
          var text = Stubs.Field(send, "text") as string;
          if (name == null || !channels.ContainsKey(name) || string.IsNullOrEmpty(text)) return Stubs.Answer(400, new { error = "invalid_message" });
          // A send the client repeats with the same id is kept once.
          if (!send.ContainsKey("id") || !messages.Exists(message => Equals(message["id"], send["id"]) && Equals(message["playerId"], identity["playerId"])))
            messages.Add(new Dictionary<string, object> { { "cursor", ++sequence }, { "channelId", channels[name] }, { "id", Stubs.Field(send, "id") }, { "playerId", identity["playerId"] }, { "displayName", identity["displayName"] }, { "text", text }, { "atMs", Transport.Now() } });
        }
        // A cursor from another epoch (an earlier run of this server) reads from the start.
        long cursor = request.ContainsKey("cursor") && Equals(Stubs.Field(request, "epoch"), epoch) ? Convert.ToInt64(request["cursor"]) : 0;
        var visible = new List<object>();
        foreach (var message in messages) {
          if ((long)message["cursor"] <= cursor) continue;
          foreach (var channel in channels) if (Equals(channel.Value, message["channelId"])) {
            var copy = new Dictionary<string, object>(message);
            copy["channel"] = channel.Key;
            visible.Add(copy);
          }
        }
        if (visible.Count > 20) visible.RemoveRange(0, visible.Count - 20);
        return Stubs.Answer(200, new { epoch, cursor = sequence, messages = visible });
      }
    }
  }
}
