// Stand-in for the game server's zone server (social play): a plain replacement that lets the client run; not the real server.
using System;
using System.Collections.Generic;
using System.Linq;
using LiteNetLib;
using MemoryPack;
using MMO.Shared.Protocol;

namespace Peltedex.Stubs.GameServer
{
    /// <summary>
    /// Chat, parties, friends, guilds and trades between the players connected to this server. Parties and
    /// trades end with the session; friends and guilds are kept for the server's lifetime.
    /// </summary>
    public sealed partial class ZoneServer
    {
        private const int ChatMaxLength = 200;
        private const int InviteMs = 60_000;
        private const int PartyLimit = 4; // as the links window's party hint
        private const int FriendLimit = 50;
        private const int GuildMemberLimit = 50;
        private const int GuildMinLevel = 1;
        private const long GuildCost = 50;
        private const int MotdMaxLength = 200;
        private const int EmblemCount = 8; // symbols and colours: the client's GuildEmblems palette, repeated here
        private const int TradeMaxItems = 8;
        private const int TradeReadyDelayMs = 2000;

        private sealed class SocialParty
        {
            public readonly List<Session> Members = new List<Session>(); // the leader first
        }

        private sealed class SocialGuild
        {
            public string Name;
            public string Motd = string.Empty;
            public byte Emblem;
            public byte Color;
            public readonly List<(Character Character, GuildRank Rank, long JoinedMs)> Members = new List<(Character, GuildRank, long)>();
        }

        private sealed class SocialOffer
        {
            public readonly Dictionary<long, int> Items = new Dictionary<long, int>(); // item id → quantity
            public long Flouz;
            public bool Ready;
        }

        private sealed class SocialTrade
        {
            public Session A, B;
            public readonly SocialOffer OfferA = new SocialOffer(), OfferB = new SocialOffer();
            public long ReadyAtMs;
            public SocialOffer OfferOf(Session session) => session == A ? OfferA : OfferB;
            public Session Partner(Session session) => session == A ? B : A;
        }

        private sealed partial class Session
        {
            public SocialParty Party;
            public Session PartyInviter;
            public long PartyInviteEndMs;
            public Session GuildInviter;
            public long GuildInviteEndMs;
            public Session TradeInviter;
            public long TradeInviteEndMs;
            public SocialTrade Trade;
        }

        private readonly Dictionary<long, List<Character>> _friends = new Dictionary<long, List<Character>>(); // by character id
        private readonly List<SocialGuild> _guilds = new List<SocialGuild>();

        partial void RegisterSocial()
        {
            OnSocial<ChatSendRequest>(Opcode.ChatSend, OnChat);
            OnSocial<ChatReportRequest>(Opcode.ChatReport, (session, report) =>
                Log($"signalement de {session.Character.Name} : {report.SenderName} ({report.Channel}) « {report.Text} » : {report.Reason}"));
            OnSocial<PartyInviteRequest>(Opcode.PartyInviteRequest, OnPartyInvite);
            OnSocial<PartyAnswerRequest>(Opcode.PartyAnswerRequest, OnPartyAnswer);
            OnSocial<PartyLeaveRequest>(Opcode.PartyLeaveRequest, (session, _) => LeaveParty(session, null));
            OnSocial<PartyKickRequest>(Opcode.PartyKickRequest, OnPartyKick);
            OnSocial<FriendRequest>(Opcode.FriendRequest, OnFriend);
            OnSocial<GuildRequest>(Opcode.GuildRequest, OnGuild);
            OnSocial<TradeRequest>(Opcode.TradeRequest, OnTrade);
            Entered += (session, map, now) =>
            {
                if (session.Trade != null) CloseTrade(session.Trade, TradeEndReason.TradeEndOutOfRange);
            };
            Leaving += session =>
            {
                if (session.Trade != null) CloseTrade(session.Trade, TradeEndReason.TradeEndPartnerLeft);
                if (session.Party != null) LeaveParty(session, null);
            };
        }

