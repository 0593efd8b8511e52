// Stand-in for the game server (in-memory state): a plain replacement that lets the client run; not the real server.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using MMO.Shared.Protocol;

namespace Peltedex.Stubs.GameServer
{
    /// <summary>Account held in memory; the password is kept only as a salted PBKDF2 hash.</summary>
    public sealed class Account
    {
        public long Id;
        public string Email;
        public byte[] Salt;
        public byte[] PasswordHash;
    }

    /// <summary>Character held in memory, shared with the zone server; change it under <see cref="GameState.Sync"/>.</summary>
    public sealed class Character
    {
        public long Id;
        public long AccountId;
        public string Name;
        public string ClassId;
        public int Level;
        public string MapId;
        public DateTimeOffset CreatedAt;
        public Appearance Appearance;
        /// <summary>Zone position, kept by the zone server while this process runs; -1: not placed yet.</summary>
        public int CellX = -1;
        public int CellY = -1;
        public int Facing = 2;
        /// <summary>Zone state (ZoneWorld.Prepare at the first entry): the sheet, bag and quests as last sent, life, next item id.</summary>
        public CharacterSheet Sheet;
        public InventorySnapshot Inventory;
        public QuestSnapshot Quests;
        public int Hp;
        public long NextItemId;
        /// <summary>Model of the mount ridden, empty on foot; renown domains and the one worn (empty: none).</summary>
        public string Mount = string.Empty;
        public RenownEntry[] Renown;
        public string RenownWorn = string.Empty;
        /// <summary>The guild worn on the map (empty: none), its emblem and colour, as the guild part last sent it.</summary>
        public string Guild = string.Empty;
        public byte GuildEmblem, GuildColor;
        /// <summary>The quest tracked last, which the quest guide follows while it stays tracked.</summary>
        public string GuidedQuest = string.Empty;

        public CharacterSummary ToSummary() => new CharacterSummary
        {
            Id = Id, Name = Name, ClassId = ClassId, Level = Level, MapId = MapId,
            CreatedAt = CreatedAt, Appearance = Appearance.Copy()
        };
    }

    public enum CreateCharacterResult { Created, NameTaken, LimitReached }

    /// <summary>Outcome of redeeming a zone ticket.</summary>
    public enum TicketCheck { Valid, Unknown, Expired, Replayed, CharacterMissing }

    /// <summary>
    /// All server state, in memory, behind one lock: accounts, characters, access and refresh
    /// tokens, zone tickets. Nothing is persisted; a restart forgets everything.
    /// </summary>
    public sealed class GameState
    {
        public const int MaxCharactersPerAccount = 5;
        public const string StartMapId = "prairie";
        private const int HashIterations = 100_000;

        private static readonly TimeSpan RefreshLifetime = TimeSpan.FromDays(30);
        private static readonly TimeSpan TicketLifetime = TimeSpan.FromSeconds(60);
        // Used and expired tickets are remembered this long, so a late try is told apart from a forged one.
        private static readonly TimeSpan TicketMemory = TimeSpan.FromMinutes(10);

        private sealed class AccessEntry { public long AccountId; public DateTimeOffset ExpiresAt; }
        private sealed class RefreshEntry { public long AccountId; public DateTimeOffset ExpiresAt; public string AccessToken; }
        private sealed class TicketEntry { public long CharacterId; public DateTimeOffset ExpiresAt; public bool Used; }

        private readonly TimeSpan _accessLifetime;
        private readonly Dictionary<long, Account> _accounts = new Dictionary<long, Account>();
        private readonly Dictionary<string, Account> _accountsByEmail = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<long, Character> _characters = new Dictionary<long, Character>();
        private readonly Dictionary<string, AccessEntry> _accessTokens = new Dictionary<string, AccessEntry>(StringComparer.Ordinal);
        private readonly Dictionary<string, RefreshEntry> _refreshTokens = new Dictionary<string, RefreshEntry>(StringComparer.Ordinal);
        private readonly Dictionary<string, TicketEntry> _tickets = new Dictionary<string, TicketEntry>(StringComparer.Ordinal);
        private long _nextAccountId = 1;
        private long _nextCharacterId = 1;

