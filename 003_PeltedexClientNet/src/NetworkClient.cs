/*
 * Runs a single game connection over a LiteNetLib UDP socket and exposes decoded server messages
 * as typed events. Connect opens the socket and dials the server. The transport's connected
 * callback sends a handshake carrying the protocol version, ticket and data hash. Replies go
 * through an opcode dispatcher that either changes connection state or forwards the payload to an
 * event. Tick must be called regularly: it pumps transport callbacks on the caller's thread,
 * enforces the connect timeout, and sends pings once authenticated. Every ending funnels into a
 * single Closed event, classified from flags set earlier by Close, a handshake rejection or a
 * missed pong.
 */
namespace Peltedex.Client.Net;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using LiteNetLib;
using LiteNetLib.Utils;
using MMO.Shared.Net;
using MMO.Shared.Protocol;

/// <summary>
/// Client UDP du jeu : enveloppe deux phases, handshake avec version et hash, puis keep-alive estimant
/// le décalage horloge et la latence. La distinction entre connexion, refus et coupure tombe du
/// transport pour ne pas lire le silence comme un handshake raté.
/// Unité Unity : la session parle snapshots uniquement, cette classe n'est que le câble.
/// </summary>
public sealed class NetworkClient : INetworkClient, IDisposable, ICombatNetwork, IInventoryNetwork, IQuestNetwork, ISocialNetwork, IEconomyNetwork, IFeedbackNetwork, IRenownNetwork
{
    /// <summary>
    /// Factor that turns Stopwatch ticks into milliseconds; with a frequency of 10,000,000 ticks
    /// per second it is 0.0001, so 25,000,000 ticks become 2,500 ms.
    /// </summary>
    static readonly double TicksToMilliseconds = 1000.0 / Stopwatch.Frequency;

    /// <summary>
    /// Transport created in the constructor with the channel count from the shared protocol; it is
    /// started only by Connect and stopped on timeout, on Close without a peer, or on Dispose.
    /// </summary>
    readonly NetManager _manager;
    readonly EventBasedNetListener _listener = new();
    /// <summary>
    /// Maps each incoming opcode to a handler that receives this client as context, so the static
    /// lambdas below capture nothing.
    /// </summary>
    readonly MessageDispatcher<NetworkClient> _dispatcher = new();
    /// <summary>
    /// One writer shared by every Send; each encoded span is handed to the peer immediately, before
    /// any other message is written.
    /// </summary>
    readonly ReusableBufferWriter _writer = new(256);
    /// <summary>
    /// Both timeouts are stored as whole milliseconds, truncated from the TimeSpan, to compare
    /// directly against NowMs differences.
    /// </summary>
    readonly long _connectTimeoutMs;
    readonly long _pongTimeoutMs;

    /// <summary>
    /// Set when the transport connects and cleared by RaiseClosed; while it is null, Send drops
    /// messages silently and the public senders return false.
    /// </summary>
    NetPeer? _peer;
    ConnectionPhase _phase;
    /// <summary>
    /// Set once by Connect and never reset, which makes each instance usable for exactly one
    /// connection.
    /// </summary>
    bool _started;
    /// <summary>
    /// Guarantees Closed is raised at most once, whichever of timeout, Close or transport
    /// disconnect reports first.
    /// </summary>
    bool _closedRaised;
    /// <summary>
    /// Set by Close; blocks further sends, the connect timeout and keep-alive, and makes Classify
    /// report UserRequested.
    /// </summary>
    bool _closeRequested;
    /// <summary>
    /// Set when no pong arrives in time, so the following disconnect is classified as a keep-alive
    /// timeout rather than a plain loss.
    /// </summary>
    bool _keepAliveTimedOut;
    /// <summary>
    /// Becomes true on WorldEntered and is copied into every NetworkDisconnect built afterwards.
    /// </summary>
    bool _wasInWorld;
    bool _disposed;
    /// <summary>
    /// Stored by Connect and read only when the transport connects, to fill the handshake request.
    /// </summary>
    string _ticket = string.Empty;
    string _gameDataHash = string.Empty;

    /// <summary>
    /// Handshake refusal kept so Classify can report the server's reason and detail instead of the
    /// transport's.
    /// </summary>
    HandshakeRejected? _rejected;
    /// <summary>
    /// Accepted handshake, read by KeepAlive for the server's ping interval.
    /// </summary>
    HandshakeAccepted? _accepted;
    /// <summary>
    /// Timestamps in NowMs milliseconds: start of the connect attempt, last pong seen, and the next
    /// moment a ping is due.
    /// </summary>
    long _connectStartedMs;
    long _lastPongMs;
    long _nextPingMs;
    /// <summary>
    /// Incremented before each ping, so the first ping carries 1.
    /// </summary>
    uint _sequence;
    TimeSpan _lastRtt;
    /// <summary>
    /// Counts incoming packets for which the dispatcher did not return Ok; it is only counted,
    /// never acted on here.
    /// </summary>
    int _protocolErrors;

