using System;
using System.Threading;
using System.Threading.Tasks;
using Peltedex.Client.Net;
using MMO.Shared.Net;
using MMO.Shared.Protocol;

namespace Peltedex.Client.Core
{
    /// <summary>
    /// Owns the life of a connection to one realm: it asks the website for a single-use
    /// ticket, opens the realm connection with it, keeps the link alive while the interface
    /// renders it, and reconnects on its own when the realm drops the link afterwards.
    /// </summary>
    /// <remarks>
    /// The session never touches the website account checks again: the ticket is the proof
    /// that they all passed. Every event the game server sends is forwarded to the interface
    /// under a stable meaning, so the rendering layer depends on this class and never on the
    /// wire objects.
    /// </remarks>
    public sealed class ZoneSessionController : IDisposable
    {
        private readonly IZoneTicketSource _tickets;
        private readonly Func<INetworkClient> _clientFactory;
        private readonly ZoneSessionSettings _settings;
        private readonly Func<TimeSpan, CancellationToken, Task> _delay;

        private readonly CancellationTokenSource _cancellation = new CancellationTokenSource();

        private INetworkClient _client;
        private TaskCompletionSource<NetworkDisconnect> _closed;
        private bool _everJoined;
        private bool _disposed;

        // Increments per move request, so a refusal can be matched with its request.
        private uint _moveSequence;

        // Increments per fight request.
        private uint _fightSequence;

        /// <summary>Creates a session from its ticket source, connection factory and settings.</summary>
        public ZoneSessionController(
            IZoneTicketSource tickets,
            Func<INetworkClient> clientFactory,
            ZoneSessionSettings settings,
            Func<TimeSpan, CancellationToken, Task> delay = null)
        {
            _tickets = tickets ?? throw new ArgumentNullException(nameof(tickets));
            _clientFactory = clientFactory ?? throw new ArgumentNullException(nameof(clientFactory));
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            // The wait between attempts can be supplied from outside. Without one, Task.Delay is
            // used and honours cancellation.
            _delay = delay ?? ((span, token) => Task.Delay(span, token));

            // Before RunAsync starts, the phase is Idle with no attempt and no message.
            Status = new ZoneSessionStatus(ZonePhase.Idle, 0, 0, 0, string.Empty, false);
        }

        /// <summary>Raised when the phase, attempt count or next delay changes.</summary>
        public event Action<ZoneSessionStatus> StatusChanged;

        /// <summary>Raised after the realm accepted the ticket and sent the body.</summary>
        public event Action<WorldEntered> WorldJoined;

        /// <summary>Raised for every creature and body that entered the visible world.</summary>
        public event Action<EntityInfo> EntityAppeared;

        /// <summary>Raised when an entity leaves the visible world.</summary>
        public event Action<long> EntityDisappeared;

        /// <summary>Raised when the character crosses into an adjacent scene.</summary>
        public event Action<MapChanged> MapSwitched;

        /// <summary>Raised when an entity starts a path to a destination.</summary>
        public event Action<EntityPathStarted> PathStarted;

        /// <summary>Raised when the realm refuses a movement request.</summary>
        public event Action<MoveRejected> MoveRefused;

        /// <summary>Raised when a fight begins.</summary>
        public event Action<FightStarted> FightStarted;

        /// <summary>Raised per turn's batch of combat events.</summary>
        public event Action<FightEvents> FightEventsReceived;

        /// <summary>Raised when the realm refuses a fight request.</summary>
        public event Action<FightRejected> FightRefused;

        /// <summary>Raised when a fight finishes.</summary>
        public event Action<FightEnded> FightFinished;

        /// <summary>Raised when a wandering group's visibility or position changes.</summary>
        public event Action<MonsterGroupInfo> GroupChanged;

        /// <summary>Raised when a wandering group despawns.</summary>
        public event Action<string> GroupRemoved;

        /// <summary>Raised when an entity's health or karma changes.</summary>
        public event Action<EntityVitals> VitalsChanged;

        /// <summary>Raised when the inventory changes.</summary>
        public event Action<InventorySnapshot> InventoryChanged;

        /// <summary>Raised when loot is awarded.</summary>
        public event Action<LootReceived> LootObtained;

        /// <summary>Raised when the realm refuses an inventory request.</summary>
        public event Action<InventoryRejected> InventoryRefused;

        /// <summary>Raised when the realm shows a dialogue node.</summary>
        public event Action<DialogueNode> DialogueShown;

        /// <summary>Raised when a dialogue closes.</summary>
        public event Action<DialogueClosed> DialogueEnded;

        /// <summary>Raised when the realm refuses a dialogue request.</summary>
        public event Action<DialogueRejected> DialogueRefused;

        /// <summary>Raised when the quest gazette changes.</summary>
        public event Action<QuestSnapshot> QuestsChanged;