        public GameState(TimeSpan accessLifetime)
        {
            _accessLifetime = accessLifetime;
        }

        /// <summary>The single lock guarding all state, the zone server's changes to characters included.</summary>
        public object Sync { get; } = new object();

        private static DateTimeOffset Now => DateTimeOffset.UtcNow;

        // ---- Accounts and tokens ----

        /// <returns>false if the e-mail (case-insensitive) is already used.</returns>
        public bool TryRegister(string email, string password, out AuthTokens tokens)
        {
            tokens = null;
            byte[] salt = RandomNumberGenerator.GetBytes(16);
            byte[] hash = HashPassword(password, salt); // outside the lock: it is slow on purpose
            lock (Sync)
            {
                if (_accountsByEmail.ContainsKey(email))
                    return false;
                var account = new Account { Id = _nextAccountId++, Email = email, Salt = salt, PasswordHash = hash };
                _accounts.Add(account.Id, account);
                _accountsByEmail.Add(email, account);
                tokens = IssueTokens(account.Id);
                return true;
            }
        }

        public bool TryLogin(string email, string password, out AuthTokens tokens)
        {
            tokens = null;
            Account account;
            lock (Sync)
                _accountsByEmail.TryGetValue(email ?? string.Empty, out account);
            // An unknown e-mail still costs one hash, so both failures take the same time.
            byte[] salt = account != null ? account.Salt : new byte[16];
            byte[] hash = HashPassword(password ?? string.Empty, salt);
            if (account == null || !CryptographicOperations.FixedTimeEquals(hash, account.PasswordHash))
                return false;
            lock (Sync)
                tokens = IssueTokens(account.Id);
            return true;
        }

        /// <summary>Rotates the refresh token: the one given is consumed and no longer valid.</summary>
        public bool TryRefresh(string refreshToken, out AuthTokens tokens)
        {
            tokens = null;
            lock (Sync)
            {
                if (string.IsNullOrEmpty(refreshToken) || !_refreshTokens.Remove(refreshToken, out RefreshEntry entry)
                    || entry.ExpiresAt <= Now || !_accounts.ContainsKey(entry.AccountId))
                    return false;
                tokens = IssueTokens(entry.AccountId);
                return true;
            }
        }

        /// <summary>Revokes the refresh token and the access token issued with it; unknown tokens are ignored.</summary>
        public void Logout(string refreshToken)
        {
            lock (Sync)
            {
                if (!string.IsNullOrEmpty(refreshToken) && _refreshTokens.Remove(refreshToken, out RefreshEntry entry))
                    _accessTokens.Remove(entry.AccessToken);
            }
        }

        /// <summary>Account of a valid, unexpired access token.</summary>
        public bool TryAuthenticate(string accessToken, out long accountId)
        {
            accountId = 0;
            lock (Sync)
            {
                if (string.IsNullOrEmpty(accessToken) || !_accessTokens.TryGetValue(accessToken, out AccessEntry entry)
                    || entry.ExpiresAt <= Now)
                    return false;
                accountId = entry.AccountId;
                return true;
            }
        }

        private AuthTokens IssueTokens(long accountId)
        {
            DateTimeOffset now = Now;
            PurgeExpired(now);
            var tokens = new AuthTokens
            {
                AccountId = accountId,
                AccessToken = NewToken(),
                AccessTokenExpiresAt = now + _accessLifetime,
                RefreshToken = NewToken(),
                RefreshTokenExpiresAt = now + RefreshLifetime
            };
            _accessTokens[tokens.AccessToken] = new AccessEntry { AccountId = accountId, ExpiresAt = tokens.AccessTokenExpiresAt };
            _refreshTokens[tokens.RefreshToken] = new RefreshEntry
            {
                AccountId = accountId, ExpiresAt = tokens.RefreshTokenExpiresAt, AccessToken = tokens.AccessToken
            };
            return tokens;
        }

