/*
 * Tests the account API client against a scripted HTTP transport and an in-memory secret store,
 * with the clock fixed through a delegate. Login saves the refresh token, and later calls carry
 * the access token as a bearer. A token near expiry or a 401 triggers a refresh. A refused refresh
 * clears the session, wipes the stored token and raises SessionExpired. Failures surface as
 * ApiException with a kind, a transient flag and per-field validation messages. Replies are queued
 * in the order the client must send its requests, so an unexpected extra request hits an empty
 * queue and throws.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Peltedex.Client.Net;
using Xunit;

namespace Peltedex.Client.Tests.Net
{
    public sealed class AuthApiClientTests
    {
        /// <summary>
        /// Fixed instant returned by the clock delegate, so expiry decisions do not depend on real
        /// time.
        /// </summary>
        static readonly DateTimeOffset Now = new DateTimeOffset(2026, 1, 1, 12, 0, 0, TimeSpan.Zero);

        /// <summary>
        /// Builds a token response body whose refresh token expires 30 days after the access token.
        /// </summary>
        static string Tokens(string access, string refresh, DateTimeOffset expires) =>
            "{\"accountId\":7,\"accessToken\":\"" + access + "\",\"accessTokenExpiresAt\":\"" + expires.ToString("o") +
            "\",\"refreshToken\":\"" + refresh + "\",\"refreshTokenExpiresAt\":\"" + expires.AddDays(30).ToString("o") + "\"}";

        [Fact]
        public async Task Login_stores_the_refresh_token_and_authorizes_later_calls()
        {
            var http = new ScriptedTransport();
            var secrets = new MemorySecrets();
            // This base URL ends in a slash and the other tests' do not; both yield routes without
            // a doubled slash.
            var api = new AuthApiClient(http, "http://127.0.0.1:1/", 5, secrets, () => Now);
            http.Reply(200, Tokens("a1", "r1", Now.AddMinutes(15)));
            http.Reply(200, "[{\"id\":3,\"name\":\"Ondine\",\"classId\":\"mage\",\"level\":2}]");

            await api.LoginAsync("ana@exemple.fr", "secret-secret", CancellationToken.None);
            List<CharacterSummary> characters = await api.ListCharactersAsync(CancellationToken.None);

            Assert.Equal("POST http://127.0.0.1:1/auth/login", http.Sent[0].Method + " " + http.Sent[0].Url);
            Assert.Contains("\"email\":\"ana@exemple.fr\"", http.Sent[0].JsonBody);
            // Sent[1] is the character list request, authorized with the access token that login
            // returned.
            Assert.Equal("a1", http.Sent[1].BearerToken);
            Assert.Equal("Ondine", Assert.Single(characters).Name);
            Assert.True(secrets.TryLoad(AuthApiClient.RefreshTokenKey, out string stored));
            Assert.Equal("r1", stored);
        }

        [Fact]
        public async Task A_token_close_to_expiry_is_refreshed_before_the_call()
        {
            var http = new ScriptedTransport();
            var secrets = new MemorySecrets();
            var api = new AuthApiClient(http, "http://127.0.0.1:1", 5, secrets, () => Now);
            // The access token expires 20 seconds after the fixed now, which the client treats as
            // too close. It refreshes before listing.
            http.Reply(200, Tokens("a1", "r1", Now.AddSeconds(20)));
            http.Reply(200, Tokens("a2", "r2", Now.AddMinutes(15)));
            http.Reply(200, "[]");

            await api.LoginAsync("ana@exemple.fr", "secret-secret", CancellationToken.None);
            await api.ListCharactersAsync(CancellationToken.None);

            // The refresh request sits between login and the list call and sends the stored
            // refresh token.
            Assert.EndsWith("/auth/refresh", http.Sent[1].Url);
            Assert.Contains("\"refreshToken\":\"r1\"", http.Sent[1].JsonBody);
            Assert.Equal("a2", http.Sent[2].BearerToken);
            secrets.TryLoad(AuthApiClient.RefreshTokenKey, out string stored);
            // The rotated refresh token replaces the old one in the store.
            Assert.Equal("r2", stored);
        }

        [Fact]
        public async Task A_401_refreshes_once_and_retries_once()
        {
            var http = new ScriptedTransport();
            var api = new AuthApiClient(http, "http://127.0.0.1:1", 5, new MemorySecrets(), () => Now);
            http.Reply(200, Tokens("a1", "r1", Now.AddMinutes(15)));
            // The delete gets a 401, so the client refreshes and retries the same route once with
            // the new token; the 204 with an empty body counts as success.
            http.Reply(401, "{\"code\":\"auth.expired\"}");
            http.Reply(200, Tokens("a2", "r2", Now.AddMinutes(15)));
            http.Reply(204, "");

            await api.LoginAsync("ana@exemple.fr", "secret-secret", CancellationToken.None);
            await api.DeleteCharacterAsync(3, CancellationToken.None);

            // Routes are compared by path only, which pins the order: login, delete, refresh,
            // delete.
            Assert.Equal(new[] { "/auth/login", "/characters/3", "/auth/refresh", "/characters/3" }, http.Routes());
            Assert.Equal("a2", http.Sent[3].BearerToken);
        }

        [Fact]
        public async Task A_refused_refresh_clears_the_session_and_raises_SessionExpired()
        {
            var http = new ScriptedTransport();
            var secrets = new MemorySecrets();
            var api = new AuthApiClient(http, "http://127.0.0.1:1", 5, secrets, () => Now);
            bool expired = false;
            api.SessionExpired += () => expired = true;
            // A 5-second lifetime forces a refresh at the first call, and the queued 401 refuses
            // it.
            http.Reply(200, Tokens("a1", "r1", Now.AddSeconds(5)));
            http.Reply(401, "{\"code\":\"auth.invalid_refresh_token\"}");

            await api.LoginAsync("ana@exemple.fr", "secret-secret", CancellationToken.None);
            // The refused refresh reaches the caller as an ApiException flagged IsSessionLost.
            ApiException error = await Assert.ThrowsAsync<ApiException>(() => api.ListCharactersAsync(CancellationToken.None));

            Assert.True(error.IsSessionLost);
            Assert.True(expired);
            Assert.False(api.IsSignedIn);
            Assert.False(secrets.TryLoad(AuthApiClient.RefreshTokenKey, out _));
        }

        [Fact]
        public async Task Restore_without_a_stored_token_makes_no_call_and_a_refused_token_is_wiped()
        {
            var http = new ScriptedTransport();
            var secrets = new MemorySecrets();
            var api = new AuthApiClient(http, "http://127.0.0.1:1", 5, secrets, () => Now);

            // With nothing stored, restore returns false without sending any request.
            Assert.False(await api.TryRestoreSessionAsync(CancellationToken.None));
            Assert.Empty(http.Sent);

            secrets.Save(AuthApiClient.RefreshTokenKey, "old");
            // A refused stored token makes restore return false, and the token is deleted.
            http.Reply(401, "{\"code\":\"auth.invalid_refresh_token\"}");
            Assert.False(await api.TryRestoreSessionAsync(CancellationToken.None));
            Assert.False(secrets.TryLoad(AuthApiClient.RefreshTokenKey, out _));
        }

        [Fact]
        public async Task Restore_rethrows_a_transient_failure_and_keeps_the_token()
        {
            var http = new ScriptedTransport();
            var secrets = new MemorySecrets();
            secrets.Save(AuthApiClient.RefreshTokenKey, "r1");
            var api = new AuthApiClient(http, "http://127.0.0.1:1", 5, secrets, () => Now);
            // A transport-level failure is queued rather than an HTTP status: outcome
            // NetworkError, status 0 and no body.
            http.Enqueue(new HttpReply(TransportOutcome.NetworkError, 0, null, "refused"));

            // Unlike a refused token, a network failure is rethrown from restore, and the stored
            // token stays because it was never rejected.
            ApiException error = await Assert.ThrowsAsync<ApiException>(() => api.TryRestoreSessionAsync(CancellationToken.None));

            Assert.Equal(ApiFailureKind.Network, error.Kind);
            Assert.True(error.IsTransient);
            Assert.True(secrets.TryLoad(AuthApiClient.RefreshTokenKey, out _));
        }

        [Fact]
        public async Task Validation_problems_surface_field_by_field()
        {
            var http = new ScriptedTransport();
            var api = new AuthApiClient(http, "http://127.0.0.1:1", 5, new MemorySecrets(), () => Now);
            // Validation body whose errors map holds field names, each with an array of messages.
            http.Reply(400, "{\"title\":\"Invalide\",\"errors\":{\"Password\":[\"Trop court.\"]}}");

            ApiException error = await Assert.ThrowsAsync<ApiException>(() => api.RegisterAsync("ana@exemple.fr", "x", CancellationToken.None));

            Assert.Equal(400, error.HttpStatus);
            // The lookup by "password" finds the "Password" key, so field names match without
            // regard to case.
            Assert.Equal("Trop court.", error.FirstValidationMessage("password"));
        }
    }

    /// <summary>Test transport: answers the scripted replies in order and records each request.</summary>
    sealed class ScriptedTransport : IHttpTransport
    {
        /// <summary>
        /// Replies are consumed first in, first out, one per SendAsync. An empty queue makes
        /// Dequeue throw.
        /// </summary>
        readonly Queue<HttpReply> _replies = new Queue<HttpReply>();

        /// <summary>
        /// Each request is recorded before its reply is taken, so it appears here even when the
        /// dequeue throws.
        /// </summary>
        public List<HttpRequestData> Sent { get; } = new List<HttpRequestData>();

        public void Reply(long status, string body) => Enqueue(new HttpReply(TransportOutcome.Completed, status, body, null));

        public void Enqueue(HttpReply reply) => _replies.Enqueue(reply);

        /// <summary>
        /// Reduces each recorded URL to its path, dropping the scheme, host and port.
        /// </summary>
        public string[] Routes() => Sent.ConvertAll(r => new Uri(r.Url).AbsolutePath).ToArray();

        public Task<HttpReply> SendAsync(HttpRequestData request, CancellationToken cancellationToken)
        {
            Sent.Add(request);
            // Completes synchronously with no real I/O.
            return Task.FromResult(_replies.Dequeue());
        }
    }

    /// <summary>
    /// In-memory store: Save always reports success, and deleting a missing key does nothing.
    /// </summary>
    sealed class MemorySecrets : ISecretStore
    {
        readonly Dictionary<string, string> _values = new Dictionary<string, string>();

        public string ProtectionName => "mémoire";

        public bool TryLoad(string key, out string value) => _values.TryGetValue(key, out value);

        public bool Save(string key, string value)
        {
            // Indexer assignment overwrites, so saving a rotated token replaces the old value.
            _values[key] = value;
            return true;
        }

        public void Delete(string key) => _values.Remove(key);
    }
}
