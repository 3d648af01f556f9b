using System;
using System.IO;

namespace SpectreEasy {
  public static class Program {
    public static int Main(string[] args) {
      string command = args.Length > 0 ? args[0] : "";
      if (command == "gateway" && (args.Length == 5 || args.Length == 6)) {
        var gateway = new Gateway(args[1], int.Parse(args[3]), int.Parse(args[4]), args.Length == 6 ? args[5] : null);
        // SPECTRE_GATEWAY_LOOPBACK=1 keeps the gateway on 127.0.0.1; otherwise it listens on every
        // address.
        gateway.Serve(int.Parse(args[2]), Environment.GetEnvironmentVariable("SPECTRE_GATEWAY_LOOPBACK") == "1");
        return 0;
      }
      if (command == "health" && args.Length == 3) {
        try {
          var reply = Transport.Health(args[1], args[2]);
          Console.WriteLine(reply.Status);
          Console.WriteLine(reply.Body);
          return reply.Status == 200 ? 0 : 1;
        } catch (Exception exception) {
          Console.Error.WriteLine(exception.Message);
          return 1;
        }
      }
      if (command == "login" && args.Length == 6) {
        string body;
        try { body = Transport.Login(args[1], args[2], args[3], args[4]); }
        catch (InvalidOperationException exception) {
          Console.Error.WriteLine(exception.Message);
          return 1;
        }
        var session = Transport.Parse(body);
        Directory.CreateDirectory(args[5]);
        // The gateway assigns the relay room on the first /peer/state, so none is known here.
        Transport.Atomic(Path.Combine(args[5], "connection.json"), new { endpoint = args[1], certificateSha256 = args[2], room = "", token = session["token"], account = session["account"] });
        Console.WriteLine("Signed in as " + session["nickname"]);
        return 0;
      }
      if (command == "bridge" && args.Length == 2) return Transport.Bridge(args[1]);
      Console.Error.WriteLine("usage: SpectreEasy.exe gateway <certificate.pfx> <port> <backendPort> <relayPort> [<sessionStateFile>]\n"
        + "       SpectreEasy.exe health <endpoint> <pin>\n"
        + "       SpectreEasy.exe login <endpoint> <pin> <nickname> <password> <folder>\n"
        + "       SpectreEasy.exe bridge <folder>");
      return 2;
    }
  }
}
