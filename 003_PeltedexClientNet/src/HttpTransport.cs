using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

namespace Peltedex.Client.Net
{
    /// <summary>Requête HTTP sortante, indépendante de l'implémentation.</summary>
    public sealed class HttpRequestData
    {
        public HttpRequestData(string method, string url, string jsonBody, string bearerToken, int timeoutSeconds)
        {
            Method = method;
            Url = url;
            JsonBody = jsonBody;
            BearerToken = bearerToken;
            TimeoutSeconds = timeoutSeconds;
        }

        /// <summary>Verbe HTTP (GET, POST, DELETE…).</summary>
        public string Method { get; }

        /// <summary>URL absolue.</summary>
        public string Url { get; }

        /// <summary>Charge utile JSON, null si la requête n'en a pas.</summary>
        public string JsonBody { get; }

        /// <summary>Jeton d'accès Bearer, null pour les routes anonymes.</summary>
        public string BearerToken { get; }

        /// <summary>
        /// Durée maximale d'un appel HTTP, en secondes.
        /// </summary>
        public int TimeoutSeconds { get; }
    }

    /// <summary>Réponse brute du transport, avant toute interprétation de code ou de domaine.</summary>
    public sealed class HttpReply
    {
        public HttpReply(TransportOutcome outcome, long statusCode, string body, string error)
        {
            Outcome = outcome;
            StatusCode = statusCode;
            // Null body and error become empty strings, so consumers never null-check them.
            Body = body ?? string.Empty;
            Error = error ?? string.Empty;
        }

        /// <summary>Issue de l'appel. <see cref="TransportOutcome.Completed"/> quel que soit le code HTTP.</summary>
        public TransportOutcome Outcome { get; }

        /// <summary>Code de statut ; <c>0</c> si l'appel n'a pas abouti.</summary>
        public long StatusCode { get; }

        /// <summary>Corps de la réponse.</summary>
        public string Body { get; }

        /// <summary>Description de l'échec de transport ; vide en cas de succès.</summary>
        public string Error { get; }
    }

    /// <summary>
    /// Transport HTTP basé sur <see cref="UnityWebRequest"/>.
    ///
    /// Transport par défaut, hors loopback (voir <see cref="HttpTransportFactory"/>).
    /// </summary>
    public sealed class UnityWebRequestTransport : IHttpTransport
    {
        /// <inheritdoc />
        /// <remarks>
        /// Les échecs de réseau, les délais et l'annulation passent par <see cref="HttpReply"/>,
        /// pas par une exception.
        /// </remarks>
        public Task<HttpReply> SendAsync(HttpRequestData request, CancellationToken cancellationToken)
        {
            if (request == null)
                throw new ArgumentNullException(nameof(request));

            if (cancellationToken.IsCancellationRequested)
                return Task.FromResult(new HttpReply(TransportOutcome.Canceled, 0, null, "annulée"));

            var web = new UnityWebRequest(request.Url, request.Method);
            web.downloadHandler = new DownloadHandlerBuffer();
            // UnityWebRequest treats 0 as no timeout, so a 0 here means an unbounded request.
            web.timeout = request.TimeoutSeconds;
            web.SetRequestHeader("Accept", "application/json");
            if (request.JsonBody != null)
            {
                web.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(request.JsonBody));
                web.SetRequestHeader("Content-Type", "application/json");
            }
            if (!string.IsNullOrEmpty(request.BearerToken))
                web.SetRequestHeader("Authorization", "Bearer " + request.BearerToken);

            var completion = new TaskCompletionSource<HttpReply>();
            // Cancellation aborts the request; completion still fires and ToReply maps it to
            // Canceled.
            CancellationTokenRegistration registration = cancellationToken.Register(() =>
            {
                if (!web.isDone)
                    web.Abort();
            });

            web.SendWebRequest().completed += _ =>
            {
                // The registration is disposed before web is disposed so the callback cannot Abort
                // a disposed request.
                registration.Dispose();
                try
                {
                    // TrySet tolerates a second completion and keeps the task from faulting twice.
                    completion.TrySetResult(ToReply(web, cancellationToken));
                }
                catch (Exception error)
                {
                    completion.TrySetException(error);
                }
                finally
                {
                    // Disposed after ToReply has read the body and error.
                    web.Dispose();
                }
            };

            return completion.Task;
        }

        private static HttpReply ToReply(UnityWebRequest web, CancellationToken cancellationToken)
        {
            string body = web.downloadHandler != null ? web.downloadHandler.text : string.Empty;
            string error = web.error ?? string.Empty;

            // Diagnostic : aucune info ne remontait sans les logs adb, qui ne répondent souvent pas
            // non plus — on trace dans la console Unity, donc visible dans Player.log même en Release.
            UnityEngine.Debug.Log(
                $"[Arkös] HTTP {web.method} {web.url} -> résultat={web.result}, code={web.responseCode}, erreur='{error}', taille={body.Length}");

            // Un code HTTP d'échec (4xx/5xx) est un <b>succès de transport</b> : la réponse a
            // atteint l'API, la décision revient à la couche appelante.
            if (web.result == UnityWebRequest.Result.Success
                || web.result == UnityWebRequest.Result.ProtocolError)
                return new HttpReply(TransportOutcome.Completed, web.responseCode, body, error);

            // Checked after the success cases, so a reply that completed before cancellation is
            // still returned.
            if (cancellationToken.IsCancellationRequested)
                return new HttpReply(TransportOutcome.Canceled, 0, null, error);

            // Le résultat ne distingue pas le délai dépassé : on le reconnaît au message d'erreur.
            TransportOutcome outcome = error.IndexOf("timeout", StringComparison.OrdinalIgnoreCase) >= 0
                                    || error.IndexOf("timed out", StringComparison.OrdinalIgnoreCase) >= 0
                ? TransportOutcome.Timeout
                : TransportOutcome.NetworkError;
            return new HttpReply(outcome, 0, null, error);
        }
    }
}