        private void OnSocial<T>(Opcode opcode, Action<Session, T> handler) =>
            _dispatcher.Register<T>(opcode, (peer, message) =>
            {
                if (_sessions.TryGetValue(peer.Id, out Session session)) handler(session, message);
            });

        /// <summary>The connected player of that name (any case), or null.</summary>
        private Session Named(string name) =>
            _sessions.Values.FirstOrDefault(other => string.Equals(other.Character.Name, name?.Trim(), StringComparison.OrdinalIgnoreCase));

        private Session OnlineSession(Character character) =>
            _byAccount.TryGetValue(character.AccountId, out Session session) && session.Character == character ? session : null;

        private bool Online(Session session) => session != null && _sessions.TryGetValue(session.Peer.Id, out Session on) && on == session;

        // ---- Chat ----

        private void OnChat(Session session, ChatSendRequest request)
        {
            string text = (request.Text ?? string.Empty).Trim();
            ChatRejectReason reason = ChatRejectReason.ChatRejectNone;
            IEnumerable<Session> to = Enumerable.Empty<Session>();
            string target = string.Empty;
            if (text.Length == 0) reason = ChatRejectReason.ChatRejectEmpty;
            else if (text.Length > ChatMaxLength) reason = ChatRejectReason.ChatRejectTooLong;
            else switch (request.Channel)
            {
                case ChatChannel.Say:
                    to = _sessions.Values.Where(other => other.MapId == session.MapId);
                    break;
                case ChatChannel.Zone:
                    to = _sessions.Values;
                    break;
                case ChatChannel.Party:
                    if (session.Party == null) reason = ChatRejectReason.ChatRejectNoParty;
                    else to = session.Party.Members;
                    break;
                case ChatChannel.Guild:
                    SocialGuild guild = GuildOf(session.Character);
                    if (guild == null) reason = ChatRejectReason.ChatRejectNoGuild;
                    else to = guild.Members.Select(member => OnlineSession(member.Character)).Where(other => other != null);
                    break;
                case ChatChannel.Whisper:
                    Session whispered = Named(request.Target);
                    if (whispered == null) reason = ChatRejectReason.ChatRejectPlayerNotFound;
                    else if (whispered == session) reason = ChatRejectReason.ChatRejectSelfTarget;
                    else
                    {
                        to = new[] { whispered, session };
                        target = whispered.Character.Name;
                    }
                    break;
                default:
                    reason = ChatRejectReason.ChatRejectInvalid;
                    break;
            }
            if (reason != ChatRejectReason.ChatRejectNone)
            {
                Send(session.Peer, Opcode.ChatRejected, new ChatRejected { Reason = reason });
                return;
            }
            var message = new ChatMessage { Channel = request.Channel, SenderName = session.Character.Name, Target = target, Text = text };
            foreach (Session other in to.ToList())
                Send(other.Peer, Opcode.ChatMessage, message);
        }

        // ---- Party ----

        private void PartyNo(Session session, PartyRejectReason reason) =>
            Send(session.Peer, Opcode.PartyRejected, new PartyRejected { Reason = reason });

        private void OnPartyInvite(Session session, PartyInviteRequest request)
        {
            Session target = Named(request.Name);
            long now = NowMs();
            if (target == null) PartyNo(session, PartyRejectReason.PartyRejectPlayerNotFound);
            else if (target == session) PartyNo(session, PartyRejectReason.PartyRejectSelfTarget);
            else if (target.Party != null) PartyNo(session, PartyRejectReason.PartyRejectTargetInParty);
            else if (Online(target.PartyInviter) && now < target.PartyInviteEndMs) PartyNo(session, PartyRejectReason.PartyRejectInviteExists);
            else if (session.Party != null && session.Party.Members[0] != session) PartyNo(session, PartyRejectReason.PartyRejectNotLeader);
            else if (session.Party != null && session.Party.Members.Count >= PartyLimit) PartyNo(session, PartyRejectReason.PartyRejectFull);
            else
            {
                target.PartyInviter = session;
                target.PartyInviteEndMs = now + InviteMs;
                Send(target.Peer, Opcode.PartyInvited, new PartyInvited { FromName = session.Character.Name, ExpiresAtMs = target.PartyInviteEndMs });
            }
        }

