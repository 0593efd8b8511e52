// Stand-in for the game server's zone server (UDP): a plain replacement that lets the client run; not the real server.
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using LiteNetLib;
using MMO.Shared.Net;
using MMO.Shared.Protocol;
using MMO.Shared.World;

namespace Peltedex.Stubs.GameServer
{
    /// <summary>
    /// The zone server: a LiteNetLib server on 127.0.0.1 that redeems the auth API's tickets, puts
    /// the character in the world and walks it. Events run on its own thread; characters are
    /// changed under <see cref="GameState.Sync"/>. Requests it does not answer yet are logged once.
    /// The other files of this partial class answer one field each (ZoneServer.*.cs): they register their
    /// requests in a Register* method and follow frames, map entries, arrivals and departures through the events.
    /// </summary>
    public sealed partial class ZoneServer : IDisposable
    {
        private const int KeepAliveIntervalMs = 1000;
        private const int MaxPathSteps = 96; // as the client's own path search
        private const int RejectGraceMs = 1000; // the client leaves on HandshakeRejected; after this the server does

        private sealed partial class Session
        {
            public NetPeer Peer;
            public Character Character;
            public string MapId;
            public EntityPathStarted Path; // last path given, null standing still
            public int[] Offsets;
            public bool Arrived; // the end of Path was handled
        }

        private readonly GameState _state;
        private readonly EventBasedNetListener _listener = new EventBasedNetListener();
        private readonly NetManager _manager;
        private readonly MessageDispatcher<NetPeer> _dispatcher = new MessageDispatcher<NetPeer>();
        private readonly ReusableBufferWriter _writer = new ReusableBufferWriter(1024);
        private readonly Dictionary<string, ZoneMap> _maps = ZoneWorld.CreateMaps();
        private readonly Dictionary<int, Session> _sessions = new Dictionary<int, Session>(); // by peer id
        private readonly Dictionary<long, Session> _byAccount = new Dictionary<long, Session>();
        private readonly Dictionary<int, (NetPeer Peer, long AtMs)> _rejected = new Dictionary<int, (NetPeer, long)>();
        private readonly HashSet<Opcode> _unhandled = new HashSet<Opcode>();
        private readonly List<GridPoint> _path = new List<GridPoint>();
        private Thread _thread;
        private volatile bool _running;
        private long _tick;

        public ZoneServer(GameState state)
        {
            _state = state;
            _manager = new NetManager(_listener) { ChannelsCount = ProtocolInfo.ChannelCount, IPv6Enabled = false };
            _listener.ConnectionRequestEvent += request => request.AcceptIfKey(ProtocolInfo.ConnectionKey);
            _listener.PeerConnectedEvent += peer => Log($"connexion UDP de {peer}");
            _listener.PeerDisconnectedEvent += OnDisconnected;
            _listener.NetworkReceiveEvent += (peer, reader, channel, method) =>
            {
                try
                {
                    if (_dispatcher.Dispatch(peer, reader.GetRemainingBytesSpan(), out Opcode opcode) == DispatchResult.UnknownOpcode
                        && _unhandled.Add(opcode))
                        Log($"requête non gérée : {opcode}");
                }
                finally
                {
                    reader.Recycle();
                }
            };
            _dispatcher
                .Register<HandshakeRequest>(Opcode.HandshakeRequest, OnHandshake)
                .Register<Ping>(Opcode.Ping, (peer, ping) => Send(peer, Opcode.Pong,
                    new Pong { Sequence = ping.Sequence, ClientTimestamp = ping.ClientTimestamp, ServerTimeMs = NowMs() }))
                .Register<MoveRequest>(Opcode.MoveRequest, OnMove);
            RegisterWorld();
            RegisterFights();
            RegisterCharacter();
            RegisterSocial();
            RegisterServices();
            RegisterFeedback();
        }

        // Each field's requests, registered by its own file (ZoneServer.<Field>.cs), which also subscribes to the hooks.
        partial void RegisterWorld();
        partial void RegisterFights();
        partial void RegisterCharacter();
        partial void RegisterSocial();
        partial void RegisterServices();
        partial void RegisterFeedback();

        /// <summary>Each frame of the zone thread, with the server time.</summary>
        private event Action<long> Frame;
        /// <summary>A session has entered a map (world entry or map change), after the map was sent to it.</summary>
        private event Action<Session, ZoneMap, long> Entered;
        /// <summary>A session's path has ended on a cell that is not an exit.</summary>
        private event Action<Session, ZoneMap, GridPoint, long> Arrived;
        /// <summary>A session is leaving the server (disconnection), before the others are told.</summary>
        private event Action<Session> Leaving;

