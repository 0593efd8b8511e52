/*
 * Drives ZoneSessionController through fakes so that no socket or timer is used. Create wires in
 * FakeTickets as the ticket source and a factory that makes one FakeZoneClient per connection
 * attempt, tells it its attempt index and keeps it in _clients. The delay callback records each
 * requested wait and returns at once, so backoff can be checked without waiting. Each fact scripts
 * what the server does on Connect, runs RunAsync, and bounds every await with a five-second
 * WaitAsync so that a hung session fails the test instead of blocking it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Peltedex.Client.Core;
using Peltedex.Client.Net;
using MMO.Shared.Protocol;
using Xunit;

namespace Peltedex.Client.Tests.Core
{
    public sealed class ZoneSessionControllerTests
    {
        /// <summary>
        /// One entry per call of the factory, in order, so the count is the number of connection
        /// attempts.
        /// </summary>
        readonly List<FakeZoneClient> _clients = new List<FakeZoneClient>();
        /// <summary>
        /// Waits asked for between attempts, in order.
        /// </summary>
        readonly List<TimeSpan> _delays = new List<TimeSpan>();
        /// <summary>
        /// Written from the session's task through StatusChanged, so entries are added under a lock
        /// on the list.
        /// </summary>
        readonly List<ZoneSessionStatus> _statuses = new List<ZoneSessionStatus>();

        ZoneSessionController Create(FakeTickets tickets, Action<FakeZoneClient, int> onConnect, int initialAttempts = 3)
        {
            var session = new ZoneSessionController(tickets, () =>
            {
                var client = new FakeZoneClient();
                // Read before the Add, so the first client gets 0, the second gets 1, and so on.
                int attempt = _clients.Count;
                client.OnConnect = c => onConnect(c, attempt);
                _clients.Add(client);
                return client;
            }, new ZoneSessionSettings { MaxInitialAttempts = initialAttempts, MaxReconnectAttempts = 2 }, (span, ct) =>
            {
                _delays.Add(span);
                return Task.CompletedTask;
            });
            session.StatusChanged += s => { lock (_statuses) _statuses.Add(s); };
            return session;
        }

        [Fact]
        public async Task Joins_the_world_with_the_ticket_sends_moves_and_leaves_cleanly()
        {
            var joined = new TaskCompletionSource<bool>();
            // Every connect joins the world at once, from inside Connect.
            var session = Create(new FakeTickets(), (client, attempt) => client.Join());
            session.WorldJoined += _ => joined.TrySetResult(true);

            Task run = session.RunAsync(42);
            await joined.Task.WaitAsync(TimeSpan.FromSeconds(5));

            Assert.Equal(ZonePhase.InWorld, session.Status.Phase);
            // The ticket text comes from FakeTickets, which appends the character id: 42 gives
            // ticket-42.
            Assert.Equal(("127.0.0.1", 7777, "ticket-42", "hash"), _clients[0].Connected);
            Assert.True(session.RequestMove(3, 4, out uint sequence));
            // The first move of a session is numbered 1, and the client receives that same number.
            Assert.Equal(1u, sequence);
            Assert.Equal((3, 4, 1u), _clients[0].Moves[0]);

            session.Leave();
            await run.WaitAsync(TimeSpan.FromSeconds(5));
            Assert.Equal(ZonePhase.Closed, session.Status.Phase);
            // Once the session has left, moves are refused.
            Assert.False(session.RequestMove(1, 1, out _));
        }

        [Fact]
        public async Task A_lost_link_after_joining_reconnects_with_a_new_ticket()
        {
            var tickets = new FakeTickets();
            var rejoined = new TaskCompletionSource<bool>();
            // Attempt 0 joins and then drops the link as ConnectionLost; attempt 1 only joins, so
            // the session ends up back in the world.
            var session = Create(tickets, (client, attempt) =>
            {
                client.Join();
                if (attempt == 0)
                {
                    client.Close(NetworkFailureKind.ConnectionLost, default);
                }
            });
            // Only the second join completes the wait; the first join also raises WorldJoined,
            // while _clients still holds one client.
            session.WorldJoined += _ => { if (_clients.Count == 2) rejoined.TrySetResult(true); };

            Task run = session.RunAsync(42);
            await rejoined.Task.WaitAsync(TimeSpan.FromSeconds(5));
            session.Leave();
            await run.WaitAsync(TimeSpan.FromSeconds(5));

            // One ticket for the first join and a new one for the reconnect.
            Assert.Equal(2, tickets.Issued);
            // Exactly one wait, of one second, comes before the reconnect.
            Assert.Equal(new[] { TimeSpan.FromSeconds(1) }, _delays);
            Assert.Contains(_statuses, s => s.Phase == ZonePhase.Reconnecting && s.Message == "Connexion au serveur perdue.");
            // The client whose link was lost has been disposed by the session.
            Assert.True(_clients[0].Disposed);
        }

        [Fact]
        public async Task A_protocol_refusal_is_fatal_and_asks_for_an_update()
        {
            // Every connect is refused for a protocol mismatch.
            var session = Create(new FakeTickets(), (client, attempt) => client.Close(NetworkFailureKind.Rejected, HandshakeRejectReason.ProtocolMismatch));

            await session.RunAsync(42).WaitAsync(TimeSpan.FromSeconds(5));

            Assert.Equal(ZonePhase.Failed, session.Status.Phase);
            Assert.Equal(UserMessages.UpdateRequired, session.Status.Message);
            // One client only: this refusal is not retried.
            Assert.Single(_clients);
        }

        [Fact]
        public async Task Initial_attempts_run_out_with_growing_waits()
        {
            // Every attempt times out before joining.
            var session = Create(new FakeTickets(), (client, attempt) => client.Close(NetworkFailureKind.ConnectTimeout, default), initialAttempts: 3);

            await session.RunAsync(42).WaitAsync(TimeSpan.FromSeconds(5));

            Assert.Equal(3, _clients.Count);
            // Three attempts with two waits between them, 1 s and then 2 s; no wait follows the
            // last attempt.
            Assert.Equal(new[] { TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2) }, _delays);
            Assert.Equal(ZonePhase.Failed, session.Status.Phase);
            Assert.Equal("Impossible de joindre le serveur de jeu.", session.Status.Message);
        }

        [Fact]
        public async Task A_lost_session_or_an_old_protocol_in_the_ticket_stops_before_connecting()
        {
            // The ticket request fails with 401 client.not_signed_in, so no connection is made.
            var lost = Create(new FakeTickets { Error = new ApiException(ApiFailureKind.Http, 401, "client.not_signed_in", "", "", null) }, (c, a) => { });
            await lost.RunAsync(1).WaitAsync(TimeSpan.FromSeconds(5));
            Assert.True(lost.Status.SessionExpired);
            Assert.Equal(ZonePhase.Failed, lost.Status.Phase);

            // FakeTickets reports 37 by default; a ticket that names 36 is refused before any
            // client is made.
            var old = Create(new FakeTickets { ProtocolVersion = 36 }, (c, a) => { });
            await old.RunAsync(1).WaitAsync(TimeSpan.FromSeconds(5));
            Assert.Equal(UserMessages.UpdateRequired, old.Status.Message);
            // _clients is shared by both sessions in this fact, so an empty list shows that
            // neither of them connected.
            Assert.Empty(_clients);
        }

        [Fact]
        public async Task A_busy_account_is_retried()
        {
            // Every ticket request fails with 409 session.active.
            var tickets = new FakeTickets { Error = new ApiException(ApiFailureKind.Http, 409, "session.active", "", "", null) };
            var session = Create(tickets, (c, a) => { }, initialAttempts: 2);

            await session.RunAsync(1).WaitAsync(TimeSpan.FromSeconds(5));

            // With two initial attempts the ticket is asked for twice, then the session fails.
            Assert.Equal(2, tickets.Issued);
            Assert.Equal(ZonePhase.Failed, session.Status.Phase);
        }
    }

    sealed class FakeTickets : IZoneTicketSource
    {
        /// <summary>
        /// Counts every call, including calls that fail.
        /// </summary>
        public int Issued;
        public int ProtocolVersion = 37;
        /// <summary>
        /// When set, every call faults with it instead of issuing a ticket.
        /// </summary>
        public ApiException Error;

        public Task<ZoneTicket> IssueTicketAsync(long characterId, CancellationToken cancellationToken)
        {
            Issued++;
            if (Error != null)
            {
                // Returned as a faulted task rather than thrown, so the error appears where the
                // session awaits the call.
                return Task.FromException<ZoneTicket>(Error);
            }
            return Task.FromResult(new ZoneTicket
            {
                Ticket = "ticket-" + characterId,
                Host = "127.0.0.1",
                Port = 7777,
                ProtocolVersion = ProtocolVersion,
                GameDataHash = "hash",
            });
        }
    }

    /// <summary>Test connection: the test decides what the server does on Connect.</summary>
    sealed class FakeZoneClient : INetworkClient
    {
        /// <summary>
        /// Run synchronously inside Connect, so any Join or Close it does raises its events before
        /// Connect returns.
        /// </summary>
        public Action<FakeZoneClient> OnConnect;
        public (string, int, string, string) Connected;
        public readonly List<(int, int, uint)> Moves = new List<(int, int, uint)>();
        public bool Disposed;
        /// <summary>
        /// Set by Join so that a later Close reports whether the link was lost after entering the
        /// world, in the last argument of NetworkDisconnect.
        /// </summary>
        bool _inWorld;

        public ConnectionPhase Phase { get; private set; }
        /// <summary>
        /// Fixed at zero; of the events below only WorldJoined and Closed are ever raised.
        /// </summary>
        public TimeSpan LastRtt => TimeSpan.Zero;
        public event Action<ConnectionPhase> PhaseChanged;
        public event Action<HandshakeAccepted> Accepted;
        public event Action<WorldEntered> WorldJoined;
        public event Action<EntityInfo> EntityAppeared;
        public event Action<long> EntityDisappeared;
        public event Action<MapChanged> MapSwitched;
        public event Action<EntityPathStarted> PathStarted;
        public event Action<MoveRejected> MoveRefused;
        public event Action<long, double, long> ClockSampled;
        public event Action<NetworkDisconnect> Closed;

        public void Join()
        {
            _inWorld = true;
            Phase = ConnectionPhase.InWorld;
            WorldJoined?.Invoke(new WorldEntered());
        }

        public void Close(NetworkFailureKind kind, HandshakeRejectReason reason)
        {
            Phase = ConnectionPhase.Disconnected;
            Closed?.Invoke(new NetworkDisconnect(kind, reason, kind.ToString(), _inWorld));
        }

        public void Connect(string host, int port, string ticket, string gameDataHash)
        {
            Connected = (host, port, ticket, gameDataHash);
            OnConnect(this);
        }

        /// <summary>
        /// Does nothing, because every event is raised from Connect or from calls the test makes.
        /// </summary>
        public void Tick()
        {
        }

        /// <summary>
        /// A close asked for through the interface is reported as UserRequested.
        /// </summary>
        void INetworkClient.Close() => Close(NetworkFailureKind.UserRequested, default);

        /// <summary>
        /// Records the move and always reports it as sent.
        /// </summary>
        public bool SendMoveRequest(int targetX, int targetY, uint sequence)
        {
            Moves.Add((targetX, targetY, sequence));
            return true;
        }

        /// <summary>
        /// Only records the call, so tests can check that the session disposed it.
        /// </summary>
        public void Dispose() => Disposed = true;
    }
}