        /// <summary>Raised when a quest event is received.</summary>
        public event Action<QuestEvent> QuestEventReceived;

        /// <summary>Raised when a quest guide target changes.</summary>
        public event Action<QuestGuide> QuestGuideReceived;

        /// <summary>Raised when a party invitation is received.</summary>
        public event Action<PartyInvited> PartyInvitationReceived;

        /// <summary>Raised when the party changes.</summary>
        public event Action<PartyUpdated> PartyChanged;

        /// <summary>Raised when the realm refuses a party request.</summary>
        public event Action<PartyRejected> PartyRefused;

        /// <summary>Raised when the friend list arrives.</summary>
        public event Action<FriendList> FriendListReceived;

        /// <summary>Raised when the guild state changes.</summary>
        public event Action<GuildState> GuildStateReceived;

        /// <summary>Raised when a guild invitation is received.</summary>
        public event Action<GuildInvited> GuildInvitationReceived;

        /// <summary>Raised when the realm refuses a friend or guild request.</summary>
        public event Action<LinkRejected> LinkRefused;

        /// <summary>Raised when a direct trade invitation is received.</summary>
        public event Action<TradeInvited> TradeInvitationReceived;

        /// <summary>Raised when the trade changes.</summary>
        public event Action<TradeState> TradeStateReceived;

        /// <summary>Raised when the trade closes.</summary>
        public event Action<TradeClosed> TradeClosedReceived;

        /// <summary>Raised when the realm refuses a trade request.</summary>
        public event Action<TradeRejected> TradeRefused;

        /// <summary>Raised when a service window opens.</summary>
        public event Action<ServiceOpened> ServiceOpenedReceived;

        /// <summary>Raised when the realm refuses a service request.</summary>
        public event Action<ServiceRejected> ServiceRefused;

        /// <summary>Raised when a service completes.</summary>
        public event Action<ServiceResult> ServiceCompleted;

        /// <summary>Raised when a gathering action completes.</summary>
        public event Action<GatherResult> GatherCompleted;

        /// <summary>Raised when the spiral state changes.</summary>
        public event Action<SpiralState> SpiralStateReceived;

        /// <summary>Raised when the rhythm state changes.</summary>
        public event Action<RhythmState> RhythmStateReceived;

        /// <summary>Raised when the puzzle state changes.</summary>
        public event Action<PuzzleState> PuzzleStateReceived;

        /// <summary>Raised when auction listings arrive.</summary>
        public event Action<AuctionListings> AuctionListingsReceived;

        /// <summary>Raised when a character sheet arrives.</summary>
        public event Action<CharacterSheet> CharacterSheetReceived;

        /// <summary>Raised when the realm refuses a character action.</summary>
        public event Action<CharacterRejected> CharacterRefused;

        /// <summary>Raised when a chat message is received.</summary>
        public event Action<ChatMessage> ChatReceived;

        /// <summary>Raised when the realm refuses a chat send.</summary>
        public event Action<ChatRejected> ChatRefused;

        /// <summary>Raised when feedback is recorded.</summary>
        public event Action<FeedbackResult> FeedbackAnswered;

        /// <summary>Raised when a renown sheet arrives.</summary>
        public event Action<RenownSheet> RenownSheetReceived;

        /// <summary>Raised when a renown banner update arrives.</summary>
        public event Action<RenownBanner> RenownBannerReceived;

        /// <summary>Current high-level status.</summary>
        public ZoneSessionStatus Status { get; private set; }

        /// <summary>Latency estimated on the current connection, zero if there is none.</summary>
        public TimeSpan Rtt => _client == null ? TimeSpan.Zero : _client.LastRtt;

        /// <summary>Transport phase of the current connection, idle if there is none.</summary>
        public ConnectionPhase NetworkPhase => _client == null ? ConnectionPhase.Disconnected : _client.Phase;

        /// <summary>
        /// Clock of the session connection, created with it so it always has a usable value
        /// even before the connection exists. Reset when a new connection starts.
        /// </summary>
        public ClockSync Clock { get; } = new ClockSync();

        /// <summary>Lets the active connection look for socket events and keep-alive deadlines.</summary>
        /// <remarks>
        /// Meant to be called once per frame, so the socket is only touched from one thread.
        /// </remarks>
        public void Tick()
        {
            if (!_disposed)
            {
                // Between attempts there is no client, and the tick does nothing.
                _client?.Tick();
            }
        }

