namespace MMO.Shared.Protocol
{
    using System;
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

    /// <summary>
    /// Poussé par le serveur juste après HandshakeAccepted ; ouvre la phase en jeu : la carte du
    /// personnage et tout ce qui s'y trouve.
    /// </summary>
    [MemoryPackable]
    public sealed partial class WorldEntered
    {
        public MapLayout Map { get; set; }
        public EntityInfo Self { get; set; }
        public EntityInfo[] Others { get; set; } = Array.Empty<EntityInfo>();
        /// <summary>Chemins en cours sur la carte.</summary>
        public EntityPathStarted[] Paths { get; set; } = Array.Empty<EntityPathStarted>();
        public NpcInfo[] Npcs { get; set; } = Array.Empty<NpcInfo>();
        public MonsterGroupInfo[] Groups { get; set; } = Array.Empty<MonsterGroupInfo>();
        public ResourceNodeInfo[] Nodes { get; set; } = Array.Empty<ResourceNodeInfo>();
        /// <summary>Numéro du tick de simulation du serveur à l'envoi.</summary>
        public long ServerTick { get; set; }
    }
}
