namespace MMO.Shared.Protocol
{
    using MemoryPack;

    // Monde et déplacement.

    [MemoryPackable]
    public sealed partial class EntityInfo
    {
        public long EntityId { get; set; }
        public string Name { get; set; } = string.Empty;
    }

    [MemoryPackable]
    public sealed partial class MonsterGroupInfo
    {
        public string GroupId { get; set; } = string.Empty;
    }

    [MemoryPackable]
    public sealed partial class MoveRequest
    {
        public int TargetX { get; set; }
        public int TargetY { get; set; }
        /// <summary>Jamais 0 côté client ; renvoyé dans EntityPathStarted ou MoveRejected.</summary>
        public uint Sequence { get; set; }
    }

    [MemoryPackable]
    public sealed partial class EntitySpawned
    {
        public EntityInfo Entity { get; set; }
    }

    [MemoryPackable]
    public sealed partial class EntityDespawned
    {
        public long EntityId { get; set; }
    }

    [MemoryPackable]
    public sealed partial class MapChanged
    {
    }

    [MemoryPackable]
    public sealed partial class EntityPathStarted
    {
    }

    [MemoryPackable]
    public sealed partial class MoveRejected
    {
        public MoveRejectReason Reason { get; set; }
        /// <summary>Séquence de la MoveRequest refusée.</summary>
        public uint Sequence { get; set; }
        /// <summary>Case où le serveur tient l'entité.</summary>
        public int CellX { get; set; }
        public int CellY { get; set; }
    }

    [MemoryPackable]
    public sealed partial class MonsterGroupChanged
    {
        public MonsterGroupInfo Group { get; set; }
    }

    [MemoryPackable]
    public sealed partial class MonsterGroupRemoved
    {
        public string GroupId { get; set; } = string.Empty;
    }
}
