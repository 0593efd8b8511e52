/*
 * Social contract in three blocks (party and chat, friends and guild, then trading), each pairing
 * incoming events with outgoing requests. Party invites, kicks and friend requests name players by
 * string, while guild and trade actions send a request object. LinkRefused is the single refusal
 * event for the friend and guild block.
 */
namespace Peltedex.Client.Net
{
    using System;
    using MMO.Shared.Protocol;

    /// <summary>Groupes, chat authentifié et anti-spam partagé, isolés du transport réel.</summary>
    public interface ISocialNetwork
    {
        event Action<PartyInvited> PartyInvitationReceived;
        event Action<PartyUpdated> PartyChanged;
        event Action<PartyRejected> PartyRefused;
        event Action<ChatMessage> ChatReceived;
        event Action<ChatRejected> ChatRefused;

        bool SendPartyInvite(string name);
        bool SendPartyAnswer(bool accept);
        bool SendPartyLeave();
        bool SendPartyKick(string name);
        /// <summary>
        /// target is passed alongside the channel, for channels that address one recipient.
        /// </summary>
        bool SendChat(ChatChannel channel, string text, string target);
        // Signalement d'un message reçu.
        bool SendChatReport(string senderName, ChatChannel channel, string text, string reason);

        event Action<FriendList> FriendListReceived;
        event Action<GuildState> GuildStateReceived;
        event Action<GuildInvited> GuildInvitationReceived;
        event Action<LinkRejected> LinkRefused;

        bool SendFriend(FriendRequestKind kind, string name);
        bool SendGuild(GuildRequest request);

        event Action<TradeInvited> TradeInvitationReceived;
        event Action<TradeState> TradeStateReceived;
        event Action<TradeClosed> TradeClosedReceived;
        event Action<TradeRejected> TradeRefused;

        bool SendTrade(TradeRequest request);
    }
}