        private void OnPartyAnswer(Session session, PartyAnswerRequest answer)
        {
            Session inviter = session.PartyInviter;
            session.PartyInviter = null;
            if (!Online(inviter)) PartyNo(session, PartyRejectReason.PartyRejectNoInvite);
            else if (NowMs() >= session.PartyInviteEndMs) PartyNo(session, PartyRejectReason.PartyRejectInviteExpired);
            else if (!answer.Accept) return;
            else if (session.Party != null) PartyNo(session, PartyRejectReason.PartyRejectTargetInParty);
            else if (inviter.Party != null && inviter.Party.Members.Count >= PartyLimit) PartyNo(session, PartyRejectReason.PartyRejectFull);
            else
            {
                if (inviter.Party == null)
                {
                    inviter.Party = new SocialParty();
                    inviter.Party.Members.Add(inviter);
                }
                session.Party = inviter.Party;
                session.Party.Members.Add(session);
                SendParty(session.Party);
                Log($"{session.Character.Name} rejoint le groupe de {inviter.Character.Name}");
            }
        }

        private void OnPartyKick(Session session, PartyKickRequest request)
        {
            Session target = session.Party?.Members.FirstOrDefault(member =>
                string.Equals(member.Character.Name, request.Name?.Trim(), StringComparison.OrdinalIgnoreCase));
            if (session.Party == null) PartyNo(session, PartyRejectReason.PartyRejectNoParty);
            else if (session.Party.Members[0] != session) PartyNo(session, PartyRejectReason.PartyRejectNotLeader);
            else if (target == null) PartyNo(session, PartyRejectReason.PartyRejectNotInParty);
            else if (target == session) PartyNo(session, PartyRejectReason.PartyRejectSelfTarget);
            else LeaveParty(target, session);
        }

        /// <summary>The member leaves (or is kicked by the leader); the leader leaving, or one member left, ends the party.</summary>
        private void LeaveParty(Session member, Session kickedBy)
        {
            SocialParty party = member.Party;
            if (party == null)
            {
                PartyNo(member, PartyRejectReason.PartyRejectNoParty);
                return;
            }
            List<Session> gone = party.Members[0] == member || party.Members.Count <= 2 ? party.Members.ToList() : new List<Session> { member };
            foreach (Session left in gone)
            {
                party.Members.Remove(left);
                left.Party = null;
                if (Online(left)) Send(left.Peer, Opcode.PartyUpdated, new PartyUpdated());
            }
            if (party.Members.Count > 0) SendParty(party);
            Log(kickedBy != null ? $"{kickedBy.Character.Name} exclut {member.Character.Name} du groupe" : $"{member.Character.Name} quitte son groupe");
        }

        private void SendParty(SocialParty party)
        {
            PartyMemberInfo[] members;
            lock (_state.Sync)
                members = party.Members.Select(member => new PartyMemberInfo
                {
                    Name = member.Character.Name, ClassId = member.Character.ClassId, Level = member.Character.Level,
                    Hp = member.Character.Hp, MaxHp = ZoneWorld.MaxHp(member.Character.Level), IsLeader = member == party.Members[0]
                }).ToArray();
            foreach (Session member in party.Members)
                Send(member.Peer, Opcode.PartyUpdated, new PartyUpdated { Members = members });
        }

        // ---- Friends ----

