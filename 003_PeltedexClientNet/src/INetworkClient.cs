namespace Peltedex.Client.Net
{
    using System;
    using MMO.Shared.Protocol;

    /// <summary>
    /// Client réseau temps réel : le seul à connaître LiteNetLib.
    /// Le reste du jeu reçoit des événements typés et ne déclare jamais le transport.
    /// </summary>
    public interface INetworkClient : IDisposable
    {
        ConnectionPhase Phase { get; }

        TimeSpan LastRtt { get; }

        event Action<ConnectionPhase> PhaseChanged;
        event Action<HandshakeAccepted> Accepted;
        event Action<WorldEntered> WorldJoined;
        event Action<EntityInfo> EntityAppeared;
        /// <summary>
        /// A disappearance carries only the entity id, not its full info.
        /// </summary>
        event Action<long> EntityDisappeared;
        event Action<MapChanged> MapSwitched;
        event Action<EntityPathStarted> PathStarted;
        event Action<MoveRejected> MoveRefused;
        event Action<long, double, long> ClockSampled;
        event Action<NetworkDisconnect> Closed;

        /// <summary>
        /// Connect returns nothing. A failure to connect arrives through Closed, with a kind such
        /// as ConnectFailed or ConnectTimeout.
        /// </summary>
        void Connect(string host, int port, string ticket, string gameDataHash);
        void Tick();
        void Close();
        bool SendMoveRequest(int targetX, int targetY, uint sequence);
    }
}
