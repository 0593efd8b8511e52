// Stand-in for the game server (auth HTTP API): a plain in-memory replacement that lets the client run; not the real server.
using System;
using System.Collections.Generic;

namespace Peltedex.Stubs.GameServer
{
    // JSON shapes of the auth API (serialized camelCase). They mirror the client's
    // 003_PeltedexClientNet/src/ApiModels.cs, which is the contract.

    public sealed class CredentialsRequest
    {
        public string Email { get; set; }
        public string Password { get; set; }
    }

    public sealed class RefreshRequest
    {
        public string RefreshToken { get; set; }
    }

    public sealed class CreateCharacterRequest
    {
        public string Name { get; set; }
        public string ClassId { get; set; }
        public Appearance Appearance { get; set; }
    }

    public sealed class Appearance
    {
        public int Face { get; set; }
        public int Hair { get; set; }
        public int SkinTone { get; set; }
        public int HairColor { get; set; }
        public int OutfitColor { get; set; }

        public Appearance Copy() => (Appearance)MemberwiseClone();
    }

    public sealed class AuthTokens
    {
        public long AccountId { get; set; }
        public string AccessToken { get; set; }
        public DateTimeOffset AccessTokenExpiresAt { get; set; }
        public string RefreshToken { get; set; }
        public DateTimeOffset RefreshTokenExpiresAt { get; set; }
    }

    public sealed class CharacterSummary
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string ClassId { get; set; }
        public int Level { get; set; }
        public string MapId { get; set; }
        public DateTimeOffset CreatedAt { get; set; }
        public Appearance Appearance { get; set; }
    }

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

    /// <summary>application/problem+json body; <c>code</c> is at the top level, as the client reads it.</summary>
    public sealed class Problem
    {
        public string Title { get; set; }
        public int Status { get; set; }
        public string Code { get; set; }
        public string Detail { get; set; }
        public Dictionary<string, string[]> Errors { get; set; }
    }
}