        /// <summary>
        /// Asks the realm to move this body to a floor tile; the reply arrives later as
        /// <see cref="PathStarted"/> or <see cref="MoveRefused"/>, matching on
        /// <paramref name="sequence"/>. Returns false when the world is not available.
        /// </summary>
        public bool RequestMove(int targetX, int targetY, out uint sequence)
        {
            sequence = 0;

            // The reference is read once so that the check and the send use the same connection.
            var client = _client;
            if (_disposed || client == null || Status.Phase != ZonePhase.InWorld)
            {
                return false;
            }

            // This overflows from uint.MaxValue back to 0, and the lines below then skip 0.
            _moveSequence++;
            if (_moveSequence == 0)
            {
                // 0 means "no correlation" on the wire, so a numbered request never uses it.
                _moveSequence = 1;
            }

            sequence = _moveSequence;
            return client.SendMoveRequest(targetX, targetY, sequence);
        }

        /// <summary>
        /// Sends a combat request. Returns false when not in the world or the connection
        /// is not combat-capable.
        /// </summary>
        public bool RequestFight(FightRequestKind kind, int x = 0, int y = 0, int spellId = 0)
        {
            if (_disposed ||
                !(_client is ICombatNetwork combat) ||
                Status.Phase != ZonePhase.InWorld)
            {
                return false;
            }

            _fightSequence++;
            return combat.SendFightRequest(kind, x, y, spellId, _fightSequence);
        }

        /// <summary>Asks the realm to move one item between player containers.</summary>
        public bool RequestItemMove(long itemId, ItemContainerKind toContainer, short slot)
        {
            if (!_disposed &&
                _client is IInventoryNetwork inventory &&
                Status.Phase == ZonePhase.InWorld)
            {
                return inventory.SendItemMove(itemId, toContainer, slot);
            }

            return false;
        }

        /// <summary>Asks the realm to apply one consumable or utility item.</summary>
        public bool RequestItemUse(long itemId)
        {
            if (!_disposed &&
                _client is IInventoryNetwork inventory &&
                Status.Phase == ZonePhase.InWorld)
            {
                return inventory.SendItemUse(itemId);
            }

            return false;
        }

        /// <summary>Asks the realm to destroy a selected quantity from an inventory stack.</summary>
        public bool RequestItemDestroy(long itemId, int quantity)
        {
            if (!_disposed &&
                _client is IInventoryNetwork inventory &&
                Status.Phase == ZonePhase.InWorld)
            {
                return inventory.SendItemDestroy(itemId, quantity);
            }

            return false;
        }

        /// <summary>Asks to talk to the NPC with this id.</summary>
        public bool RequestTalk(string npcId)
        {
            if (!_disposed &&
                _client is IQuestNetwork quests &&
                Status.Phase == ZonePhase.InWorld)
            {
                return quests.SendNpcTalk(npcId);
            }

            return false;
        }

        /// <summary>Answers the shown dialogue.</summary>
        public bool RequestDialogueChoice(int sequence, byte choice)
        {
            if (!_disposed &&
                _client is IQuestNetwork quests &&
                Status.Phase == ZonePhase.InWorld)
            {
                return quests.SendDialogueChoice(sequence, choice);
            }

            return false;
        }

        /// <summary>Closes the dialogue.</summary>
        public bool RequestDialogueClose()
        {
            if (!_disposed &&
                _client is IQuestNetwork quests &&
                Status.Phase == ZonePhase.InWorld)
            {
                return quests.SendDialogueClose();
            }

            return false;
        }

        /// <summary>Asks to track or untrack a quest.</summary>
        public bool RequestQuestTrack(string questId, bool tracked)
        {
            if (!_disposed &&
                _client is IQuestNetwork quests &&
                Status.Phase == ZonePhase.InWorld)
            {
                return quests.SendQuestTrack(questId, tracked);
            }

            return false;
        }

        /// <summary>Invites a player to the party by name.</summary>
        public bool RequestPartyInvite(string name)
        {
            if (!_disposed &&
                _client is ISocialNetwork social &&
                Status.Phase == ZonePhase.InWorld)
            {
                return social.SendPartyInvite(name);
            }

            return false;
        }

        /// <summary>Answers a party invitation.</summary>
        public bool RequestPartyAnswer(bool accept)
        {
            if (!_disposed &&
                _client is ISocialNetwork social &&
                Status.Phase == ZonePhase.InWorld)
            {
                return social.SendPartyAnswer(accept);
            }

            return false;
        }

        /// <summary>Leaves the party, or disbands it if this is the leader.</summary>
        public bool RequestPartyLeave()
        {
            if (!_disposed &&
                _client is ISocialNetwork social &&
                Status.Phase == ZonePhase.InWorld)
            {
                return social.SendPartyLeave();
            }

            return false;
        }

        /// <summary>Removes a member by name (leader only).</summary>
        public bool RequestPartyKick(string name)
        {
            if (!_disposed &&
                _client is ISocialNetwork social &&
                Status.Phase == ZonePhase.InWorld)
            {
                return social.SendPartyKick(name);
            }

            return false;
        }