    /// <summary>
    /// The connect timeout is mandatory; the pong timeout defaults to five seconds when omitted.
    /// </summary>
    public NetworkClient(TimeSpan connectTimeout, TimeSpan? pongTimeout = null)
    {
        _connectTimeoutMs = (long)connectTimeout.TotalMilliseconds;
        _pongTimeoutMs = (long)(pongTimeout ?? TimeSpan.FromSeconds(5)).TotalMilliseconds;
        _manager = new NetManager(_listener) { ChannelsCount = ProtocolInfo.ChannelCount };

        // A few opcodes go through private methods because they change connection state; all
        // others forward the payload, or one field of it, straight to an event, so a message with
        // no subscriber is simply dropped.
        _dispatcher
            .Register<Pong>(Opcode.Pong, static (client, pong) => client.OnPong(pong))
            .Register<HandshakeAccepted>(Opcode.HandshakeAccepted, static (client, accepted) => client.OnHandshakeAccepted(accepted))
            .Register<HandshakeRejected>(Opcode.HandshakeRejected, static (client, rejected) => client.OnHandshakeRejected(rejected))
            .Register<WorldEntered>(Opcode.WorldEntered, static (client, entered) => client.OnWorldEntered(entered))
            .Register<EntitySpawned>(Opcode.EntitySpawned, static (client, spawned) => client.EntityAppeared?.Invoke(spawned.Entity))
            .Register<EntityDespawned>(Opcode.EntityDespawned, static (client, despawned) => client.EntityDisappeared?.Invoke(despawned.EntityId))
            .Register<MapChanged>(Opcode.MapChanged, static (client, changed) => client.OnMapChanged(changed))
            .Register<EntityPathStarted>(Opcode.EntityPathStarted, static (client, path) => client.PathStarted?.Invoke(path))
            .Register<MoveRejected>(Opcode.MoveRejected, static (client, rejected) => client.MoveRefused?.Invoke(rejected))
            .Register<FightStarted>(Opcode.FightStarted, static (client, started) => client.FightStarted?.Invoke(started))
            .Register<FightEvents>(Opcode.FightEvents, static (client, events) => client.FightEventsReceived?.Invoke(events))
            .Register<FightRejected>(Opcode.FightRejected, static (client, rejected) => client.FightRefused?.Invoke(rejected))
            .Register<FightEnded>(Opcode.FightEnded, static (client, ended) => client.FightFinished?.Invoke(ended))
            .Register<MonsterGroupChanged>(Opcode.MonsterGroupChanged, static (client, changed) => client.GroupChanged?.Invoke(changed.Group))
            .Register<MonsterGroupRemoved>(Opcode.MonsterGroupRemoved, static (client, removed) => client.GroupRemoved?.Invoke(removed.GroupId))
            .Register<EntityVitals>(Opcode.EntityVitals, static (client, vitals) => client.VitalsChanged?.Invoke(vitals))
            .Register<InventorySnapshot>(Opcode.InventorySnapshot, static (client, snapshot) => client.InventoryChanged?.Invoke(snapshot))
            .Register<LootReceived>(Opcode.LootReceived, static (client, loot) => client.LootObtained?.Invoke(loot))
            .Register<InventoryRejected>(Opcode.InventoryRejected, static (client, rejected) => client.InventoryRefused?.Invoke(rejected))
            .Register<DialogueNode>(Opcode.DialogueNode, static (client, node) => client.DialogueShown?.Invoke(node))
            .Register<DialogueClosed>(Opcode.DialogueClosed, static (client, closed) => client.DialogueEnded?.Invoke(closed))
            .Register<DialogueRejected>(Opcode.DialogueRejected, static (client, rejected) => client.DialogueRefused?.Invoke(rejected))
            .Register<QuestSnapshot>(Opcode.QuestSnapshot, static (client, snapshot) => client.QuestsChanged?.Invoke(snapshot))
            .Register<QuestEvent>(Opcode.QuestEvent, static (client, questEvent) => client.QuestEventReceived?.Invoke(questEvent))
            .Register<QuestGuide>(Opcode.QuestGuide, static (client, guide) => client.QuestGuideReceived?.Invoke(guide))
            .Register<PartyInvited>(Opcode.PartyInvited, static (client, invited) => client.PartyInvitationReceived?.Invoke(invited))
            .Register<PartyUpdated>(Opcode.PartyUpdated, static (client, party) => client.PartyChanged?.Invoke(party))
            .Register<PartyRejected>(Opcode.PartyRejected, static (client, rejected) => client.PartyRefused?.Invoke(rejected))
            .Register<ChatMessage>(Opcode.ChatMessage, static (client, message) => client.ChatReceived?.Invoke(message))
            .Register<ChatRejected>(Opcode.ChatRejected, static (client, rejected) => client.ChatRefused?.Invoke(rejected))
            .Register<ServiceOpened>(Opcode.ServiceOpened, static (client, opened) => client.ServiceOpenedReceived?.Invoke(opened))
            .Register<ServiceRejected>(Opcode.ServiceRejected, static (client, rejected) => client.ServiceRefused?.Invoke(rejected))
            .Register<ServiceResult>(Opcode.ServiceResult, static (client, result) => client.ServiceCompleted?.Invoke(result))
            .Register<GatherResult>(Opcode.GatherResult, static (client, result) => client.GatherCompleted?.Invoke(result))
            .Register<SpiralState>(Opcode.SpiralState, static (client, state) => client.SpiralStateReceived?.Invoke(state))
            .Register<RhythmState>(Opcode.RhythmState, static (client, state) => client.RhythmStateReceived?.Invoke(state))
            .Register<PuzzleState>(Opcode.PuzzleState, static (client, state) => client.PuzzleStateReceived?.Invoke(state))
            .Register<FriendList>(Opcode.FriendList, static (client, list) => client.FriendListReceived?.Invoke(list))
            .Register<GuildState>(Opcode.GuildState, static (client, state) => client.GuildStateReceived?.Invoke(state))
            .Register<GuildInvited>(Opcode.GuildInvited, static (client, invited) => client.GuildInvitationReceived?.Invoke(invited))
            .Register<LinkRejected>(Opcode.LinkRejected, static (client, rejected) => client.LinkRefused?.Invoke(rejected))
            .Register<TradeInvited>(Opcode.TradeInvited, static (client, invited) => client.TradeInvitationReceived?.Invoke(invited))
            .Register<TradeState>(Opcode.TradeState, static (client, state) => client.TradeStateReceived?.Invoke(state))
            .Register<TradeClosed>(Opcode.TradeClosed, static (client, closed) => client.TradeClosedReceived?.Invoke(closed))
            .Register<TradeRejected>(Opcode.TradeRejected, static (client, rejected) => client.TradeRefused?.Invoke(rejected))
            .Register<AuctionListings>(Opcode.AuctionListings, static (client, listings) => client.AuctionListingsReceived?.Invoke(listings))
            .Register<CharacterSheet>(Opcode.CharacterSheet, static (client, sheet) => client.CharacterSheetReceived?.Invoke(sheet))
            .Register<CharacterRejected>(Opcode.CharacterRejected, static (client, rejected) => client.CharacterRefused?.Invoke(rejected))
            .Register<FeedbackResult>(Opcode.FeedbackResult, static (client, result) => client.FeedbackAnswered?.Invoke(result))
            .Register<RenownSheet>(Opcode.RenownSheet, static (client, sheet) => client.RenownSheetReceived?.Invoke(sheet))
            .Register<RenownBanner>(Opcode.RenownBanner, static (client, banner) => client.RenownBannerReceived?.Invoke(banner));

        // These callbacks fire only inside PollEvents, which this class calls from Tick, so every
        // event below is raised on the thread that calls Tick.
        _listener.PeerConnectedEvent += OnPeerConnected;
        _listener.PeerDisconnectedEvent += OnPeerDisconnected;
        _listener.NetworkReceiveEvent += OnNetworkReceive;
    }