        private void OnFriend(Session session, FriendRequest request)
        {
            if (!_friends.TryGetValue(session.Character.Id, out List<Character> friends))
                _friends[session.Character.Id] = friends = new List<Character>();
            Character named = request.Kind == FriendRequestKind.List ? null : _state.FindCharacter(request.Name?.Trim());
            LinkRejectReason reason = LinkRejectReason.LinkRejectNone;
            if (request.Kind == FriendRequestKind.Add)
            {
                if (named == null) reason = LinkRejectReason.LinkRejectPlayerNotFound;
                else if (named == session.Character) reason = LinkRejectReason.LinkRejectSelfTarget;
                else if (friends.Contains(named)) reason = LinkRejectReason.LinkRejectAlreadyFriend;
                else if (friends.Count >= FriendLimit) reason = LinkRejectReason.LinkRejectListFull;
                else friends.Add(named);
            }
            else if (request.Kind == FriendRequestKind.Remove && !friends.Remove(named))
                reason = LinkRejectReason.LinkRejectNotAFriend;
            if (reason != LinkRejectReason.LinkRejectNone)
            {
                Send(session.Peer, Opcode.LinkRejected, new LinkRejected { Reason = reason });
                return;
            }
            var list = new List<FriendInfo>();
            lock (_state.Sync)
                foreach (Character friend in friends)
                {
                    // Each sees the other online, and where, only when both have added the other.
                    Session online = _friends.TryGetValue(friend.Id, out List<Character> theirs) && theirs.Contains(session.Character)
                        ? OnlineSession(friend) : null;
                    list.Add(new FriendInfo
                    {
                        Name = friend.Name, ClassId = friend.ClassId, Level = friend.Level, Online = online != null,
                        MapName = online != null ? _maps[online.MapId].Name : string.Empty
                    });
                }
            Send(session.Peer, Opcode.FriendList, new FriendList { Friends = list.ToArray(), Limit = FriendLimit });
        }

        // ---- Guild ----

        private SocialGuild GuildOf(Character character) =>
            _guilds.FirstOrDefault(guild => guild.Members.Exists(member => member.Character == character));

        private void OnGuild(Session session, GuildRequest request)
        {
            LinkRejectReason reason = Guild(session, request);
            if (reason != LinkRejectReason.LinkRejectNone)
                Send(session.Peer, Opcode.LinkRejected, new LinkRejected { Reason = reason, Guild = true });
        }

