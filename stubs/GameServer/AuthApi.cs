// Stand-in for the game server (auth HTTP API): a plain in-memory replacement that lets the client run; not the real server.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using MMO.Shared.Net;

namespace Peltedex.Stubs.GameServer
{
    /// <summary>
    /// Routes of the auth API the client calls (/auth/*, /characters*). Handlers only check input
    /// and translate to HTTP; the state lives in <see cref="GameState"/>.
    /// </summary>
    public sealed class AuthApi
    {
        public const string GameDataHash = "stand-in";

        private static readonly JsonSerializerOptions Json = new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping // French text stays readable (JSON is never put in HTML)
        };

        // Same meaning as the client's 004_PeltedexClientCore/src/InputValidation.cs.
        private static readonly Regex EmailPattern = new Regex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$", RegexOptions.CultureInvariant);
        private static readonly Regex NamePattern = new Regex(
            @"^[A-Za-zÀ-ÖØ-öø-ÿŒœŸ]+(?:-[A-Za-zÀ-ÖØ-öø-ÿŒœŸ]+)?$", RegexOptions.CultureInvariant);
        private static readonly Regex TripleLetterPattern = new Regex(
            @"(\p{L})\1\1", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        private static readonly Regex ClassIdPattern = new Regex(@"^[a-z][a-z0-9_-]{0,31}$", RegexOptions.CultureInvariant);

        private readonly GameState _state;
        private readonly int _zonePort;

        public AuthApi(GameState state, int zonePort)
        {
            _state = state;
            _zonePort = zonePort;
        }

        public void Map(WebApplication app)
        {
            app.MapPost("/auth/register", Register);
            app.MapPost("/auth/login", Login);
            app.MapPost("/auth/refresh", Refresh);
            app.MapPost("/auth/logout", Logout);
            app.MapGet("/characters", ListCharacters);
            app.MapPost("/characters", CreateCharacter);
            app.MapDelete("/characters/{id:long}", DeleteCharacter);
            app.MapPost("/characters/{id:long}/ticket", IssueTicket);
        }

        // ---- /auth ----

        private async Task Register(HttpContext context)
        {
            CredentialsRequest request = await ReadBody<CredentialsRequest>(context);
            if (request == null) { await BadJson(context); return; }

            string email = (request.Email ?? string.Empty).Trim();
            var errors = new Dictionary<string, string[]>();
            string emailError = ValidateEmail(email);
            string passwordError = ValidatePassword(request.Password);
            if (emailError != null) errors["email"] = new[] { emailError };
            if (passwordError != null) errors["password"] = new[] { passwordError };
            if (errors.Count != 0) { await Invalid(context, errors); return; }

            if (!_state.TryRegister(email, request.Password, out AuthTokens tokens))
            {
                await WriteProblem(context, 409, "account.email_taken", "Adresse e-mail déjà utilisée.",
                    "Un compte existe déjà avec cette adresse e-mail.");
                return;
            }
            await WriteJson(context, 200, tokens);
        }

        private async Task Login(HttpContext context)
        {
            CredentialsRequest request = await ReadBody<CredentialsRequest>(context);
            if (request == null) { await BadJson(context); return; }

            string email = (request.Email ?? string.Empty).Trim();
            if (!_state.TryLogin(email, request.Password, out AuthTokens tokens))
            {
                await WriteProblem(context, 401, "auth.invalid_credentials", "Identifiants invalides.",
                    "Adresse e-mail ou mot de passe incorrect.");
                return;
            }
            await WriteJson(context, 200, tokens);
        }

        private async Task Refresh(HttpContext context)
        {
            RefreshRequest request = await ReadBody<RefreshRequest>(context);
            if (request == null) { await BadJson(context); return; }

            if (!_state.TryRefresh(request.RefreshToken, out AuthTokens tokens))
            {
                await WriteProblem(context, 401, "auth.invalid_refresh_token", "Session expirée.",
                    "Jeton de rafraîchissement inconnu, expiré ou déjà utilisé.");
                return;
            }
            await WriteJson(context, 200, tokens);
        }

        private async Task Logout(HttpContext context)
        {
            RefreshRequest request = await ReadBody<RefreshRequest>(context);
            _state.Logout(request?.RefreshToken);
            context.Response.StatusCode = 204;
        }

        // ---- /characters (bearer) ----

        private async Task ListCharacters(HttpContext context)
        {
            if (!Authenticate(context, out long accountId)) { await Unauthorized(context); return; }
            await WriteJson(context, 200, _state.ListCharacters(accountId));
        }

        private async Task CreateCharacter(HttpContext context)
        {
            if (!Authenticate(context, out long accountId)) { await Unauthorized(context); return; }
            CreateCharacterRequest request = await ReadBody<CreateCharacterRequest>(context);
            if (request == null) { await BadJson(context); return; }

            string name = (request.Name ?? string.Empty).Trim();
            var errors = new Dictionary<string, string[]>();
            string nameError = ValidateCharacterName(name);
            if (nameError != null) errors["name"] = new[] { nameError };
            if (string.IsNullOrEmpty(request.ClassId))
                errors["classId"] = new[] { "La classe est obligatoire." };
            else if (!ClassIdPattern.IsMatch(request.ClassId))
                errors["classId"] = new[] { "Classe inconnue." };
            Appearance look = request.Appearance;
            if (look == null)
                errors["appearance"] = new[] { "L'apparence est obligatoire." };
            else if (look.Face < 0 || look.Hair < 0 || look.SkinTone < 0 || look.HairColor < 0 || look.OutfitColor < 0)
                errors["appearance"] = new[] { "Apparence invalide." };
            if (errors.Count != 0) { await Invalid(context, errors); return; }

            switch (_state.TryCreateCharacter(accountId, name, request.ClassId, look, out CharacterSummary created))
            {
                case CreateCharacterResult.NameTaken:
                    await WriteProblem(context, 409, "character.name_taken", "Nom déjà pris.",
                        "Ce nom de personnage est déjà utilisé.");
                    return;
                case CreateCharacterResult.LimitReached:
                    await WriteProblem(context, 409, "character.limit_reached", "Nombre maximal de personnages atteint.",
                        $"Un compte peut avoir au plus {GameState.MaxCharactersPerAccount} personnages.");
                    return;
                default:
                    await WriteJson(context, 201, created);
                    return;
            }
        }

        private async Task DeleteCharacter(HttpContext context)
        {
            if (!Authenticate(context, out long accountId)) { await Unauthorized(context); return; }
            if (!_state.DeleteCharacter(accountId, RouteId(context))) { await NotFound(context); return; }
            context.Response.StatusCode = 204;
        }

        private async Task IssueTicket(HttpContext context)
        {
            if (!Authenticate(context, out long accountId)) { await Unauthorized(context); return; }
            if (!_state.TryIssueTicket(accountId, RouteId(context), out string ticket, out DateTimeOffset expiresAt,
                                       out string zoneId))
            {
                await NotFound(context);
                return;
            }
            await WriteJson(context, 200, new ZoneTicket
            {
                Ticket = ticket, ExpiresAt = expiresAt, ZoneId = zoneId, Host = "127.0.0.1", Port = _zonePort,
                ProtocolVersion = ProtocolInfo.ProtocolVersion, GameDataHash = GameDataHash
            });
        }

        // ---- Validation (same rules as the client's InputValidation) ----

        private static string ValidateEmail(string email)
        {
            if (email.Length == 0) return "L'adresse e-mail est obligatoire.";
            if (email.Length > 254 || !EmailPattern.IsMatch(email)) return "Adresse e-mail invalide.";
            return null;
        }

        private static string ValidatePassword(string password)
        {
            string secret = password ?? string.Empty;
            if (secret.Length == 0) return "Le mot de passe est obligatoire.";
            if (secret.Length < 10) return "Le mot de passe doit contenir au moins 10 caractères.";
            if (secret.Length > 128) return "Le mot de passe doit contenir au plus 128 caractères.";
            if (string.IsNullOrWhiteSpace(secret)) return "Le mot de passe ne peut pas être composé uniquement d'espaces.";
            return null;
        }

        private static string ValidateCharacterName(string name)
        {
            if (name.Length == 0) return "Le nom est obligatoire.";
            if (name.Length < 3 || name.Length > 20) return "Le nom doit contenir entre 3 et 20 caractères.";
            if (!NamePattern.IsMatch(name))
                return "Lettres uniquement (accents autorisés), avec au plus un trait d'union entre deux lettres.";
            if (TripleLetterPattern.IsMatch(name)) return "Pas plus de deux lettres identiques à la suite.";
            return null;
        }

        // ---- HTTP helpers ----

        private bool Authenticate(HttpContext context, out long accountId)
        {
            accountId = 0;
            string header = context.Request.Headers.Authorization.ToString();
            const string scheme = "Bearer ";
            if (!header.StartsWith(scheme, StringComparison.OrdinalIgnoreCase)) return false;
            return _state.TryAuthenticate(header.Substring(scheme.Length).Trim(), out accountId);
        }

        private static long RouteId(HttpContext context) =>
            long.Parse((string)context.Request.RouteValues["id"], CultureInfo.InvariantCulture);

        private static async Task<T> ReadBody<T>(HttpContext context) where T : class
        {
            try
            {
                return await JsonSerializer.DeserializeAsync<T>(context.Request.Body, Json, context.RequestAborted);
            }
            catch (JsonException)
            {
                return null;
            }
        }

        private static Task Unauthorized(HttpContext context)
        {
            context.Response.Headers.WWWAuthenticate = "Bearer";
            return WriteProblem(context, 401, "auth.invalid_token", "Jeton d'accès invalide ou expiré.",
                "Reconnectez-vous ou renouvelez la session.");
        }

        private static Task NotFound(HttpContext context) =>
            WriteProblem(context, 404, "character.not_found", "Personnage introuvable.",
                "Ce personnage n'existe pas ou n'appartient pas à ce compte.");

        private static Task BadJson(HttpContext context) =>
            WriteProblem(context, 400, "request.invalid_json", "Requête illisible.", "Le corps JSON attendu est absent ou mal formé.");

        private static Task Invalid(HttpContext context, Dictionary<string, string[]> errors) =>
            WriteProblem(context, 400, "request.invalid", "Données invalides.", "Un ou plusieurs champs sont invalides.", errors);

        public static Task WriteProblem(HttpContext context, int status, string code, string title, string detail,
                                        Dictionary<string, string[]> errors = null)
        {
            var problem = new Problem { Title = title, Status = status, Code = code, Detail = detail, Errors = errors };
            return WriteJson(context, status, problem, "application/problem+json; charset=utf-8");
        }

        private static Task WriteJson(HttpContext context, int status, object body,
                                      string contentType = "application/json; charset=utf-8")
        {
            context.Response.StatusCode = status;
            return context.Response.WriteAsJsonAsync(body, body.GetType(), Json, contentType, context.RequestAborted);
        }
    }
}
