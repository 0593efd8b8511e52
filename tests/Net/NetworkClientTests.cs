/*
 * Runs the UDP network client against a LiteNetLib zone server on loopback in the same process,
 * processing both sides from one polling loop. Connecting sends a handshake; an accepted ticket
 * leads to WorldJoined and the InWorld phase, and pings produce clock samples. Close, a rejection
 * or a timeout end in a Closed event that carries the failure kind. Malformed datagrams are
 * counted while the phase stays InWorld. The last test calls the message dispatcher directly to
 * check its result codes.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using LiteNetLib;
using MMO.Shared.Net;
using MMO.Shared.Protocol;
using Peltedex.Client.Net;
using Xunit;

namespace Peltedex.Client.Tests.Net
{
    public sealed class NetworkClientTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new class instance per test and disposes it afterwards, so each test
        /// gets a fresh server on a fresh port.
        /// </summary>
        readonly TestZoneServer _server = new TestZoneServer();

        public void Dispose() => _server.Dispose();

        /// <summary>
        /// Ticks the client and polls the server until the condition holds, failing once timeoutMs
        /// passes. A null server lets the timeout test pump the client alone.
        /// </summary>
        static void Pump(NetworkClient client, TestZoneServer server, Func<bool> until, int timeoutMs = 5000)
        {
            var clock = Stopwatch.StartNew();
            while (!until())
            {
                Assert.True(clock.ElapsedMilliseconds < timeoutMs, "délai dépassé");
                client.Tick();
                server?.Poll();
                // A short sleep gives packets time to arrive between polls.
                System.Threading.Thread.Sleep(5);
            }
        }

        [Fact]
        public void Handshake_enters_the_world_then_moves_pings_and_closes()
        {
            using var client = new NetworkClient(TimeSpan.FromSeconds(5));
            WorldEntered entered = null;
            NetworkDisconnect closed = null;
            long serverSample = 0;
            client.WorldJoined += e => entered = e;
            client.Closed += d => closed = d;
            // Only samples with a non-negative round trip are kept; the pump after the move waits
            // for one.
            client.ClockSampled += (server, rtt, local) => { if (rtt >= 0) serverSample = server; };

            client.Connect("127.0.0.1", _server.Port, "bon-ticket", "hash");
            Pump(client, _server, () => entered != null);
            Assert.Equal(ConnectionPhase.InWorld, client.Phase);
            // The handshake carries the client's protocol version and the data hash given to
            // Connect.
            Assert.Equal(37, _server.Handshake.ProtocolVersion);
            Assert.Equal("hash", _server.Handshake.GameDataHash);

            // Arguments are target x, target y and a sequence number; sending succeeds once the
            // client is in the world.
            Assert.True(client.SendMoveRequest(4, 5, 9));
            Pump(client, _server, () => _server.Move != null && serverSample != 0);
            Assert.Equal((4, 5, 9u), (_server.Move.TargetX, _server.Move.TargetY, _server.Move.Sequence));
            // The test server puts its fixed ServerTimeMs in every Pong, so the sample equals it
            // exactly.
            Assert.Equal(TestZoneServer.ServerTimeMs, serverSample);

            client.Close();
            Pump(client, _server, () => closed != null);
            // A user Close is reported as UserRequested and records that the world had been
            // reached.
            Assert.Equal(NetworkFailureKind.UserRequested, closed.Kind);
            Assert.True(closed.WasInWorld);
            // After closing, sends are refused with false.
            Assert.False(client.SendMoveRequest(1, 1, 10));
        }

        [Fact]
        public void A_refused_ticket_closes_with_the_server_reason()
        {
            using var client = new NetworkClient(TimeSpan.FromSeconds(5));
            NetworkDisconnect closed = null;
            client.Closed += d => closed = d;

            client.Connect("127.0.0.1", _server.Port, "mauvais-ticket", "hash");
            Pump(client, _server, () => closed != null);

            Assert.Equal(NetworkFailureKind.Rejected, closed.Kind);
            // The server's reject reason and detail text are passed through to the Closed event.
            Assert.Equal(HandshakeRejectReason.InvalidTicket, closed.RejectReason);
            Assert.Equal("ticket inconnu", closed.Detail);
            Assert.False(closed.WasInWorld);
        }

        [Fact]
        public void Bad_datagrams_are_counted_and_dropped_without_closing()
        {
            using var client = new NetworkClient(TimeSpan.FromSeconds(5));
            bool entered = false;
            client.WorldJoined += _ => entered = true;
            client.Connect("127.0.0.1", _server.Port, "bon-ticket", "hash");
            Pump(client, _server, () => entered);

            // Three bad inputs follow: a single byte, a 0xFFFF header with two more bytes, and a
            // Pong opcode followed by one byte.
            _server.SendRaw(new byte[] { 1 });
            _server.SendRaw(new byte[] { 0xFF, 0xFF, 1, 2 });
            var malformed = new byte[] { 0, 0, 0xFF };
            BitConverter.TryWriteBytes(malformed.AsSpan(0, 2), (ushort)Opcode.Pong);
            _server.SendRaw(malformed);
            // All three count as protocol errors, and the connection stays in the world.
            Pump(client, _server, () => client.ProtocolErrors == 3);

            Assert.Equal(ConnectionPhase.InWorld, client.Phase);
        }

        [Fact]
        public void No_answer_ends_in_a_connect_timeout()
        {
            // A bound UDP socket that never answers, so the handshake gets no reply and the 300 ms
            // connect timeout runs out.
            using var silent = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            using var client = new NetworkClient(TimeSpan.FromMilliseconds(300));
            NetworkDisconnect closed = null;
            client.Closed += d => closed = d;

            client.Connect("127.0.0.1", ((IPEndPoint)silent.Client.LocalEndPoint).Port, "bon-ticket", "hash");
            Pump(client, null, () => closed != null);

            Assert.Equal(NetworkFailureKind.ConnectTimeout, closed.Kind);
            // A second Connect on the same client throws, even after it has closed.
            Assert.Throws<InvalidOperationException>(() => client.Connect("127.0.0.1", 1, "t", "h"));
        }

        [Fact]
        public void The_dispatcher_reports_bad_input_instead_of_throwing()
        {
            // Handlers receive a context (null here) and the decoded message; Register returns the
            // dispatcher, so calls can chain.
            var dispatcher = new MessageDispatcher<object>().Register<Pong>(Opcode.Pong, (_, pong) => { });
            var writer = new ReusableBufferWriter(16);

            // Envelope.Write frames the opcode and payload in the reusable writer, and the out
            // parameter reports the opcode that was read.
            Assert.Equal(DispatchResult.Ok, dispatcher.Dispatch(null, Envelope.Write(writer, Opcode.Pong, new Pong { ServerTimeMs = 5 }), out Opcode opcode));
            Assert.Equal(Opcode.Pong, opcode);
            // Ping has no handler registered on this dispatcher, so it gives UnknownOpcode.
            Assert.Equal(DispatchResult.UnknownOpcode, dispatcher.Dispatch(null, Envelope.Write(writer, Opcode.Ping, new Ping()), out _));
            Assert.Equal(DispatchResult.TooShort, dispatcher.Dispatch(null, new byte[] { 1 }, out _));
            // Registering the same opcode twice throws ArgumentException instead of replacing the
            // handler.
            Assert.Throws<ArgumentException>(() => dispatcher.Register<Pong>(Opcode.Pong, (_, pong) => { }));
        }
    }

    /// <summary>Test peer on loopback: accepts the key, checks the ticket, pushes WorldEntered and answers pings.</summary>
    sealed class TestZoneServer : IDisposable
    {
        /// <summary>
        /// Fixed server clock sent in HandshakeAccepted and in every Pong.
        /// </summary>
        public const long ServerTimeMs = 1_700_000_000_000;
        readonly EventBasedNetListener _listener = new EventBasedNetListener();
        readonly NetManager _manager;
        readonly MessageDispatcher<NetPeer> _dispatcher = new MessageDispatcher<NetPeer>();
        readonly ReusableBufferWriter _writer = new ReusableBufferWriter(256);
        /// <summary>
        /// Set by the handshake handler; SendRaw writes to this peer, so a handshake must come
        /// first.
        /// </summary>
        NetPeer _peer;

        /// <summary>
        /// Public fields set by the handlers so tests can inspect the last handshake and move
        /// request.
        /// </summary>
        public HandshakeRequest Handshake;
        public MoveRequest Move;

        public TestZoneServer()
        {
            // Send takes each message's channel from its opcode info, and that channel must be
            // below this channel count.
            _manager = new NetManager(_listener) { ChannelsCount = 4 };
            // Only connection requests that present the shared protocol key are accepted.
            _listener.ConnectionRequestEvent += request => request.AcceptIfKey(ProtocolInfo.ConnectionKey);
            _listener.NetworkReceiveEvent += (peer, reader, channel, method) =>
            {
                // Each datagram is dispatched with its peer as the context, then the reader is
                // recycled.
                _dispatcher.Dispatch(peer, reader.GetRemainingBytesSpan(), out _);
                reader.Recycle();
            };
            _dispatcher
                .Register<HandshakeRequest>(Opcode.HandshakeRequest, (peer, hello) =>
                {
                    Handshake = hello;
                    _peer = peer;
                    // Any other ticket gets a rejection with a reason and a detail, and no world
                    // entry.
                    if (hello.Ticket != "bon-ticket")
                    {
                        Send(peer, Opcode.HandshakeRejected, new HandshakeRejected { Reason = HandshakeRejectReason.InvalidTicket, Detail = "ticket inconnu" });
                        return;
                    }
                    // Acceptance is followed at once by WorldEntered, which is what the client's
                    // WorldJoined waits for.
                    Send(peer, Opcode.HandshakeAccepted, new HandshakeAccepted { KeepAliveIntervalMs = 50, ServerTimeMs = ServerTimeMs });
                    Send(peer, Opcode.WorldEntered, new WorldEntered());
                })
                .Register<Ping>(Opcode.Ping, (peer, ping) => Send(peer, Opcode.Pong, new Pong { Sequence = ping.Sequence, ClientTimestamp = ping.ClientTimestamp, ServerTimeMs = ServerTimeMs }))
                .Register<MoveRequest>(Opcode.MoveRequest, (peer, move) => Move = move);
            // Binds IPv4 and IPv6 loopback on port 0 so the system picks a free port, which Port
            // reads back.
            _manager.Start(IPAddress.Loopback, IPAddress.IPv6Loopback, 0);
        }

        public int Port => _manager.LocalPort;

        public void Poll() => _manager.PollEvents();

        /// <summary>
        /// Skips Envelope framing so arbitrary bytes reach the client on channel 0.
        /// </summary>
        public void SendRaw(byte[] data) => _peer.Send(data, 0, DeliveryMethod.ReliableOrdered);

        void Send<T>(NetPeer peer, Opcode opcode, T message)
        {
            OpcodeInfo info = Opcodes.Get(opcode);
            peer.Send(Envelope.Write(_writer, opcode, message), info.Channel, DeliveryMethod.ReliableOrdered);
        }

        public void Dispose() => _manager.Stop();
    }
}
