namespace Peltedex.Client.Gameplay
{
    /// <summary>
    /// None means the chat text holds no command.
    /// </summary>
    public enum ChatCommandKind
    {
        None,
        Say,
        PartyInvite,
        PartyAccept,
        PartyDecline,
        PartyLeave,
        PartyKick,
        Error,
        FriendAdd,
        GuildInvite,
        OpenLinks,
        TradeInvite
    }
}
