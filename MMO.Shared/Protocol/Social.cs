namespace MMO.Shared.Protocol
{
    using MemoryPack;

    // Groupe, chat, amis, guilde, échange.

    [MemoryPackable]
    public sealed partial class PartyInviteRequest
    {
        public string Name { get; set; } = string.Empty;
    }

    [MemoryPackable]
    public sealed partial class PartyAnswerRequest
    {
        public bool Accept { get; set; }
    }

    [MemoryPackable]
    public sealed partial class PartyLeaveRequest
    {
    }

    [MemoryPackable]
    public sealed partial class PartyKickRequest
    {
        public string Name { get; set; } = string.Empty;
    }

    /// <summary>Opcode ChatSend.</summary>
    [MemoryPackable]
    public sealed partial class ChatSendRequest
    {
        public ChatChannel Channel { get; set; }
        /// <summary>Destinataire d'un message privé ; vide sinon.</summary>
        public string Target { get; set; } = string.Empty;
        public string Text { get; set; } = string.Empty;
    }

    /// <summary>Opcode ChatReport : signalement d'un message reçu.</summary>
    [MemoryPackable]
    public sealed partial class ChatReportRequest
    {
        public string SenderName { get; set; } = string.Empty;
        public ChatChannel Channel { get; set; }
        public string Text { get; set; } = string.Empty;
        public string Reason { get; set; } = string.Empty;
    }

    [MemoryPackable]
    public sealed partial class FriendRequest
    {
        public FriendRequestKind Kind { get; set; }
        public string Name { get; set; } = string.Empty;
    }

    [MemoryPackable]
    public sealed partial class GuildRequest
    {
        public GuildRequestKind Kind { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Text { get; set; } = string.Empty;
        public bool Accept { get; set; }
        public byte Emblem { get; set; }
        public byte Color { get; set; }
    }

    [MemoryPackable]
    public sealed partial class TradeRequest
    {
        public TradeRequestKind Kind { get; set; }
        public string Name { get; set; } = string.Empty;
        public long ItemId { get; set; }
        public int Quantity { get; set; }
        public long Flouz { get; set; }
        public bool Accept { get; set; }
    }

    [MemoryPackable]
    public sealed partial class PartyInvited
    {
    }

    [MemoryPackable]
    public sealed partial class PartyUpdated
    {
    }

    [MemoryPackable]
    public sealed partial class PartyRejected
    {
    }

    [MemoryPackable]
    public sealed partial class ChatMessage
    {
    }

    [MemoryPackable]
    public sealed partial class ChatRejected
    {
    }

    [MemoryPackable]
    public sealed partial class FriendList
    {
    }

    [MemoryPackable]
    public sealed partial class GuildState
    {
    }

    [MemoryPackable]
    public sealed partial class GuildInvited
    {
    }

    /// <summary>Refus d'une demande d'ami ou de guilde.</summary>
    [MemoryPackable]
    public sealed partial class LinkRejected
    {
    }

    [MemoryPackable]
    public sealed partial class TradeInvited
    {
    }

    [MemoryPackable]
    public sealed partial class TradeState
    {
    }

    [MemoryPackable]
    public sealed partial class TradeClosed
    {
    }

    [MemoryPackable]
    public sealed partial class TradeRejected
    {
    }
}
