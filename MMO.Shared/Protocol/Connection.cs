namespace MMO.Shared.Protocol
{
    using MemoryPack;

    // Connexion : handshake puis keep-alive.

    [MemoryPackable]
    public sealed partial class HandshakeRequest
    {
        public int ProtocolVersion { get; set; }
        public string Ticket { get; set; } = string.Empty;
        public string GameDataHash { get; set; } = string.Empty;
    }

    [MemoryPackable]
    public sealed partial class HandshakeAccepted
    {
        /// <summary>Intervalle des Ping ; 0 ou moins : le client prend 1000 ms.</summary>
        public int KeepAliveIntervalMs { get; set; }
        /// <summary>Heure serveur, ms depuis l'epoch Unix.</summary>
        public long ServerTimeMs { get; set; }
    }

    [MemoryPackable]
    public sealed partial class HandshakeRejected
    {
        public HandshakeRejectReason Reason { get; set; }
        public string Detail { get; set; } = string.Empty;
    }

    [MemoryPackable]
    public sealed partial class Ping
    {
        public uint Sequence { get; set; }
        /// <summary>Horodatage local brut du client (ticks Stopwatch), renvoyé tel quel dans Pong.</summary>
        public long ClientTimestamp { get; set; }
    }

    [MemoryPackable]
    public sealed partial class Pong
    {
        public uint Sequence { get; set; }
        public long ClientTimestamp { get; set; }
        public long ServerTimeMs { get; set; }
    }

    /// <summary>Poussé par le serveur juste après HandshakeAccepted ; ouvre la phase en jeu.</summary>
    [MemoryPackable]
    public sealed partial class WorldEntered
    {
    }
}
