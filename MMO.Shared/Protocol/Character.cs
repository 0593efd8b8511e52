namespace MMO.Shared.Protocol
{
    using MemoryPack;

    // Fiche de personnage, avis des joueurs, renommée.

    /// <summary>Opcode StatAllocate.</summary>
    [MemoryPackable]
    public sealed partial class StatAllocateRequest
    {
        public byte Stat { get; set; }
        public int Points { get; set; }
    }

    [MemoryPackable]
    public sealed partial class FeedbackRequest
    {
        public FeedbackKind Kind { get; set; }
        public string Text { get; set; } = string.Empty;
        /// <summary>Détails techniques du client, séparés du texte du joueur.</summary>
        public string ClientInfo { get; set; } = string.Empty;
    }

    [MemoryPackable]
    public sealed partial class RenownRequest
    {
    }

    /// <summary>Opcode RenownWear : porter le titre d'un domaine.</summary>
    [MemoryPackable]
    public sealed partial class RenownWearRequest
    {
        public string Domain { get; set; } = string.Empty;
    }

    [MemoryPackable]
    public sealed partial class CharacterSheet
    {
    }

    [MemoryPackable]
    public sealed partial class CharacterRejected
    {
    }

    [MemoryPackable]
    public sealed partial class FeedbackResult
    {
    }

    [MemoryPackable]
    public sealed partial class RenownSheet
    {
    }

    [MemoryPackable]
    public sealed partial class RenownBanner
    {
    }
}
