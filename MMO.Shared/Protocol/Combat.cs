namespace MMO.Shared.Protocol
{
    using MemoryPack;

    // Combat au tour par tour.

    [MemoryPackable]
    public sealed partial class FightPlaceRequest
    {
        public uint Sequence { get; set; }
        public int TargetX { get; set; }
        public int TargetY { get; set; }
    }

    [MemoryPackable]
    public sealed partial class FightReadyRequest
    {
        public uint Sequence { get; set; }
    }

    [MemoryPackable]
    public sealed partial class FightMoveRequest
    {
        public uint Sequence { get; set; }
        public int TargetX { get; set; }
        public int TargetY { get; set; }
    }

    [MemoryPackable]
    public sealed partial class FightCastRequest
    {
        public uint Sequence { get; set; }
        public int SpellId { get; set; }
        public int TargetX { get; set; }
        public int TargetY { get; set; }
    }

    [MemoryPackable]
    public sealed partial class FightEndTurnRequest
    {
        public uint Sequence { get; set; }
    }

    [MemoryPackable]
    public sealed partial class FightForfeitRequest
    {
        public uint Sequence { get; set; }
    }

    [MemoryPackable]
    public sealed partial class FightStarted
    {
    }

    [MemoryPackable]
    public sealed partial class FightEvents
    {
    }

    [MemoryPackable]
    public sealed partial class FightRejected
    {
    }

    [MemoryPackable]
    public sealed partial class FightEnded
    {
    }

    [MemoryPackable]
    public sealed partial class EntityVitals
    {
    }
}
