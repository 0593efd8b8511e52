/*
 * Sends a feedback kind with its text and client information, and raises FeedbackAnswered with the
 * server's result.
 */
namespace Peltedex.Client.Net
{
    using System;
    using MMO.Shared.Protocol;

    /// <summary>Suggestions et signalements des comptes actifs.</summary>
    public interface IFeedbackNetwork
    {
        event Action<FeedbackResult> FeedbackAnswered;

        bool SendFeedback(FeedbackKind kind, string text, string clientInfo);
    }
}