        /// <summary>Binds 127.0.0.1:port (IPv4 only) and starts the polling thread.</summary>
        public void Start(int port)
        {
            if (!_manager.Start(IPAddress.Loopback, IPAddress.IPv6Loopback, port))
                throw new InvalidOperationException($"Port de zone {port} indisponible.");
            _running = true;
            _thread = new Thread(Run) { IsBackground = true, Name = "Zone" };
            _thread.Start();
        }

        public void Stop()
        {
            if (!_running) return;
            _running = false;
            _thread.Join();
            _manager.Stop();
        }

        public void Dispose() => Stop();

        private void Run()
        {
            while (_running)
            {
                try
                {
                    _manager.PollEvents();
                    Update(NowMs());
                }
                catch (Exception error)
                {
                    Log($"erreur : {error.GetType().Name} : {error.Message}");
                }
                _tick++;
                Thread.Sleep(10);
            }
        }

        // ---- Handshake and departure ----

        private void OnHandshake(NetPeer peer, HandshakeRequest hello)
        {
            if (_sessions.ContainsKey(peer.Id) || _rejected.ContainsKey(peer.Id))
                return;
            HandshakeRejectReason reason = Admit(hello, out Character character);
            if (reason != HandshakeRejectReason.None)
            {
                string detail = reason switch
                {
                    HandshakeRejectReason.ProtocolMismatch => "Version du protocole incompatible.",
                    HandshakeRejectReason.InvalidTicket => "Ticket inconnu.",
                    HandshakeRejectReason.ExpiredTicket => "Ticket expiré.",
                    HandshakeRejectReason.ReplayedTicket => "Ticket déjà utilisé.",
                    HandshakeRejectReason.AccountAlreadyConnected => "Ce compte est déjà connecté.",
                    _ => "Personnage introuvable.",
                };
                Send(peer, Opcode.HandshakeRejected, new HandshakeRejected { Reason = reason, Detail = detail });
                _rejected[peer.Id] = (peer, NowMs() + RejectGraceMs);
                Log($"handshake refusé ({reason}) : {peer}");
                return;
            }

            var session = new Session { Peer = peer, Character = character };
            _sessions[peer.Id] = session;
            _byAccount[character.AccountId] = session;
            ZoneMap map;
            EntityInfo self;
            lock (_state.Sync)
            {
                // An unknown map or a cell that is not floor puts the character on the start cell.
                if (!_maps.TryGetValue(character.MapId ?? string.Empty, out map)) map = _maps[GameState.StartMapId];
                if (character.MapId != map.Id || !map.Grid.IsWalkable(character.CellX, character.CellY) || map.ExitAt(new GridPoint(character.CellX, character.CellY)) != null)
                    Place(character, map, map.Spawn);
                session.MapId = map.Id;
                ZoneWorld.Prepare(character);
                self = ZoneWorld.Entity(character, new GridPoint(character.CellX, character.CellY));
            }

            long now = NowMs();
            Send(peer, Opcode.HandshakeAccepted, new HandshakeAccepted { KeepAliveIntervalMs = KeepAliveIntervalMs, ServerTimeMs = now });
            Send(peer, Opcode.WorldEntered, new WorldEntered
            {
                Map = map.Layout(), Self = self, Others = Others(map.Id, session, now), Paths = Paths(map.Id, session, now),
                Npcs = map.Npcs, Groups = map.Groups, Nodes = map.Nodes, ServerTick = _tick
            });
            lock (_state.Sync)
            {
                Send(peer, Opcode.CharacterSheet, character.Sheet);
                Send(peer, Opcode.EntityVitals, ZoneWorld.Vitals(character));
                Send(peer, Opcode.InventorySnapshot, character.Inventory);
                Send(peer, Opcode.QuestSnapshot, character.Quests);
            }
            Broadcast(map.Id, session, Opcode.EntitySpawned, new EntitySpawned { Entity = self });
            Entered?.Invoke(session, map, now);
            Log($"handshake accepté : {self.Name} (#{self.EntityId}) sur {map.Id} ({self.CellX}, {self.CellY})");
        }

