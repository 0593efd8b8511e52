// Stand-in for the game server's zone server (UDP), the players' feedback: a plain replacement that lets the client run; not the real server.
using System;
using LiteNetLib;
using MMO.Shared.Protocol;

namespace Peltedex.Stubs.GameServer
{
    public sealed partial class ZoneServer
    {
        private const int FeedbackMinLength = 10; // characters of the trimmed text
        private const int FeedbackMaxLength = 2000;
        private const int FeedbackIntervalMs = 30_000; // between two accepted messages of a session

        private sealed partial class Session
        {
            public long LastFeedbackMs = long.MinValue; // when the last accepted message came
        }

        partial void RegisterFeedback() =>
            _dispatcher.Register<FeedbackRequest>(Opcode.FeedbackRequest, OnFeedback);

        /// <summary>Too short or too long first, then too soon after the last accepted one; an accepted message is logged.</summary>
        private void OnFeedback(NetPeer peer, FeedbackRequest request)
        {
            if (!_sessions.TryGetValue(peer.Id, out Session session))
                return;
            string text = (request.Text ?? string.Empty).Trim();
            long now = NowMs();
            long wait = session.LastFeedbackMs == long.MinValue ? 0 : session.LastFeedbackMs + FeedbackIntervalMs - now;
            var result = new FeedbackResult { Accepted = false };
            if (text.Length < FeedbackMinLength)
                result.Reason = FeedbackRejectReason.TooShort;
            else if (text.Length > FeedbackMaxLength)
                result.Reason = FeedbackRejectReason.TooLong;
            else if (wait > 0)
            {
                result.Reason = FeedbackRejectReason.Throttled;
                result.RetryAfterSeconds = (int)((wait + 999) / 1000);
            }
            else
            {
                result.Accepted = true;
                session.LastFeedbackMs = now;
                Log($"avis ({request.Kind}) de {session.Character.Name} (#{session.Character.Id}) : {text} [{request.ClientInfo}]");
            }
            if (!result.Accepted)
                Log($"avis ({request.Kind}) de {session.Character.Name} refusé : {result.Reason}");
            Send(peer, Opcode.FeedbackResult, result);
        }
    }
}