        private LinkRejectReason Guild(Session session, GuildRequest request)
        {
            Character self = session.Character;
            SocialGuild guild = GuildOf(self);
            long now = NowMs();
            if (request.Kind == GuildRequestKind.Info)
            {
                SendGuild(self);
                return LinkRejectReason.LinkRejectNone;
            }
            if (request.Kind == GuildRequestKind.Found)
            {
                string name = request.Name ?? string.Empty;
                if (guild != null) return LinkRejectReason.LinkRejectAlreadyInGuild;
                if (!GuildRules.IsValidName(name)) return LinkRejectReason.LinkRejectInvalidName;
                if (_guilds.Exists(other => string.Equals(other.Name, name, StringComparison.OrdinalIgnoreCase))) return LinkRejectReason.LinkRejectNameTaken;
                if (request.Emblem >= EmblemCount || request.Color >= EmblemCount) return LinkRejectReason.LinkRejectInvalidEmblem;
                lock (_state.Sync)
                {
                    if (self.Level < GuildMinLevel) return LinkRejectReason.LinkRejectLevelTooLow;
                    if (self.Inventory.Flouz < GuildCost) return LinkRejectReason.LinkRejectNotEnoughKamas;
                    self.Inventory.Flouz -= GuildCost;
                    Send(session.Peer, Opcode.InventorySnapshot, self.Inventory);
                }
                guild = new SocialGuild { Name = name, Emblem = request.Emblem, Color = request.Color };
                guild.Members.Add((self, GuildRank.Leader, now));
                _guilds.Add(guild);
                SendGuild(guild);
                Log($"{self.Name} fonde la guilde « {name} »");
                return LinkRejectReason.LinkRejectNone;
            }
            if (request.Kind == GuildRequestKind.InviteAnswer)
            {
                Session inviter = session.GuildInviter;
                session.GuildInviter = null;
                SocialGuild joined = inviter != null ? GuildOf(inviter.Character) : null;
                if (joined == null) return LinkRejectReason.LinkRejectNoInvite;
                if (now >= session.GuildInviteEndMs) return LinkRejectReason.LinkRejectInviteExpired;
                if (!request.Accept) return LinkRejectReason.LinkRejectNone;
                if (guild != null) return LinkRejectReason.LinkRejectAlreadyInGuild;
                if (joined.Members.Count >= GuildMemberLimit) return LinkRejectReason.LinkRejectGuildFull;
                joined.Members.Add((self, GuildRank.Member, now));
                SendGuild(joined);
                Log($"{self.Name} rejoint la guilde « {joined.Name} »");
                return LinkRejectReason.LinkRejectNone;
            }
            if (guild == null) return LinkRejectReason.LinkRejectNotInGuild;
            int mine = guild.Members.FindIndex(member => member.Character == self);
            GuildRank rank = guild.Members[mine].Rank;
            switch (request.Kind)
            {
                case GuildRequestKind.Invite:
                {
                    Session target = Named(request.Name);
                    if (rank > GuildRank.Officer) return LinkRejectReason.LinkRejectNotGuildMaster;
                    if (target == null) return LinkRejectReason.LinkRejectPlayerNotFound;
                    if (target == session) return LinkRejectReason.LinkRejectSelfTarget;
                    if (GuildOf(target.Character) != null) return LinkRejectReason.LinkRejectTargetInGuild;
                    if (Online(target.GuildInviter) && now < target.GuildInviteEndMs) return LinkRejectReason.LinkRejectInviteExists;
                    if (guild.Members.Count >= GuildMemberLimit) return LinkRejectReason.LinkRejectGuildFull;
                    target.GuildInviter = session;
                    target.GuildInviteEndMs = now + InviteMs;
                    Send(target.Peer, Opcode.GuildInvited, new GuildInvited { FromName = self.Name, GuildName = guild.Name, ExpiresAtMs = target.GuildInviteEndMs });
                    return LinkRejectReason.LinkRejectNone;
                }
                case GuildRequestKind.Motd:
                {
                    string text = (request.Text ?? string.Empty).Trim();
                    if (rank > GuildRank.Officer) return LinkRejectReason.LinkRejectNotGuildMaster;
                    if (text.Length > MotdMaxLength || text.Contains('<')) return LinkRejectReason.LinkRejectInvalidMessage;
                    guild.Motd = text;
                    SendGuild(guild);
                    return LinkRejectReason.LinkRejectNone;
                }
                case GuildRequestKind.Leave:
                    if (rank == GuildRank.Leader && guild.Members.Count > 1) return LinkRejectReason.LinkRejectMustTransferMastery;
                    guild.Members.RemoveAt(mine);
                    if (guild.Members.Count == 0) _guilds.Remove(guild);
                    SendGuild(guild);
                    SendGuild(self);
                    Log($"{self.Name} quitte la guilde « {guild.Name} »");
                    return LinkRejectReason.LinkRejectNone;
                case GuildRequestKind.Disband:
                    if (rank != GuildRank.Leader) return LinkRejectReason.LinkRejectNotGuildMaster;
                    _guilds.Remove(guild);
                    foreach ((Character member, _, _) in guild.Members)
                        SendGuild(member);
                    Log($"{self.Name} dissout la guilde « {guild.Name} »");
                    return LinkRejectReason.LinkRejectNone;
            }
            // The requests on another member: promote, demote, hand over, kick.
            int other = guild.Members.FindIndex(member => string.Equals(member.Character.Name, request.Name?.Trim(), StringComparison.OrdinalIgnoreCase));
            if (other < 0) return LinkRejectReason.LinkRejectTargetNotInGuild;
            if (other == mine) return LinkRejectReason.LinkRejectSelfTarget;
            (Character character, GuildRank otherRank, long joinedMs) = guild.Members[other];
            if (request.Kind == GuildRequestKind.Kick)
            {
                if (rank > GuildRank.Officer || otherRank <= rank) return LinkRejectReason.LinkRejectNotGuildMaster;
                guild.Members.RemoveAt(other);
                SendGuild(character);
            }
            else if (rank != GuildRank.Leader) return LinkRejectReason.LinkRejectNotGuildMaster;
            else if (request.Kind == GuildRequestKind.PromoteOfficer) guild.Members[other] = (character, GuildRank.Officer, joinedMs);
            else if (request.Kind == GuildRequestKind.DemoteMember) guild.Members[other] = (character, GuildRank.Member, joinedMs);
            else if (request.Kind == GuildRequestKind.PromoteLeader)
            {
                guild.Members[other] = (character, GuildRank.Leader, joinedMs);
                guild.Members[mine] = (self, GuildRank.Officer, guild.Members[mine].JoinedMs);
            }
            else return LinkRejectReason.LinkRejectNone;
            SendGuild(guild);
            Log($"{self.Name} : {request.Kind} {character.Name} (guilde « {guild.Name} »)");
            return LinkRejectReason.LinkRejectNone;
        }

