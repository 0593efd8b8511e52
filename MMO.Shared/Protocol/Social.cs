namespace MMO.Shared.Protocol
{
    using System;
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
        public string FromName { get; set; } = string.Empty;
        /// <summary>Fin de validité de l'invitation, en heure serveur (ms).</summary>
        public long ExpiresAtMs { get; set; }
    }

    [MemoryPackable]
    public sealed partial class PartyUpdated
    {
        /// <summary>Membres du groupe ; vide : plus de groupe.</summary>
        public PartyMemberInfo[] Members { get; set; } = Array.Empty<PartyMemberInfo>();
    }

    [MemoryPackable]
    public sealed partial class PartyRejected
    {
        public PartyRejectReason Reason { get; set; }
    }

    [MemoryPackable]
    public sealed partial class ChatMessage
    {
        public ChatChannel Channel { get; set; }
        public string SenderName { get; set; } = string.Empty;
        /// <summary>Destinataire d'un message privé ; vide sinon.</summary>
        public string Target { get; set; } = string.Empty;
        public string Text { get; set; } = string.Empty;
    }

    [MemoryPackable]
    public sealed partial class ChatRejected
    {
        public ChatRejectReason Reason { get; set; }
        /// <summary>Attente avant de réessayer ; 0 si le refus n'est pas une limite de débit.</summary>
        public int RetryAfterMs { get; set; }
    }

    [MemoryPackable]
    public sealed partial class FriendList
    {
        public FriendInfo[] Friends { get; set; } = Array.Empty<FriendInfo>();
        /// <summary>Nombre d'amis au plus.</summary>
        public int Limit { get; set; }
    }

    [MemoryPackable]
    public sealed partial class GuildState
    {
        public bool InGuild { get; set; }
        public string Name { get; set; } = string.Empty;
        /// <summary>Message de la guilde.</summary>
        public string Motd { get; set; } = string.Empty;
        public GuildRank MyRank { get; set; }
        public byte Emblem { get; set; }
        public byte Color { get; set; }
        public GuildMemberInfo[] Members { get; set; } = Array.Empty<GuildMemberInfo>();
        public int MemberLimit { get; set; }
        /// <summary>Niveau et prix pour fonder une guilde (utile hors guilde).</summary>
        public int CreateMinLevel { get; set; }
        public long CreateCost { get; set; }
    }

    [MemoryPackable]
    public sealed partial class GuildInvited
    {
        public string FromName { get; set; } = string.Empty;
        public string GuildName { get; set; } = string.Empty;
        /// <summary>Fin de validité de l'invitation, en heure serveur (ms).</summary>
        public long ExpiresAtMs { get; set; }
    }

    /// <summary>Refus d'une demande d'ami ou de guilde.</summary>
    [MemoryPackable]
    public sealed partial class LinkRejected
    {
        public LinkRejectReason Reason { get; set; }
        /// <summary>Vrai pour une demande de guilde, faux pour une demande d'ami.</summary>
        public bool Guild { get; set; }
    }

    [MemoryPackable]
    public sealed partial class TradeInvited
    {
        public string FromName { get; set; } = string.Empty;
        /// <summary>Fin de validité de la proposition, en heure serveur (ms).</summary>
        public long ExpiresAtMs { get; set; }
    }

    [MemoryPackable]
    public sealed partial class TradeState
    {
        public string PartnerName { get; set; } = string.Empty;
        public TradeOfferInfo Mine { get; set; } = new TradeOfferInfo();
        public TradeOfferInfo Theirs { get; set; } = new TradeOfferInfo();
        /// <summary>Nombre d'objets différents par offre, au plus.</summary>
        public int MaxItems { get; set; }
        /// <summary>Heure serveur (ms) à partir de laquelle valider est permis, après une modification.</summary>
        public long ReadyAtMs { get; set; }
        /// <summary>Les deux offres sont validées : l'échange s'enregistre, plus rien ne change.</summary>
        public bool Committing { get; set; }
    }

    [MemoryPackable]
    public sealed partial class TradeClosed
    {
        public string PartnerName { get; set; } = string.Empty;
        public TradeEndReason Reason { get; set; }
    }

    [MemoryPackable]
    public sealed partial class TradeRejected
    {
        public TradeRejectReason Reason { get; set; }
    }

    [MemoryPackable]
    public sealed partial class PartyMemberInfo
    {
        public string Name { get; set; } = string.Empty;
        public string ClassId { get; set; } = string.Empty;
        public int Level { get; set; }
        public int Hp { get; set; }
        public int MaxHp { get; set; }
        public bool InFight { get; set; }
        public bool IsLeader { get; set; }
    }

    [MemoryPackable]
    public sealed partial class FriendInfo
    {
        public string Name { get; set; } = string.Empty;
        public string ClassId { get; set; } = string.Empty;
        public int Level { get; set; }
        public bool Online { get; set; }
        public bool InFight { get; set; }
        /// <summary>Carte où se trouve l'ami en ligne ; vide hors ligne.</summary>
        public string MapName { get; set; } = string.Empty;
    }

    [MemoryPackable]
    public sealed partial class GuildMemberInfo
    {
        public string Name { get; set; } = string.Empty;
        public string ClassId { get; set; } = string.Empty;
        public int Level { get; set; }
        public GuildRank Rank { get; set; }
        public bool Online { get; set; }
        /// <summary>Carte où se trouve le membre en ligne ; vide hors ligne.</summary>
        public string MapName { get; set; } = string.Empty;
        /// <summary>Jours depuis l'entrée dans la guilde.</summary>
        public int Days { get; set; }
    }

    /// <summary>L'offre d'un des deux côtés d'un échange.</summary>
    [MemoryPackable]
    public sealed partial class TradeOfferInfo
    {
        public InventoryItemInfo[] Items { get; set; } = Array.Empty<InventoryItemInfo>();
        public long Flouz { get; set; }
        public bool Ready { get; set; }
    }

    /// <summary>Règles de guilde vérifiées des deux côtés.</summary>
    public static class GuildRules
    {
        public const int NameMinLength = 3;
        public const int NameMaxLength = 20;

        /// <summary>
        /// Nom de guilde : 3 à 20 caractères, des lettres (accents compris), espaces, apostrophes
        /// et traits d'union, commençant et finissant par une lettre. Le nom n'est pas rogné ici.
        /// </summary>
        public static bool IsValidName(string name)
        {
            if (name is null || name.Length < NameMinLength || name.Length > NameMaxLength)
            {
                return false;
            }
            if (!char.IsLetter(name[0]) || !char.IsLetter(name[name.Length - 1]))
            {
                return false;
            }
            foreach (char c in name)
            {
                if (!char.IsLetter(c) && c != ' ' && c != '\'' && c != '\u2019' && c != '-')
                {
                    return false;
                }
            }
            return true;
        }
    }
}
