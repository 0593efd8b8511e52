namespace MMO.Shared.Protocol
{
    /// <summary>Motif d'un HandshakeRejected. None : pas de refus.</summary>
    public enum HandshakeRejectReason : byte
    {
        None = 0,
        ProtocolMismatch = 1,
        InvalidTicket = 2,
        ExpiredTicket = 3,
        ReplayedTicket = 4,
        WrongZone = 5,
        AccountAlreadyConnected = 6,
        AuthenticationTimeout = 7,
        CharacterMissing = 8,
        AppSkewTooOld = 9,
    }

    public enum MoveRejectReason : byte
    {
        None = 0,
        Blocked = 1,
        NoPath = 2,
        OutOfRange = 3,
        NotAlive = 4,
    }

    public enum DialogueRejectReason : byte
    {
        None = 0,
        OutOfRange = 1,
        InCombat = 2,
        NothingToSay = 3,
        TargetMissing = 4,
        NotOnNpc = 5,
    }

    /// <summary>Action de combat côté client ; chaque valeur part sous son propre opcode.</summary>
    public enum FightRequestKind : byte
    {
        Placement = 0,
        Ready = 1,
        Move = 2,
        Cast = 3,
        EndTurn = 4,
        Forfeit = 5,
    }

    public enum ItemContainerKind : byte
    {
        Bag = 0,
        Equipment = 1,
    }

    /// <summary>
    /// Canal de chat. Les noms ChatChannel* sont des alias (même valeur) des noms courts, tous deux
    /// employés par les appelants.
    /// </summary>
    public enum ChatChannel : byte
    {
        Say = 0,
        Zone = 1,
        Party = 2,
        Guild = 3,
        Whisper = 4,
        System = 5,

        ChatChannelLocal = Say,
        ChatChannelZone = Zone,
        ChatChannelParty = Party,
        ChatChannelGuild = Guild,
        ChatChannelPrivate = Whisper,
        ChatChannelSystem = System,
    }

    public enum FeedbackKind : byte
    {
        Bug = 0,
        Idea = 1,
    }

    /// <summary>Send est un alias de Add (même valeur).</summary>
    public enum FriendRequestKind : byte
    {
        List = 0,
        Add = 1,
        Remove = 2,

        Send = Add,
    }

    public enum SpiralRequestKind : byte
    {
        Refresh = 0,
        Reroll = 1,
        GoToParvis = 2,
        Enter = 3,
        Leave = 4,
        Pick = 5,
    }

    /// <summary>Propose est un alias de Invite (même valeur).</summary>
    public enum TradeRequestKind : byte
    {
        Invite = 0,
        Answer = 1,
        AddItem = 2,
        SetFlouz = 3,
        Ready = 4,
        Cancel = 5,

        Propose = Invite,
    }

    public enum GuildRequestKind : byte
    {
        Info = 0,
        Found = 1,
        Invite = 2,
        InviteAnswer = 3,
        Motd = 4,
        PromoteOfficer = 5,
        DemoteMember = 6,
        PromoteLeader = 7,
        Kick = 8,
        Leave = 9,
        Disband = 10,
    }
}
