/*
 * Provides the client-side network layer for a game bridge that talks to a remote server through
 * JSON files in a shared directory. It has JSON and hash helpers, and SHA-256 certificate pinning
 * used for every remote TLS connection. Requests go out either through HttpWebRequest or through a
 * hand-written HTTP/1.1 client over a pinned TLS 1.2 stream. Bridge is the main loop: it reads
 * connection.json and starts helper threads for lobby, portraits, chat, UDP tickets, motion
 * merging and live trace. It then runs sessions where a writer thread pipelines outbound.json
 * frames to /peer/state, while the calling thread reads replies in order, fits each one into an
 * 8192-byte mailbox and publishes it as inbound.json. Appearance and pose signatures keyed by
 * "peerId:body" persist across ticks and are recorded only after a successful publish.
 */
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Collections.Concurrent;

namespace SpectreEasy;

public static partial class Transport {
    /// <summary>
    /// Counter that becomes part of the HttpWebRequest connection-group name. Request raises it
    /// after an HTTPS failure that produced no HTTP response, so later requests start in a new
    /// group and do not reuse pooled connections from the failed one.
    /// </summary>
    private static int tlsGeneration;

    /// <summary>
    /// Win32 rename used by TryAtomicText with flag 1 (MOVEFILE_REPLACE_EXISTING), so the temporary
    /// file replaces an existing target in a single call. SetLastError lets the caller read the
    /// Win32 error code when it returns false.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "MoveFileExW", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
    private static extern bool MoveFileExW(string from, string to, int flags);

