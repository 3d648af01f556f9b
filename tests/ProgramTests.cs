/*
 * Tests Program end to end: health answers only a client pinning the gateway's certificate, and a
 * login to a closed port exits one without saving a connection file.
 */
using System;
using System.IO;
using System.Net;
using Xunit;

namespace SpectreEasy.Tests {
  public class ProgramTests {
    [Fact]
    public void HealthAnswersOverTlsOnlyToTheRightPin() {
      var endpoint = Local.Gateway(Local.Temp());
      // The wrong pin goes first: a pooled connection is not handshaken again.
      Assert.Throws<WebException>(() => Transport.Health(endpoint, new string('0', 64)));
      var reply = Transport.Health(endpoint, Local.Pin);
      Assert.Equal(200, reply.Status);
      Assert.Equal("visual-bridge-v1", Transport.Parse(reply.Body)["clientType"]);
    }

    [Fact]
    public void LoginToAnUnreachableGatewayExitsOneWithTransportsMessage() {
      var folder = Local.Temp();
      var error = new StringWriter();
      var saved = Console.Error;
      // Captured so the message can be checked; the finally restores it even if Main throws.
      Console.SetError(error);
      int code;
      // FreePort's listener is already stopped, so nothing answers on this port.
      try { code = Program.Main(new[] { "login", "https://127.0.0.1:" + Local.FreePort(), new string('a', 64), "player", "password1", folder }); }
      finally { Console.SetError(saved); }
      Assert.Equal(1, code);
      Assert.StartsWith("VDS baglantisi kurulamadi.", error.ToString());
      Assert.False(File.Exists(Path.Combine(folder, "connection.json")));
    }
  }
}