        private void SendGuild(SocialGuild guild)
        {
            foreach ((Character member, _, _) in guild.Members)
                SendGuild(member);
        }

        /// <summary>The character's guild as it sees it, sent if it is online; a change of guild is shown to its map.</summary>
        private void SendGuild(Character character)
        {
            SocialGuild guild = GuildOf(character);
            (string, byte, byte) worn = (guild?.Name ?? string.Empty, guild?.Emblem ?? 0, guild?.Color ?? 0);
            bool changed;
            lock (_state.Sync)
            {
                changed = (character.Guild, character.GuildEmblem, character.GuildColor) != worn;
                (character.Guild, character.GuildEmblem, character.GuildColor) = worn;
            }
            Session session = OnlineSession(character);
            if (session == null) return;
            if (changed) ShowEntity(session);
            var state = new GuildState { MemberLimit = GuildMemberLimit, CreateMinLevel = GuildMinLevel, CreateCost = GuildCost };
            if (guild != null)
            {
                long now = NowMs();
                state.InGuild = true;
                state.Name = guild.Name;
                state.Motd = guild.Motd;
                state.Emblem = guild.Emblem;
                state.Color = guild.Color;
                state.MyRank = guild.Members.Find(member => member.Character == character).Rank;
                lock (_state.Sync)
                    state.Members = guild.Members.Select(member =>
                    {
                        Session online = OnlineSession(member.Character);
                        return new GuildMemberInfo
                        {
                            Name = member.Character.Name, ClassId = member.Character.ClassId, Level = member.Character.Level,
                            Rank = member.Rank, Online = online != null, MapName = online != null ? _maps[online.MapId].Name : string.Empty,
                            Days = (int)((now - member.JoinedMs) / 86_400_000)
                        };
                    }).ToArray();
            }
            Send(session.Peer, Opcode.GuildState, state);
        }

        // ---- Trade ----

        private void OnTrade(Session session, TradeRequest request)
        {
            TradeRejectReason reason = Trade(session, request);
            if (reason != TradeRejectReason.TradeRejectNone)
                Send(session.Peer, Opcode.TradeRejected, new TradeRejected { Reason = reason });
        }

