using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Xunit;

// Gateways read their settings from the environment, which the tests change.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SpectreEasy.Tests {
  /// <summary>
  /// A certificate made as the README makes it, the stand-ins, and gateways started as Program
  /// starts them.
  /// </summary>
  public static class Local {
    public static readonly string Pfx, Pin, VdsSecretFile;
    public static readonly int BackendPort = FreePort(), RelayPort = FreePort(), ChatPort = FreePort(), VdsPort = 47011;

    static Local() {
      // Every gateway, stand-in and bridge of the run shares this process's thread pool.
      ThreadPool.SetMinThreads(128, 128);
      var directory = Temp();
      Run(directory, "req -x509 -newkey rsa:2048 -nodes -keyout key.pem -out cert.pem -days 30 -subj /CN=localhost");
      Run(directory, "pkcs12 -export -in cert.pem -inkey key.pem -out gateway.pfx -passout pass: -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1");
      Pfx = Path.Combine(directory, "gateway.pfx");
      Pin = Transport.Hash(new X509Certificate2(Pfx, "").RawData);
      Stubs.Stubs.Listen(BackendPort, new Stubs.Backend().Handle);
      Stubs.Stubs.Listen(RelayPort, new Stubs.Relay().Handle);
      var chatKey = Path.Combine(directory, "chat.key");
      File.WriteAllText(chatKey, Transport.RandomId());
      Stubs.Stubs.Listen(ChatPort, new Stubs.Chat(File.ReadAllText(chatKey)).Handle);
      Environment.SetEnvironmentVariable("SPECTRE_CHAT_PORT", ChatPort.ToString());
      Environment.SetEnvironmentVariable("SPECTRE_CHAT_KEY_FILE", chatKey);
      VdsSecretFile = Path.Combine(directory, "vds.secret");
      File.WriteAllText(VdsSecretFile, Transport.RandomId());
      Environment.SetEnvironmentVariable("SPECTRE_VDS_SECRET_FILE", VdsSecretFile);
      Environment.SetEnvironmentVariable("SPECTRE_VDS_UDP_PORT", VdsPort.ToString());
    }

    public static string Temp() {
      var directory = Path.Combine(Path.GetTempPath(), "spectre-test-" + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(directory);
      return directory;
    }

    public static string Name() { return "p" + Guid.NewGuid().ToString("N").Substring(0, 12); }

    private static void Run(string directory, string arguments) {
      using (var process = Process.Start(new ProcessStartInfo("openssl", arguments) { WorkingDirectory = directory, UseShellExecute = false, RedirectStandardError = true })) {
        process.StandardError.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0) throw new InvalidOperationException("openssl " + arguments);
      }
    }

    public static int FreePort() {
      var listener = new TcpListener(IPAddress.Loopback, 0);
      listener.Start();
      int port = ((IPEndPoint)listener.LocalEndpoint).Port;
      listener.Stop();
      return port;
    }

    /// <summary>
    /// Starts a gateway in front of the stand-ins whose session-state file is root/state/session.bin,
    /// so its state/ and logs/ are root's; returns its endpoint.
    /// </summary>
    public static string Gateway(string root) { return Gateway(root, out _); }

    public static string Gateway(string root, out Gateway gateway) {
      gateway = new Gateway(Pfx, BackendPort, RelayPort, Path.Combine(root, "state", "session.bin"));
      var started = gateway;
      int port = FreePort();
      new Thread(() => started.Serve(port, true)) { IsBackground = true }.Start();
      for (int i = 0; i < 100; i++) {
        try { using (new TcpClient("127.0.0.1", port)) return "https://127.0.0.1:" + port; }
        catch (SocketException) { Thread.Sleep(50); }
      }
      throw new TimeoutException();
    }

    /// <summary>a makes a party, b joins it by its invite code, and a enters a match; returns its id.</summary>
    public static string Pair(Player a, Player b, string map = "Greenbelt_P") {
      var party = (Dictionary<string, object>)a.Party("PartyRpc.CreateV1Request", new { })["party"];
      b.Party("PartyRpc.JoinWithInviteCodeV1Request", new { inviteCode = party["inviteCode"] });
      return (string)((Dictionary<string, object>)a.Party("PartyRpc.EnterMatchmakingV1Request", new { map })["sharedMatch"])["matchId"];
    }

    /// <summary>A 128x128 PNG whose alpha is zero everywhere, with a coloured square inside.</summary>
    public static byte[] Portrait() {
      using (var image = new Bitmap(128, 128, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
      using (var output = new MemoryStream()) {
        for (int y = 40; y < 88; y++) for (int x = 40; x < 88; x++) image.SetPixel(x, y, Color.FromArgb(0, 200, 80, 40));
        image.Save(output, System.Drawing.Imaging.ImageFormat.Png);
        return output.ToArray();
      }
    }

    /// <summary>Polls until read gives a value; a read that throws counts as none yet.</summary>
    public static T Wait<T>(Func<T> read, int milliseconds = 10000) where T : class {
      var clock = Stopwatch.StartNew();
      while (true) {
        T value = null;
        try { value = read(); } catch (Exception) {}
        if (value != null || clock.ElapsedMilliseconds > milliseconds) return value;
        Thread.Sleep(20);
      }
    }

    /// <summary>One of the gateway's private fields, read as the test needs it.</summary>
    public static object Field(Gateway gateway, string name) { return typeof(Gateway).GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(gateway); }

    /// <summary>The gateway's own CombatService, to drive its matches with times a test chooses.</summary>
    public static CombatService Combat(Gateway gateway) { return (CombatService)Field(gateway, "combat"); }

    public static IList List(object value) { return (IList)value; }
    public static Dictionary<string, object> Map(object value) { return (Dictionary<string, object>)value; }
  }

  /// <summary>A player signed in to a gateway, calling it as the client does.</summary>
  public sealed class Player {
    public string Endpoint, Token, Id, Name;
    public Dictionary<string, object> Session;

    public static Reply SignIn(string endpoint, string nickname, string password = "password1", bool create = false) {
      return Transport.Request(endpoint, Local.Pin, "/session", Transport.Json(new { nickname, password, create }), null);
    }

    public static Player Create(string endpoint, string name = null) {
      name = name ?? Local.Name();
      var reply = SignIn(endpoint, name, create: true);
      Assert.True(reply.Status == 200, reply.Body);
      var session = Transport.Parse(reply.Body);
      return new Player { Endpoint = endpoint, Token = (string)session["token"], Id = (string)Local.Map(session["account"])["playerId"], Name = name, Session = session };
    }

    public Reply Post(string path, object body) { return Transport.Request(Endpoint, Local.Pin, path, Transport.Json(body), Token); }

    public Dictionary<string, object> Call(string path, object body) {
      var reply = Post(path, body);
      Assert.True(reply.Status == 200, path + " " + reply.Status + " " + reply.Body);
      return Transport.Parse(reply.Body);
    }

    public Dictionary<string, object> Party(string type, object payload) { return Call("/party/rpc", new { type, payload }); }

    public Dictionary<string, object> State(object state, object pawnTrace = null) {
      var now = Transport.Now();
      return pawnTrace == null ? Call("/peer/state", new { clientNowMs = now, state }) : Call("/peer/state", new { clientNowMs = now, state, pawnTrace });
    }
  }
}
