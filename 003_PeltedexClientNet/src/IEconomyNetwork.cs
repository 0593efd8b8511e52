/*
 * Declares the client contract for economy and out-of-combat requests. Outgoing requests are Send
 * methods, and incoming protocol messages arrive as events. The interface fixes no call order and
 * no pairing between a request and an event.
 */
namespace Peltedex.Client.Net
{
    using System;
    using MMO.Shared.Protocol;

    /// <summary>Services économiques et spirale hors combat, dans le filaire ordonné.</summary>
    public interface IEconomyNetwork
    {
        /// <summary>
        /// Each event passes the protocol message object alone, with no sender argument.
        /// </summary>
        event Action<ServiceOpened> ServiceOpenedReceived;
        event Action<ServiceRejected> ServiceRefused;
        event Action<ServiceResult> ServiceCompleted;
        event Action<GatherResult> GatherCompleted;
        event Action<SpiralState> SpiralStateReceived;
        event Action<RhythmState> RhythmStateReceived;
        event Action<PuzzleState> PuzzleStateReceived;
        event Action<AuctionListings> AuctionListingsReceived;
        event Action<CharacterSheet> CharacterSheetReceived;
        event Action<CharacterRejected> CharacterRefused;

        /// <summary>
        /// The interface gives the bool result no stated meaning.
        /// </summary>
        bool SendGather(int nodeId);
        bool SendMount(bool mount);
        bool SendSpiral(SpiralRequestKind kind, int value);
        bool SendServiceOpen(string npcId);
        /// <summary>
        /// Buying takes an int template id, while selling takes a long item id, so the two
        /// identifiers are not interchangeable.
        /// </summary>
        bool SendShopBuy(string npcId, int templateId, int quantity);
        bool SendShopSell(string npcId, long itemId, int quantity);
        bool SendHeal(string npcId);
        bool SendRespec(string npcId);
        bool SendCraft(string npcId, int recipeId, int quantity);
        bool SendAuctionBrowse(AuctionBrowseRequest request);
        bool SendAuctionList(string npcId, long itemId, int quantity, long price, int durationHours);
        bool SendAuctionBuy(string npcId, long listingId);
        bool SendAuctionCollect(string npcId);
        bool SendAuctionCancel(string npcId, long listingId);
        bool SendStatAllocate(byte stat, int points);
        /// <summary>
        /// Unlike the other NPC requests, this one takes the npc id last.
        /// </summary>
        bool SendSpellVariant(int spellId, byte tier, byte option, string npcId);
    }
}