        /// <summary>Sends one trade request.</summary>
        public bool RequestTrade(
            TradeRequestKind kind,
            string name = "",
            long itemId = 0,
            int quantity = 0,
            long flouz = 0,
            bool accept = false)
        {
            if (!_disposed &&
                _client is ISocialNetwork social &&
                Status.Phase == ZonePhase.InWorld)
            {
                // A null name is sent as an empty string.
                return social.SendTrade(new TradeRequest
                {
                    Kind = kind,
                    Name = name ?? string.Empty,
                    ItemId = itemId,
                    Quantity = quantity,
                    Flouz = flouz,
                    Accept = accept
                });
            }

            return false;
        }

        /// <summary>Sends a friend request.</summary>
        public bool RequestFriend(FriendRequestKind kind, string name = "")
        {
            if (!_disposed &&
                _client is ISocialNetwork social &&
                Status.Phase == ZonePhase.InWorld)
            {
                return social.SendFriend(kind, name);
            }

            return false;
        }

        /// <summary>Sends a guild request.</summary>
        public bool RequestGuild(
            GuildRequestKind kind,
            string name = "",
            string text = "",
            bool accept = false,
            byte emblem = 0,
            byte color = 0)
        {
            if (!_disposed &&
                _client is ISocialNetwork social &&
                Status.Phase == ZonePhase.InWorld)
            {
                // A null name or text is sent as an empty string.
                return social.SendGuild(new GuildRequest
                {
                    Kind = kind,
                    Name = name ?? string.Empty,
                    Text = text ?? string.Empty,
                    Accept = accept,
                    Emblem = emblem,
                    Color = color
                });
            }

            return false;
        }

        /// <summary>Sends a chat message.</summary>
        public bool RequestChat(ChatChannel channel, string text, string target = "")
        {
            if (!_disposed &&
                _client is ISocialNetwork social &&
                Status.Phase == ZonePhase.InWorld)
            {
                return social.SendChat(channel, text, target);
            }

            return false;
        }

        /// <summary>Sends a bug, feedback or issue report.</summary>
        public bool RequestFeedback(FeedbackKind kind, string text, string clientInfo)
        {
            if (!_disposed &&
                _client is IFeedbackNetwork feedback &&
                Status.Phase == ZonePhase.InWorld)
            {
                return feedback.SendFeedback(kind, text, clientInfo);
            }

            return false;
        }

        /// <summary>Requests the renown sheet.</summary>
        public bool RequestRenown()
        {
            if (!_disposed &&
                _client is IRenownNetwork renown &&
                Status.Phase == ZonePhase.InWorld)
            {
                return renown.SendRenownRequest();
            }

            return false;
        }

        /// <summary>Selects the domain to wear, or none.</summary>
        public bool RequestRenownWear(string domain)
        {
            if (!_disposed &&
                _client is IRenownNetwork renown &&
                Status.Phase == ZonePhase.InWorld)
            {
                return renown.SendRenownWear(domain);
            }

            return false;
        }

        /// <summary>Reports a chat message.</summary>
        public bool RequestChatReport(
            string senderName,
            ChatChannel channel,
            string text,
            string reason)
        {
            if (!_disposed &&
                _client is ISocialNetwork social &&
                Status.Phase == ZonePhase.InWorld)
            {
                return social.SendChatReport(senderName, channel, text, reason);
            }

            return false;
        }

        /// <summary>True while the character is in the session's world.</summary>
        private bool IsInWorldNow =>
            !_disposed && Status.Phase == ZonePhase.InWorld;

        /// <summary>Opens a service window by npc id.</summary>
        public bool RequestServiceOpen(string npcId)
            => IsInWorldNow && _client is IEconomyNetwork eco &&
               eco.SendServiceOpen(npcId);

        /// <summary>Buys from the open shop window.</summary>
        public bool RequestShopBuy(string npcId, int templateId, int quantity)
            => IsInWorldNow && _client is IEconomyNetwork eco &&
               eco.SendShopBuy(npcId, templateId, quantity);

        /// <summary>Sells from the open shop window.</summary>
        public bool RequestShopSell(string npcId, long itemId, int quantity)
            => IsInWorldNow && _client is IEconomyNetwork eco &&
               eco.SendShopSell(npcId, itemId, quantity);

        /// <summary>Blind open, wheel spin, or collect.</summary>
        public bool RequestSpiral(SpiralRequestKind kind, int value = 0)
            => IsInWorldNow && _client is IEconomyNetwork eco &&
               eco.SendSpiral(kind, value);

        /// <summary>Mounts or dismounts.</summary>
        public bool RequestMount(bool mount)
            => IsInWorldNow && _client is IEconomyNetwork eco &&
               eco.SendMount(mount);

        /// <summary>Gathers a node by zone node id.</summary>
        public bool RequestGather(int nodeId)
            => IsInWorldNow && _client is IEconomyNetwork eco &&
               eco.SendGather(nodeId);

        /// <summary>Major heal at a healer npc.</summary>
        public bool RequestHeal(string npcId)
            => IsInWorldNow && _client is IEconomyNetwork eco &&
               eco.SendHeal(npcId);

