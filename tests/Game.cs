using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xunit;
using static SpectreEasy.Tests.Local;

namespace SpectreEasy.Tests {
  /// <summary>
  /// Plays the game's part beside a bridge: an account made on the backend stand-in, `login` into
  /// a folder of its own, `bridge` on it, and outbound.json written every 50 ms.
  /// </summary>
  public sealed class Game : IDisposable {
    public readonly string Folder = Temp(), Name = Local.Name(), PlayerId;
    public readonly Dictionary<string, object> Connection;
    /// <summary>Fields the game adds to every outbound frame.</summary>
    public volatile object Extra;
    public int ExitCode = -1;
    private readonly Thread bridge;
    private volatile bool stopped;

    /// <summary>
    /// Order matters: connection.json exists only after login returns 0, and before runs after that
    /// but ahead of both threads, so a test can change the folder before the bridge first reads it.
    /// </summary>
    public Game(string endpoint, Action<Game> before = null) {
      var registered = Transport.Request("http://127.0.0.1:" + BackendPort, null, "/local/accounts/register", Transport.Json(new { username = Name, password = "password1" }), null);
      PlayerId = (string)Map(Transport.Parse(registered.Body)["account"])["playerId"];
      Assert.Equal(0, Program.Main(new[] { "login", endpoint, Pin, Name, "password1", Folder }));
      Connection = Transport.Parse(File.ReadAllText(Path.Combine(Folder, "connection.json")));
      before?.Invoke(this);
      new Thread(() => {
        while (!stopped) {
          var frame = new Dictionary<string, object> { { "writtenAtMs", Transport.Now() }, { "bodies", new[] { new { position = new[] { 1, 2, 3 } } } } };
          // Extra is read once into a local, so each frame uses one value even if a test swaps it
          // meanwhile. Its fields overwrite writtenAtMs or bodies when the names match.
          var extra = Extra;
          if (extra != null) foreach (var field in Transport.Parse(Transport.Json(extra))) frame[field.Key] = field.Value;
          try { Transport.Atomic(Path.Combine(Folder, "outbound.json"), frame); } catch (IOException) {}
          Thread.Sleep(50);
        }
      }) { IsBackground = true }.Start();
      bridge = new Thread(() => ExitCode = Transport.Bridge(Folder)) { IsBackground = true };
      bridge.Start();
    }

    public Player Player { get { return new Player { Endpoint = (string)Connection["endpoint"], Token = (string)Connection["token"], Id = PlayerId, Name = Name }; } }

    /// <summary>inbound.json's frame and the motion patch behind its record separator.</summary>
    public string[] Read() { return File.ReadAllText(Path.Combine(Folder, "inbound.json")).Split('\u001E'); }

    public Dictionary<string, object> Inbound(Func<Dictionary<string, object>, bool> until) {
      var frame = Wait(() => { var value = Transport.Parse(Read()[0]); return until(value) ? value : null; }, 15000);
      Assert.NotNull(frame);
      return frame;
    }

    public int Stop() {
      File.WriteAllText(Path.Combine(Folder, "stop"), "");
      Assert.True(bridge.Join(20000));
      // The writer is halted only after the bridge has exited, so outbound frames keep coming
      // while the bridge shuts down.
      stopped = true;
      return ExitCode;
    }

    public void Dispose() {
      // Stop runs only while the bridge is alive, so disposing after an explicit Stop does not
      // write the stop file or wait a second time.
      if (bridge.IsAlive) Stop();
      stopped = true;
    }
  }
}