        private HandshakeRejectReason Admit(HandshakeRequest hello, out Character character)
        {
            character = null;
            if (hello.ProtocolVersion != ProtocolInfo.ProtocolVersion)
                return HandshakeRejectReason.ProtocolMismatch;
            _state.TryRedeemTicket(hello.Ticket, out character, out TicketCheck check);
            switch (check)
            {
                case TicketCheck.Unknown: return HandshakeRejectReason.InvalidTicket;
                case TicketCheck.Expired: return HandshakeRejectReason.ExpiredTicket;
                case TicketCheck.Replayed: return HandshakeRejectReason.ReplayedTicket;
                case TicketCheck.CharacterMissing: return HandshakeRejectReason.CharacterMissing;
            }
            return _byAccount.ContainsKey(character.AccountId) ? HandshakeRejectReason.AccountAlreadyConnected : HandshakeRejectReason.None;
        }

        private void OnDisconnected(NetPeer peer, DisconnectInfo info)
        {
            _rejected.Remove(peer.Id);
            if (!_sessions.Remove(peer.Id, out Session session))
            {
                Log($"déconnexion de {peer} : {info.Reason}");
                return;
            }
            _byAccount.Remove(session.Character.AccountId);
            Leaving?.Invoke(session);
            GridPoint cell = CellAt(session, NowMs());
            lock (_state.Sync)
            {
                session.Character.CellX = cell.X;
                session.Character.CellY = cell.Y;
            }
            Broadcast(session.MapId, session, Opcode.EntityDespawned, new EntityDespawned { EntityId = session.Character.Id });
            Log($"déconnexion de {session.Character.Name} (#{session.Character.Id}) : {info.Reason}");
        }

        // ---- Movement ----

        private void OnMove(NetPeer peer, MoveRequest move)
        {
            if (!_sessions.TryGetValue(peer.Id, out Session session))
                return;
            ZoneMap map = _maps[session.MapId];
            long now = NowMs();
            NextOrigin(session, now, out GridPoint origin, out long startMs);
            MoveRejectReason reason = MoveRejectReason.None;
            if (!map.Grid.IsWalkable(move.TargetX, move.TargetY))
                reason = MoveRejectReason.Blocked;
            else if (!map.Finder.TryFindPath(origin, new GridPoint(move.TargetX, move.TargetY), _path, sameCellReachable: true, maxSteps: MaxPathSteps))
                reason = MoveRejectReason.NoPath;
            if (reason != MoveRejectReason.None)
            {
                GridPoint at = CellAt(session, now);
                Send(peer, Opcode.MoveRejected, new MoveRejected { Reason = reason, Sequence = move.Sequence, CellX = at.X, CellY = at.Y });
                return;
            }

            var started = new EntityPathStarted
            {
                EntityId = session.Character.Id, MapId = map.Id, Start = origin, Steps = _path.ToArray(),
                StartTimeMs = startMs, Speed = session.Character.Mount.Length > 0 ? 3 : 1, Sequence = move.Sequence
            };
            session.Path = started;
            session.Arrived = false;
            session.Offsets = MovementRules.ComputeArrivalOffsets(origin, started.Steps, started.Speed);
            lock (_state.Sync)
            {
                GridPoint last = started.Steps.Length > 0 ? started.Steps[^1] : origin;
                GridPoint before = started.Steps.Length > 1 ? started.Steps[^2] : origin;
                session.Character.CellX = last.X;
                session.Character.CellY = last.Y;
                for (int direction = 0; direction < Directions.Count; direction++)
                    if (before.X + Directions.OffsetX(direction) == last.X && before.Y + Directions.OffsetY(direction) == last.Y)
                        session.Character.Facing = direction;
            }
            Send(peer, Opcode.EntityPathStarted, started);
            Broadcast(map.Id, session, Opcode.EntityPathStarted, started);
        }

        /// <summary>Arrivals on an exit change the map; refused peers that stayed are dropped.</summary>
        private void Update(long now)
        {
            foreach (Session session in new List<Session>(_sessions.Values))
            {
                EntityPathStarted path = session.Path;
                if (path == null || session.Arrived || now < EndMs(session))
                    continue;
                session.Arrived = true;
                ZoneMap map = _maps[session.MapId];
                GridPoint end = path.Steps.Length > 0 ? path.Steps[^1] : path.Start;
                MapExitInfo exit = map.ExitAt(end);
                if (exit != null && _maps.TryGetValue(exit.TargetMapId, out ZoneMap target))
                    ChangeMap(session, map, target, now);
                else
                    Arrived?.Invoke(session, map, end, now);
            }
            Frame?.Invoke(now);
            foreach ((NetPeer peer, long atMs) in new List<(NetPeer, long)>(_rejected.Values))
            {
                if (now < atMs) continue;
                _rejected.Remove(peer.Id);
                peer.Disconnect();
            }
        }