        /// <summary>Respec at a healer npc.</summary>
        public bool RequestRespec(string npcId)
            => IsInWorldNow && _client is IEconomyNetwork eco &&
               eco.SendRespec(npcId);

        /// <summary>Crafts from the open crafting window.</summary>
        public bool RequestCraft(string npcId, int recipeId, int quantity)
            => IsInWorldNow && _client is IEconomyNetwork eco &&
               eco.SendCraft(npcId, recipeId, quantity);

        /// <summary>Browses auctions at the open register.</summary>
        public bool RequestAuctionBrowse(AuctionBrowseRequest request)
            => IsInWorldNow && _client is IEconomyNetwork eco &&
               eco.SendAuctionBrowse(request);

        /// <summary>Lists an item at auctions.</summary>
        public bool RequestAuctionList(string npcId, long itemId, int quantity, long price, int durationHours)
            => IsInWorldNow && _client is IEconomyNetwork eco &&
               eco.SendAuctionList(npcId, itemId, quantity, price, durationHours);

        /// <summary>Buys an auction listing by id.</summary>
        public bool RequestAuctionBuy(string npcId, long listingId)
            => IsInWorldNow && _client is IEconomyNetwork eco &&
               eco.SendAuctionBuy(npcId, listingId);

        /// <summary>Collects listing proceeds and returned items.</summary>
        public bool RequestAuctionCollect(string npcId)
            => IsInWorldNow && _client is IEconomyNetwork eco &&
               eco.SendAuctionCollect(npcId);

        /// <summary>Withdraws one of the seller's active listings; the item goes back to the bag.</summary>
        public bool RequestAuctionCancel(string npcId, long listingId)
            => IsInWorldNow && _client is IEconomyNetwork eco &&
               eco.SendAuctionCancel(npcId, listingId);

        /// <summary>Picks a crit variant of a known spell.</summary>
        public bool RequestSpellVariant(int spellId, byte tier, byte option, string npcId = "")
            => IsInWorldNow && _client is IEconomyNetwork eco &&
               eco.SendSpellVariant(spellId, tier, option, npcId ?? string.Empty);

        /// <summary>Spends free stat points.</summary>
        public bool RequestStatAllocate(byte stat, int points)
            => IsInWorldNow && _client is IEconomyNetwork eco &&
               eco.SendStatAllocate(stat, points);

        /// <summary>
        /// Closes the connection on the user's request; <see cref="RunAsync"/> returns
        /// without reporting a connection failure.
        /// </summary>
        public void Leave()
        {
            if (_disposed)
            {
                return;
            }

            if (!_cancellation.IsCancellationRequested)
            {
                _cancellation.Cancel();
            }

            _client?.Close();
            // Completing the source here lets an attempt waiting on the connection return even if
            // the client never raises Closed. The Closed kind is then read as a user request, so
            // the loop stops without reporting a failure.
            _closed?.TrySetResult(new NetworkDisconnect(
                NetworkFailureKind.UserRequested,
                HandshakeRejectReason.None,
                "Fermeture demandée.",
                _everJoined));
        }

        /// <summary>Stops any reconnection and closes the realm connection. Idempotent.</summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            // Leave runs before the flag is set, because Leave does nothing once disposed.
            Leave();
            _disposed = true;

            // The client is disposed only after Leave has cancelled the loop and ended any pending
            // wait.
            DisposeClient();
            _cancellation.Dispose();
        }

