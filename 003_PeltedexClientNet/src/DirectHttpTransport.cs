/*
 * Sends each request through one shared HttpClient with no proxy. Every result becomes an
 * HttpReply instead of an exception. Any HTTP status counts as Completed. Cancellation by the
 * caller gives Canceled, the per-request timer gives Timeout, and HttpRequestException gives
 * NetworkError. HttpTransportFactory uses this class for loopback base URLs.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Peltedex.Client.Net
{
    /// <summary>
    /// Transport basé sur <see cref="HttpClient"/>, sans proxy du système d'exploitation.
    /// Utilisé pour les URL de loopback (voir <see cref="HttpTransportFactory"/>).
    ///
    /// Le HttpClient est partagé et créé une seule fois ; la durée de chaque appel est bornée
    /// par la requête, pas par le client.
    /// </summary>
    public sealed class DirectHttpTransport : IHttpTransport
    {
        private static readonly HttpClient Client;

        /// <summary>
        /// Runs once, so every instance shares the same handler and connection pool.
        /// </summary>
        static DirectHttpTransport()
        {
            var classicHandler = new HttpClientHandler();
            classicHandler.UseProxy = false;
            var client = new HttpClient(classicHandler);
            // The client's own timeout is disabled so that the only limit is the per-request
            // linked token built from TimeoutSeconds.
            client.Timeout = Timeout.InfiniteTimeSpan;
            Client = client;
        }

        public async Task<HttpReply> SendAsync(HttpRequestData request, CancellationToken cancellationToken)
        {
            if (request == null)
                throw new ArgumentNullException(nameof(request));

            // An already cancelled token returns without building or sending anything.
            if (cancellationToken.IsCancellationRequested)
                return new HttpReply(TransportOutcome.Canceled, 0, null, "annulée");

            // TimeoutSeconds of 0 or below is raised to 1 s, so a 0 still produces a bounded call
            // rather than an immediate or infinite one.
            using (var timeoutSource = new CancellationTokenSource(
                TimeSpan.FromSeconds(Math.Max(1, request.TimeoutSeconds))))
            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutSource.Token))
            using (var message = new HttpRequestMessage(new HttpMethod(request.Method), request.Url))
            {
                message.Headers.Accept.Add(
                    new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

                // Anonymous routes such as login pass a null bearer, so no Authorization header is
                // added.
                if (!string.IsNullOrEmpty(request.BearerToken))
                    message.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", request.BearerToken);
                // GET and DELETE calls from AuthApiClient carry a null body and therefore send no
                // content.
                if (request.JsonBody != null)
                    message.Content = new StringContent(request.JsonBody, Encoding.UTF8, "application/json");

                try
                {
                    using (HttpResponseMessage response = await Client.SendAsync(message, linked.Token))
                    {
                        // The body is read for every status so that 4xx/5xx problem documents
                        // reach the caller for decoding.
                        string responseBody = await response.Content.ReadAsStringAsync();

                        UnityEngine.Debug.Log(
                            $"[Arkös] HTTP {request.Method} {request.Url} (direct, sans proxy) -> code={(int)response.StatusCode}, taille={responseBody.Length}");

                        return new HttpReply(TransportOutcome.Completed, (int)response.StatusCode, responseBody, string.Empty);
                    }
                }
                catch (OperationCanceledException)
                {
                    // Both the caller's token and the timer surface as OperationCanceledException.
                    // The caller's token is checked first, so if both fired the result is
                    // Canceled. Otherwise the timer caused it.
                    if (cancellationToken.IsCancellationRequested)
                        return new HttpReply(TransportOutcome.Canceled, 0, null, "annulée");

                    return new HttpReply(TransportOutcome.Timeout, 0, null, "délai dépassé");
                }
                catch (HttpRequestException ex)
                {
                    UnityEngine.Debug.Log(
                        $"[Arkös] HTTP {request.Method} {request.Url} (direct, sans proxy) -> erreur réseau : {ex.Message}");
                    return new HttpReply(TransportOutcome.NetworkError, 0, null, ex.Message);
                }
            }
        }
    }
}