    /// <summary>
    /// Raised only when the phase actually changes, after the new value is stored.
    /// </summary>
    public event Action<ConnectionPhase>? PhaseChanged;

    public ConnectionPhase Phase => _phase;

    /// <summary>Dernier aller-retour mesuré ; zéro tant qu'aucun keep-alive n'est arrivé.</summary>
    public TimeSpan LastRtt => _lastRtt;

    public int ProtocolErrors => _protocolErrors;

    /// <summary>
    /// Exactly the opcodes registered in the constructor; anything else received counts as a
    /// protocol error.
    /// </summary>
    public IReadOnlyCollection<Opcode> HandledOpcodes => _dispatcher.RegisteredOpcodes;

    /// <summary>
    /// Émis une fois le compte authentifié : porte la session d'horloge et les règles du serveur.
    /// </summary>
    public event Action<HandshakeAccepted>? Accepted;

    /// <summary>Émis quand le joueur entre dans le monde.</summary>
    public event Action<WorldEntered>? WorldJoined;

    public event Action<EntityInfo>? EntityAppeared;

    public event Action<long>? EntityDisappeared;

    /// <summary>Émis pendant qu'on est en jeu quand le monde téléporte.</summary>
    public event Action<MapChanged>? MapSwitched;

    public event Action<EntityPathStarted>? PathStarted;

    /// <summary>Le serveur refuse un déplacement demandé.</summary>
    public event Action<MoveRejected>? MoveRefused;