        /// <summary>
        /// Keeps one character in the world until <see cref="Leave"/> or <see cref="Dispose"/>
        /// is called, reconnecting on its own with growing waits between attempts.
        /// </summary>
        /// <remarks>
        /// A session still active elsewhere, a transient website error and a lost connection
        /// are retried. A lost session, an unknown character, an incompatible protocol and
        /// most handshake refusals stop the loop. Once the world has been joined the failure
        /// count starts over, and no reconnection is tried when reconnect attempts are zero.
        /// </remarks>
        public async Task RunAsync(long characterId)
        {
            var ct = _cancellation.Token;
            // This counts consecutive attempts that failed to reach the world, and it drives both
            // the limit and the delay.
            var failures = 0;
            var lastMessage = string.Empty;
            try
            {
                while (!ct.IsCancellationRequested)
                {
                    // The attempt shown is one past the failures so far, so the first try reports
                    // 1.
                    PublishStatus(
                        _everJoined ? ZonePhase.Reconnecting : ZonePhase.Connecting,
                        failures + 1,
                        CurrentLimit(),
                        0,
                        lastMessage,
                        false);

                    AttemptEnd end = await ConnectOnceAsync(characterId, ct);
                    // Cancellation is checked as well as the flag. Leave cancels the token even
                    // when the attempt ended for another reason.
                    if (end.UserRequested || ct.IsCancellationRequested)
                    {
                        break;
                    }

                    lastMessage = end.Message;
                    if (end.Fatal)
                    {
                        PublishStatus(
                            ZonePhase.Failed,
                            failures + 1,
                            CurrentLimit(),
                            0,
                            end.Message,
                            end.SessionExpired);
                        return;
                    }

                    // The count resets whenever an attempt reached the world, so it only ever
                    // counts consecutive attempts that did not join. For example, with three
                    // initial attempts, failures 1 and 2 are retried and failure 3 ends the loop.
                    failures = end.JoinedWorld ? 0 : failures + 1;
                    var attempts = CurrentLimit();
                    // After a joined attempt, failures is 0, so the count check would never
                    // trigger. A reconnect limit of zero is the only thing that stops the loop at
                    // that point.
                    if (end.JoinedWorld ? _settings.MaxReconnectAttempts == 0 : failures >= attempts)
                    {
                        var finalMessage = string.IsNullOrEmpty(end.Message)
                            ? "Impossible de rejoindre le serveur."
                            : end.Message;
                        PublishStatus(ZonePhase.Failed, failures, attempts, 0, finalMessage, false);
                        return;
                    }

                    // Failures is 0 after a joined attempt, so the delay is looked up for at least
                    // the first step.
                    var retryIn = _settings.DelayFor(Math.Max(1, failures));
                    PublishStatus(
                        ZonePhase.Reconnecting,
                        failures + 1,
                        attempts,
                        retryIn,
                        end.Message,
                        false);
                    // This wait observes the token, so Leave interrupts it with an
                    // OperationCanceledException, which is caught below.
                    await _delay(TimeSpan.FromSeconds(retryIn), ct);
                }
            }
            catch (OperationCanceledException)
            {
                // Leave the loop on cancellation without reporting it as a failure.
            }

            // This is reached after a break or a cancellation only. The fatal paths return earlier
            // with a Failed status instead.
            PublishStatus(ZonePhase.Closed, 0, 0, 0, string.Empty, false);
        }

        /// <summary>Maximum number of attempts for the phase currently in progress.</summary>
        private int CurrentLimit()
        {
            // Because of this floor, a limit of zero or below still allows one attempt.
            return Math.Max(1, _everJoined ? _settings.MaxReconnectAttempts : _settings.MaxInitialAttempts);
        }

