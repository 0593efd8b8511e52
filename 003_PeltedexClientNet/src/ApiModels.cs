/*
 * Plain data shapes exchanged with the API. AuthApiClient serializes them in camelCase and leaves
 * null properties out. CredentialsRequest feeds register and login, RefreshRequest feeds refresh
 * and logout, and CreateCharacterRequest carries an AppearanceDto. AuthTokens, CharacterSummary
 * and ZoneTicket are read back from response bodies.
 */
using System;

namespace Peltedex.Client.Net
{
    /// <summary>Identifiants de connexion ou d'inscription.</summary>
    public sealed class CredentialsRequest
    {
        public string Email { get; set; }

        public string Password { get; set; }
    }

    /// <summary>Requête portant un jeton de rafraîchissement.</summary>
    public sealed class RefreshRequest
    {
        /// <summary>
        /// The same value is posted to /auth/refresh and to /auth/logout, serialized as
        /// "refreshToken".
        /// </summary>
        public string RefreshToken { get; set; }
    }

    /// <summary>Apparence d'un personnage.</summary>
    public sealed class AppearanceDto
    {
        public int Face { get; set; }

        public int Hair { get; set; }

        public int SkinTone { get; set; }

        public int HairColor { get; set; }

        public int OutfitColor { get; set; }
    }

    /// <summary>Demande de création d'un personnage.</summary>
    public sealed class CreateCharacterRequest
    {
        public string Name { get; set; }

        public string ClassId { get; set; }

        public AppearanceDto Appearance { get; set; }
    }

    /// <summary>Jetons de session renvoyés par l'authentification.</summary>
    public sealed class AuthTokens
    {
        /// <summary>
        /// Exposed as AuthApiClient.AccountId, which reads 0 while no session is held.
        /// </summary>
        public long AccountId { get; set; }

        public string AccessToken { get; set; }

        /// <summary>
        /// Compared with the injected clock before each authorized call. If 25 s remain, that is
        /// within the 30 s margin, so the token is refreshed first.
        /// </summary>
        public DateTimeOffset AccessTokenExpiresAt { get; set; }

        /// <summary>
        /// Saved to the secret store under "refresh_token" on every successful authentication. A
        /// null or empty value makes ApplyTokens reject the whole response as InvalidResponse.
        /// </summary>
        public string RefreshToken { get; set; }

        public DateTimeOffset RefreshTokenExpiresAt { get; set; }
    }

    /// <summary>Résumé d'un personnage du compte.</summary>
    public sealed class CharacterSummary
    {
        public long Id { get; set; }

        public string Name { get; set; }

        public string ClassId { get; set; }

        public int Level { get; set; }

        public string MapId { get; set; }

        public DateTimeOffset CreatedAt { get; set; }

        public AppearanceDto Appearance { get; set; }
    }

    /// <summary>Ticket d'entrée dans une zone de jeu.</summary>
    public sealed class ZoneTicket
    {
        public string Ticket { get; set; }

        public DateTimeOffset ExpiresAt { get; set; }

        public string ZoneId { get; set; }

        public string Host { get; set; }

        public int Port { get; set; }

        public int ProtocolVersion { get; set; }

        public string GameDataHash { get; set; }
    }
}