    public event Action<FightStarted>? FightStarted;
    public event Action<FightEvents>? FightEventsReceived;
    public event Action<FightRejected>? FightRefused;
    public event Action<FightEnded>? FightFinished;
    public event Action<MonsterGroupInfo>? GroupChanged;
    public event Action<string>? GroupRemoved;
    public event Action<EntityVitals>? VitalsChanged;
    public event Action<InventorySnapshot>? InventoryChanged;
    public event Action<LootReceived>? LootObtained;
    public event Action<InventoryRejected>? InventoryRefused;
    public event Action<DialogueNode>? DialogueShown;
    public event Action<DialogueClosed>? DialogueEnded;
    public event Action<DialogueRejected>? DialogueRefused;
    public event Action<QuestSnapshot>? QuestsChanged;
    public event Action<QuestGuide>? QuestGuideReceived;
    public event Action<QuestEvent>? QuestEventReceived;
    public event Action<PartyInvited>? PartyInvitationReceived;
    public event Action<PartyUpdated>? PartyChanged;
    public event Action<PartyRejected>? PartyRefused;
    public event Action<ChatMessage>? ChatReceived;
    public event Action<ChatRejected>? ChatRefused;
    public event Action<ServiceOpened>? ServiceOpenedReceived;
    public event Action<ServiceRejected>? ServiceRefused;
    public event Action<ServiceResult>? ServiceCompleted;
    public event Action<GatherResult>? GatherCompleted;
    public event Action<SpiralState>? SpiralStateReceived;
    public event Action<RhythmState>? RhythmStateReceived;
    public event Action<PuzzleState>? PuzzleStateReceived;
    public event Action<FriendList>? FriendListReceived;
    public event Action<GuildState>? GuildStateReceived;
    public event Action<GuildInvited>? GuildInvitationReceived;
    public event Action<LinkRejected>? LinkRefused;
    public event Action<TradeInvited>? TradeInvitationReceived;
    public event Action<TradeState>? TradeStateReceived;
    public event Action<TradeClosed>? TradeClosedReceived;
    public event Action<TradeRejected>? TradeRefused;
    public event Action<AuctionListings>? AuctionListingsReceived;
    public event Action<CharacterSheet>? CharacterSheetReceived;
    public event Action<CharacterRejected>? CharacterRefused;
    public event Action<FeedbackResult>? FeedbackAnswered;
    public event Action<RenownSheet>? RenownSheetReceived;
    public event Action<RenownBanner>? RenownBannerReceived;

    /// <summary>Échantillon d'horloge : heure serveur, aller-retour en ms (négatif s'il est inconnu), heure locale.</summary>
    public event Action<long, double, long>? ClockSampled;

    /// <summary>
    /// Raised at most once per instance, after the peer is cleared and the phase is already
    /// Disconnected.
    /// </summary>
    public event Action<NetworkDisconnect>? Closed;

    /// <summary>
    /// Validation order matters: a blank host throws before the instance is marked used, but once
    /// _started is set, a failure in Start still leaves the instance consumed.
    /// </summary>
    public void Connect(string host, int port, string ticket, string gameDataHash)
    {
        if (string.IsNullOrWhiteSpace(host))
        {
            throw new ArgumentException("L'adresse du serveur est vide.", nameof(host));
        }
        if (_started)
        {
            throw new InvalidOperationException("Ce client a déjà servi : créez-en un nouveau pour chaque connexion.");
        }
        _started = true;
        // Null ticket or hash is sent as an empty string rather than failing.
        _ticket = ticket ?? string.Empty;
        _gameDataHash = gameDataHash ?? string.Empty;

        if (!_manager.Start())
        {
            throw new InvalidOperationException("Impossible d'ouvrir le socket UDP du client.");
        }

        // The connect timeout counts from here and covers both dialing and the handshake that
        // follows.
        _connectStartedMs = NowMs();
        SetPhase(ConnectionPhase.Connecting);
        // Dialing is asynchronous: success or failure arrives as a listener callback during a
        // later Tick.
        _manager.Connect(host, port, ProtocolInfo.ConnectionKey);
    }

    /// <summary>
    /// Pousse les paquets reçus et déclenche keep-alive puis suivi du délai de connexion. Appel depuis
    /// la boucle du client, une fois par image.
    /// </summary>
    public void Tick()
    {
        // Before Connect or after Dispose there is nothing to poll.
        if (_disposed || !_started)
        {
            return;
        }
        // Callbacks run synchronously here, so the phase examined below already reflects packets
        // just processed, including a handshake answered in this same frame.
        _manager.PollEvents();

        long now = NowMs();
        switch (_phase)
        {
            case ConnectionPhase.Connecting:
            case ConnectionPhase.Handshaking:
                // The comparison is strict: with a 10,000 ms timeout started at 50,000 ms, the
                // attempt still waits at 60,000 and fails at 60,001. After Close, this path is
                // skipped because the close path reports its own ending.
                if (!_closeRequested && now - _connectStartedMs > _connectTimeoutMs)
                {
                    // Closed is raised before Stop, so any disconnect callback that follows finds
                    // _closedRaised set and reports nothing more.
                    RaiseClosed(new NetworkDisconnect(NetworkFailureKind.ConnectTimeout, default, "Délai de connexion dépassé.", false));
                    _manager.Stop();
                }
                break;
            case ConnectionPhase.Authenticated:
            case ConnectionPhase.InWorld:
                // Keep-alive runs only after authentication, because _lastPongMs and _nextPingMs
                // are first set by OnHandshakeAccepted.
                KeepAlive(now);
                break;
        }
    }

