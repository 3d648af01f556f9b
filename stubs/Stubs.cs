// Stand-in program for the three local servers the gateway talks to and that are not part of this
// project: the game's backend, the visual relay and the chat server. Each keeps its state in
// memory and answers only what Gateway.cs calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SpectreEasy.Stubs {
  public static class Stubs {
    public static int Main(string[] args) {
      if (args.Length != 2 && args.Length != 4) {
        Console.Error.WriteLine("usage: SpectreEasy.Stubs.exe <backendPort> <relayPort> [<chatPort> <chatKeyFile>]");
        return 2;
      }
      Listen(int.Parse(args[0]), new Backend().Handle);
      Listen(int.Parse(args[1]), new Relay().Handle);
      if (args.Length == 4) Listen(int.Parse(args[2]), new Chat(File.ReadAllText(args[3]).Trim()).Handle);
      Console.WriteLine("Stand-ins ready: backend " + args[0] + ", relay " + args[1] + (args.Length == 4 ? ", chat " + args[2] : ""));
      Thread.Sleep(Timeout.Infinite);
      return 0;
    }

    /// <summary>Serves the handler on 127.0.0.1:port; a request it cannot read is answered 400.</summary>
    public static void Listen(int port, Func<string, string, string, string, Reply> handler) {
      var listener = new TcpListener(IPAddress.Loopback, port);
      listener.Start();
      new Thread(() => {
        while (true) {
          var client = listener.AcceptTcpClient();
          // A keep-alive connection holds its thread while idle, so each gets its own.
          new Thread(() => {
            try {
              using (client) HttpWire.Serve(client.GetStream(), (method, path, body, token) => {
                try { return handler(method, path, body, token); }
                catch (Exception exception) when (exception is KeyNotFoundException || exception is InvalidCastException || exception is ArgumentException || exception is NullReferenceException) {
                  return Answer(400, new { error = "bad_request" });
                }
              }, 1000);
            } catch (IOException) {
            } catch (ObjectDisposedException) {}
          }) { IsBackground = true }.Start();
        }
      }) { IsBackground = true }.Start();
    }

    /// <summary>The named field of a request object, or null when it has none.</summary>
    public static object Field(Dictionary<string, object> map, string name) {
      object value;
      return map.TryGetValue(name, out value) ? value : null;
    }

    public static Reply Answer(int status, object value) {
      return new Reply(status, Transport.Json(value));
    }
  }
}