    /// <summary>
    /// Every byte budget in this file measures this serializer's output. The limits here are an 8
    /// MiB string length (8388608 = 8 × 1024 × 1024) and a nesting depth of 24, and the serializer
    /// throws when either is exceeded.
    /// </summary>
    public static string Json(object value) {
        return new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 8388608, RecursionLimit = 24 }.Serialize(value);
    }

    /// <summary>
    /// Uses the same limits as Json, and the top-level value must be a JSON object. Callers treat
    /// nested objects as Dictionary&lt;string, object&gt; and arrays as IList, and cast
    /// accordingly, so a differently shaped reply throws at the cast rather than here.
    /// </summary>
    public static System.Collections.Generic.Dictionary<string, object> Parse(string value) {
        return new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 8388608, RecursionLimit = 24 }.Deserialize<System.Collections.Generic.Dictionary<string, object>>(value);
    }

    /// <summary>
    /// Wall-clock Unix time in milliseconds. Every writtenAtMs stamp and every freshness window in
    /// this file is compared against this clock.
    /// </summary>
    public static long Now() {
        return System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    }

    /// <summary>
    /// Returns the SHA-256 digest as 64 lowercase hex characters with the dashes removed.
    /// Certificate pins, portrait file names and appearance or pose signatures all rely on this
    /// exact format.
    /// </summary>
    public static string Hash(byte[] bytes) {
        using (var sha = System.Security.Cryptography.SHA256.Create()) {
            return System.BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        }
    }

    /// <summary>
    /// Produces 32 random bytes as 64 lowercase hex characters, which is exactly the length
    /// EqualToken requires. LobbyBridge uses it for its local capability.
    /// </summary>
    public static string RandomId() {
        var bytes = new byte[32];
        using (var random = System.Security.Cryptography.RandomNumberGenerator.Create()) {
            random.GetBytes(bytes);
        }
        return System.BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// The loop ORs the XOR of every character pair across all 64 positions instead of returning at
    /// the first mismatch, so the time taken does not depend on where the strings differ. Null or
    /// any length other than 64 returns false.
    /// </summary>
    public static bool EqualToken(string left, string right) {
        if (left == null || right == null || left.Length != 64 || right.Length != 64) return false;
        var difference = 0;
        for (var i = 0; i < 64; i++) difference |= left[i] ^ right[i];
        return difference == 0;
    }

    /// <summary>
    /// Used as the TLS validation callback in place of the default one. It accepts a certificate
    /// only if the current UTC time is within its validity window and the SHA-256 of its DER bytes
    /// equals the expected hex. Chain and host name are not examined. The comparison is
    /// case-sensitive against Hash's lowercase output, so an uppercase pin never matches.
    /// </summary>
    public static bool Pin(X509Certificate cert, string expected) {
        if (cert == null || expected == null || expected.Length != 64) return false;
        // X509Certificate2 exposes NotBefore, NotAfter and RawData. The converted copy is disposed
        // when the check ends.
        using (var certificate = new X509Certificate2(cert)) {
            if (System.DateTime.UtcNow < certificate.NotBefore.ToUniversalTime() || System.DateTime.UtcNow > certificate.NotAfter.ToUniversalTime()) return false;
            var hash = Hash(certificate.RawData);
            var difference = 0;
            for (var i = 0; i < 64; i++) difference |= hash[i] ^ expected[i];
            return difference == 0;
        }
    }

    /// <summary>
    /// The generation is read once, so the whole attempt uses one group name. RequestCore returns
    /// HTTP error statuses as replies, so only failures without any HTTP response (connect, TLS or
    /// timeout) reach this catch.
    /// </summary>
    public static Reply Request(string endpoint, string pin, string path, string body, string token) {
        var generation = System.Threading.Volatile.Read(ref tlsGeneration);
        var group = "SpectreTLS-" + generation;
        try {
            return RequestCore(endpoint, pin, path, body, token, group);
        } catch (System.Net.WebException exception) {
            // Only HTTPS requests are grouped by generation, because RequestCore leaves plain
            // loopback requests in the default group. Closing the group drops pooled sockets that
            // may be broken.
            if (endpoint.StartsWith("https://", System.StringComparison.OrdinalIgnoreCase) && exception.Response == null) {
                try { System.Net.ServicePointManager.FindServicePoint(new System.Uri(endpoint)).CloseConnectionGroup(group); } catch { }
                // CompareExchange advances the counter only if it still holds the value this call
                // read. For example, two threads that both failed on generation 3 move it to 4,
                // not 5.
                System.Threading.Interlocked.CompareExchange(ref tlsGeneration, generation + 1, generation);
            }
            throw;
        }
    }

    private static Reply RequestCore(string endpoint, string pin, string path, string body, string token, string group) {
        var uri = new System.Uri(endpoint + path);
        var local = uri.Scheme == "http" && uri.Host == "127.0.0.1";
        if (!local && (uri.Scheme != "https" || pin == null || pin.Length != 64)) throw new System.InvalidOperationException("TLS endpoint required");
        var request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(uri);
        // Bypassing the proxy and refusing redirects keeps the request on the pinned endpoint. The
        // 8-second timeouts bound both the whole request and each stream read or write.
        request.Proxy = null;
        request.AllowAutoRedirect = false;
        request.Timeout = 8000;
        request.ReadWriteTimeout = 8000;
        request.KeepAlive = true;
        // Disabling Expect: 100-continue avoids an extra round trip before the body is sent.
        // Disabling Nagle sends small JSON bodies without coalescing delay.
        request.ServicePoint.Expect100Continue = false;
        request.ServicePoint.UseNagleAlgorithm = false;
        // Remote requests share the generation group so Request can close exactly those
        // connections after a failure.
        if (!local) request.ConnectionGroupName = group;
        // This callback is per request, so it overrides only this request's certificate
        // validation, using the given pin.
        if (!local) request.ServerCertificateValidationCallback = (_, cert, _, _) => Pin(cert, pin);
        if (!string.IsNullOrEmpty(token)) request.Headers["Authorization"] = "Bearer " + token;
        // Any non-null body, even an empty string, makes this a POST.
        request.Method = body == null ? "GET" : "POST";
        if (body != null) {
            var data = System.Text.Encoding.UTF8.GetBytes(body);
            // The limit is counted in UTF-8 bytes: 131072 for the profile RPC and checkpoint paths
            // and 8192 for every other path. An oversized body throws before the request stream is
            // opened.
            if (data.Length > (path == "/profile/rpc" || path == "/local/profile/rpc" || path == "/local/match/checkpoint" ? 131072 : 8192)) throw new System.IO.InvalidDataException();
            request.ContentType = "application/json; charset=utf-8";
            request.ContentLength = data.Length;
            using (var stream = request.GetRequestStream()) stream.Write(data, 0, data.Length);
        }
        System.Net.HttpWebResponse response;
        try {
            response = (System.Net.HttpWebResponse)request.GetResponse();
        } catch (System.Net.WebException exception) {
            response = exception.Response as System.Net.HttpWebResponse;
            if (response == null) throw;
        }
        using (response)
        using (var stream = response.GetResponseStream())
        using (var buffer = new System.IO.MemoryStream()) {
            // The body is read in 1 KiB chunks. The total is checked after each write, so up to
            // 8388608 + 1023 bytes can be buffered before InvalidDataException is thrown.
            var chunk = new byte[1024];
            int read;
            while ((read = stream.Read(chunk, 0, chunk.Length)) > 0) {
                buffer.Write(chunk, 0, read);
                if (buffer.Length > 8388608L) throw new System.IO.InvalidDataException();
            }
            // The body is decoded as UTF-8 regardless of any charset in the response headers.
            return new Reply((int)response.StatusCode, System.Text.Encoding.UTF8.GetString(buffer.ToArray()));
        }
    }

    /// <summary>
    /// Posts nickname and password to /session without a bearer token and returns the raw 200 body.
    /// A transport failure becomes a fixed connection message. Any other status becomes the message
    /// chosen by Error.
    /// </summary>
    public static string Login(string endpoint, string pin, string nickname, string password) {
        Reply reply;
        try {
            reply = Request(endpoint, pin, "/session", Json(new { nickname, password }), null);
        } catch (System.Net.WebException) {
            throw new System.InvalidOperationException("VDS baglantisi kurulamadi. VDS-Kur ve TCP 18443 erisimini kontrol et.");
        }
        if (reply.Status != 200) throw new System.InvalidOperationException(Error(reply));
        return reply.Body;
    }

    /// <summary>
    /// Sends a GET to /health and returns the reply whatever its status. Only transport failures
    /// throw.
    /// </summary>
    public static Reply Health(string endpoint, string pin) {
        return Request(endpoint, pin, "/health", null, null);
    }

    /// <summary>
    /// Maps the server's "error" code to a user-facing message, and two different codes share one
    /// message. A body that is not JSON, has no "error" key, has a non-string value or has an
    /// unknown code falls through to the generic message. For example, status 500 with body "oops"
    /// yields the generic text ending "(500).".
    /// </summary>
    public static string Error(Reply reply) {
        try {
            // The string cast throws InvalidCastException for a non-string value, and a missing
            // key throws KeyNotFoundException. The empty catch absorbs both.
            switch ((string)Parse(reply.Body)["error"]) {
                case "invalid_nickname_or_password":
                case "nickname_already_registered":
                    return "ID veya sifre hatali.";
                case "room_full":
                    return "Iki oyuncu zaten bagli. Bos yer acilinca tekrar dene.";
                case "account_in_use":
                    return "Bu hesap baska bir oturumda acik.";
                case "lobby_update_required":
                    return "VDS paketini guncelle: merkezi lobi servisi bu sunucuda henuz kurulu degil.";
                case "nickname_requires_3_to_24_ascii_characters":
                    return "ID: 3-24 harf, rakam, nokta, tire veya alt cizgi.";
                case "password_requires_8_to_128_bytes":
                    return "Sifre 8-128 bayt olmali.";
                case "rate_limited":
                    return "Cok fazla giris denemesi. Bir dakika sonra tekrar dene.";
            }
        } catch { }
        return "Sunucu islemi tamamlayamadi (" + reply.Status + ").";
    }

    public static void Atomic(string file, object value) {
        var temporary = file + ".tmp";
        System.IO.File.WriteAllText(temporary, Json(value), new System.Text.UTF8Encoding(false));
        if (System.IO.File.Exists(file)) System.IO.File.Replace(temporary, file, null); else System.IO.File.Move(temporary, file);
    }

    /// <summary>
    /// Serializes first, so a serialization error throws instead of becoming a false return.
    /// </summary>
    private static bool TryAtomic(string file, object value) {
        return TryAtomicText(file, Json(value));
    }

    /// <summary>
    /// Makes up to six attempts, sleeping 5 ms after each IOException, for example while a reader
    /// holds the target open. It returns false after about 30 ms of failures. Only IOException is
    /// retried; other exceptions such as UnauthorizedAccessException propagate.
    /// </summary>
    private static bool TryAtomicText(string file, string text) {
        for (var attempt = 0; attempt < 6; attempt++) {
            try {
                var temporary = file + ".tmp";
                System.IO.File.WriteAllText(temporary, text, new System.Text.UTF8Encoding(false));
                // A failed rename is turned into an IOException carrying the Win32 error so that
                // it goes through the same retry path.
                if (!MoveFileExW(temporary, file, 1)) throw new System.IO.IOException("replace failed: " + System.Runtime.InteropServices.Marshal.GetLastWin32Error());
                return true;
            } catch (System.IO.IOException) {
                System.Threading.Thread.Sleep(5);
            }
        }
        return false;
    }

    /// <summary>
    /// Appends one JSON line per event to bridge-events.jsonl, which LiveTraceBridge tails. Once
    /// the file passes 65536 bytes, new events are silently skipped and the file is never trimmed
    /// here. All errors are swallowed so logging cannot break the caller.
    /// </summary>
    private static void BridgeEvent(string directory, string name, int status, string error) {
        try {
            var path = System.IO.Path.Combine(directory, "bridge-events.jsonl");
            if (System.IO.File.Exists(path) && new System.IO.FileInfo(path).Length > 65536L) return;
            System.IO.File.AppendAllText(path, Json(new { writtenAtMs = Now(), name, status, error }) + "\n", new System.Text.UTF8Encoding(false));
        } catch { }
    }

    /// <summary>
    /// Reads the game's latest outbound frame. The share flags let the writer replace or delete the
    /// file while it is open here. The parsed frame is returned only if the file is at most 8192
    /// bytes and writtenAtMs is within -500 to +1500 ms of now.
    /// </summary>
    private static object ReadNativeFrame(string directory) {
        try {
            var path = System.IO.Path.Combine(directory, "outbound.json");
            using (var stream = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read | System.IO.FileShare.Write | System.IO.FileShare.Delete)) {
                if (stream.Length > 8192L) throw new System.IO.InvalidDataException();
                using (var text = new System.IO.StreamReader(stream, System.Text.Encoding.UTF8)) {
                    var frame = Parse(text.ReadToEnd());
                    // A missing or non-numeric writtenAtMs throws here and is handled like any
                    // other bad frame.
                    var age = Now() - System.Convert.ToInt64(frame["writtenAtMs"]);
                    if (age >= -500L && age < 1500L) return frame;
                }
            }
        } catch { }
        // The fallback is an anonymous object, not a dictionary. Callers that cast with "as
        // Dictionary" therefore get null and skip dictionary-only handling. For example, a frame
        // stamped 2000 ms ago ends up here.
        return new { connected = false };
    }

    /// <summary>
    /// One TCP plus TLS 1.2 connection speaking minimal HTTP/1.1 keep-alive. Send writes one
    /// request and Receive reads one response, so several requests can be pipelined and their
    /// replies read back in order. Bridge calls Send from its writer thread and Receive from its
    /// reader thread on the same object.
    /// </summary>
    private sealed class PeerTlsConnection : System.IDisposable {
        private readonly System.Uri endpoint;
        private readonly string pin;
        private System.Net.Sockets.TcpClient? socket;
        private SslStream? stream;

        public PeerTlsConnection(string address, string certificatePin) {
            endpoint = new System.Uri(address);
            pin = certificatePin;
            if (endpoint.Scheme != "https" || endpoint.AbsolutePath != "/" || endpoint.UserInfo.Length != 0) throw new System.IO.InvalidDataException("Invalid peer endpoint");
        }

        /// <summary>
        /// Connects lazily and does nothing when a stream already exists. BeginConnect with an
        /// 8-second wait bounds the TCP connect, which the synchronous TcpClient.Connect cannot do.
        /// Then TLS 1.2 is negotiated with revocation checking off and the certificate checked by
        /// Pin against the stored pin.
        /// </summary>
        private void Connect() {
            if (stream != null) return;
            socket = new System.Net.Sockets.TcpClient { NoDelay = true, ReceiveTimeout = 8000, SendTimeout = 8000 };
            var attempt = socket.BeginConnect(endpoint.Host, endpoint.Port, null, null);
            try {
                if (!attempt.AsyncWaitHandle.WaitOne(8000)) throw new System.IO.IOException("Connect timeout");
                socket.EndConnect(attempt);
            } finally {
                // The wait handle is closed on every path, including timeout and connect failure.
                attempt.AsyncWaitHandle.Close();
            }
            // Passing false for leaveInnerStreamOpen makes disposing the SslStream close the
            // socket's network stream too.
            stream = new SslStream(socket.GetStream(), false, (_, cert, _, _) => Pin(cert, pin));
            stream.ReadTimeout = stream.WriteTimeout = 8000;
            stream.AuthenticateAsClient(
                endpoint.Host,
                null,
                System.Security.Authentication.SslProtocols.Tls12,
                false
            );
        }

        public void Open() { Connect(); }

        /// <summary>
        /// Rejects any path outside the fixed set and any token whose length is not 64. Body limits
        /// in UTF-8 bytes are 100000 for portrait, 131072 for profile RPC, 24576 for state, 65536
        /// for live trace and 8192 otherwise. It does not connect, and throws EndOfStreamException
        /// if there is no stream.
        /// </summary>
        public void Send(string path, object value, string token) {
            if (token.Length != 64 || (path != "/peer/state" && path != "/peer/leave" && path != "/party/rpc" && path != "/peer/portrait" && path != "/session/validate" && path != "/profile/rpc" && path != "/chat/rpc" && path != "/profile/progress" && path != "/udp/ticket" && path != "/trace/live")) throw new System.IO.InvalidDataException();
            var active = stream ?? throw new System.IO.EndOfStreamException();
            var body = System.Text.Encoding.UTF8.GetBytes(Json(value));
            if (body.Length > (path == "/peer/portrait" ? 100000 : path == "/profile/rpc" ? 131072 : path == "/peer/state" ? 24576 : path == "/trace/live" ? 65536 : 8192)) throw new System.IO.InvalidDataException();
            // Content-Length is the UTF-8 byte count of the body, not its character count. Host
            // uses Authority, so a non-default port is included.
            var head = System.Text.Encoding.ASCII.GetBytes(
                $"POST {path} HTTP/1.1\r\nHost: {endpoint.Authority}\r\nAuthorization: Bearer {token}\r\nContent-Type: application/json\r\nContent-Length: {body.Length}\r\nConnection: keep-alive\r\n\r\n");
            // Header and body are joined so the whole request goes out in one Write followed by
            // Flush.
            var request = new byte[head.Length + body.Length];
            System.Buffer.BlockCopy(head, 0, request, 0, head.Length);
            System.Buffer.BlockCopy(body, 0, request, head.Length, body.Length);
            active.Write(request, 0, request.Length);
            active.Flush();
        }

        /// <summary>
        /// The header is read one byte at a time up to and including the blank line. This never
        /// consumes bytes past the header, which matters because pipelined responses share the
        /// stream. Headers over 8192 bytes, EOF, or a status line that is not HTTP/1.1 with a
        /// 200–599 code all throw, so 1xx responses are rejected.
        /// </summary>
        public Reply Receive() {
            var active = stream ?? throw new System.IO.EndOfStreamException();
            var header = new System.Collections.Generic.List<byte>();
            while (true) {
                var next = active.ReadByte();
                if (next < 0) throw new System.IO.EndOfStreamException();
                header.Add((byte)next);
                var length = header.Count;
                if (length > 8192) throw new System.IO.InvalidDataException();
                // 13 and 10 are CR and LF, so this detects the "\r\n\r\n" that ends the header
                // block.
                if (length >= 4 && header[length - 4] == 13 && header[length - 3] == 10 &&
                    header[length - 2] == 13 && header[length - 1] == 10) break;
            }
            var lines = System.Text.Encoding.ASCII.GetString(header.ToArray()).Split(new[] { "\r\n" }, System.StringSplitOptions.None);
            var status = lines[0].Split(' ');
            if (status.Length < 2 || status[0] != "HTTP/1.1" || !int.TryParse(status[1], out var code) || code < 200 || code > 599) throw new System.IO.InvalidDataException();
            var headers = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
            for (var i = 1; i < lines.Length; i++) {
                if (lines[i].Length == 0) continue;
                var split = lines[i].IndexOf(':');
                if (split <= 0) throw new System.IO.InvalidDataException();
                // Dictionary.Add throws on a repeated header name, compared case-insensitively.
                // Duplicate headers therefore fail the whole response.
                headers.Add(lines[i].Substring(0, split), lines[i].Substring(split + 1).Trim());
            }
            // Only Content-Length framing is accepted. Chunked encoding, a missing or unparsable
            // length, or a length outside 0 to 8388608 throws.
            if (headers.ContainsKey("Transfer-Encoding") || !headers.ContainsKey("Content-Length") || !int.TryParse(headers["Content-Length"], out var size) || size < 0 || size > 8388608) throw new System.IO.InvalidDataException();
            var body = new byte[size];
            var offset = 0;
            // A single Read may return fewer bytes than requested, so the loop continues until
            // exactly size bytes have arrived. A zero read before that means the peer closed.
            while (offset < size) {
                var read = active.Read(body, offset, size - offset);
                if (read == 0) throw new System.IO.EndOfStreamException();
                offset += read;
            }
            // On "Connection: close" the connection is disposed after the body is read. A later
            // Send throws EndOfStreamException, while Post reconnects because Connect sees no
            // stream.
            if (headers.ContainsKey("Connection") && headers["Connection"].Equals("close", System.StringComparison.OrdinalIgnoreCase)) Dispose();
            return new Reply(code, System.Text.Encoding.UTF8.GetString(body));
        }

        /// <summary>
        /// Performs one complete request and response, connecting first if needed. Any failure
        /// disposes the connection before rethrowing, so the next Post on the same object starts
        /// with a new socket and handshake.
        /// </summary>
        public Reply Post(string path, object value, string token) {
            try {
                Connect();
                Send(path, value, token);
                return Receive();
            } catch {
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// Interlocked.Exchange hands each of the stream and the socket to only one caller.
        /// Concurrent or repeated Dispose calls from the reader, the writer and
        /// BridgeLinks.CloseAll therefore close each once. Errors from disposing the TLS stream are
        /// ignored.
        /// </summary>
        public void Dispose() {
            var current = System.Threading.Interlocked.Exchange(ref stream, null);
            try { current?.Dispose(); } catch { }
            var peerSocket = System.Threading.Interlocked.Exchange(ref socket, null);
            peerSocket?.Close();
        }
    }

    /// <summary>
    /// One entry per /peer/state request sent but not yet answered. It holds the send time used for
    /// the round trip, and the connection it went out on so the reader knows where to read its
    /// reply.
    /// </summary>
    private sealed class PendingSend {
        public long Sent;
        public PeerTlsConnection? Link;
    }

    /// <summary>
    /// Tracks every connection opened during one Bridge session so CloseAll can close them all,
    /// including ones blocked in Send or Receive. It can also open a spare connection in the
    /// background for link rotation. The all list doubles as the lock for every field.
    /// </summary>
    private sealed class BridgeLinks {
        private readonly string endpoint;
        private readonly string pin;
        private readonly System.Collections.Generic.List<PeerTlsConnection> all = new();
        private bool closed;
        private bool opening;
        private PeerTlsConnection? ready;

        public BridgeLinks(string address, string certificatePin) { endpoint = address; pin = certificatePin; }

        /// <summary>
        /// The connection is registered before its handshake, so a CloseAll during the handshake
        /// disposes it. A failed handshake is retired, and a close that happened meanwhile is
        /// detected after the handshake.
        /// </summary>
        public PeerTlsConnection Open() {
            var connection = new PeerTlsConnection(endpoint, pin);
            lock (all) {
                if (closed) throw new System.ObjectDisposedException("bridge");
                all.Add(connection);
            }
            try { connection.Open(); } catch { Retire(connection); throw; }
            // If CloseAll ran during the handshake, it already disposed this connection. Dispose
            // is idempotent, so calling it again here only makes sure the caller gets
            // ObjectDisposedException instead of a dead link.
            lock (all) if (closed) {
                connection.Dispose();
                throw new System.ObjectDisposedException("bridge");
            }
            return connection;
        }

        /// <summary>
        /// Allows at most one background open and one waiting spare at a time. It returns
        /// immediately when closed, already opening or already holding a spare. An open failure is
        /// swallowed and clears opening, so the writer's next call tries again.
        /// </summary>
        public void Prepare() {
            lock (all) {
                if (closed || opening || ready != null) return;
                opening = true;
            }
            new System.Threading.Thread(() => {
                PeerTlsConnection? opened = null;
                try { opened = Open(); } catch { }
                lock (all) { opening = false; if (opened != null) ready = opened; }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Hands out the spare once. Later calls return null until another Prepare completes.
        /// </summary>
        public PeerTlsConnection? TakeReady() {
            lock (all) {
                var next = ready;
                ready = null;
                return next;
            }
        }

        /// <summary>
        /// Disposes the connection and then drops it from tracking, so CloseAll no longer touches
        /// it.
        /// </summary>
        public void Retire(PeerTlsConnection link) {
            link.Dispose();
            lock (all) all.Remove(link);
        }

        /// <summary>
        /// Closing is permanent for this instance: closed stays true, so later Open calls throw.
        /// The spare is also in all, so it is disposed along with the connections the writer and
        /// reader are using, which makes their blocking calls fail.
        /// </summary>
        public void CloseAll() {
            lock (all) {
                closed = true;
                foreach (var connection in all) connection.Dispose();
                all.Clear();
                ready = null;
            }
        }
    }

    /// <summary>
    /// Holds an appearance that StashNativeAppearanceRefreshes took out of a frame: the peer
    /// dictionary, the removed value, its "peerId:body" key and its signature.
    /// RestoreNativeAppearanceRefreshes uses these to put it back.
    /// </summary>
    public sealed class AppearanceRefresh { public System.Collections.Generic.Dictionary<string, object> Peer; public object Value; public string Id; public string Signature; }

    internal sealed partial class LiveTraceBridge : System.IDisposable {
        /// <summary>
        /// BatchBytes caps Flush's estimated body size and BufferLimit caps buffered events, with
        /// the oldest dropped first. Run's wait of 30 × 50 ms equals IntervalMs.
        /// </summary>
        public const int BatchBytes = 48000;
        public const int BufferLimit = 2400;
        public const int IntervalMs = 1500;
        private readonly string directory;
        private readonly System.Func<object, Reply>? post;
        private readonly System.Threading.Thread worker;
        private volatile bool stopped;
        private volatile bool disabled;
        /// <summary>
        /// Session id of the trace stream currently buffered. A different sid in Offer resets
        /// acked, so the sequence restarts for each session.
        /// </summary>
        private string? sid;
        /// <summary>
        /// Highest event sequence number q accepted for the current sid. Decorate sends it back as
        /// syncAck.
        /// </summary>
        private long acked;
        /// <summary>
        /// dropped counts local buffer overflows, and gameDropped is the latest count reported by
        /// the game. Flush sends their sum.
        /// </summary>
        private long dropped;
        private long gameDropped;
        private readonly object gate = new();
        private readonly System.Collections.Generic.List<string> events = new();
        /// <summary>
        /// Per log file, the byte offset up to which complete lines have already been read by Tail.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, long> offsets = new();
        /// <summary>
        /// Offsets start at each file's current length, so only lines appended after construction
        /// are forwarded. With start false no thread is created and worker stays null, which
        /// Dispose allows for.
        /// </summary>
        internal LiveTraceBridge(string folder, System.Func<object, Reply>? sender, bool start) {
            directory = folder;
            post = sender;
            foreach (var name in new[] { "bridge-events.jsonl", "custom-trace.jsonl" }) {
                var path = System.IO.Path.Combine(folder, name);
                offsets[name] = System.IO.File.Exists(path) ? new System.IO.FileInfo(path).Length : 0L;
            }
            if (start) {
                worker = new System.Threading.Thread(Run) { IsBackground = true, Name = "Spectre live trace" };
                worker.Start();
            }
        }
        public bool Disabled { get { return disabled; } }
        public int Pending { get { lock (gate) return events.Count; } }
        /// <summary>
        /// Accepts {sid, ev: [{q, ...}], dropped} and ignores anything else or a sid longer than 40
        /// characters. Events with q at or below acked are skipped as repeats. For example, with
        /// acked 10, a batch with q 9, 11, 12 adds 11 and 12 and leaves acked at 12.
        /// </summary>
        public void Offer(object? raw) {
            if (!(raw is System.Collections.Generic.Dictionary<string, object> entry)) return;
            var batch = entry.ContainsKey("ev") ? entry["ev"] as System.Collections.IList : null;
            var sid = entry.ContainsKey("sid") ? entry["sid"] as string : null;
            if (batch == null || sid == null || sid.Length > 40) return;
            lock (gate) {
                if (sid != this.sid) {
                    this.sid = sid;
                    acked = 0;
                }
                // An unconvertible "dropped" value is ignored and the previous count is kept.
                if (entry.ContainsKey("dropped")) try { gameDropped = System.Convert.ToInt64(entry["dropped"]); } catch { }
                foreach (var value in batch) {
                    if (!(value is System.Collections.Generic.Dictionary<string, object> traceEvent) || !traceEvent.ContainsKey("q")) continue;
                    long number;
                    try { number = System.Convert.ToInt64(traceEvent["q"]); } catch { continue; }
                    if (number <= acked) continue;
                    // acked advances before the disabled and size checks. Events that are
                    // discarded are still acknowledged, so the game stops resending them.
                    acked = number;
                    if (disabled) continue;
                    var json = Transport.Json(traceEvent);
                    if (json.Length > 1024) continue;
                    events.Add(json);
                    // Past 2400 buffered events the oldest one is discarded and counted, so the
                    // newest events survive a long outage.
                    if (events.Count > BufferLimit) { events.RemoveAt(0); dropped++; }
                }
            }
        }
        /// <summary>
        /// Adds syncAck {sid, q} to the outgoing frame so the game learns the highest sequence
        /// received. Nothing is added before the first valid Offer.
        /// </summary>
        public void Decorate(System.Collections.Generic.Dictionary<string, object> frame) {
            lock (gate) {
                if (sid != null) frame["syncAck"] = new System.Collections.Generic.Dictionary<string, object> { ["sid"] = sid, ["q"] = acked };
            }
        }
        /// <summary>
        /// Reads only bytes appended since the stored offset, and at most the last 1 MiB of them.
        /// The offset resets to 0 if the file shrank. Only complete lines are consumed; a partial
        /// last line is left for the next call. Only the last limit lines are kept. IO and access
        /// errors return an empty list and leave the offset unchanged.
        /// </summary>
        private System.Collections.Generic.List<object?> Tail(string name, int limit, bool diagnosticOnly) {
            var result = new System.Collections.Generic.List<object?>();
            var file = System.IO.Path.Combine(directory, name);
            long offset;
            offsets.TryGetValue(name, out offset);
            try {
                if (!System.IO.File.Exists(file)) return result;
                using (var stream = new System.IO.FileStream(file, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read | System.IO.FileShare.Write | System.IO.FileShare.Delete)) {
                    if (stream.Length < offset) offset = 0;
                    if (stream.Length - offset > 1024 * 1024) offset = stream.Length - 1024 * 1024;
                    stream.Position = offset;
                    var raw = new byte[stream.Length - offset];
                    var count = 0;
                    while (count < raw.Length) {
                        var read = stream.Read(raw, count, raw.Length - count);
                        if (read == 0) break;
                        count += read;
                    }
                    // The search runs backward from the last byte read, and Math.Max keeps the
                    // start index valid when nothing was read. For example, raw "a\nb\nc" gives
                    // last = 3, the offset advances by 4 and lines "a" and "b" are returned, while
                    // "c" waits for its newline.
                    var last = System.Array.LastIndexOf(raw, (byte)'\n', System.Math.Max(0, count - 1));
                    if (last < 0 || count == 0) return result;
                    offsets[name] = offset + last + 1L;
                    var lines = System.Text.Encoding.UTF8.GetString(raw, 0, last).Split('\n');
                    // Lines before the kept window are skipped but already consumed. For example,
                    // 100 new lines with limit 40 forwards only the last 40.
                    var first = System.Math.Max(0, lines.Length - limit);
                    for (var i = first; i < lines.Length; i++) {
                        var line = lines[i].Trim();
                        if (line.Length == 0) continue;
                        // In raw mode a line is forwarded as text if it is at most 2048
                        // characters. In diagnostic mode only lines with a "diagnostic" field are
                        // kept, rewrapped as {sentAtMs, round, value} and limited to 12000
                        // characters, and lines that fail to parse are skipped.
                        if (!diagnosticOnly) {
                            if (line.Length <= 2048) result.Add(line);
                            continue;
                        }
                        try {
                            var value = Transport.Parse(line);
                            object diagnostic;
                            if (value.TryGetValue("diagnostic", out diagnostic)) {
                                var entry = Transport.Json(new {
                                    sentAtMs = value.ContainsKey("writtenAtMs") ? value["writtenAtMs"] : null,
                                    round = value.ContainsKey("round") ? value["round"] : null,
                                    value = diagnostic
                                });
                                if (entry.Length <= 12000) result.Add(entry);
                            }
                        } catch { }
                    }
                }
            } catch (System.IO.IOException) {
            } catch (System.UnauthorizedAccessException) {
            }
            return result;
        }
        /// <summary>
        /// Builds one batch from new bridge-event lines (at most 40), the newest custom diagnostic
        /// and as many buffered events as fit. Size starts at 600 for the envelope and adds each
        /// item's length plus separators. Tail advances the file offsets before the post, so bridge
        /// and custom lines are not re-read even if the post fails.
        /// </summary>
        internal bool Flush() {
            if (disabled) return false;
            var bridge = Tail("bridge-events.jsonl", 40, false);
            var custom = Tail("custom-trace.jsonl", 1, true);
            var items = new System.Collections.Generic.List<string>();
            var size = 600;
            foreach (var item in bridge) size += ((string)item!).Length + 4;
            foreach (var item in custom) size += ((string)item!).Length + 4;
            string localSid;
            long localDropped;
            lock (gate) {
                foreach (var item in events) {
                    // break rather than continue keeps the events in order: sending stops at the
                    // first event that does not fit.
                    if (size + item.Length + 1 > BatchBytes) break;
                    items.Add(item);
                    size += item.Length + 1;
                }
                localDropped = dropped + gameDropped;
                localSid = sid ?? "";
            }
            // With nothing to send it reports success without posting.
            if (items.Count == 0 && bridge.Count == 0 && custom.Count == 0) return true;
            var body = new System.Collections.Generic.Dictionary<string, object> {
                ["sid"] = localSid,
                ["clientNowMs"] = Transport.Now(),
                ["dropped"] = localDropped,
                ["events"] = items.ConvertAll(item => (object)new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(item)),
                ["bridge"] = bridge,
                ["custom"] = custom
            };
            Reply reply;
            // Any exception from the sender leaves the events buffered and returns true, so the
            // next cycle retries.
            try { reply = post!(body); } catch { return true; }
            // 403 or 404 turns the trace off permanently for this instance: the buffer is cleared,
            // Offer stops adding events and Run exits.
            if (reply.Status == 403 || reply.Status == 404) {
                disabled = true;
                lock (gate) events.Clear();
                Transport.BridgeEvent(directory, "live-trace-off", reply.Status, "");
                return false;
            }
            // The events sent are the oldest ones buffered, so a 200 removes them from the front.
            // Min keeps the count within the list if it shrank meanwhile. On 429 the thread pauses
            // about 6 seconds (60 × 100 ms), still checking for stop.
            if (reply.Status == 200) lock (gate) events.RemoveRange(0, System.Math.Min(items.Count, events.Count));
            else if (reply.Status == 429)
                for (var i = 0; i < 60 && !stopped; i++) System.Threading.Thread.Sleep(100);
            return true;
        }
        /// <summary>
        /// Flushes about every 1.5 seconds and checks for stop every 50 ms. The thread ends on stop
        /// or when Flush reports the trace disabled.
        /// </summary>
        private void Run() {
            while (!stopped) {
                for (var i = 0; i < 30 && !stopped; i++) System.Threading.Thread.Sleep(50);
                if (stopped || !Flush()) return;
            }
        }
        /// <summary>
        /// Waits up to 3 seconds for the worker. No final flush is made, so events still buffered
        /// are not sent.
        /// </summary>
        public void Dispose() {
            stopped = true;
            if (worker != null) worker.Join(3000);
        }
    }

    /// <summary>
    /// Polls outbound.json about every 500 ms. Whenever the fresh frame has a "chat" object it is
    /// posted to /chat/rpc on a new connection, and the stamped reply replaces the stored response.
    /// Because the game's frame is reread each time, the same chat payload is posted again on every
    /// poll while it remains there.
    /// </summary>
    private sealed class ChatBridge : System.IDisposable {
        private readonly string directory, endpoint, pin, token;
        private readonly System.Threading.Thread worker;
        private volatile bool stopped;
        private System.Collections.Generic.Dictionary<string, object>? response;
        private readonly object gate = new();
        public ChatBridge(string folder, string address, string certificatePin, string session) {
            directory = folder; endpoint = address; pin = certificatePin; token = session;
            worker = new System.Threading.Thread(Run) { IsBackground = true };
            worker.Start();
        }
        private void Run() {
            while (!stopped) {
                try {
                    var frame = ReadNativeFrame(directory) as System.Collections.Generic.Dictionary<string, object>;
                    // ReadNativeFrame's stale placeholder is not a dictionary, so it yields null
                    // here and nothing is posted.
                    var outbound = frame != null && frame.TryGetValue("chat", out var chat) ? chat as System.Collections.Generic.Dictionary<string, object> : null;
                    if (outbound != null) {
                        using var peer = new PeerTlsConnection(endpoint, pin);
                        var reply = peer.Post("/chat/rpc", outbound, token);
                        var parsed = Transport.Parse(reply.Body);
                        // The body is parsed before the status is checked, so a non-JSON error
                        // body goes to the catch below. Otherwise a failure reply becomes
                        // {connected: false, error, rejected}. For example, a 429 with
                        // {"error":"rate"} for send id "m7" gives error "rate" and rejected "m7".
                        if (reply.Status != 200) {
                            object? value;
                            var send = outbound.TryGetValue("send", out value) ? value as System.Collections.Generic.Dictionary<string, object> : null;
                            parsed = new System.Collections.Generic.Dictionary<string, object> { ["connected"] = false, ["error"] = parsed.ContainsKey("error") ? parsed["error"] : "chat_unavailable", ["rejected"] = send != null && send.ContainsKey("id") ? send["id"] : "" };
                        }
                        else parsed["connected"] = true;
                        parsed["writtenAtMs"] = Transport.Now();
                        lock (gate) response = parsed;
                    }
                } catch {
                    // Any failure replaces the stored response with a bare disconnected marker
                    // stamped with the current time.
                    lock (gate) response = new System.Collections.Generic.Dictionary<string, object> { ["connected"] = false, ["writtenAtMs"] = Transport.Now() };
                }
                for (var i = 0; i < 10 && !stopped; i++) System.Threading.Thread.Sleep(50);
            }
        }
        /// <summary>
        /// The latest response is attached to every frame until it is replaced. It is added only if
        /// the frame's and the response's UTF-8 sizes sum to under 7900, which leaves room below
        /// the 8192-byte mailbox for the key and separators.
        /// </summary>
        public void Decorate(System.Collections.Generic.Dictionary<string, object> frame) {
            lock (gate) {
                if (response == null) return;
                if (System.Text.Encoding.UTF8.GetByteCount(Transport.Json(frame)) + System.Text.Encoding.UTF8.GetByteCount(Transport.Json(response)) < 7900) frame["chat"] = response;
            }
        }
        public void Dispose() { stopped = true; worker.Join(9000); }
    }

    /// <summary>
    /// Writes inbound.json as the last TLS frame, then U+001E, then a motion patch per peer built
    /// from the UDP snapshot. Publish (a new TLS frame) and Udp (a new UDP snapshot) both rewrite
    /// the file under gate. Run watches udp-inbound.json and outbound.json by write time and keeps
    /// outbound frames whose body differs from activeBody as a dormant frame for the writer thread.
    /// </summary>
    internal sealed class UdpMotionMerge : System.IDisposable {
        private readonly string inbound, udp, outbound;
        private readonly object gate = new();
        private readonly System.Threading.Thread? worker;
        private volatile bool stopped;
        /// <summary>
        /// sources holds each key's last motion signature and sequences holds the q assigned to it.
        /// q changes only when the signature changes.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, string> sources = new();
        private readonly System.Collections.Generic.Dictionary<string, long> sequences = new();
        /// <summary>
        /// New q values are epoch + ++counter, so within one instance they keep increasing from the
        /// construction time in milliseconds.
        /// </summary>
        private long counter;
        private readonly long epoch = Transport.Now();
        private readonly System.Web.Script.Serialization.JavaScriptSerializer reader = new() { MaxJsonLength = 65536, RecursionLimit = 24 };
        private long lastRtt;
        /// <summary>
        /// Each pattern captures exactly one digit after "body": or "activeBody":, so only
        /// single-digit body numbers are compared.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex BodyField = new System.Text.RegularExpressions.Regex("\"body\":(\\d)");
        private static readonly System.Text.RegularExpressions.Regex ActiveField = new System.Text.RegularExpressions.Regex("\"activeBody\":(\\d)");
        private string? lastFrame;
        private long lastFrameAt;
        private System.DateTime udpAt;
        private System.DateTime outboundAt;
        private System.Collections.Generic.Dictionary<string, object>? udpData;
        private System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>>? lastPeers;
        private string? dormant;
        /// <summary>
        /// Reserves 200 bytes per listed peer for the motion patch that Write appends. For example,
        /// 3 peers give 8096 − 600 = 7496, and a frame without peers gets 8096.
        /// </summary>
        public static int FrameBudget(System.Collections.Generic.Dictionary<string, object> frame) {
            var peers = frame.ContainsKey("peers") ? frame["peers"] as System.Collections.IList : null;
            return 8096 - 200 * (peers == null ? 0 : peers.Count);
        }
        /// <summary>
        /// The dormant frame is handed out once and cleared whether or not it is used. It is
        /// returned only if its writtenAtMs is within -500 to +1500 ms of now, using the same
        /// window as ReadNativeFrame.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, object>? TakeDormant() {
            string? raw;
            lock (gate) { raw = dormant; dormant = null; }
            if (raw == null) return null;
            try {
                var value = Transport.Parse(raw);
                var age = Transport.Now() - System.Convert.ToInt64(value["writtenAtMs"]);
                if (age >= -500 && age < 1500) return value;
            } catch { }
            return null;
        }
        /// <summary>
        /// Only the first 512 characters are searched, but the full text is stored. For example,
        /// "body":1 with "activeBody":0 is kept as dormant. If either field is missing, the
        /// previous dormant frame stays.
        /// </summary>
        public void Outbound(string text) {
            var bounded = text.Length > 512 ? text.Substring(0, 512) : text;
            var body = BodyField.Match(bounded);
            var active = ActiveField.Match(bounded);
            if (body.Success && active.Success && body.Groups[1].Value != active.Groups[1].Value) {
                lock (gate) dormant = text;
            }
        }
        /// <summary>
        /// With watch false no thread is started and worker stays null, which Dispose checks.
        /// </summary>
        public UdpMotionMerge(string folder, bool watch = true) {
            inbound = System.IO.Path.Combine(folder, "inbound.json");
            udp = System.IO.Path.Combine(folder, "udp-inbound.json");
            outbound = System.IO.Path.Combine(folder, "outbound.json");
            if (watch) {
                worker = new System.Threading.Thread(Run) { IsBackground = true };
                worker.Start();
            }
        }
        /// <summary>
        /// Clearing lastPeers makes Write re-parse the new frame. The return value tells Bridge
        /// whether inbound.json was written, which decides whether the frame's appearances and
        /// poses are acknowledged.
        /// </summary>
        public bool Publish(System.Collections.Generic.Dictionary<string, object> frame) {
            lock (gate) {
                lastFrame = Transport.Json(frame);
                lastFrameAt = Transport.Now();
                lastPeers = null;
                return Write();
            }
        }
        /// <summary>
        /// A null snapshot clears UDP motion. A rewrite happens only while the last TLS frame is
        /// under one second old; otherwise false is returned and nothing is written.
        /// </summary>
        public bool Udp(System.Collections.Generic.Dictionary<string, object>? data) {
            lock (gate) {
                udpData = data;
                return lastFrame != null && Transport.Now() - lastFrameAt < 1000 && Write();
            }
        }
        /// <summary>
        /// Changes are detected by any difference in last-write time, not only by a newer one. A
        /// missing file maps to MinValue, and that change passes null to Udp. The timestamp is
        /// recorded before reading, so an oversized or failed read is not retried until the file
        /// changes again.
        /// </summary>
        private void Run() {
            while (!stopped) {
                try {
                    var timestamp = System.IO.File.Exists(udp) ? System.IO.File.GetLastWriteTimeUtc(udp) : System.DateTime.MinValue;
                    if (timestamp != udpAt) {
                        udpAt = timestamp;
                        System.Collections.Generic.Dictionary<string, object>? value = null;
                        if (timestamp != System.DateTime.MinValue) using (var stream = new System.IO.FileStream(udp, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read | System.IO.FileShare.Write | System.IO.FileShare.Delete)) {
                            if (stream.Length <= 65536) using (var text = new System.IO.StreamReader(stream, System.Text.Encoding.UTF8)) {
                                value = reader.Deserialize<System.Collections.Generic.Dictionary<string, object>>(text.ReadToEnd());
                            }
                        }
                        Udp(value);
                    }
                    var changed = System.IO.File.Exists(outbound) ? System.IO.File.GetLastWriteTimeUtc(outbound) : System.DateTime.MinValue;
                    if (changed != outboundAt) {
                        outboundAt = changed;
                        if (changed != System.DateTime.MinValue) using (var stream = new System.IO.FileStream(outbound, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read | System.IO.FileShare.Write | System.IO.FileShare.Delete)) {
                            if (stream.Length <= 8192) using (var text = new System.IO.StreamReader(stream, System.Text.Encoding.UTF8)) Outbound(text.ReadToEnd());
                        }
                    }
                } catch { }
                // A 4 ms poll keeps the added latency from file watching small.
                System.Threading.Thread.Sleep(4);
            }
        }
        /// <summary>
        /// Requires exactly three elements and rounds each to the given number of digits. For
        /// example, [1.234, 5.678, 9] with 2 digits becomes [1.23, 5.68, 9]. A NaN or infinite
        /// result returns null, while a non-numeric element throws from Convert.
        /// </summary>
        private static double[]? Vector(object? value, int digits) {
            var list = value as System.Collections.IList;
            if (list == null || list.Count != 3) return null;
            var output = new double[3];
            for (var i = 0; i < 3; i++) {
                output[i] = System.Math.Round(System.Convert.ToDouble(list[i], System.Globalization.CultureInfo.InvariantCulture), digits);
                if (double.IsNaN(output[i]) || double.IsInfinity(output[i])) return null;
            }
            return output;
        }
        /// <summary>
        /// Callers hold gate and have set lastFrame. Peers and roundTripMs are parsed once per TLS
        /// frame, keeping only peers with nickname and body. UDP peers are used only if the
        /// snapshot says connected, has writtenAtMs and is -500 to under 300 ms old. Both sides are
        /// keyed "nickname:body".
        /// </summary>
        private bool Write() {
            var now = Transport.Now();
            var elapsed = now - lastFrameAt;
            if (lastPeers == null) {
                var parsed = Transport.Parse(lastFrame!);
                lastRtt = parsed.ContainsKey("roundTripMs") ? System.Convert.ToInt64(parsed["roundTripMs"]) : 0;
                lastPeers = new System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>>();
                var listed = parsed.ContainsKey("peers") ? parsed["peers"] as System.Collections.IList : null;
                if (listed != null) {
                    foreach (var value in listed) {
                        if (!(value is System.Collections.Generic.Dictionary<string, object> peer) || !peer.ContainsKey("nickname") || !peer.ContainsKey("body")) continue;
                        lastPeers.Add(peer);
                    }
                }
            }
            var updates = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, object>>();
            long age = 0;
            if (udpData != null && udpData.ContainsKey("connected") && object.Equals(udpData["connected"], true) && udpData.ContainsKey("writtenAtMs")) {
                age = now - System.Convert.ToInt64(udpData["writtenAtMs"]);
                var listed = udpData.ContainsKey("peers") ? udpData["peers"] as System.Collections.IList : null;
                if (age >= -500 && age < 300 && listed != null) {
                    foreach (var value in listed) {
                        if (!(value is System.Collections.Generic.Dictionary<string, object> peer) || !peer.ContainsKey("nickname") || !peer.ContainsKey("body")) continue;
                        updates[System.Convert.ToString(peer["nickname"]) + ":" + System.Convert.ToInt32(peer["body"])] = peer;
                    }
                }
            }
            var merged = new System.Collections.Generic.List<object>();
            foreach (var fallback in lastPeers) {
                System.Collections.Generic.Dictionary<string, object>? value;
                var id = System.Convert.ToString(fallback["nickname"]) + ":" + System.Convert.ToInt32(fallback["body"]);
                // A UDP sample from a different round than the TLS peer is ignored, so motion from
                // a previous round is not applied.
                if (updates.TryGetValue(id, out value) && fallback.ContainsKey("round") && value.ContainsKey("round") && System.Convert.ToInt32(fallback["round"]) != System.Convert.ToInt32(value["round"])) value = null;
                var position = value != null ? Vector(value["position"], 2) : null;
                var rotation = value != null ? Vector(value["rotation"], 2) : null;
                var velocity = value != null ? Vector(value["velocity"], 1) : null;
                var patch = new System.Collections.Generic.Dictionary<string, object> { ["k"] = id };
                string signature;
                // All three vectors must be valid and a sample id present; otherwise the peer
                // falls back to TLS timing alone.
                if (position != null && rotation != null && velocity != null && value!.ContainsKey("sample")) {
                    signature = "udp:" + value["sample"];
                    patch["p"] = position;
                    // Only the first two rotation components come from UDP. The third is copied
                    // unrounded from the TLS peer's rotation, or is 0 when that is not a
                    // three-element list.
                    patch["r"] = new[] { rotation[0], rotation[1], fallback.ContainsKey("rotation") && fallback["rotation"] is System.Collections.IList instant && instant.Count == 3 ? System.Convert.ToDouble(instant[2]) : 0.0 };
                    patch["v"] = velocity;
                    if (value.ContainsKey("crouched")) patch["c"] = value["crouched"];
                    if (value.ContainsKey("sampleAtMs")) patch["t"] = System.Convert.ToInt64(value["sampleAtMs"]);
                    // The age adds the sample's ageMs and the snapshot's age, subtracts half the
                    // round trip and is floored at 0. For example, ageMs 20, age 40 and round trip
                    // 60 give 20 + 40 − 30 = 30.
                    patch["a"] = System.Math.Max(0L, (value.ContainsKey("ageMs") ? System.Convert.ToInt64(value["ageMs"]) : 0) + System.Math.Max(0L, age) - lastRtt / 2);
                } else {
                    signature = "tls:" + (fallback.ContainsKey("sequence") ? fallback["sequence"] : "") + ":" + (fallback.ContainsKey("sample") ? fallback["sample"] : "");
                    // Without UDP, the TLS ageMs grows by the time elapsed since the frame
                    // arrived.
                    if (fallback.ContainsKey("ageMs")) patch["a"] = System.Convert.ToInt64(fallback["ageMs"]) + elapsed;
                }
                string? local;
                long identifier;
                // q stays the same while the signature is unchanged, so the reader can tell a new
                // sample from a repeat.
                if (!sources.TryGetValue(id, out local) || local != signature) {
                    sources[id] = signature;
                    identifier = epoch + ++counter;
                    sequences[id] = identifier;
                } else identifier = sequences[id];
                patch["q"] = identifier;
                merged.Add(patch);
            }
            // U+001E separates the two parts; PortraitBridge splits on it to recover the TLS
            // frame.
            var update = lastFrame! + "\u001E" + Transport.Json(new System.Collections.Generic.Dictionary<string, object> { ["w"] = now, ["m"] = merged });
            // If the combined text exceeds 8192 bytes, only the frame is written. If even that is
            // too large, nothing is written and false is returned.
            if (System.Text.Encoding.UTF8.GetByteCount(update) > 8192) update = lastFrame!;
            if (System.Text.Encoding.UTF8.GetByteCount(update) > 8192) return false;
            return Transport.TryAtomicText(inbound, update);
        }
        /// <summary>
        /// Waits up to 2 seconds for the watcher.
        /// </summary>
        public void Dispose() { stopped = true; if (worker != null) worker.Join(2000); }
    }

    /// <summary>
    /// Requests a UDP ticket every 2 seconds. A 200 writes udp.json when the match and slot change
    /// or less than 60 seconds remain, and then waits 15 seconds. A 404 ends the thread for good,
    /// and any other status deletes udp.json if one was written. Exceptions, including missing
    /// reply fields, retry after 2 seconds.
    /// </summary>
    private sealed class UdpTicketBridge : System.IDisposable {
        private readonly string directory, endpoint, pin, token;
        private readonly System.Threading.Thread worker;
        private volatile bool stopped;
        public UdpTicketBridge(string folder, string address, string certificatePin, string session) {
            directory = folder;
            endpoint = address;
            pin = certificatePin;
            token = session;
            worker = new System.Threading.Thread(Run) { IsBackground = true };
            worker.Start();
        }
        private void Run() {
            string? identifier = null;
            long expires = 0;
            long lastAttempt = 0;
            var ticketPath = System.IO.Path.Combine(directory, "udp.json");
            while (!stopped) {
                if (Transport.Now() >= lastAttempt) {
                    lastAttempt = Transport.Now() + 2000;
                    try {
                        using var peer = new PeerTlsConnection(endpoint, pin);
                        var reply = peer.Post("/udp/ticket", new System.Collections.Generic.Dictionary<string, object>(), token);
                        if (reply.Status == 404) return;
                        if (reply.Status == 200) {
                            var body = Transport.Parse(reply.Body);
                            var candidate = body["matchId"] + ":" + body["slot"];
                            // expiresMs is compared against Transport.Now. For example, the same
                            // match with 45 seconds left is rewritten with the fresh ticket.
                            if (candidate != identifier || expires - Transport.Now() < 60000) {
                                Transport.Atomic(ticketPath, new { host = new System.Uri(endpoint).Host, port = body["port"], ticket = body["ticket"], key = body["key"], expiresMs = body["expiresMs"] });
                                identifier = candidate;
                                expires = System.Convert.ToInt64(body["expiresMs"]);
                            }
                            lastAttempt = Transport.Now() + 15000;
                        } else if (identifier != null) {
                            identifier = null;
                            expires = 0;
                            try { System.IO.File.Delete(ticketPath); } catch { }
                        }
                    } catch { }
                }
                // The sleep is split into 50 ms slices so a stop is noticed quickly.
                for (var i = 0; i < 10 && !stopped; i++) System.Threading.Thread.Sleep(50);
            }
        }
        public void Dispose() { stopped = true; worker.Join(9000); }
    }

    /// <summary>
    /// Keeps portraits/ as a cache of PNG files named by their SHA-256. Run rereads inbound.json
    /// about every second over one connection. It uploads the local player's self0/self1.png when
    /// the server's hash differs and downloads other players' missing images by hash. Decorate
    /// tells the game where the cache is and which hashes are present.
    /// </summary>
    private sealed class PortraitBridge : System.IDisposable {
        private readonly string directory, root, endpoint, pin, token;
        private readonly System.Threading.Thread worker;
        private volatile bool stopped;
        public PortraitBridge(string folder, string address, string certificatePin, string session) {
            directory = folder;
            root = System.IO.Path.Combine(folder, "portraits");
            endpoint = address;
            pin = certificatePin;
            token = session;
            System.IO.Directory.CreateDirectory(root);
            worker = new System.Threading.Thread(Run) { IsBackground = true };
            worker.Start();
        }
        /// <summary>
        /// Lazily yields entries for avatar indexes 0 and 1 of each player with a presentation. It
        /// throws during enumeration if players or avatars are missing or have fewer than two
        /// entries.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<System.Collections.Generic.Dictionary<string, object>> Avatars(System.Collections.Generic.Dictionary<string, object> frame) {
            object raw;
            if (!frame.TryGetValue("sharedMatch", out raw) || !(raw is System.Collections.Generic.Dictionary<string, object> shared)) yield break;
            var players = (System.Collections.IList)shared["players"];
            foreach (System.Collections.Generic.Dictionary<string, object> player in players) {
                if (!player.ContainsKey("presentation")) continue;
                var presentation = (System.Collections.Generic.Dictionary<string, object>)player["presentation"];
                var avatars = (System.Collections.IList)presentation["avatars"];
                for (var index = 0; index < 2; index++)
                    yield return new System.Collections.Generic.Dictionary<string, object> { ["playerId"] = player["playerId"], ["index"] = index, ["avatar"] = avatars[index] };
            }
        }
        /// <summary>
        /// localPortraitHash is set only for 64-character lowercase hex hashes whose file exists.
        /// The pattern check also keeps the hash from forming any other path.
        /// </summary>
        public void Decorate(System.Collections.Generic.Dictionary<string, object> frame) {
            frame["portraitDirectory"] = root.Replace('\\', '/');
            foreach (var item in Avatars(frame)) {
                var avatar = (System.Collections.Generic.Dictionary<string, object>)item["avatar"];
                object hash;
                if (avatar.TryGetValue("imageHash", out hash) && hash is string && System.Text.RegularExpressions.Regex.IsMatch((string)hash, "^[a-f0-9]{64}$") &&
                    System.IO.File.Exists(System.IO.Path.Combine(root, (string)hash + ".png"))) avatar["localPortraitHash"] = hash;
            }
        }
        /// <summary>
        /// The connection lives for the whole thread. After a failed Post, its Dispose clears the
        /// stream, so the next Post reconnects. Splitting on U+001E drops the motion patch that
        /// UdpMotionMerge appends.
        /// </summary>
        private void Run() {
            using var peer = new PeerTlsConnection(endpoint, pin);
            while (!stopped) {
                try {
                    var frame = Transport.Parse(System.IO.File.ReadAllText(System.IO.Path.Combine(directory, "inbound.json")).Split('\u001E')[0]);
                    var avatars = new System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>>(Avatars(frame));
                    foreach (var entry in avatars) {
                        if (stopped) break;
                        var avatar = (System.Collections.Generic.Dictionary<string, object>)entry["avatar"];
                        var index = (int)entry["index"];
                        // For the local player the server's hash is compared with the hash of the
                        // normalized bytes, which are also what get uploaded.
                        if (object.Equals(entry["playerId"], frame["localPlayerId"])) {
                            var ownPath = System.IO.Path.Combine(root, "self" + index + ".png");
                            if (!System.IO.File.Exists(ownPath)) continue;
                            var own = Gateway.NormalizePortrait(System.IO.File.ReadAllBytes(ownPath));
                            if (own == null) continue;
                            var hash = Transport.Hash(own);
                            // The upload's reply is not checked. If the server's hash still
                            // differs on the next pass, it is uploaded again.
                            if (!avatar.ContainsKey("imageHash") || !object.Equals(avatar["imageHash"], hash)) peer.Post("/peer/portrait", new { index, upload = System.Convert.ToBase64String(own) }, token);
                            continue;
                        }
                        if (!avatar.ContainsKey("imageHash")) continue;
                        var requestedHash = (string)avatar["imageHash"];
                        if (!System.Text.RegularExpressions.Regex.IsMatch(requestedHash, "^[a-f0-9]{64}$")) continue;
                        var path = System.IO.Path.Combine(root, requestedHash + ".png");
                        if (System.IO.File.Exists(path)) continue;
                        // A non-200 reply skips this avatar, and it is requested again on the next
                        // pass.
                        var reply = peer.Post("/peer/portrait", new { index, playerId = entry["playerId"], hash = requestedHash }, token);
                        if (reply.Status != 200) continue;
                        var bytes = System.Convert.FromBase64String((string)Transport.Parse(reply.Body)["image"]);
                        // The image is kept only if it validates and hashes to the requested
                        // value, so each cached file's name matches its content.
                        if (!Gateway.ValidPortrait(bytes) || Transport.Hash(bytes) != requestedHash) continue;
                        // The image is written to a temporary file and then moved, so Decorate
                        // never sees a partial file. Move throws if the target appeared meanwhile,
                        // and the outer catch absorbs that.
                        var temporary = path + ".tmp";
                        System.IO.File.WriteAllBytes(temporary, bytes);
                        System.IO.File.Move(temporary, path);
                    }
                } catch { }
                for (var i = 0; i < 10 && !stopped; i++) System.Threading.Thread.Sleep(100);
            }
        }
        /// <summary>
        /// Waits up to 1 second for the worker.
        /// </summary>
        public void Dispose() { stopped = true; worker.Join(1000); }
    }

    /// <summary>
    /// Runs a loopback HTTP endpoint and advertises it in party-bridge.json with its port, a random
    /// 64-character capability and the account. Each request must present the capability, must be a
    /// POST to one of five paths, and is forwarded with the session token over a new pinned
    /// connection. Forwarding failures return 503.
    /// </summary>
    private sealed class LobbyBridge : System.IDisposable {
        private readonly System.Net.Sockets.TcpListener listener;
        private readonly System.Threading.Thread worker;
        private readonly string directory, endpoint, pin, token, capability;
        private volatile bool stopped;
        public LobbyBridge(string folder, System.Collections.Generic.Dictionary<string, object> config) {
            directory = folder;
            endpoint = (string)config["endpoint"];
            pin = (string)config["certificateSha256"];
            token = (string)config["token"];
            capability = Transport.RandomId();
            // Port 0 lets the system choose a free port. The backlog is 8 pending connections.
            listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start(8);
            worker = new System.Threading.Thread(Run) { IsBackground = true };
            worker.Start();
            // The file is written after the listener has started, so the advertised port is
            // already accepting.
            Transport.Atomic(System.IO.Path.Combine(directory, "party-bridge.json"), new {
                port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port,
                capability,
                account = config["account"]
            });
        }
        private void Run() {
            while (!stopped) {
                System.Net.Sockets.TcpClient socket;
                // Stopping the listener in Dispose makes AcceptTcpClient throw, and the stopped
                // flag turns that into a return. Other accept errors just retry.
                try { socket = listener.AcceptTcpClient(); }
                catch { if (stopped) return; continue; }
                // Each connection is served on the thread pool so a slow client does not block
                // accepting. Socket reads and writes time out after 10 seconds.
                System.Threading.ThreadPool.QueueUserWorkItem(_ => {
                    System.Func<string, string, string, string, Reply>? respond = null;
                    try {
                        using (socket) {
                            socket.ReceiveTimeout = socket.SendTimeout = 10000;
                            var stream = socket.GetStream();
                            if (respond == null) respond = (method, path, body, key) => {
                                // The capability is checked before the method and path, so a wrong
                                // key gets 401 whatever it asked for.
                                if (!Transport.EqualToken(key, capability)) return new Reply(401, Transport.Json(new { error = "invalid_local_capability" }));
                                if (method != "POST" || (path != "/party/rpc" && path != "/session/validate" && path != "/profile/rpc" && path != "/chat/rpc" && path != "/profile/progress")) return new Reply(404, Transport.Json(new { error = "not_found" }));
                                try {
                                    using var peer = new PeerTlsConnection(endpoint, pin);
                                    // The body is parsed and re-serialized before forwarding, so
                                    // invalid JSON yields 503. The server's status and body are
                                    // passed through unchanged.
                                    return peer.Post(path, Transport.Parse(body), token);
                                } catch { return new Reply(503, Transport.Json(new { error = "party_server_unavailable" })); }
                            };
                            HttpWire.Serve(stream, respond, 2048);
                        }
                    } catch { }
                });
            }
        }
        /// <summary>
        /// Stopping the listener unblocks the accept loop. Deleting party-bridge.json stops clients
        /// from finding a dead port; only IOException is ignored.
        /// </summary>
        public void Dispose() {
            stopped = true;
            listener.Stop();
            worker.Join(1500);
            try { System.IO.File.Delete(System.IO.Path.Combine(directory, "party-bridge.json")); } catch (System.IO.IOException) { }
        }
    }

    // Keeps one connection open and uses a bounded sender window. The expensive
    // handshake therefore stops imposing its latency on every tick.
    internal static int BridgeRotateAfter = 1024;
    /// <summary>
    /// Runs only when the frame is over its soft budget. Walking peers in order, it keeps the first
    /// appearance not already delivered and strips every other one, including delivered ones. Each
    /// stripped key leaves the appearances map so it is not acknowledged. For example, with A
    /// delivered and B and C new, only B survives.
    /// </summary>
    public static void KeepOneNativeAppearance(System.Collections.Generic.Dictionary<string, object> frame, System.Collections.Generic.Dictionary<string, string> appearances, System.Collections.Generic.Dictionary<string, string>? sent = null) {
        var budget = Transport.UdpMotionMerge.FrameBudget(frame);
        var saved = false;
        if (System.Text.Encoding.UTF8.GetByteCount(Json(frame)) <= budget) return;
        foreach (System.Collections.Generic.Dictionary<string, object> peer in (System.Collections.IList)frame["peers"]) {
            if (!peer.ContainsKey("appearance")) continue;
            var id = (string)peer["peerId"] + ":" + System.Convert.ToInt32(peer["body"]);
            string sentSignature, pending;
            var alreadyDelivered = sent != null && sent.TryGetValue(id, out sentSignature) && appearances.TryGetValue(id, out pending) && sentSignature == pending;
            if (!saved && !alreadyDelivered) { saved = true; continue; }
            peer.Remove("appearance");
            appearances.Remove(id);
        }
    }

    // The stable skin always outranks the transition copy. Large simultaneous
    // avatars therefore cannot leave a dying pawn undressed while fitting the
    // 8 KiB mailbox and one varied UDP body per loser.
    public static void FitNativeFrame(System.Collections.Generic.Dictionary<string, object> frame, System.Collections.Generic.Dictionary<string, string> appearances, System.Collections.Generic.Dictionary<string, string> poses, System.Collections.Generic.Dictionary<string, string>? sent = null) {
        // Order of cuts: when over the soft budget, first chat and then already-delivered
        // appearances from the last peer backward (all appearances when sent is null). Then, while
        // over 8192 bytes, stage 0 strips poses of bodies whose activeBody differs and stage 1
        // strips active bodies' poses, and finally any appearance. Each removal also drops its key
        // so it is not acknowledged.
        const int mailboxLimit = 8192;
        var soft = Transport.UdpMotionMerge.FrameBudget(frame);
        // Each check reserializes the whole frame, so every removal is followed by a fresh size
        // check.
        var overBudget = new System.Func<int, bool>((limit) => System.Text.Encoding.UTF8.GetByteCount(Json(frame)) > limit);
        var peers = (System.Collections.IList)frame["peers"];
        var id = new System.Func<System.Collections.Generic.Dictionary<string, object>, string>(p => (string)p["peerId"] + ":" + System.Convert.ToInt32(p["body"]));
        var delivered = new System.Func<System.Collections.Generic.Dictionary<string, object>, bool>(p => {
            string sentSignature;
            string pending;
            return sent != null && sent.TryGetValue(id(p), out sentSignature) && appearances.TryGetValue(id(p), out pending) && sentSignature == pending;
        });
        if (overBudget(soft)) frame.Remove("chat");
        for (var i = peers.Count - 1; i >= 0 && overBudget(soft); i--) {
            var peer = (System.Collections.Generic.Dictionary<string, object>)peers[i];
            if (!peer.ContainsKey("appearance") || (sent != null && !delivered(peer))) continue;
            peer.Remove("appearance");
            appearances.Remove(id(peer));
        }
        for (var stage = 0; stage < 2 && overBudget(mailboxLimit); stage++)
            for (var i = peers.Count - 1; i >= 0 && overBudget(mailboxLimit); i--) {
                var peer = (System.Collections.Generic.Dictionary<string, object>)peers[i];
                // A body counts as active when it has no activeBody or activeBody equals body. For
                // example, peer P1 with body 1 and activeBody 0 loses its pose in stage 0 before
                // any active peer does.
                var active = !peer.ContainsKey("activeBody") || System.Convert.ToInt32(peer["activeBody"]) == System.Convert.ToInt32(peer["body"]);
                if ((stage == 0) == active || !peer.Remove("pose")) continue;
                poses.Remove(id(peer));
            }
        // Last resort: appearances are removed from the end without regard to delivery state.
        for (var i = peers.Count - 1; i >= 0 && overBudget(mailboxLimit); i--) {
            var peer = (System.Collections.Generic.Dictionary<string, object>)peers[i];
            if (peer.Remove("appearance")) appearances.Remove(id(peer));
        }
    }

    /// <summary>
    /// Pulls out appearances whose signature equals the last acknowledged one but were not
    /// acknowledged within the last 5 seconds. These refreshes are set aside so budget fitting runs
    /// without them. They keep their peer order in the returned list.
    /// </summary>
    public static System.Collections.Generic.List<AppearanceRefresh> StashNativeAppearanceRefreshes(System.Collections.Generic.Dictionary<string, object> frame, System.Collections.Generic.Dictionary<string, string> appearances, System.Collections.Generic.Dictionary<string, string> sent, System.Collections.Generic.Dictionary<string, string> recent) {
        var stash = new System.Collections.Generic.List<AppearanceRefresh>();
        object value; string signature, sentSignature;
        foreach (System.Collections.Generic.Dictionary<string, object> peer in (System.Collections.IList)frame["peers"]) {
            if (!peer.TryGetValue("appearance", out value)) continue;
            var id = (string)peer["peerId"] + ":" + System.Convert.ToInt32(peer["body"]);
            if (!appearances.TryGetValue(id, out signature) || !sent.TryGetValue(id, out sentSignature) || sentSignature != signature || recent.ContainsKey(id)) continue;
            peer.Remove("appearance"); appearances.Remove(id);
            stash.Add(new AppearanceRefresh { Peer = peer, Value = value, Id = id, Signature = signature });
        }
        return stash;
    }

    /// <summary>
    /// Re-adds each stashed appearance in order and keeps it only if the whole frame stays within
    /// 8192 bytes. Kept ones re-enter the appearances map so they are acknowledged. A large one
    /// that does not fit does not block smaller ones after it.
    /// </summary>
    public static void RestoreNativeAppearanceRefreshes(System.Collections.Generic.Dictionary<string, object> frame, System.Collections.Generic.Dictionary<string, string> appearances, System.Collections.Generic.List<AppearanceRefresh> stash) {
        foreach (var item in stash) {
            item.Peer["appearance"] = item.Value;
            if (System.Text.Encoding.UTF8.GetByteCount(Json(frame)) > 8192) item.Peer.Remove("appearance"); else appearances[item.Id] = item.Signature;
        }
    }

    /// <summary>
    /// Returns the sent signatures acknowledged less than 5000 ms ago. For example, one
    /// acknowledged 4000 ms ago is included and one acknowledged 6000 ms ago is not.
    /// </summary>
    public static System.Collections.Generic.Dictionary<string, string> RecentNativeAppearances(
        System.Collections.Generic.Dictionary<string, string> sent,
        System.Collections.Generic.Dictionary<string, long> at,
        long now
    ) {
        var result = new System.Collections.Generic.Dictionary<string, string>();
        foreach (var entry in sent) if (at.ContainsKey(entry.Key) && now - at[entry.Key] < 5000)
                result[entry.Key] = entry.Value;
        return result;
    }

    /// <summary>
    /// Signs each pose as "round:hash(pose)". If the frame exceeds limit, poses are removed in rank
    /// order until it fits. The returned map holds signatures only for poses still in the frame.
    /// </summary>
    public static System.Collections.Generic.Dictionary<string, string> BudgetNativePoses(
        System.Collections.Generic.Dictionary<string, object> frame,
        System.Collections.Generic.Dictionary<string, string> poseSent,
        System.Collections.Generic.Dictionary<string, long> poseAt,
        int limit = 8192
    ) {
        var poses = new System.Collections.Generic.Dictionary<string, string>();
        var bodies = new System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>>();
        foreach (System.Collections.Generic.Dictionary<string, object> peer in (System.Collections.IList)frame["peers"]) {
            object pose;
            if (!peer.TryGetValue("pose", out pose)) continue;
            var id = (string)peer["peerId"] + ":" + System.Convert.ToInt32(peer["body"]);
            poses[id] =
                System.Convert.ToString(peer.ContainsKey("round") ? peer["round"] : (object)0) +
                ":" +
                Transport.Hash(System.Text.Encoding.UTF8.GetBytes(Json(pose)));
            bodies.Add(peer);
        }
        var now = Transport.Now();
        // Rank 0 is a body whose activeBody differs and whose pose was sent in the last second;
        // these are removed first. Rank 1 is an unchanged pose sent in the last 500 ms, rank 2 is
        // other such bodies and rank 3 is everything else.
        int rank(System.Collections.Generic.Dictionary<string, object> p) {
            var id = (string)p["peerId"] + ":" + System.Convert.ToInt32(p["body"]);
            var at = poseAt.ContainsKey(id) ? poseAt[id] : 0L;
            var loser = p.ContainsKey("activeBody") && System.Convert.ToInt32(p["activeBody"]) != System.Convert.ToInt32(p["body"]);
            string sentSignature;
            if (loser && poseSent.ContainsKey(id) && now - at < 1000) return 0;
            if (poseSent.TryGetValue(id, out sentSignature) && sentSignature == poses[id] && now - at < 500) return 1;
            return loser ? 2 : 3;
        }
        bodies.Sort((a, b) => {
            var left = rank(a); var right = rank(b);
            if (left != right) return left.CompareTo(right);
            var aId = (string)a["peerId"] + ":" + System.Convert.ToInt32(a["body"]);
            var bId = (string)b["peerId"] + ":" + System.Convert.ToInt32(b["body"]);
            // Within a rank, b is compared to a, so the most recently delivered pose comes first
            // and is removed earlier.
            return (poseAt.ContainsKey(bId) ? poseAt[bId] : 0L).CompareTo(poseAt.ContainsKey(aId) ? poseAt[aId] : 0L);
        });
        foreach (var peer in bodies) {
            // Size is checked before each removal, so cutting stops as soon as the frame fits. If
            // every pose goes and it still does not fit, an empty map is returned.
            if (System.Text.Encoding.UTF8.GetByteCount(Json(frame)) <= limit) break;
            peer.Remove("pose");
            poses.Remove((string)peer["peerId"] + ":" + System.Convert.ToInt32(peer["body"]));
        }
        return poses;
    }
    /// <summary>
    /// Called only after inbound.json was written. A changed signature sets warm to now + 300 and
    /// the time to now. An unchanged one refreshes the time only once it is at least 1000 ms old.
    /// For example, an acknowledgement at 0 followed by the same signature at 600 leaves the time
    /// at 0, while one at 1000 sets it to 1000.
    /// </summary>
    public static void AcknowledgeNativeAppearances(
        System.Collections.Generic.Dictionary<string, string> delivery,
        System.Collections.Generic.Dictionary<string, string> sent,
        System.Collections.Generic.Dictionary<string, long> at,
        System.Collections.Generic.Dictionary<string, long> warm,
        long now
    ) {
        foreach (var entry in delivery) {
            string previous;
            var changed = !sent.TryGetValue(entry.Key, out previous) || previous != entry.Value;
            if (changed) warm[entry.Key] = now + 300;
            if (changed || !at.ContainsKey(entry.Key) || now - at[entry.Key] >= 1000) at[entry.Key] = now;
            sent[entry.Key] = entry.Value;
        }
    }
    /// <summary>
    /// Strips an appearance whose signature matches the last delivery if that delivery was under
    /// 1000 ms ago and the warm time has passed. For example, a new appearance acknowledged at t =
    /// 0 is resent until t = 300, stripped from 300 to 999, and sent again at 1000. This repeats
    /// about once a second.
    /// </summary>
    public static System.Collections.Generic.Dictionary<string, string> BudgetNativeAppearances(
        System.Collections.Generic.Dictionary<string, object> frame,
        System.Collections.Generic.Dictionary<string, string> sent,
        System.Collections.Generic.Dictionary<string, long> at,
        System.Collections.Generic.Dictionary<string, long> warm,
        long now
    ) {
        var appearances = new System.Collections.Generic.Dictionary<string, string>();
        foreach (System.Collections.Generic.Dictionary<string, object> peer in (System.Collections.IList)frame["peers"]) {
            object appearance;
            if (!peer.TryGetValue("appearance", out appearance)) continue;
            var id = (string)peer["peerId"] + ":" + System.Convert.ToInt32(peer["body"]);
            var signature = System.Convert.ToString(peer.ContainsKey("round") ? peer["round"] : (object)0) + ":" +
                Transport.Hash(System.Text.Encoding.UTF8.GetBytes(Json(appearance)));
            var last = at.ContainsKey(id) ? at[id] : 0L;
            var next = warm.ContainsKey(id) ? warm[id] : 0L;
            string sentSignature;
            if (sent.TryGetValue(id, out sentSignature) && sentSignature == signature && now - last < 1000 && now >= next)
                peer.Remove("appearance");
            else appearances[id] = signature;
        }
        return appearances;
    }

    public static int Bridge(string directory) {
        // connection.json must have endpoint, certificateSha256, room and token. A missing key
        // throws here before any helper thread starts.
        var config = Parse(System.IO.File.ReadAllText(System.IO.Path.Combine(directory, "connection.json")));
        var endpoint = (string)config["endpoint"];
        var pin = (string)config["certificateSha256"];
        var room = (string)config["room"];
        var token = (string)config["token"];
        // These maps are keyed "peerId:body" and outlive each session, so delivery state survives
        // reconnects.
        var sentAppearances = new System.Collections.Generic.Dictionary<string, string>();
        var delivered = new System.Collections.Generic.Dictionary<string, long>();
        var warm = new System.Collections.Generic.Dictionary<string, long>();
        var sentPoses = new System.Collections.Generic.Dictionary<string, string>();
        var poseDelivered = new System.Collections.Generic.Dictionary<string, long>();
        var sequence = 0L;
        // traceSent is passed by reference to PawnTraceDiagnostics.Extract together with
        // traceClock's elapsed milliseconds.
        var traceSent = -2000L;
        var traceClock = System.Diagnostics.Stopwatch.StartNew();
        var failures = 0;
        // Besides the stop file and a session rejection, the bridge ends after 8 hours.
        var deadline = System.DateTime.UtcNow.AddHours(8);
        PeerTlsConnection? persistent = null;
        // The lobby endpoint is created only when the configuration has an account.
        var lobby = config.ContainsKey("account") ? new LobbyBridge(directory, config) : null;
        var portraits = new PortraitBridge(directory, endpoint, pin, token);
        var chat = new ChatBridge(directory, endpoint, pin, token);
        var udpTicket = new UdpTicketBridge(directory, endpoint, pin, token);
        var motion = new UdpMotionMerge(directory);
        var liveTrace = new LiveTraceBridge(directory, endpoint, pin, token);
        BridgeEvent(directory, "bridge-start", 0, "");
        try {
            // Each pass is one session with a fresh link set, semaphores and pending queue.
            while (System.DateTime.UtcNow < deadline && !System.IO.File.Exists(
                System.IO.Path.Combine(directory, "stop"))) {
                var links = new BridgeLinks(endpoint, pin);
                persistent = null;
                var stopWriter = new System.Threading.ManualResetEvent(false);
                // capacity limits requests awaiting replies to 8. queued counts replies to read.
                // Because queued is released only after capacity is taken, it stays at 8 or below,
                // under its maximum of 16.
                var capacity = new System.Threading.Semaphore(8, 8);  // bounded window
                var queued = new System.Threading.Semaphore(0, 16);
                var pending = new ConcurrentQueue<PendingSend>();
                System.Threading.Thread? writer = null;
                long completed = 0;
                try {
                    persistent = links.Open();
                    // The writer sends /peer/state about every 50 ms on the current link and
                    // rotates to a spare after BridgeRotateAfter sends. Every exit path closes all
                    // links, which unblocks the reader.
                    writer = new System.Threading.Thread(() => {
                        try {
                            var clock = System.Diagnostics.Stopwatch.StartNew();
                            long nextSend = 0; int sentOnLink = 0;
                            var sender = persistent!;
                            while (!stopWriter.WaitOne(0) && !System.IO.File.Exists(System.IO.Path.Combine(directory, "stop"))) {
                                // The 50 ms timeout lets the stop conditions be rechecked while
                                // the window is full.
                                if (!capacity.WaitOne(50)) continue;
                                // Once the threshold is reached, a spare is requested on every
                                // tick until one is ready.
                                if (sentOnLink >= BridgeRotateAfter) links.Prepare();
                                var ready = links.TakeReady();
                                if (ready != null) {
                                    // Retire only after responses already written on
                                    // the old socket have drained.
                                    while (!pending.IsEmpty && !stopWriter.WaitOne(2)) {}
                                    if (stopWriter.WaitOne(0)) break;
                                    sender = ready; sentOnLink = 0;
                                }
                                // A dormant frame from UdpMotionMerge takes priority over
                                // outbound.json for one tick.
                                object? frame = motion.TakeDormant() ?? ReadNativeFrame(directory);
                                var local = frame as System.Collections.Generic.Dictionary<string, object>;
                                // Chat travels separately through ChatBridge, so it is removed
                                // from the state.
                                if (local != null) local.Remove("chat");
                                object? traceEntry;
                                // syncTrace goes to the live-trace buffer instead of being sent
                                // with the state.
                                if (local != null && local.TryGetValue("syncTrace", out traceEntry)) {
                                    local.Remove("syncTrace");
                                    liveTrace.Offer(traceEntry);
                                }
                                var localTrace = local == null ? null : PawnTraceDiagnostics.Extract(local, ref traceSent, traceClock.ElapsedMilliseconds);
                                // sequence keeps counting across sessions. state may be
                                // ReadNativeFrame's disconnected placeholder.
                                var body = new System.Collections.Generic.Dictionary<string, object> { ["room"] = room, ["sequence"] = ++sequence, ["clientNowMs"] = Transport.Now(), ["state"] = frame };
                                if (localTrace != null) body["pawnTrace"] = localTrace;
                                // The pending entry and the queued release come before the Send,
                                // so whenever the reader wakes, an entry naming the link to read
                                // from already exists.
                                pending.Enqueue(new PendingSend { Sent = Transport.Now(), Link = sender });
                                queued.Release();
                                sender.Send("/peer/state", body, token);
                                sentOnLink++;
                                // Sends are paced on a 50 ms grid. Falling more than 100 ms behind
                                // resets the grid to now instead of bursting. For example,
                                // nextSend going from 150 to 200 at elapsed 320 is 120 ms late, so
                                // it resets to 320 and the next send waits until about 370.
                                nextSend += 50; if (clock.ElapsedMilliseconds - nextSend > 100) nextSend = clock.ElapsedMilliseconds;
                                var wait = (int)System.Math.Max(0, nextSend - clock.ElapsedMilliseconds);
                                if (stopWriter.WaitOne(wait)) break;
                            }
                        } catch { stopWriter.Set(); } finally { links.CloseAll(); }
                    });
                    writer.IsBackground = true; writer.Start();
                    var active = persistent;
                    // The reader runs on the calling thread and handles replies strictly in send
                    // order.
                    while (!System.IO.File.Exists(System.IO.Path.Combine(directory, "stop"))) {
                        if (!queued.WaitOne(50)) {
                            // With the writer stopped and nothing queued, the session ends so the
                            // outer loop reconnects.
                            if (stopWriter.WaitOne(0)) throw new System.IO.EndOfStreamException();
                            continue;
                        }
                        PendingSend current;
                        // queued is released only after an entry is enqueued, so a missing entry
                        // means the two threads are out of step.
                        if (!pending.TryPeek(out current)) throw new System.IO.InvalidDataException();
                        // When the oldest entry is on a different link, the writer has drained the
                        // old one, so it is retired here.
                        if (!ReferenceEquals(current.Link, active)) {
                            links.Retire(active);
                            active = current.Link;
                        }
                        var reply = active!.Receive();
                        // The entry is dequeued only after its reply is read, so the writer's
                        // drain loop keeps waiting until then. Releasing capacity lets the writer
                        // send again.
                        pending.TryDequeue(out current);
                        capacity.Release();
                        // The round trip includes time queued behind earlier replies on the
                        // pipeline.
                        var roundTrip = System.Math.Max(0L, Now() - current.Sent);
                        completed++;
                        // 401 or 404 means the server rejected the session. Returning 1 from
                        // inside the try still runs both finally blocks.
                        if (reply.Status == 401 || reply.Status == 404) {
                            BridgeEvent(directory, "session-rejected", reply.Status, "");
                            return 1;
                        }
                        if (reply.Status != 200) {
                            BridgeEvent(directory, "request-rejected", reply.Status, "");
                            throw new System.IO.InvalidDataException();
                        }
                        var frame = Parse(reply.Body);
                        // The reply must declare clientType "visual-bridge-v1", and a missing key
                        // throws as well.
                        if ((string)frame["clientType"] != "visual-bridge-v1") throw new System.IO.InvalidDataException();
                        frame["connected"] = true;
                        frame["writtenAtMs"] = Transport.Now();
                        frame["roundTripMs"] = roundTrip;
                        portraits.Decorate(frame);
                        // The order matters. Recently delivered appearances are stripped first and
                        // unchanged refreshes set aside. Then KeepOne and the pose budget run
                        // before chat and syncAck are added, FitNativeFrame cuts to the limits,
                        // and leftover space is refilled with refreshes.
                        var frameAppearances = BudgetNativeAppearances(frame, sentAppearances, delivered, warm, Transport.Now());
                        var recentAppearances = RecentNativeAppearances(sentAppearances, delivered, Transport.Now());
                        var stashedAppearances = StashNativeAppearanceRefreshes(frame, frameAppearances, sentAppearances, recentAppearances);
                        KeepOneNativeAppearance(frame, frameAppearances, sentAppearances);
                        var framePoses = BudgetNativePoses(frame, sentPoses, poseDelivered);
                        chat.Decorate(frame);
                        liveTrace.Decorate(frame);
                        FitNativeFrame(frame, frameAppearances, framePoses, sentAppearances);
                        RestoreNativeAppearanceRefreshes(frame, frameAppearances, stashedAppearances);
                        // A frame still over 8192 bytes after fitting ends the session instead of
                        // being published.
                        if (System.Text.Encoding.UTF8.GetByteCount(Json(frame)) > 8192) throw new System.IO.InvalidDataException("Native mailbox capacity");
                        // Timing is written every 20 replies on a best-effort basis.
                        if (completed % 20 == 0) TryAtomic(System.IO.Path.Combine(directory, "transport-timing.json"), new { latencyMs = roundTrip, bytes = System.Text.Encoding.UTF8.GetByteCount(Json(frame)), sequence, sentAtMs = Now() });
                        // Signatures are recorded only if inbound.json was written. Otherwise the
                        // same appearances and poses are treated as unsent and offered again in
                        // the next frame.
                        if (motion.Publish(frame)) {
                            foreach (var entry in framePoses) {
                                sentPoses[entry.Key] = entry.Value;
                                poseDelivered[entry.Key] = Now();
                            }
                            AcknowledgeNativeAppearances(frameAppearances, sentAppearances, delivered, warm, Transport.Now());
                        }
                        // completed restarts at 0 each session, so this logs once per session and
                        // after any failures.
                        if (completed == 1 || failures > 0) BridgeEvent(directory, "connected", 200, "");
                        failures = 0;
                    }
                } catch (System.Exception exception) {
                    var web = exception as System.Net.WebException;
                    BridgeEvent(directory, "request-failed", 0, web == null ? exception.GetType().Name : web.Status.ToString());
                    failures++;
                } finally {
                    // Stopping the writer and closing every link unblocks both threads before the
                    // join.
                    stopWriter.Set(); links.CloseAll();
                    if (writer != null && !writer.Join(2000)) {
                        // Never release semaphores still being touched by a
                        // stuck writer; its links are already closed above.
                        BridgeEvent(directory, "writer-stuck", 0, "");
                        failures++;
                    } else {
                        // The semaphores are disposed only when the writer has exited.
                        capacity.Dispose(); queued.Dispose(); stopWriter.Dispose();
                    }
                }
                // The backoff is 100 ms × (1 + failures), capped at 2000 ms. For example, 3
                // failures wait 400 ms and 25 wait 2000 ms.
                if (!System.IO.File.Exists(System.IO.Path.Combine(directory, "stop"))) System.Threading.Thread.Sleep(System.Math.Min(2000, 100 * (1 + failures)));
            }
        } finally {
            // A best-effort leave notice is sent on a fresh connection.
            try { using (var leave = new PeerTlsConnection(endpoint, pin)) leave.Post("/peer/leave", new { room, closing = true }, token); } catch {}
            persistent?.Dispose(); lobby?.Dispose(); portraits.Dispose(); chat.Dispose(); udpTicket.Dispose(); motion.Dispose(); liveTrace.Dispose();
            // inbound.json is replaced with a disconnected frame so the game sees the bridge has
            // stopped.
            TryAtomic(System.IO.Path.Combine(directory, "inbound.json"), new { connected = false, writtenAtMs = Now(), avatars = new object[0] });
            try { System.IO.File.Delete(System.IO.Path.Combine(directory, "connection.json")); } catch (System.IO.IOException) {}
        }
        // 0 means the stop file or the deadline ended the loop, and 1 comes from the
        // session-rejected return above.
        return 0;
    }
}