        private void PurgeExpired(DateTimeOffset now)
        {
            var stale = new List<string>();
            foreach (KeyValuePair<string, AccessEntry> pair in _accessTokens)
                if (pair.Value.ExpiresAt <= now) stale.Add(pair.Key);
            foreach (string key in stale)
                _accessTokens.Remove(key);
            stale.Clear();
            foreach (KeyValuePair<string, TicketEntry> pair in _tickets)
                if (pair.Value.ExpiresAt + TicketMemory <= now) stale.Add(pair.Key);
            foreach (string key in stale)
                _tickets.Remove(key);
        }

        // ---- Characters ----

        public List<CharacterSummary> ListCharacters(long accountId)
        {
            var list = new List<CharacterSummary>();
            lock (Sync)
            {
                foreach (Character character in _characters.Values)
                    if (character.AccountId == accountId) list.Add(character.ToSummary());
            }
            list.Sort((a, b) => a.Id.CompareTo(b.Id));
            return list;
        }

        public CreateCharacterResult TryCreateCharacter(long accountId, string name, string classId, Appearance appearance,
                                                        out CharacterSummary created)
        {
            created = null;
            lock (Sync)
            {
                int owned = 0;
                foreach (Character other in _characters.Values)
                {
                    if (string.Equals(other.Name, name, StringComparison.OrdinalIgnoreCase))
                        return CreateCharacterResult.NameTaken;
                    if (other.AccountId == accountId) owned++;
                }
                if (owned >= MaxCharactersPerAccount)
                    return CreateCharacterResult.LimitReached;
                var character = new Character
                {
                    Id = _nextCharacterId++, AccountId = accountId, Name = name, ClassId = classId, Level = 1,
                    MapId = StartMapId, CreatedAt = Now, Appearance = appearance.Copy()
                };
                _characters.Add(character.Id, character);
                created = character.ToSummary();
                return CreateCharacterResult.Created;
            }
        }

        /// <summary>For the zone server: the character of that name (any case), or null.</summary>
        public Character FindCharacter(string name)
        {
            lock (Sync)
            {
                foreach (Character character in _characters.Values)
                    if (string.Equals(character.Name, name, StringComparison.OrdinalIgnoreCase)) return character;
                return null;
            }
        }

        /// <returns>false if the character does not exist or belongs to another account.</returns>
        public bool DeleteCharacter(long accountId, long characterId)
        {
            lock (Sync)
            {
                if (!_characters.TryGetValue(characterId, out Character character) || character.AccountId != accountId)
                    return false;
                _characters.Remove(characterId);
                return true;
            }
        }

        // ---- Zone tickets ----

        /// <summary>Issues a single-use zone ticket for a character of the account.</summary>
        public bool TryIssueTicket(long accountId, long characterId, out string ticket, out DateTimeOffset expiresAt,
                                   out string zoneId)
        {
            ticket = null;
            zoneId = null;
            expiresAt = default;
            lock (Sync)
            {
                if (!_characters.TryGetValue(characterId, out Character character) || character.AccountId != accountId)
                    return false;
                ticket = NewToken();
                expiresAt = Now + TicketLifetime;
                zoneId = character.MapId;
                _tickets.Add(ticket, new TicketEntry { CharacterId = characterId, ExpiresAt = expiresAt });
                return true;
            }
        }

        /// <summary>
        /// For the zone server: consumes a ticket (single use) and gives its character, if the
        /// ticket is known, unused, unexpired and the character still exists; result says why not.
        /// </summary>
        public bool TryRedeemTicket(string ticket, out Character character, out TicketCheck result)
        {
            character = null;
            lock (Sync)
            {
                if (string.IsNullOrEmpty(ticket) || !_tickets.TryGetValue(ticket, out TicketEntry entry))
                    result = TicketCheck.Unknown;
                else if (entry.Used)
                    result = TicketCheck.Replayed;
                else if (entry.ExpiresAt <= Now)
                    result = TicketCheck.Expired;
                else
                {
                    entry.Used = true;
                    result = _characters.TryGetValue(entry.CharacterId, out character) ? TicketCheck.Valid : TicketCheck.CharacterMissing;
                }
                return result == TicketCheck.Valid;
            }
        }

        // ---- Helpers ----

        private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();

        private static byte[] HashPassword(string password, byte[] salt) =>
            Rfc2898DeriveBytes.Pbkdf2(password, salt, HashIterations, HashAlgorithmName.SHA256, 32);
    }
}