    /// <summary>
    /// Ferme la connexion. Avec un pair connecté, l'événement de fermeture n'arrive qu'à la
    /// déconnexion réelle.
    /// </summary>
    public void Close()
    {
        // Before Connect, after Dispose, or once Closed has fired, there is nothing to close.
        if (_disposed || !_started || _closedRaised)
        {
            return;
        }
        _closeRequested = true;

        // With a live peer, Closed comes later from OnPeerDisconnected, where _closeRequested
        // makes Classify report UserRequested.
        if (_peer is not null)
        {
            _peer.Disconnect();
        }
        else
        {
            // Still dialing with no peer, so nothing will call back: the ending is reported now
            // and the socket stopped.
            RaiseClosed(new NetworkDisconnect(NetworkFailureKind.UserRequested, default, "Fermeture demandée.", _wasInWorld));
            _manager.Stop();
        }
    }

    /// <summary>Demande un déplacement ; faux hors jeu ou après avoir fermé la connexion.</summary>
    public bool SendMoveRequest(int targetX, int targetY, uint sequence)
    {
        // Requires an in-world peer and no pending close; a false result means nothing was sent.
        if (_disposed || _peer is null || _phase != ConnectionPhase.InWorld || _closeRequested)
        {
            return false;
        }
        Send(Opcode.MoveRequest, new MoveRequest { TargetX = targetX, TargetY = targetY, Sequence = sequence });
        return true;
    }

    /// <summary>Envoie une action de combat demandée par le joueur.</summary>
    public bool SendFightRequest(FightRequestKind kind, int x, int y, int spellId, uint sequence)
    {
        if (_disposed || _peer is null || _phase != ConnectionPhase.InWorld || _closeRequested)
        {
            return false;
        }

        // Each kind maps to its own opcode and uses only the arguments it needs; for example,
        // Ready and EndTurn ignore x, y and spellId. An unknown kind passes the guard but sends
        // nothing and returns false.
        switch (kind)
        {
            case FightRequestKind.Placement:
                Send(Opcode.FightPlaceRequest, new FightPlaceRequest { Sequence = sequence, TargetX = x, TargetY = y });
                break;
            case FightRequestKind.Ready:
                Send(Opcode.FightReadyRequest, new FightReadyRequest { Sequence = sequence });
                break;
            case FightRequestKind.Move:
                Send(Opcode.FightMoveRequest, new FightMoveRequest { Sequence = sequence, TargetX = x, TargetY = y });
                break;
            case FightRequestKind.Cast:
                Send(Opcode.FightCastRequest, new FightCastRequest { Sequence = sequence, SpellId = spellId, TargetX = x, TargetY = y });
                break;
            case FightRequestKind.EndTurn:
                Send(Opcode.FightEndTurnRequest, new FightEndTurnRequest { Sequence = sequence });
                break;
            case FightRequestKind.Forfeit:
                Send(Opcode.FightForfeitRequest, new FightForfeitRequest { Sequence = sequence });
                break;
            default:
                return false;
        }

        return true;
    }

    /// <summary>
    /// These one-line senders all go through SendInWorld and share its guard. Most of them replace
    /// null strings with empty ones before sending.
    /// </summary>
    public bool SendItemMove(long itemId, ItemContainerKind toContainer, short slot) =>
        SendInWorld(Opcode.ItemMoveRequest, new ItemMoveRequest { ItemId = itemId, ToContainer = toContainer, Slot = slot });

    public bool SendItemUse(long itemId) => SendInWorld(Opcode.ItemUseRequest, new ItemUseRequest { ItemId = itemId });

    public bool SendItemDestroy(long itemId, int quantity) =>
        SendInWorld(Opcode.ItemDestroyRequest, new ItemDestroyRequest { ItemId = itemId, Quantity = quantity });

    public bool SendNpcTalk(string npcId) => SendInWorld(Opcode.NpcTalkRequest, new NpcTalkRequest { NpcId = npcId });

    public bool SendDialogueChoice(int sequence, byte choice) =>
        SendInWorld(Opcode.DialogueChoiceRequest, new DialogueChoiceRequest { Sequence = sequence, Choice = choice });

    public bool SendDialogueClose() => SendInWorld(Opcode.DialogueCloseRequest, new DialogueCloseRequest());

    public bool SendQuestTrack(string questId, bool tracked) =>
        SendInWorld(Opcode.QuestTrackRequest, new QuestTrackRequest { QuestId = questId ?? string.Empty, Tracked = tracked });

    public bool SendPartyInvite(string name) => SendInWorld(Opcode.PartyInviteRequest, new PartyInviteRequest { Name = name ?? string.Empty });

    public bool SendPartyAnswer(bool accept) => SendInWorld(Opcode.PartyAnswerRequest, new PartyAnswerRequest { Accept = accept });

    public bool SendPartyLeave() => SendInWorld(Opcode.PartyLeaveRequest, new PartyLeaveRequest());