        /// <summary>One ticket request and one realm connection, from ticket to end of link.</summary>
        private async Task<AttemptEnd> ConnectOnceAsync(long characterId, CancellationToken ct)
        {
            ZoneTicket ticket;
            try
            {
                ticket = await _tickets.IssueTicketAsync(characterId, ct);
            }
            catch (ApiException apiError)
            {
                // No client exists yet at this point, so nothing needs disposing.
                return FromApiError(apiError);
            }

            // Any other protocol version is fatal and no connection is opened.
            if (ticket.ProtocolVersion != ProtocolInfo.ProtocolVersion)
            {
                return new AttemptEnd
                {
                    Fatal = true,
                    Message = UserMessages.For(HandshakeRejectReason.ProtocolMismatch),
                };
            }

            // Any client left from an earlier attempt is dropped before a new one is created.
            DisposeClient();
            // Continuations run asynchronously, so completing this source from the client's Closed
            // callback or from Leave never resumes the attempt inline. The attempt therefore
            // cannot dispose the client from inside its own event or Tick call.
            _closed = new TaskCompletionSource<NetworkDisconnect>(TaskCreationOptions.RunContinuationsAsynchronously);
            // This is per attempt and is set only by this attempt's WorldJoined handler. It tells
            // the loop whether the failure count should start over.
            bool joined = false;

            // Each connection brings its own clock samples, so the old ones are dropped.
            Clock.Reset();

            var client = _clientFactory();
            // The client is stored before the handlers are attached and before Connect. That way
            // Tick and the request methods can reach it while the handshake runs.
            _client = client;

            // Events arriving after disposal are not forwarded.
            client.WorldJoined += entered =>
            {
                if (_disposed)
                {
                    return;
                }

                // Once set, this stays true for the rest of the session. It switches the status to
                // Reconnecting and the limit to the reconnect attempts.
                joined = true;
                _everJoined = true;
                PublishStatus(ZonePhase.InWorld, 0, 0, 0, string.Empty, false);
                WorldJoined?.Invoke(entered);
            };

            // The walk and the scene switch are forwarded the same way, under stable names.
            client.EntityAppeared += e => { if (!_disposed) EntityAppeared?.Invoke(e); };
            client.EntityDisappeared += id => { if (!_disposed) EntityDisappeared?.Invoke(id); };
            client.MapSwitched += m => { if (!_disposed) MapSwitched?.Invoke(m); };
            client.PathStarted += p => { if (!_disposed) PathStarted?.Invoke(p); };
            client.MoveRefused += n => { if (!_disposed) MoveRefused?.Invoke(n); };

            // Combat events are forwarded with the same stable names as the walk.
            if (client is ICombatNetwork combat)
            {
                combat.FightStarted += n => { if (!_disposed) FightStarted?.Invoke(n); };
                combat.FightEventsReceived += n => { if (!_disposed) FightEventsReceived?.Invoke(n); };
                combat.FightRefused += n => { if (!_disposed) FightRefused?.Invoke(n); };
                combat.FightFinished += n => { if (!_disposed) FightFinished?.Invoke(n); };
                combat.GroupChanged += n => { if (!_disposed) GroupChanged?.Invoke(n); };
                combat.GroupRemoved += n => { if (!_disposed) GroupRemoved?.Invoke(n); };
                combat.VitalsChanged += n => { if (!_disposed) VitalsChanged?.Invoke(n); };
            }

            // Inventory events are forwarded with the same stable names.
            if (client is IInventoryNetwork inv)
            {
                inv.InventoryChanged += n => { if (!_disposed) InventoryChanged?.Invoke(n); };
                inv.LootObtained += n => { if (!_disposed) LootObtained?.Invoke(n); };
                inv.InventoryRefused += n => { if (!_disposed) InventoryRefused?.Invoke(n); };
            }

            // Quest events are forwarded with the same stable names.
            if (client is IQuestNetwork quest)
            {
                quest.DialogueShown += n => { if (!_disposed) DialogueShown?.Invoke(n); };
                quest.DialogueEnded += n => { if (!_disposed) DialogueEnded?.Invoke(n); };
                quest.DialogueRefused += n => { if (!_disposed) DialogueRefused?.Invoke(n); };
                quest.QuestsChanged += n => { if (!_disposed) QuestsChanged?.Invoke(n); };
                quest.QuestEventReceived += n => { if (!_disposed) QuestEventReceived?.Invoke(n); };
                quest.QuestGuideReceived += n => { if (!_disposed) QuestGuideReceived?.Invoke(n); };
            }

            // Economy events are forwarded with the same stable names.
            if (client is IEconomyNetwork economy)
            {
                economy.ServiceOpenedReceived += n => { if (!_disposed) ServiceOpenedReceived?.Invoke(n); };
                economy.ServiceRefused += n => { if (!_disposed) ServiceRefused?.Invoke(n); };
                economy.ServiceCompleted += n => { if (!_disposed) ServiceCompleted?.Invoke(n); };
                economy.GatherCompleted += n => { if (!_disposed) GatherCompleted?.Invoke(n); };
                economy.SpiralStateReceived += n => { if (!_disposed) SpiralStateReceived?.Invoke(n); };
                economy.RhythmStateReceived += n => { if (!_disposed) RhythmStateReceived?.Invoke(n); };
                economy.PuzzleStateReceived += n => { if (!_disposed) PuzzleStateReceived?.Invoke(n); };
                economy.AuctionListingsReceived += n => { if (!_disposed) AuctionListingsReceived?.Invoke(n); };
                economy.CharacterSheetReceived += n => { if (!_disposed) CharacterSheetReceived?.Invoke(n); };
                economy.CharacterRefused += n => { if (!_disposed) CharacterRefused?.Invoke(n); };
            }

            // Feedback events.
            if (client is IFeedbackNetwork feedback)
            {
                feedback.FeedbackAnswered += n => { if (!_disposed) FeedbackAnswered?.Invoke(n); };
            }

            // Renown events.
            if (client is IRenownNetwork renown)
            {
                renown.RenownSheetReceived += n => { if (!_disposed) RenownSheetReceived?.Invoke(n); };
                renown.RenownBannerReceived += n => { if (!_disposed) RenownBannerReceived?.Invoke(n); };
            }

            // Social events.
            if (client is ISocialNetwork social)
            {
                social.PartyInvitationReceived += n => { if (!_disposed) PartyInvitationReceived?.Invoke(n); };
                social.PartyChanged += n => { if (!_disposed) PartyChanged?.Invoke(n); };
                social.PartyRefused += n => { if (!_disposed) PartyRefused?.Invoke(n); };
                social.ChatReceived += n => { if (!_disposed) ChatReceived?.Invoke(n); };
                social.ChatRefused += n => { if (!_disposed) ChatRefused?.Invoke(n); };
                social.FriendListReceived += n => { if (!_disposed) FriendListReceived?.Invoke(n); };
                social.GuildStateReceived += n => { if (!_disposed) GuildStateReceived?.Invoke(n); };
                social.GuildInvitationReceived += n => { if (!_disposed) GuildInvitationReceived?.Invoke(n); };
                social.LinkRefused += n => { if (!_disposed) LinkRefused?.Invoke(n); };
                social.TradeInvitationReceived += n => { if (!_disposed) TradeInvitationReceived?.Invoke(n); };
                social.TradeStateReceived += n => { if (!_disposed) TradeStateReceived?.Invoke(n); };
                social.TradeClosedReceived += n => { if (!_disposed) TradeClosedReceived?.Invoke(n); };
                social.TradeRefused += n => { if (!_disposed) TradeRefused?.Invoke(n); };
            }
            // Clock samples are taken only from the current connection, since Reset dropped those
            // of the previous one.
            client.ClockSampled += (serverMs, rttMs, localMs) =>
            {
                if (!_disposed)
                {
                    Clock.AddSample(serverMs, rttMs, localMs);
                }
            };

            // The source is captured per attempt. A Closed raised late by an earlier client
            // completes that attempt's own source, never the current one.
            var closed = _closed;
            // TrySetResult means only the first completion counts, whether it comes from the
            // client or from Leave. A later one is ignored.
            client.Closed += disconnect => closed.TrySetResult(disconnect);

            try
            {
                // Every handler is attached before this call, so events raised during the
                // connection are not lost.
                client.Connect(ticket.Host, ticket.Port, ticket.Ticket, ticket.GameDataHash);
            }
            catch (InvalidOperationException connectError)
            {
                // Only this exception type is handled here. The attempt is not fatal and counts as
                // one failure.
                DisposeClient();
                return new AttemptEnd { Message = "Impossible d'ouvrir la connexion réseau : " + connectError.Message };
            }

            // This waits until the client reports Closed or Leave completes the source. This
            // method adds no timeout of its own.
            NetworkDisconnect disconnect = await closed.Task;

            DisposeClient();
            return FromDisconnect(disconnect, joined);
        }

