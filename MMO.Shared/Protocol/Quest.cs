namespace MMO.Shared.Protocol
{
    using MemoryPack;

    // Dialogues de PNJ et quêtes.

    [MemoryPackable]
    public sealed partial class NpcTalkRequest
    {
        public string NpcId { get; set; } = string.Empty;
    }

    [MemoryPackable]
    public sealed partial class DialogueChoiceRequest
    {
        /// <summary>Séquence du DialogueNode auquel le choix répond.</summary>
        public int Sequence { get; set; }
        public byte Choice { get; set; }
    }

    [MemoryPackable]
    public sealed partial class DialogueCloseRequest
    {
    }

    [MemoryPackable]
    public sealed partial class QuestTrackRequest
    {
        public string QuestId { get; set; } = string.Empty;
        public bool Tracked { get; set; }
    }

    [MemoryPackable]
    public sealed partial class DialogueNode
    {
    }

    [MemoryPackable]
    public sealed partial class DialogueClosed
    {
    }

    [MemoryPackable]
    public sealed partial class DialogueRejected
    {
        public DialogueRejectReason Reason { get; set; }
    }

    [MemoryPackable]
    public sealed partial class QuestSnapshot
    {
    }

    [MemoryPackable]
    public sealed partial class QuestEvent
    {
    }

    [MemoryPackable]
    public sealed partial class QuestGuide
    {
    }
}
