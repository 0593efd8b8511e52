namespace Peltedex.Client.Net
{
    using MMO.Shared.Protocol;

    /// <summary>
    /// Détail d'une rupture de connexion, remis intact à l'interface graphique.
    /// </summary>
    public sealed class NetworkDisconnect
    {
        /// <summary>
        /// Detail is never null after construction, so the interface can show it without checking.
        /// </summary>
        public NetworkDisconnect(NetworkFailureKind kind, HandshakeRejectReason rejectReason, string detail, bool wasInWorld)
        {
            Kind = kind;
            RejectReason = rejectReason;
            Detail = detail ?? string.Empty;
            WasInWorld = wasInWorld;
        }

        public NetworkFailureKind Kind { get; }

        public HandshakeRejectReason RejectReason { get; }

        public string Detail { get; }

        public bool WasInWorld { get; }
    }

    /// <summary>Cause d'une rupture de la connexion temps réel.</summary>
    public enum NetworkFailureKind
    {
        /// <summary>
        /// None is zero, so a default-initialised value means no failure.
        /// </summary>
        None = 0,
        UserRequested = 1,
        ConnectFailed = 2,
        ConnectTimeout = 3,
        Rejected = 4,
        TransportRejected = 5,
        ConnectionLost = 6,
        KeepAliveTimeout = 7,
        ServerClosed = 8
    }
}