    public bool SendPartyKick(string name) => SendInWorld(Opcode.PartyKickRequest, new PartyKickRequest { Name = name ?? string.Empty });

    public bool SendChat(ChatChannel channel, string text, string target) => SendInWorld(Opcode.ChatSend,
        new ChatSendRequest { Channel = channel, Target = target ?? string.Empty, Text = text ?? string.Empty });

    public bool SendFeedback(FeedbackKind kind, string text, string clientInfo) => SendInWorld(Opcode.FeedbackRequest,
        new FeedbackRequest { Kind = kind, Text = text ?? string.Empty, ClientInfo = clientInfo ?? string.Empty });

    public bool SendRenownRequest() => SendInWorld(Opcode.RenownRequest, new RenownRequest());

    public bool SendRenownWear(string domain) => SendInWorld(Opcode.RenownWear, new RenownWearRequest { Domain = domain ?? string.Empty });

    public bool SendChatReport(string senderName, ChatChannel channel, string text, string reason) => SendInWorld(Opcode.ChatReport,
        new ChatReportRequest { SenderName = senderName ?? string.Empty, Channel = channel, Text = text ?? string.Empty, Reason = reason ?? string.Empty });

    public bool SendFriend(FriendRequestKind kind, string name) => SendInWorld(Opcode.FriendRequest,
        new FriendRequest { Kind = kind, Name = name ?? string.Empty });

    /// <summary>
    /// A null request returns false without reaching the guard or the transport.
    /// </summary>
    public bool SendGuild(GuildRequest request) => request is not null && SendInWorld(Opcode.GuildRequest, request);

    public bool SendTrade(TradeRequest request) => request is not null && SendInWorld(Opcode.TradeRequest, request);

    public bool SendServiceOpen(string npcId) => SendInWorld(Opcode.ServiceOpen, new ServiceOpenRequest { NpcId = npcId ?? string.Empty });

    public bool SendShopBuy(string npcId, int templateId, int quantity) => SendInWorld(Opcode.ShopBuy,
        new ShopBuyRequest { NpcId = npcId ?? string.Empty, TemplateId = templateId, Quantity = quantity });

    public bool SendShopSell(string npcId, long itemId, int quantity) => SendInWorld(Opcode.ShopSell,
        new ShopSellRequest { NpcId = npcId ?? string.Empty, ItemId = itemId, Quantity = quantity });

    public bool SendRespec(string npcId) => SendInWorld(Opcode.Respec, new RespecRequest { NpcId = npcId ?? string.Empty });

    public bool SendGather(int nodeId) => SendInWorld(Opcode.GatherRequest, new GatherRequest { NodeId = nodeId });

    public bool SendMount(bool mount) => SendInWorld(Opcode.MountRequest, new MountRequest { Mount = mount });

    public bool SendSpiral(SpiralRequestKind kind, int value) =>
        SendInWorld(Opcode.SpiralRequest, new SpiralRequest { Kind = kind, Value = value });

    public bool SendHeal(string npcId) => SendInWorld(Opcode.HealRequest, new HealRequest { NpcId = npcId ?? string.Empty });

    public bool SendCraft(string npcId, int recipeId, int quantity) => SendInWorld(Opcode.CraftRequest,
        new CraftRequest { NpcId = npcId ?? string.Empty, RecipeId = recipeId, Quantity = quantity });

    public bool SendAuctionBrowse(AuctionBrowseRequest request) => request is not null && SendInWorld(Opcode.AuctionBrowse, request);

    public bool SendAuctionList(string npcId, long itemId, int quantity, long price, int durationHours) => SendInWorld(Opcode.AuctionListRequest,
        new AuctionListRequest { NpcId = npcId ?? string.Empty, ItemId = itemId, Quantity = quantity, Price = price, DurationHours = durationHours });

    public bool SendAuctionBuy(string npcId, long listingId) => SendInWorld(Opcode.AuctionBuyRequest,
        new AuctionBuyRequest { NpcId = npcId ?? string.Empty, ListingId = listingId });

    public bool SendAuctionCollect(string npcId) => SendInWorld(Opcode.AuctionCollectRequest, new AuctionCollectRequest { NpcId = npcId ?? string.Empty });

    public bool SendAuctionCancel(string npcId, long listingId) => SendInWorld(Opcode.AuctionCancelRequest,
        new AuctionCancelRequest { NpcId = npcId ?? string.Empty, ListingId = listingId });

    public bool SendSpellVariant(int spellId, byte tier, byte option, string npcId) => SendInWorld(Opcode.SpellVariant,
        new SpellVariantRequest { SpellId = spellId, Tier = tier, Option = option, NpcId = npcId ?? string.Empty });

    public bool SendStatAllocate(byte stat, int points) =>
        SendInWorld(Opcode.StatAllocate, new StatAllocateRequest { Stat = stat, Points = points });

    /// <summary>
    /// Returns true once the message is handed to the transport; that says nothing about whether
    /// the server accepted it.
    /// </summary>
    bool SendInWorld<T>(Opcode opcode, T message)
    {
        if (_disposed || _peer is null || _phase != ConnectionPhase.InWorld || _closeRequested)
        {
            return false;
        }
        Send(opcode, message);
        return true;
    }

