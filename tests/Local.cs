using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace SpectreEasy.Tests {
  /// <summary>A certificate made as the README makes it, and gateways started as Program starts them.</summary>
  public static class Local {
    private static readonly Lazy<string> folder = new Lazy<string>(() => {
      var directory = Temp();
      Run(directory, "req -x509 -newkey rsa:2048 -nodes -keyout key.pem -out cert.pem -days 30 -subj /CN=localhost");
      Run(directory, "pkcs12 -export -in cert.pem -inkey key.pem -out gateway.pfx -passout pass: -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1");
      return directory;
    });
    public static string Pfx => Path.Combine(folder.Value, "gateway.pfx");
    public static string Pin => Transport.Hash(new X509Certificate2(Pfx, "").RawData);

    public static string Temp() {
      var directory = Path.Combine(Path.GetTempPath(), "spectre-test-" + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(directory);
      return directory;
    }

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
    /// Starts a gateway whose session-state file lies in root/state, so its state/ and logs/ are
    /// root's; returns its endpoint.
    /// </summary>
    public static string Gateway(string root, int backendPort, int relayPort) {
      var gateway = new Gateway(Pfx, backendPort, relayPort, Path.Combine(root, "state", "session.bin"));
      int port = FreePort();
      new Thread(() => gateway.Serve(port, true)) { IsBackground = true }.Start();
      for (int i = 0; i < 100; i++) {
        try { using (new TcpClient("127.0.0.1", port)) return "https://127.0.0.1:" + port; }
        catch (SocketException) { Thread.Sleep(50); }
      }
      throw new TimeoutException();
    }
  }
}