        private TradeRejectReason Trade(Session session, TradeRequest request)
        {
            long now = NowMs();
            SocialTrade trade = session.Trade;
            if (request.Kind == TradeRequestKind.Invite)
            {
                Session target = Named(request.Name);
                if (target == null) return TradeRejectReason.TradeRejectPlayerNotFound;
                if (target == session) return TradeRejectReason.TradeRejectSelfTarget;
                if (target.MapId != session.MapId) return TradeRejectReason.TradeRejectNotSameMap;
                if (trade != null) return TradeRejectReason.TradeRejectBusy;
                if (target.Trade != null || (Online(target.TradeInviter) && now < target.TradeInviteEndMs)) return TradeRejectReason.TradeRejectTargetBusy;
                target.TradeInviter = session;
                target.TradeInviteEndMs = now + InviteMs;
                Send(target.Peer, Opcode.TradeInvited, new TradeInvited { FromName = session.Character.Name, ExpiresAtMs = target.TradeInviteEndMs });
                return TradeRejectReason.TradeRejectNone;
            }
            if (request.Kind == TradeRequestKind.Answer)
            {
                Session inviter = session.TradeInviter;
                session.TradeInviter = null;
                if (!Online(inviter)) return TradeRejectReason.TradeRejectNoRequest;
                if (now >= session.TradeInviteEndMs) return TradeRejectReason.TradeRejectRequestExpired;
                if (!request.Accept)
                {
                    Send(inviter.Peer, Opcode.TradeClosed, new TradeClosed { PartnerName = session.Character.Name, Reason = TradeEndReason.TradeEndCancelled });
                    return TradeRejectReason.TradeRejectNone;
                }
                if (inviter.MapId != session.MapId) return TradeRejectReason.TradeRejectNotSameMap;
                if (trade != null) return TradeRejectReason.TradeRejectBusy;
                if (inviter.Trade != null) return TradeRejectReason.TradeRejectTargetBusy;
                session.Trade = inviter.Trade = new SocialTrade { A = inviter, B = session, ReadyAtMs = now + TradeReadyDelayMs };
                SendTrade(session.Trade);
                Log($"échange ouvert entre {inviter.Character.Name} et {session.Character.Name}");
                return TradeRejectReason.TradeRejectNone;
            }
            if (trade == null) return TradeRejectReason.TradeRejectNotTrading;
            SocialOffer offer = trade.OfferOf(session);
            switch (request.Kind)
            {
                case TradeRequestKind.Cancel:
                    CloseTrade(trade, TradeEndReason.TradeEndCancelled);
                    return TradeRejectReason.TradeRejectNone;
                case TradeRequestKind.AddItem:
                    lock (_state.Sync)
                    {
                        InventoryItemInfo item = Array.Find(session.Character.Inventory.Items, held => held.ItemId == request.ItemId);
                        if (item == null) return TradeRejectReason.TradeRejectItemNotHeld;
                        if (item.Container == (int)ItemContainerKind.Equipment) return TradeRejectReason.TradeRejectItemWorn;
                        if (item.Kind == (int)ItemKind.Quest) return TradeRejectReason.TradeRejectItemNotMobile;
                        if (request.Quantity < 0 || request.Quantity > item.Quantity) return TradeRejectReason.TradeRejectBadQuantity;
                        if (!offer.Items.ContainsKey(item.ItemId) && offer.Items.Count >= TradeMaxItems) return TradeRejectReason.TradeRejectOfferFull;
                    }
                    // The quantity is the new total offered; 0 takes the item back.
                    if (request.Quantity == 0) offer.Items.Remove(request.ItemId);
                    else offer.Items[request.ItemId] = request.Quantity;
                    break;
                case TradeRequestKind.SetFlouz:
                    if (request.Flouz < 0) return TradeRejectReason.TradeRejectBadQuantity;
                    lock (_state.Sync)
                        if (request.Flouz > session.Character.Inventory.Flouz) return TradeRejectReason.TradeRejectNotEnoughKamas;
                    offer.Flouz = request.Flouz;
                    break;
                case TradeRequestKind.Ready:
                    if (request.Accept && now < trade.ReadyAtMs) return TradeRejectReason.TradeRejectOfferChanged;
                    if (request.Accept && trade.OfferA.Items.Count + trade.OfferB.Items.Count == 0 && trade.OfferA.Flouz + trade.OfferB.Flouz == 0)
                        return TradeRejectReason.TradeRejectNothingOffered;
                    offer.Ready = request.Accept;
                    if (trade.OfferA.Ready && trade.OfferB.Ready) return Exchange(trade);
                    SendTrade(trade);
                    return TradeRejectReason.TradeRejectNone;
                default:
                    return TradeRejectReason.TradeRejectNotTrading;
            }
            // A change of either offer takes back both validations and restarts the wait.
            trade.OfferA.Ready = trade.OfferB.Ready = false;
            trade.ReadyAtMs = now + TradeReadyDelayMs;
            SendTrade(trade);
            return TradeRejectReason.TradeRejectNone;
        }