    /// <summary>
    /// The listener is unsubscribed before Stop, so no later callback reaches this instance.
    /// Dispose does not raise Closed, and Tick and Close do nothing afterwards.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        _listener.PeerConnectedEvent -= OnPeerConnected;
        _listener.PeerDisconnectedEvent -= OnPeerDisconnected;
        _listener.NetworkReceiveEvent -= OnNetworkReceive;
        _manager.Stop();
    }

    /// <summary>
    /// Once a timeout has triggered or a close is pending, no more pings are sent and the timeout
    /// is not checked again.
    /// </summary>
    void KeepAlive(long now)
    {
        if (_peer is null || _keepAliveTimedOut || _closeRequested)
        {
            return;
        }

        // With a 5,000 ms timeout and the last pong at 20,000 ms, the check trips at 25,001. Any
        // pong refreshes _lastPongMs, whatever its sequence. Closed arrives later through the
        // transport disconnect.
        if (now - _lastPongMs > _pongTimeoutMs)
        {
            _keepAliveTimedOut = true;
            _peer.Disconnect();
            return;
        }

        // Uses the server's interval when positive, else 1,000 ms. Because the check runs once per
        // Tick, real spacing rounds up to the next frame after the due time.
        if (now >= _nextPingMs)
        {
            int interval = _accepted is { KeepAliveIntervalMs: > 0 } a ? a.KeepAliveIntervalMs : 1000;
            _nextPingMs = now + interval;
            _sequence++;
            // The raw Stopwatch timestamp is echoed back by the server in Pong, and OnPong
            // subtracts it to get the round trip.
            Send(Opcode.Ping, new Ping { Sequence = _sequence, ClientTimestamp = Stopwatch.GetTimestamp() });
        }
    }

    /// <summary>
    /// The peer is read once into a local; channel and delivery mode come from the opcode's
    /// protocol entry, not from the caller.
    /// </summary>
    void Send<T>(Opcode opcode, T message)
    {
        NetPeer? peer = _peer;
        if (peer is null)
        {
            return;
        }
        OpcodeInfo info = Opcodes.Get(opcode);
        ReadOnlySpan<byte> buffer = Envelope.Write(_writer, opcode, message);
        peer.Send(buffer, info.Channel, ToDeliveryMethod(info.Delivery));
    }

    /// <summary>
    /// Any delivery kind without a mapping throws, so an unmapped protocol entry fails at the first
    /// send of that opcode.
    /// </summary>
    static DeliveryMethod ToDeliveryMethod(DeliveryKind delivery) => delivery switch
    {
        DeliveryKind.ReliableOrdered => DeliveryMethod.ReliableOrdered,
        DeliveryKind.Unreliable => DeliveryMethod.Unreliable,
        DeliveryKind.Sequenced => DeliveryMethod.Sequenced,
        _ => throw new ArgumentOutOfRangeException(nameof(delivery)),
    };

    /// <summary>
    /// The phase becomes Handshaking before the request is sent; the connect timeout keeps running
    /// until the server accepts.
    /// </summary>
    void OnPeerConnected(NetPeer peer)
    {
        _peer = peer;
        SetPhase(ConnectionPhase.Handshaking);
        Send(Opcode.HandshakeRequest, new HandshakeRequest
        {
            ProtocolVersion = ProtocolInfo.ProtocolVersion,
            Ticket = _ticket,
            GameDataHash = _gameDataHash,
        });
    }

    /// <summary>
    /// RaiseClosed ignores this if a timeout or peerless Close already reported the ending.
    /// </summary>
    void OnPeerDisconnected(NetPeer peer, DisconnectInfo info)
    {
        RaiseClosed(Classify(info.Reason));
    }

    /// <summary>
    /// Recycle sits in a finally block so the reader returns to the transport even if a handler
    /// throws; the exception still propagates out of PollEvents and Tick.
    /// </summary>
    void OnNetworkReceive(NetPeer peer, NetPacketReader reader, byte channel, DeliveryMethod deliveryMethod)
    {
        Opcode opcode = default;
        try
        {
            if (_dispatcher.Dispatch(this, reader.GetRemainingBytesSpan(), out opcode) != DispatchResult.Ok)
            {
                _protocolErrors++;
            }
        }
        finally
        {
            reader.Recycle();
        }
    }

    NetworkDisconnect Classify(DisconnectReason reason)
    {
        // The phase is captured first so unknown reasons can be told apart. A failure while still
        // Connecting counts as ConnectFailed, and any later failure counts as ConnectionLost.
        bool wasConnecting = _phase == ConnectionPhase.Connecting;
        // The enum name of the transport reason becomes the detail text for every case except a
        // handshake rejection.
        string text = reason.ToString();

        // Priority order: an explicit close wins, then a handshake refusal, then a missed pong,
        // and only then the transport's own reason.
        if (_closeRequested)
        {
            return new NetworkDisconnect(NetworkFailureKind.UserRequested, default, text, _wasInWorld);
        }
        if (_rejected is not null)
        {
            // The server's rejection reason and detail replace the transport text, because a
            // refusal looks like an ordinary disconnect at the transport level.
            return new NetworkDisconnect(NetworkFailureKind.Rejected, _rejected.Reason, _rejected.Detail, _wasInWorld);
        }
        if (_keepAliveTimedOut)
        {
            return new NetworkDisconnect(NetworkFailureKind.KeepAliveTimeout, default, text, _wasInWorld);
        }

        // Rejection and keep-alive timeout set their flags before calling Disconnect, so their
        // disconnects are classified above and never reach these arms.
        return reason switch
        {
            DisconnectReason.ConnectionRejected => new NetworkDisconnect(NetworkFailureKind.TransportRejected, default, text, _wasInWorld),
            DisconnectReason.RemoteConnectionClose => new NetworkDisconnect(NetworkFailureKind.ServerClosed, default, text, _wasInWorld),
            DisconnectReason.DisconnectPeerCalled => new NetworkDisconnect(NetworkFailureKind.UserRequested, default, text, _wasInWorld),
            DisconnectReason.ConnectionFailed
                or DisconnectReason.NetworkUnreachable
                or DisconnectReason.HostUnreachable => new NetworkDisconnect(NetworkFailureKind.ConnectFailed, default, text, _wasInWorld),
            _ => new NetworkDisconnect(wasConnecting ? NetworkFailureKind.ConnectFailed : NetworkFailureKind.ConnectionLost, default, text, _wasInWorld),
        };
    }

    void OnPong(Pong pong)
    {
        // Example: a ping stamped at 1,000,000 ticks and a pong handled at 1,500,000 with a
        // frequency of 10,000,000 give 50 ms. The clamp keeps the result at zero or above.
        long elapsedTicks = Stopwatch.GetTimestamp() - pong.ClientTimestamp;
        double rtt = Math.Max(0.0, elapsedTicks * TicksToMilliseconds);
        _lastRtt = TimeSpan.FromMilliseconds(rtt);
        // Any pong refreshes liveness for the keep-alive timeout.
        _lastPongMs = NowMs();
        // The clock sample combines server time, this round trip and local time, so listeners can
        // estimate offset and latency together.
        ClockSampled?.Invoke(pong.ServerTimeMs, rtt, ClockSync.LocalNowMs());
    }

    void OnHandshakeAccepted(HandshakeAccepted accepted)
    {
        _accepted = accepted;

        // Le keep-alive commence maintenant pour ne pas compter la durée du handshake contre lui.
        long now = NowMs();
        // Both values start at now, so the first ping goes out on the next keep-alive check and
        // the pong timeout counts from acceptance.
        _lastPongMs = now;
        _nextPingMs = now;

        // The phase changes first, so Accepted subscribers already see Authenticated. The clock
        // sample uses -1 because the handshake measured no round trip.
        SetPhase(ConnectionPhase.Authenticated);
        ClockSampled?.Invoke(accepted.ServerTimeMs, -1, ClockSync.LocalNowMs());
        Accepted?.Invoke(accepted);
    }

    void OnHandshakeRejected(HandshakeRejected rejected)
    {
        // The refusal is stored before disconnecting, so Classify finds it when the transport
        // reports the disconnect.
        _rejected = rejected;
        _peer?.Disconnect();
    }

    void OnWorldEntered(WorldEntered entered)
    {
        // Stays true for the rest of the connection, so later disconnects report that the player
        // had reached the world.
        _wasInWorld = true;
        SetPhase(ConnectionPhase.InWorld);
        WorldJoined?.Invoke(entered);
    }

    void OnMapChanged(MapChanged changed)
    {
        // Map changes that arrive before WorldEntered are dropped.
        if (_phase == ConnectionPhase.InWorld)
        {
            MapSwitched?.Invoke(changed);
        }
    }

    /// <summary>
    /// Setting the current phase again raises nothing, so listeners see only real transitions.
    /// </summary>
    void SetPhase(ConnectionPhase phase)
    {
        if (_phase == phase)
        {
            return;
        }
        _phase = phase;
        PhaseChanged?.Invoke(phase);
    }

    /// <summary>
    /// Clearing the peer first stops all sends. PhaseChanged(Disconnected) reaches subscribers
    /// before Closed does.
    /// </summary>
    void RaiseClosed(NetworkDisconnect disconnect)
    {
        if (_closedRaised)
        {
            return;
        }
        _closedRaised = true;
        _peer = null;
        SetPhase(ConnectionPhase.Disconnected);
        Closed?.Invoke(disconnect);
    }

    /// <summary>
    /// Monotonic milliseconds from the Stopwatch rather than wall-clock time; only differences
    /// between two readings are meaningful.
    /// </summary>
    static long NowMs() => (long)(Stopwatch.GetTimestamp() * TicksToMilliseconds);
}
