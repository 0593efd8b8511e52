namespace MMO.Shared.Protocol
{
    using System;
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
    public sealed partial class DialogueChoiceInfo
    {
        /// <summary>Valeur à renvoyer dans DialogueChoiceRequest.Choice.</summary>
        public byte Index { get; set; }
        public string Text { get; set; } = string.Empty;
    }

    /// <summary>Une réplique d'un PNJ et les réponses offertes ; Service : le service qu'il propose aussi.</summary>
    [MemoryPackable]
    public sealed partial class DialogueNode
    {
        public int Sequence { get; set; }
        public string NpcId { get; set; } = string.Empty;
        public string NpcName { get; set; } = string.Empty;
        public string Text { get; set; } = string.Empty;
        public DialogueChoiceInfo[] Choices { get; set; } = Array.Empty<DialogueChoiceInfo>();
        public ServiceKind Service { get; set; }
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

    /// <summary>
    /// Une quête du journal. Étape StepIndex (à partir de 0) sur StepCount, décrite par StepText ;
    /// Progress sur Goal pour un objectif compté (Goal 0 : sans compte). Ready : à rendre.
    /// </summary>
    [MemoryPackable]
    public sealed partial class QuestInfo
    {
        public string QuestId { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public string Summary { get; set; } = string.Empty;
        public int Level { get; set; }
        public QuestStatus State { get; set; }
        /// <summary>Quête de la trame principale.</summary>
        public bool Main { get; set; }
        public bool Tracked { get; set; }
        public int StepIndex { get; set; }
        public int StepCount { get; set; }
        public string StepText { get; set; } = string.Empty;
        public int Progress { get; set; }
        public int Goal { get; set; }
        public bool Ready { get; set; }
    }

    /// <summary>Marque de quête d'un PNJ.</summary>
    [MemoryPackable]
    public sealed partial class QuestMarkerInfo
    {
        public string NpcId { get; set; } = string.Empty;
        public NpcMarker Marker { get; set; }
    }

    [MemoryPackable]
    public sealed partial class QuestSnapshot
    {
        public QuestInfo[] Quests { get; set; } = Array.Empty<QuestInfo>();
        public QuestMarkerInfo[] Markers { get; set; } = Array.Empty<QuestMarkerInfo>();
        /// <summary>Niveau de la prochaine quête principale ; 0 s'il n'y en a plus.</summary>
        public int NextMainLevel { get; set; }
        public int CompletedCount { get; set; }
        public int TotalCount { get; set; }
    }

    /// <summary>Un moment d'une quête ; les champs de récompense ne servent qu'à Completed.</summary>
    [MemoryPackable]
    public sealed partial class QuestEvent
    {
        public QuestEventKind Kind { get; set; }
        public string QuestId { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public string Text { get; set; } = string.Empty;
        public long Experience { get; set; }
        public long Flouz { get; set; }
        public LootItemInfo[] Items { get; set; } = Array.Empty<LootItemInfo>();
        public bool LeveledUp { get; set; }
        public int Level { get; set; }
    }

    /// <summary>
    /// Où mène la quête suivie, vu de la carte MapId : la case GoalX/GoalY (-1 : aucune). Quand le
    /// but est sur une autre carte, TargetMapId la nomme et GoalX/GoalY est la sortie qui y mène ;
    /// vide, le but est sur MapId même. Label : le nom du lieu visé.
    /// </summary>
    [MemoryPackable]
    public sealed partial class QuestGuide
    {
        public string QuestId { get; set; } = string.Empty;
        public string Label { get; set; } = string.Empty;
        public string MapId { get; set; } = string.Empty;
        public int GoalX { get; set; }
        public int GoalY { get; set; }
        public string TargetMapId { get; set; } = string.Empty;
    }
}
