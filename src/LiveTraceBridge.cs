namespace SpectreEasy;

public static partial class Transport {
    internal sealed partial class LiveTraceBridge {
        /// <summary>
        /// Posts each batch to /trace/live on a pinned link with the session token, and starts the
        /// worker.
        /// </summary>
        internal LiveTraceBridge(string folder, string endpoint, string pin, string token)
            : this(folder, body => {
                using var peer = new PeerTlsConnection(endpoint, pin);
                return peer.Post("/trace/live", body, token);
            }, true) { }
    }
}
