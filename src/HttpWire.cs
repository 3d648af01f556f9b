using System;
using System.IO;
using System.Text;

namespace SpectreEasy {
  /// <summary>
  /// A small HTTP/1.1 keep-alive server over one stream. Each request's method, path, body and
  /// bearer token (null without one) go to the handler, and its Reply goes back as JSON with a
  /// Content-Length. One connection carries at most limit requests; the reply to the last one says
  /// Connection: close. A handler exception ends the connection.
  /// </summary>
  public static class HttpWire {
    // A report chunk of 768 KiB grows to about 1 MiB in base64, so bodies may reach 2 MiB.
    private const int BodyLimit = 2 * 1024 * 1024;

    public static void Serve(Stream stream, Func<string, string, string, string, Reply> handler, int limit) {
      for (int served = 1; served <= limit; served++) {
        int size = 0;
        string line = ReadLine(stream, ref size);
        if (line == null) return;
        string[] request = line.Split(' ');
        if (request.Length != 3 || !request[2].StartsWith("HTTP/1.", StringComparison.Ordinal)) throw new InvalidDataException();
        int length = 0;
        string token = null;
        bool close = served == limit;
        while (true) {
          string header = ReadLine(stream, ref size);
          if (header == null) throw new EndOfStreamException();
          if (header.Length == 0) break;
          int split = header.IndexOf(':');
          if (split <= 0) throw new InvalidDataException();
          string name = header.Substring(0, split).Trim(), value = header.Substring(split + 1).Trim();
          if (name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase) && (!int.TryParse(value, out length) || length < 0 || length > BodyLimit)) throw new InvalidDataException();
          if (name.Equals("Transfer-Encoding", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException();
          if (name.Equals("Authorization", StringComparison.OrdinalIgnoreCase) && value.StartsWith("Bearer ", StringComparison.Ordinal)) token = value.Substring(7).Trim();
          if (name.Equals("Connection", StringComparison.OrdinalIgnoreCase) && value.Equals("close", StringComparison.OrdinalIgnoreCase)) close = true;
        }
        byte[] body = new byte[length];
        for (int offset = 0; offset < length;) {
          int read = stream.Read(body, offset, length - offset);
          if (read == 0) throw new EndOfStreamException();
          offset += read;
        }
        Reply reply = handler(request[0], request[1], Encoding.UTF8.GetString(body), token);
        byte[] content = Encoding.UTF8.GetBytes(reply.Body ?? "");
        byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + reply.Status + " " + Reason(reply.Status) + "\r\nContent-Type: application/json\r\nContent-Length: " + content.Length + "\r\n" + (close ? "Connection: close\r\n" : "") + "\r\n");
        byte[] response = new byte[head.Length + content.Length];
        Buffer.BlockCopy(head, 0, response, 0, head.Length);
        Buffer.BlockCopy(content, 0, response, head.Length, content.Length);
        stream.Write(response, 0, response.Length);
        stream.Flush();
        if (close) return;
      }
    }

    /// <summary>
    /// Reads one CRLF-terminated line; null when the peer closed before a request began. The
    /// request line and headers together are capped at 8 KiB.
    /// </summary>
    private static string ReadLine(Stream stream, ref int size) {
      var line = new StringBuilder();
      while (true) {
        int next = stream.ReadByte();
        if (next < 0) {
          if (line.Length == 0 && size == 0) return null;
          throw new EndOfStreamException();
        }
        if (++size > 8192) throw new InvalidDataException();
        if (next == '\n') return line.ToString().TrimEnd('\r');
        line.Append((char)next);
      }
    }

    private static string Reason(int status) {
      switch (status) {
        case 200: return "OK";
        case 201: return "Created";
        case 400: return "Bad Request";
        case 401: return "Unauthorized";
        case 403: return "Forbidden";
        case 404: return "Not Found";
        case 409: return "Conflict";
        case 413: return "Payload Too Large";
        case 429: return "Too Many Requests";
        case 503: return "Service Unavailable";
        case 507: return "Insufficient Storage";
        default: return "Status";
      }
    }
  }
}