        private void ChangeMap(Session session, ZoneMap from, ZoneMap to, long now)
        {
            Broadcast(from.Id, session, Opcode.EntityDespawned, new EntityDespawned { EntityId = session.Character.Id });
            session.Path = null;
            session.Offsets = null;
            session.MapId = to.Id;
            EntityInfo self;
            lock (_state.Sync)
            {
                Place(session.Character, to, to.Arrivals.TryGetValue(from.Id, out GridPoint arrival) ? arrival : to.Spawn);
                self = ZoneWorld.Entity(session.Character, new GridPoint(session.Character.CellX, session.Character.CellY));
            }
            Send(session.Peer, Opcode.MapChanged, new MapChanged
            {
                Map = to.Layout(), Self = self, Others = Others(to.Id, session, now), Paths = Paths(to.Id, session, now),
                Npcs = to.Npcs, Groups = to.Groups, Nodes = to.Nodes
            });
            Broadcast(to.Id, session, Opcode.EntitySpawned, new EntitySpawned { Entity = self });
            Entered?.Invoke(session, to, now);
            Log($"{self.Name} (#{self.EntityId}) passe de {from.Id} à {to.Id}");
        }

        private static void Place(Character character, ZoneMap map, GridPoint cell)
        {
            character.MapId = map.Id;
            character.CellX = cell.X;
            character.CellY = cell.Y;
        }

        // ---- Paths in time (as the client's PathPlayback) ----

        private static long EndMs(Session session) => session.Path.StartTimeMs + MovementRules.TotalDurationMs(session.Offsets);

        /// <summary>Last cell reached at now.</summary>
        private GridPoint CellAt(Session session, long now)
        {
            EntityPathStarted path = session.Path;
            if (path == null)
            {
                lock (_state.Sync) return new GridPoint(session.Character.CellX, session.Character.CellY);
            }
            int reached = MovementRules.CountReached(session.Offsets, now - path.StartTimeMs);
            return reached == 0 ? path.Start : path.Steps[reached - 1];
        }

        /// <summary>The cell a new path starts from and when: the next cell of the current path, or here and now.</summary>
        private void NextOrigin(Session session, long now, out GridPoint origin, out long startMs)
        {
            EntityPathStarted path = session.Path;
            int reached = path == null ? 0 : MovementRules.CountReached(session.Offsets, now - path.StartTimeMs);
            if (path == null || reached >= path.Steps.Length)
            {
                origin = CellAt(session, now);
                startMs = now;
                return;
            }
            origin = path.Steps[reached];
            startMs = path.StartTimeMs + session.Offsets[reached];
        }

        private EntityInfo[] Others(string mapId, Session except, long now)
        {
            var list = new List<EntityInfo>();
            foreach (Session other in _sessions.Values)
                if (other != except && other.MapId == mapId)
                {
                    GridPoint cell = CellAt(other, now);
                    lock (_state.Sync) list.Add(ZoneWorld.Entity(other.Character, cell));
                }
            return list.ToArray();
        }

        /// <summary>Paths still running on the map, the mover's own left out.</summary>
        private EntityPathStarted[] Paths(string mapId, Session except, long now)
        {
            var list = new List<EntityPathStarted>();
            foreach (Session other in _sessions.Values)
                if (other != except && other.MapId == mapId && other.Path != null && now < EndMs(other))
                    list.Add(other.Path);
            return list.ToArray();
        }

        // ---- Sending ----

        private void Send<T>(NetPeer peer, Opcode opcode, T message)
        {
            OpcodeInfo info = Opcodes.Get(opcode);
            DeliveryMethod method = info.Delivery switch
            {
                DeliveryKind.Unreliable => DeliveryMethod.Unreliable,
                DeliveryKind.Sequenced => DeliveryMethod.Sequenced,
                _ => DeliveryMethod.ReliableOrdered,
            };
            peer.Send(Envelope.Write(_writer, opcode, message), info.Channel, method);
        }

        private void Broadcast<T>(string mapId, Session except, Opcode opcode, T message)
        {
            foreach (Session other in _sessions.Values)
                if (other != except && other.MapId == mapId)
                    Send(other.Peer, opcode, message);
        }

        /// <summary>Server time, Unix ms: the clock of ServerTimeMs and of the paths.</summary>
        private static long NowMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        private static void Log(string line) => Console.WriteLine(line);
    }
}