        private static AttemptEnd FromApiError(ApiException error)
        {
            // The message is computed once and shared by every outcome below.
            var message = UserMessages.For(error);

            // The character choice is lost: retrying with the same character would only
            // repeat the same refusal, so the loop stops here.
            if (error.IsSessionLost)
            {
                return new AttemptEnd { Fatal = true, SessionExpired = true, Message = message };
            }

            if (error.HasCode("character.not_found"))
            {
                return new AttemptEnd { Fatal = true, Message = message };
            }

            // A connection left open by a crash is released once the realm notices it, and a
            // transient website failure passes on its own. Any other refusal will not succeed
            // by retrying.
            if (error.HasCode("session.active") || error.IsTransient)
            {
                return new AttemptEnd { Message = message };
            }

            return new AttemptEnd { Fatal = true, Message = message };
        }

        private static AttemptEnd FromDisconnect(NetworkDisconnect disconnect, bool joined)
        {
            var message = UserMessages.For(disconnect);

            // A deliberate close stops the loop without being treated as an error.
            if (disconnect.Kind == NetworkFailureKind.UserRequested)
            {
                return new AttemptEnd { UserRequested = true, JoinedWorld = joined, Message = message };
            }

            if (disconnect.Kind == NetworkFailureKind.Rejected)
            {
                switch (disconnect.RejectReason)
                {
                    // The ticket expired, was already used, or belongs to another account:
                    // the website only ever issues a valid one, so they end the loop.
                    case HandshakeRejectReason.InvalidTicket:
                    case HandshakeRejectReason.ExpiredTicket:
                    case HandshakeRejectReason.ReplayedTicket:
                    case HandshakeRejectReason.AuthenticationTimeout:

                    // Server-side bugs: the same attempt would break the same way again.
                    case HandshakeRejectReason.None:
                    case HandshakeRejectReason.ProtocolMismatch:
                    case HandshakeRejectReason.AppSkewTooOld:
                    case HandshakeRejectReason.CharacterMissing:
                        return new AttemptEnd { Fatal = true, JoinedWorld = joined, Message = message };

                    default:
                        break;
                }
            }

            // Every other end of link, including rejection reasons not listed above, is retried.
            return new AttemptEnd { JoinedWorld = joined, Message = message };
        }

        private void PublishStatus(
            ZonePhase phase,
            int attempt,
            int maxAttempts,
            double retryIn,
            string message,
            bool sessionExpired)
        {
            // Once disposed, no status is published or raised. This includes the final Closed
            // status that RunAsync would otherwise report.
            if (_disposed)
            {
                return;
            }

            Status = new ZoneSessionStatus(phase, attempt, maxAttempts, retryIn, message, sessionExpired);
            StatusChanged?.Invoke(Status);
        }

        private void DisposeClient()
        {
            var client = _client;
            _client = null;
            client?.Dispose();
        }

        /// <summary>Result of one request-plus-connection attempt, as far as the loop cares.</summary>
        private sealed class AttemptEnd
        {
            public bool UserRequested;
            public bool Fatal;
            public bool SessionExpired;
            public bool JoinedWorld;
            public string Message = string.Empty;
        }
    }
}
