/*
 * Collects the error code strings the server can return as compile-time constants, so callers
 * compare a reply's code against a named value rather than a literal. Most codes are dotted and
 * grouped by area (account, auth, character, session), while RateLimited has no area prefix and
 * NotSignedIn carries a client prefix.
 */
namespace Peltedex.Client.Net
{
    /// <summary>Codes d'erreur stables renvoyés par le serveur.</summary>
    public static class ApiErrorCodes
    {
        public const string EmailTaken = "account.email_taken";
        public const string AccountNotFound = "account.not_found";
        public const string InvalidCredentials = "auth.invalid_credentials";
        public const string InvalidRefreshToken = "auth.invalid_refresh_token";
        public const string CharacterNameTaken = "character.name_taken";
        public const string CharacterLimitReached = "character.limit_reached";
        public const string CharacterNotFound = "character.not_found";
        public const string SessionActive = "session.active";
        public const string AccountBanned = "account.banned";
        public const string RateLimited = "rate_limited";
        public const string NotSignedIn = "client.not_signed_in";
    }
}
