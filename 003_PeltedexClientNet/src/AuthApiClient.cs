using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Peltedex.Client.Net
{
    /// <summary>
    /// Client de l'API HTTP étendue d'Arkös : authentification, personnages, ticket de zone.
    ///
    /// Les personnages listés ici restent une <b>présentation</b> pour l'UI.
    ///
    /// Les appels d'API
    /// sont annulables et bornés en durée : l'UI peut toujours redevenir interactive.
    /// Le jeton d'accès expiré est renouvelé <b>automatiquement et de manière transparente</b> sur
    /// tout appel authentifié ; l'UI ne voit qu'un résultat ou une erreur propre.
    /// </summary>
    public sealed class AuthApiClient : IZoneTicketSource
    {
        /// <summary>Clé du jeton de rafraîchissement dans le stockage sécurisé.</summary>
        public const string RefreshTokenKey = "refresh_token";

        /// <summary>
        /// Marge avant l'expiration du jeton d'accès à partir de laquelle il est renouvelé de
        /// manière proactive (docs/protocole.md §2.2 : 30 s).
        /// </summary>
        private static readonly TimeSpan RefreshMargin = TimeSpan.FromSeconds(30);

        /// <summary>
        /// NullValueHandling.Ignore drops null members, so an unset Appearance or Detail is omitted
        /// from the request body rather than sent as null.
        /// </summary>
        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            // Cohérent avec l'API : charges utiles en camelCase.
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
            NullValueHandling = NullValueHandling.Ignore
        };

        private readonly IHttpTransport _transport;
        private readonly string _baseUrl;
        private readonly int _timeoutSeconds;
        private readonly ISecretStore _secrets;
        private readonly Func<DateTimeOffset> _clock;

        private AuthTokens _tokens;

        // Un seul renouvellement à la fois : plusieurs appels expirés en parallèle ne doivent pas
        // émettre plusieurs rafraîchissements — le serveur les considérerait comme une rejeu et
        // révoquerait toute la famille de jetons (docs/protocole.md §2.2).
        private readonly SemaphoreSlim _refreshGate = new SemaphoreSlim(1, 1);

        /// <param name="baseUrl">
        /// URL racine de l'API.
        /// </param>
        /// <param name="clock">
        /// Horloge (UTC, injectable) pour décider du renouvellement proactif des jetons. L'expiration
        /// du jeton est une durée absolue — pas de dérive d'horloge à compenser (contrairement à la
        /// synchronisation temporelle du ClockSync pour le jeu, protocole.md §0.9).
        /// </param>
        public AuthApiClient(IHttpTransport transport, string baseUrl, int timeoutSeconds,
                             ISecretStore secrets, Func<DateTimeOffset> clock = null)
        {
            _transport = transport ?? throw new ArgumentNullException(nameof(transport));
            _baseUrl = (baseUrl ?? throw new ArgumentNullException(nameof(baseUrl))).TrimEnd('/');
            _timeoutSeconds = timeoutSeconds;
            _secrets = secrets ?? throw new ArgumentNullException(nameof(secrets));
            // Without an injected clock, UTC wall time is used; tests can substitute a fixed one.
            _clock = clock ?? (() => DateTimeOffset.UtcNow);
        }

        /// <summary>
        /// Levé quand le renouvellement échoue de manière terminale (jeton de rafraîchissement
        /// refusé : révoqué, expiré ou rejoué — docs/protocole.md §2.2). La session a déjà été
        /// effacée ; l'UI n'a plus qu'à présenter l'écran de connexion.
        /// </summary>
        public event Action SessionExpired;

        /// <summary>Une session est ouverte localement.</summary>
        public bool IsSignedIn => _tokens != null;

        /// <summary>Identifiant de compte de la session, 0 si aucune n'est ouverte.</summary>
        public long AccountId => _tokens == null ? 0L : _tokens.AccountId;

        /// <summary>
        /// Crée un compte puis ouvre une session (docs/protocole.md §3). Les erreurs de validation
        /// remontent telles quelles dans l'<see cref="ApiException"/> pour l'affichage champ par champ.
        /// </summary>
        public Task RegisterAsync(string email, string password, CancellationToken ct)
        {
            return AuthenticateAsync("/auth/register", email, password, ct);
        }

        /// <summary>Ouvre une session (docs/protocole.md §3).</summary>
        public Task LoginAsync(string email, string password, CancellationToken ct)
        {
            return AuthenticateAsync("/auth/login", email, password, ct);
        }

        /// <summary>
        /// Restaure une session à partir du jeton de rafraîchissement du stockage sécurisé.
        /// Appelé au démarrage : c'est ce qui évite de demander le mot de passe à chaque lancement.
        /// </summary>
        /// <returns>
        /// <c>true</c> si une session valide a été restaurée, <c>false</c> si aucun jeton n'est
        /// stocké ou s'il a été refusé (il est alors effacé — il est terminal de toute façon).
        /// Une erreur transitoire (hors ligne, délai) <b>relève</b> : la session peut être bonne,
        /// voir <see cref="ApiException.IsTransient"/>.
        /// </returns>
        public async Task<bool> TryRestoreSessionAsync(CancellationToken ct)
        {
            // An empty stored token is treated like no token, so no refresh call is made with it.
            if (!_secrets.TryLoad(RefreshTokenKey, out string refreshToken) || string.IsNullOrEmpty(refreshToken))
                return false;
            try
            {
                // Transient errors deliberately escape this try: only a session-lost code wipes
                // the stored token.
                await RefreshWithAsync(refreshToken, ct);
                return true;
            }
            catch (ApiException error) when (error.IsSessionLost)
            {
                ClearSession();
                return false;
            }
        }

        /// <summary>
        /// Ferme la session côté serveur (révoque la famille de jetons, docs/protocole.md §2.2)
        /// puis localement. Le poste est déconnecté même si le serveur refuse ou est injoignable :
        /// le choix échoue vers la sécurité.
        /// </summary>
        public async Task LogoutAsync(CancellationToken ct)
        {
            // In-memory token first, then the stored one, so logout still revokes a session that
            // was never restored in this run.
            string refreshToken = _tokens != null ? _tokens.RefreshToken : null;
            if (string.IsNullOrEmpty(refreshToken))
                _secrets.TryLoad(RefreshTokenKey, out refreshToken);

            // Déconnexion locale d'abord : l'utilisateur ne doit pas attendre le réseau, et un
            // échec de l'appel aval ne doit pas bloquer la sortie (docs/protocole.md §2.2).
            ClearSession();

            if (string.IsNullOrEmpty(refreshToken))
                return;
            try
            {
                // No bearer is sent: logout is authenticated by the refresh token in the body.
                await SendAsync("POST", "/auth/logout",
                    new RefreshRequest { RefreshToken = refreshToken }, null, ct);
            }
            catch (ApiException)
            {
                // Résultat inconnu côté serveur ; au pire le jeton s'éteint à son expiration.
            }
        }

        /// <summary>Liste les personnages du compte (docs/protocole.md §3). Présentation seulement.</summary>
        public Task<List<CharacterSummary>> ListCharactersAsync(CancellationToken ct)
        {
            return AuthorizedAsync<List<CharacterSummary>>("GET", "/characters", null, ct);
        }

        /// <summary>
        /// Crée un personnage (docs/protocole.md §3). Le compte est déduit du jeton d'accès :
        /// rien qui le nomme dans la requête. Les noms refusés remontent dans
        /// <see cref="ApiException.Code"/>.
        /// </summary>
        public Task<CharacterSummary> CreateCharacterAsync(string name, string classId,
                                                           AppearanceDto appearance, CancellationToken ct)
        {
            return AuthorizedAsync<CharacterSummary>("POST", "/characters",
                new CreateCharacterRequest { Name = name, ClassId = classId, Appearance = appearance }, ct);
        }

        /// <summary>Supprime un personnage du compte (docs/protocole.md §3).</summary>
        public async Task DeleteCharacterAsync(long characterId, CancellationToken ct)
        {
            // object as T makes AuthorizedAsync skip deserialization, since a delete may return an
            // empty body.
            await AuthorizedAsync<object>("DELETE", $"/characters/{characterId}", null, ct);
        }

        /// <summary>
        /// Demande un ticket de zone pour un personnage (docs/protocole.md §3, §6.4).
        /// </summary>
        public Task<ZoneTicket> IssueTicketAsync(long characterId, CancellationToken ct)
        {
            // An empty object is sent so the POST carries a "{}" JSON body instead of none.
            return AuthorizedAsync<ZoneTicket>("POST", $"/characters/{characterId}/ticket",
                new object(), ct);
        }

        private async Task AuthenticateAsync(string route, string email, string password, CancellationToken ct)
        {
            string body = await SendAsync("POST", route,
                new CredentialsRequest { Email = email, Password = password }, null, ct);
            // Tokens are applied, and the refresh token persisted, only after a successful parse;
            // a failed login leaves the previous state untouched.
            ApplyTokens(Deserialize<AuthTokens>(body, route));
        }

        private async Task RefreshWithAsync(string refreshToken, CancellationToken ct)
        {
            string body = await SendAsync("POST", "/auth/refresh",
                new RefreshRequest { RefreshToken = refreshToken }, null, ct);
            ApplyTokens(Deserialize<AuthTokens>(body, "/auth/refresh"));
        }

        private void ApplyTokens(AuthTokens tokens)
        {
            // Both tokens must be present; storing a blank refresh token would break the next
            // restore.
            if (tokens == null || string.IsNullOrEmpty(tokens.AccessToken) || string.IsNullOrEmpty(tokens.RefreshToken))
                throw new ApiException(ApiFailureKind.InvalidResponse, 0, null,
                    "Réponse d'authentification incomplète", string.Empty);
            _tokens = tokens;
            // Memory is updated before storage, so a throwing Save still leaves a usable in-memory
            // session.
            _secrets.Save(RefreshTokenKey, tokens.RefreshToken);
        }

        private void ClearSession()
        {
            _tokens = null;
            // Both memory and storage are cleared so a restart cannot resurrect a session ended
            // here.
            _secrets.Delete(RefreshTokenKey);
        }

        /// <summary>
        /// Envoie un appel authentifié en assurant un jeton d'accès valide, et le renouvelle une
        /// fois si le serveur le refuse malgré tout.
        ///
        /// Le 401 rejoué couvre le cas où le jeton expire entre la décision locale d'appeler et la
        /// réception : le serveur fait foi, pas l'horloge du client. Limité à un seul rejeu — un
        /// second 401 est une réponse à un jeton tout juste renouvelé, l'appel d'origine échoue.
        /// </summary>
        private async Task<T> AuthorizedAsync<T>(string method, string route, object body, CancellationToken ct)
        {
            await EnsureFreshAccessTokenAsync(ct);

            // The exact token sent is remembered so the 401 path can tell whether someone else
            // already replaced it.
            string usedAccessToken = _tokens.AccessToken;
            string raw;
            try
            {
                raw = await SendAsync(method, route, body, usedAccessToken, ct);
            }
            catch (ApiException error) when (error.Kind == ApiFailureKind.Http && error.HttpStatus == 401)
            {
                // Un autre appel a pu renouveler le jeton pendant le nôtre : on réutilise alors le
                // nouveau plutôt que d'en consommer un second pour rien.
                await RefreshAfterUnauthorizedAsync(usedAccessToken, ct);
                // A second 401 here is not caught: the retry happens at most once.
                raw = await SendAsync(method, route, body, _tokens.AccessToken, ct);
            }
            // For T == object the raw body is ignored and null is returned.
            return typeof(T) == typeof(object) ? default : Deserialize<T>(raw, route);
        }

        /// <summary>
        /// Renouvelle le jeton d'accès s'il n'est plus utilisable <i>à l'instant où l'appel part</i>
        /// (expiré ou à moins de <see cref="RefreshMargin"/> de l'être).
        /// </summary>
        private async Task EnsureFreshAccessTokenAsync(CancellationToken ct)
        {
            if (_tokens == null)
                throw NotSignedIn();
            if (!NeedsRefresh())
                return;
            // NeedsRefresh is checked again inside the gate, because another caller may have
            // renewed while this one waited.
            await RefreshUnderGateAsync(NeedsRefresh, ct);
        }

        /// <summary>
        /// Renouvelle le jeton refusé par le serveur (401), même s'il n'est pas périmé
        /// localement — le serveur fait foi, pas son horloge. Sans effet si un autre appel l'a
        /// déjà remplacé pendant que celui-ci attendait : son jeton est utilisable, on reprendra
        /// celui-là.
        /// </summary>
        private Task RefreshAfterUnauthorizedAsync(string rejectedAccessToken, CancellationToken ct)
        {
            // Only refreshes if the rejected token is still current; otherwise the newer token is
            // reused without spending a refresh.
            return RefreshUnderGateAsync(() => _tokens != null && _tokens.AccessToken == rejectedAccessToken, ct);
        }

        private bool NeedsRefresh()
        {
            // Example: expiry at 12:00:20 and now 12:00:00 leaves 20 s, under the 30 s margin, so
            // a refresh is required.
            return _tokens == null || _tokens.AccessTokenExpiresAt - _clock() <= RefreshMargin;
        }

        /// <summary>
        /// Renouvelle la session sous porte unique, mais <i>seulement si elle en a encore
        /// besoin</i> une fois la porte franchie.
        ///
        /// Plusieurs appels qui trouvent le jeton expiré réclament le même renouvellement
        /// — le premier passé fait la demande, les autres réutilisent le jeton obtenu, au
        /// lieu de consommer chacun un refresh pour rien.
        /// </summary>
        private async Task RefreshUnderGateAsync(Func<bool> stillNeeded, CancellationToken ct)
        {
            // Waiting respects cancellation; if canceled here the gate was never acquired, so
            // Release is not reached for it.
            await _refreshGate.WaitAsync(ct);
            try
            {
                // The session may have been cleared by a concurrent logout or failed refresh while
                // this caller waited.
                if (_tokens == null)
                    throw NotSignedIn();
                if (!stillNeeded())
                    return;
                try
                {
                    await RefreshWithAsync(_tokens.RefreshToken, ct);
                }
                catch (ApiException error) when (error.IsSessionLost)
                {
                    // Jeton rejoué ou révoqué : terminal (protocole.md §2.2), session morte pour de bon.
                    ClearSession();
                    // Raised while still holding the gate, after the session is cleared; handlers
                    // should not call back into refresh paths synchronously.
                    SessionExpired?.Invoke();
                    // Rethrown so the original caller also fails with the session-lost error.
                    throw;
                }
            }
            finally
            {
                // Released in finally so a failed or canceled refresh never blocks later callers.
                _refreshGate.Release();
            }
        }

        private static ApiException NotSignedIn()
        {
            // Shaped as an HTTP 401 with a session-lost code so callers handle it like a
            // server-side rejection.
            return new ApiException(ApiFailureKind.Http, 401, "client.not_signed_in",
                "Session absente", "Aucune session ouverte.");
        }

        /// <summary>Envoi brut : attend la réponse, puis classe et désérialise l'échec.</summary>
        private async Task<string> SendAsync(string method, string route, object body, string bearer,
                                             CancellationToken ct)
        {
            string json = body != null ? JsonConvert.SerializeObject(body, JsonSettings) : null;
            var request = new HttpRequestData(method, _baseUrl + route, json, bearer, _timeoutSeconds);
            HttpReply reply = await _transport.SendAsync(request, ct);

            switch (reply.Outcome)
            {
                case TransportOutcome.Canceled:
                    // Cancellation surfaces as OperationCanceledException, never as ApiException,
                    // so it bypasses ApiException filters.
                    throw new OperationCanceledException(ct);
                case TransportOutcome.Timeout:
                    throw new ApiException(ApiFailureKind.Timeout, 0, null,
                        "Délai dépassé", $"Pas de réponse de {_baseUrl} ({reply.Error}).");
                case TransportOutcome.NetworkError:
                    throw new ApiException(ApiFailureKind.Network, 0, null,
                        "API injoignable", $"{_baseUrl} : {reply.Error}");
                default:
                    // Only 2xx counts as success; every other completed status, 3xx included,
                    // becomes an ApiException.
                    if (reply.StatusCode >= 200 && reply.StatusCode < 300)
                        return reply.Body;
                    throw ParseProblem(reply);
            }
        }

        private static T Deserialize<T>(string body, string route)
        {
            try
            {
                T value = JsonConvert.DeserializeObject<T>(body, JsonSettings);
                // A JSON body of "null" or an empty body deserializes to null and is reported as
                // an invalid response.
                if (value == null)
                    throw new ApiException(ApiFailureKind.InvalidResponse, 0, null,
                        "Réponse vide", route);
                return value;
            }
            catch (JsonException error)
            {
                throw new ApiException(ApiFailureKind.InvalidResponse, 0, null,
                    "Réponse illisible", $"{route} : {error.Message}");
            }
        }

        /// <summary>
        /// Décode un document d'erreur <c>application/problem+json</c>. Un corps absent ou
        /// illisible ne doit pas masquer l'erreur HTTP : on retombe sur un résumé par code de
        /// statut.
        /// </summary>
        internal static ApiException ParseProblem(HttpReply reply)
        {
            ProblemBody problem = null;
            if (!string.IsNullOrWhiteSpace(reply.Body))
            {
                try
                {
                    // The body may be HTML or plain text from a proxy; a parse failure falls back
                    // to a status-based title.
                    problem = JsonConvert.DeserializeObject<ProblemBody>(reply.Body, JsonSettings);
                }
                catch (JsonException)
                {
                    problem = null;
                }
            }
            string title = problem != null && !string.IsNullOrEmpty(problem.Title)
                ? problem.Title
                : $"Erreur HTTP {reply.StatusCode}";
            string detail = problem != null ? problem.Detail : null;
            // Le champ de niveau supérieur <c>code</c> est repris tel quel s'il est présent.
            return new ApiException(ApiFailureKind.Http, reply.StatusCode, problem?.Code,
                title, detail, problem?.Errors);
        }

        /// <summary>Forme minimale et tolérante d'un <c>ProblemDetails</c> de l'API.</summary>
        private sealed class ProblemBody
        {
            public string Title { get; set; }

            public string Detail { get; set; }

            public string Code { get; set; }

            public Dictionary<string, string[]> Errors { get; set; }
        }
    }
}