        /// <summary>Both offers change hands in both inventories, then each gets its bag and the end of the trade.</summary>
        private TradeRejectReason Exchange(SocialTrade trade)
        {
            Character a = trade.A.Character, b = trade.B.Character;
            lock (_state.Sync)
            {
                foreach ((Character owner, SocialOffer offer) in new[] { (a, trade.OfferA), (b, trade.OfferB) })
                    if (owner.Inventory.Flouz < offer.Flouz || offer.Items.Any(pair =>
                            (Array.Find(owner.Inventory.Items, held => held.ItemId == pair.Key)?.Quantity ?? 0) < pair.Value))
                    {
                        trade.OfferA.Ready = trade.OfferB.Ready = false;
                        SendTrade(trade);
                        return TradeRejectReason.TradeRejectOfferStale;
                    }
                Give(a, b, trade.OfferA);
                Give(b, a, trade.OfferB);
                Send(trade.A.Peer, Opcode.InventorySnapshot, a.Inventory);
                Send(trade.B.Peer, Opcode.InventorySnapshot, b.Inventory);
            }
            Log($"échange conclu entre {a.Name} et {b.Name}");
            CloseTrade(trade, TradeEndReason.TradeEndFinished);
            return TradeRejectReason.TradeRejectNone;
        }

        /// <summary>Moves an offer from one bag to the other: a stack of the same kind grows, else the item takes a free slot.</summary>
        private static void Give(Character from, Character to, SocialOffer offer)
        {
            from.Inventory.Flouz -= offer.Flouz;
            to.Inventory.Flouz += offer.Flouz;
            var mine = new List<InventoryItemInfo>(from.Inventory.Items);
            var theirs = new List<InventoryItemInfo>(to.Inventory.Items);
            foreach ((long itemId, int quantity) in offer.Items)
            {
                InventoryItemInfo item = mine.Find(held => held.ItemId == itemId);
                var moved = MemoryPackSerializer.Deserialize<InventoryItemInfo>(MemoryPackSerializer.Serialize(item));
                if (quantity >= item.Quantity) mine.Remove(item);
                else item.Quantity -= quantity;
                InventoryItemInfo stack = item.Kind == (int)ItemKind.Equipment ? null
                    : theirs.Find(held => held.TemplateId == item.TemplateId && held.Container == (int)ItemContainerKind.Bag);
                if (stack != null)
                {
                    stack.Quantity += quantity;
                    continue;
                }
                moved.ItemId = to.NextItemId++;
                moved.Quantity = quantity;
                moved.Container = (int)ItemContainerKind.Bag;
                moved.Slot = Enumerable.Range(0, int.MaxValue).First(slot =>
                    !theirs.Exists(held => held.Container == (int)ItemContainerKind.Bag && held.Slot == slot));
                theirs.Add(moved);
            }
            from.Inventory.Items = mine.ToArray();
            to.Inventory.Items = theirs.ToArray();
        }

        private void SendTrade(SocialTrade trade)
        {
            lock (_state.Sync)
                foreach (Session side in new[] { trade.A, trade.B })
                    Send(side.Peer, Opcode.TradeState, new TradeState
                    {
                        PartnerName = trade.Partner(side).Character.Name, Mine = Offer(side, trade.OfferOf(side)),
                        Theirs = Offer(trade.Partner(side), trade.OfferOf(trade.Partner(side))), MaxItems = TradeMaxItems, ReadyAtMs = trade.ReadyAtMs
                    });
        }

        /// <summary>An offer as shown: the offered items as held, with the offered quantity.</summary>
        private static TradeOfferInfo Offer(Session owner, SocialOffer offer) => new TradeOfferInfo
        {
            Flouz = offer.Flouz, Ready = offer.Ready,
            Items = offer.Items.Select(pair =>
            {
                InventoryItemInfo item = MemoryPackSerializer.Deserialize<InventoryItemInfo>(
                    MemoryPackSerializer.Serialize(Array.Find(owner.Character.Inventory.Items, held => held.ItemId == pair.Key)));
                if (item != null) item.Quantity = pair.Value;
                return item;
            }).Where(item => item != null).ToArray()
        };

        private void CloseTrade(SocialTrade trade, TradeEndReason reason)
        {
            trade.A.Trade = trade.B.Trade = null;
            foreach (Session side in new[] { trade.A, trade.B })
                if (Online(side))
                    Send(side.Peer, Opcode.TradeClosed, new TradeClosed { PartnerName = trade.Partner(side).Character.Name, Reason = reason });
        }
    }
}
