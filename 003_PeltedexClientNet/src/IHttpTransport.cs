namespace Peltedex.Client.Net
{
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>Transport HTTP minimal, réutilisable en contexte de jeu et en test unitaire.</summary>
    public interface IHttpTransport
    {
        /// <summary>
        /// The token lets a caller abandon a request that is still pending.
        /// </summary>
        Task<HttpReply> SendAsync(HttpRequestData request, CancellationToken cancellationToken);
    }
}
