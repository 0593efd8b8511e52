namespace Peltedex.Client.Net
{
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>Issue brute d'un échange avec le transport HTTP.</summary>
    public enum TransportOutcome
    {
        Completed,
        NetworkError,
        Timeout,
        /// <summary>
        /// Canceled is kept apart from Timeout and NetworkError, so a cancellation is not reported
        /// as a failure.
        /// </summary>
        Canceled
    }

    /// <summary>Source du prochain ticket de zone.</summary>
    public interface IZoneTicketSource
    {
        /// <summary>
        /// A ticket is requested per character id.
        /// </summary>
        Task<ZoneTicket> IssueTicketAsync(long characterId, CancellationToken cancellationToken);
    }
}
