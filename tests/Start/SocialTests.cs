/*
 * Drives two players against the local game server: the tested player (Ondine) acts through typed
 * and clicked UI commands, and Bruno is a second client built from the same GameState. Each test
 * enters the world first, then creates Bruno, so his constructor can connect only once the zone is
 * up. Ondine's side is checked through displayed lines, and Bruno's side through the messages his
 * client has queued. Bruno's messages are consumed in order, so a test waits for each reply before
 * sending his next request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MMO.Shared.Protocol;
using Peltedex.Client.Net;
using Peltedex.Player;
using Peltedex.Stubs.GameServer;
using UnityEngine;
using Xunit;

namespace Peltedex.Client.Tests.Start
{
    /// <summary>The social jobs: the player (Ondine) with a second player, Bruno, a raw client of the zone server.</summary>
    public sealed class SocialTests : PlayerTest
    {
        /// <summary>Bruno: his own account and character, the program's NetworkClient ticked on a timer, what he received.</summary>
        sealed class Other : IDisposable
        {
            readonly NetworkClient _client = new NetworkClient(TimeSpan.FromSeconds(5));
            readonly List<object> _received = new List<object>();
            readonly Timer _timer;

            public Other(GameState state)
            {
                state.TryRegister("bruno@exemple.fr", "motdepasse1", out var tokens);
                state.TryCreateCharacter(tokens.AccountId, "Bruno", "archer", new Appearance(), out var bruno);
                state.TryIssueTicket(tokens.AccountId, bruno.Id, out string ticket, out _, out _);
                // Every event goes to the same Add, so all message kinds share one list in arrival
                // order, and Wait picks them out by type.
                _client.WorldJoined += Add;
                _client.ChatReceived += Add;
                _client.PartyInvitationReceived += Add;
                _client.PartyChanged += Add;
                _client.GuildInvitationReceived += Add;
                _client.GuildStateReceived += Add;
                _client.FriendListReceived += Add;
                _client.LinkRefused += Add;
                _client.TradeInvitationReceived += Add;
                _client.InventoryChanged += Add;
                _client.TradeClosedReceived += Add;
                _client.Connect("127.0.0.1", 7777, ticket, string.Empty);
                // Ticks every 10 ms from time zero on a pool thread, through Do, so a tick never
                // overlaps a send made from the test thread.
                _timer = new Timer(_ => Do(client => client.Tick()), null, 0, 10);
                // Blocks the constructor until the world has been entered, so a test can send
                // requests as soon as the object exists.
                Wait<WorldEntered>();
            }

            void Add(object message)
            {
                // Add may run on another thread while Wait scans the list on the test thread, so
                // both sides lock _received.
                lock (_received) _received.Add(message);
            }

            public void Do(Action<NetworkClient> action)
            {
                // Every use of the client, including Tick and Dispose, goes through this one lock.
                lock (_client) action(_client);
            }

            /// <summary>Frames until Bruno has received a T that matches, then that T; it and what came before are dropped.</summary>
            public T Wait<T>(Func<T, bool> match = null) where T : class
            {
                T found = null;
                Frames(() =>
                {
                    lock (_received)
                    {
                        found = _received.OfType<T>().FirstOrDefault(message => match == null || match(message));
                        // With no match, found is null and IndexOf returns -1 (no null is ever
                        // added), so zero items are removed and the list is searched again on the
                        // next frame.
                        _received.RemoveRange(0, _received.IndexOf(found) + 1);
                    }
                    return found != null;
                });
                // If Frames returns without a match, the test fails here instead of returning
                // null.
                Assert.NotNull(found);
                return found;
            }

            public void Dispose()
            {
                // The timer is stopped before the client is disposed, and the disposal takes the
                // same lock as Tick.
                _timer.Dispose();
                Do(client => client.Dispose());
            }
        }

        [Fact]
        public void Chat_on_the_map_and_in_whispers_with_the_errors()
        {
            EnterWorld();
            using var bruno = new Other(State);
            // Type is given the expected displayed line, then the commands meant to produce it;
            // each chat line takes the next chat-log index.
            Type("Label chat-log/0: [Local] Ondine : Bonjour", "type chat-input Bonjour", "key Enter");
            bruno.Wait<ChatMessage>(message => message.Channel == ChatChannel.Say && message.Text == "Bonjour");
            Type("Label chat-log/1: [Privé] à Bruno : salut", "type chat-input /w bruno salut", "key Enter");
            // Bruno whispers back, addressing Ondine by her character name.
            bruno.Do(client => client.SendChat(ChatChannel.Whisper, "merci", "Ondine"));
            Type("Label chat-log/2: [Privé] de Bruno : merci");
            // These three lines check refusals: an unknown name, /l with no text, and /g outside a
            // party.
            Type("Label chat-log/3: Joueur introuvable (il doit être connecté).", "type chat-input /w Personne coucou", "key Enter");
            Type("Label chat-log/4: Écris un message après /l.", "type chat-input /l", "key Enter");
            Type("Label chat-log/5: Tu n'es pas dans un groupe.", "type chat-input /g à tous", "key Enter");
        }

        [Fact]
        public void A_party_is_joined_shown_kicked_and_left()
        {
            EnterWorld();
            using var bruno = new Other(State);
            Run("type chat-input /inviter Bruno", "key Enter");
            bruno.Wait<PartyInvited>(invited => invited.FromName == "Ondine");
            bruno.Do(client => client.SendPartyAnswer(true));
            Type("Label party-members/1: Bruno niv. 1 · 50/50 PV");
            // The star marks the inviter, who leads the party and is listed first.
            Type("Label party-members/0: ★ Ondine niv. 1 · 50/50 PV");
            Run("type chat-input /exclure Bruno", "key Enter");
            // Once kicked, Bruno receives a party update with no members.
            bruno.Wait<PartyUpdated>(party => party.Members.Length == 0);
            // Frames waits for the panel to go, and the assertion that follows reports the failure
            // if it never does.
            Frames(() => !Commands.Displayed().Contains("VisualElement party-panel"));
            Assert.DoesNotContain("VisualElement party-panel", Commands.Displayed());

            // A second invitation is needed to test leaving through the button instead of a kick.
            Run("type chat-input /inviter Bruno", "key Enter");
            bruno.Wait<PartyInvited>(invited => invited.FromName == "Ondine");
            bruno.Do(client => client.SendPartyAnswer(true));
            Type("Button party-leave: Quitter le groupe");
            Run("click party-leave");
            Frames(() => !Commands.Displayed().Contains("VisualElement party-panel"));
            Assert.DoesNotContain("VisualElement party-panel", Commands.Displayed());
        }

        [Fact]
        public void Friends_are_added_seen_online_once_both_added_and_removed_in_the_links_window()
        {
            EnterWorld();
            using var bruno = new Other(State);
            Type("Label lk-body/3: Amis 0 / 50", "click btn-links");
            Type("Label chat-log/0: Aucun personnage ne porte ce nom.", "type lk-body/1/0 Personne", "click lk-body/1/1");
            // The lowercase name is accepted, but Bruno shows offline because only one side has
            // added the other.
            Type("Label lk-body/4/1/1: Archer niv. 1  ·  hors ligne", "type lk-body/1/0 bruno", "click lk-body/1/1");
            // Bruno, typed with a capital this time, is found as the same friend, so the name
            // lookup ignores case.
            Type("Label chat-log/1: Ce personnage est déjà dans tes amis.", "type lk-body/1/0 Bruno", "click lk-body/1/1");
            bruno.Do(client => client.SendFriend(FriendRequestKind.Add, "Ondine"));
            bruno.Wait<FriendList>();
            // The window is closed and reopened, after which Bruno shows online with his zone's
            // name.
            Type("Label lk-body/4/1/1: Archer niv. 1  ·  en ligne, Prairie des Saules", "click btn-links", "click btn-links");
            // Two clicks on the remove entry bring the counter back to 0.
            Type("Label lk-body/3: Amis 0 / 50", "click lk-body/4/2/2", "click lk-body/4/2/2");
        }

        [Fact]
        public void A_guild_is_founded_joined_told_promoted_and_left_and_its_name_checked_on_both_sides()
        {
            EnterWorld();
            using var bruno = new Other(State);
            Type("Button lk-body/10: Fonder la guilde (50 Flouz)", "click btn-links", "click lk-tab-guild");
            // "X1" breaks the rule on both length and letters, so founding is refused.
            Type("Label hud-toast: Nom de guilde invalide : 3 à 20 lettres, espaces, apostrophes ou traits d'union.", "type lk-body/5 X1", "click lk-body/10");
            Type("Label lk-body/8: Couleur : Or", "type lk-body/5 Les Saules", "click lk-body/7/3");
            Type("Label lk-body/8: Couleur : Menthe", "click lk-body/9/2");
            Type("Label lk-body/0/1/0: Les Saules", "click lk-body/10");
            // The founding cost is 50, so 70 remains from a starting 120.
            Assert.Contains("Label hud-flouz: 70 Flouz", Commands.Displayed());

            Run("type chat-input /ginviter Bruno", "key Enter");
            bruno.Wait<GuildInvited>(invited => invited.GuildName == "Les Saules");
            bruno.Do(client => client.SendGuild(new GuildRequest { Kind = GuildRequestKind.InviteAnswer, Accept = true }));
            Type("Label lk-body/8/1/0/0: Bruno");
            Frames(() => Commands.Displayed().Count(line => line.StartsWith("Label world-labels/") && line.EndsWith(": « Les Saules »")) == 2);
            // Ondine's and Bruno's nameplates each carry the guild name.
            Assert.Equal(2, Commands.Displayed().Count(line => line.StartsWith("Label world-labels/") && line.EndsWith(": « Les Saules »"))); // both nameplates
            Type("Label lk-body/2: Bienvenue", "type lk-body/3/0 Bienvenue", "click lk-body/3/1");
            Type("Label lk-body/8/1/0/1: Officier", "click lk-body/8/2/2");
            GuildState state = bruno.Wait<GuildState>(guild => guild.MyRank == GuildRank.Officer);
            Assert.Equal(("Les Saules", "Bienvenue", (byte)3, (byte)2), (state.Name, state.Motd, state.Emblem, state.Color));

            bruno.Do(client => client.SendGuild(new GuildRequest { Kind = GuildRequestKind.Leave }));
            // After Bruno leaves, Ondine's summary drops to one member.
            Type("Label lk-body/0/1/1: Meneur  ·  1 / 50 membres, 1 en ligne");
            // The same invalid name, sent straight from Bruno's client, is refused by the server
            // as well, with the refusal marked as a guild one.
            bruno.Do(client => client.SendGuild(new GuildRequest { Kind = GuildRequestKind.Found, Name = "X1" }));
            LinkRejected refused = bruno.Wait<LinkRejected>();
            Assert.Equal((LinkRejectReason.LinkRejectInvalidName, true), (refused.Reason, refused.Guild));
        }

        [Fact]
        public void A_trade_proposed_from_the_player_menu_exchanges_an_item_and_flouz_and_another_is_cancelled()
        {
            EnterWorld();
            using var bruno = new Other(State);
            bruno.Do(client => client.SendMoveRequest(5, 4, 1));
            // Lets frames run for a span of 3 with no condition while Bruno's move arrives.
            Frames(() => false, 3);
            Run("pointer 960 585", "mouse left");
            Frames(() => Commands.Displayed().Exists(line => line.EndsWith(": Proposer un échange")));
            string propose = Commands.Displayed().Single(line => line.EndsWith(": Proposer un échange")); // the player menu's entry
            // A line such as "Button id: Proposer un échange" splits into "Button", "id", ..., so
            // index 1 is the element to click.
            Run("click " + propose.Split(' ', ':')[1]);
            bruno.Wait<TradeInvited>(invited => invited.FromName == "Ondine");
            bruno.Do(client => client.SendTrade(new TradeRequest { Kind = TradeRequestKind.Answer, Accept = true }));
            Type("Label tr-title: Échange avec Bruno");
            // Ondine puts the item from bag slot 1/3 into the trade and offers 30 Flouz.
            Type("Label tr-mine-flouz: Flouz : 30 Flouz", "click tr-bag/1/3", "type tr-flouz 30", "click tr-flouz-set");
            Type("Button tr-ready: Valider l'échange");
            Type("Label tr-status: Tu as validé. En attente de Bruno.", "click tr-ready");
            bruno.Do(client => client.SendTrade(new TradeRequest { Kind = TradeRequestKind.Ready, Accept = true }));
            // Both players start with 120 Flouz: Ondine ends with 120 - 30 = 90, and Bruno with
            // 120 + 30 = 150.
            Type("Label hud-flouz: 90 Flouz");
            InventorySnapshot bag = bruno.Wait<InventorySnapshot>(snapshot => snapshot.Flouz == 150);
            Assert.Equal(6, bag.Items.Single(item => item.Name == "Écorce de saule").Quantity);

            bruno.Do(client => client.SendTrade(new TradeRequest { Kind = TradeRequestKind.Invite, Name = "Ondine" }));
            Type("Label trade-invite-text: Bruno te propose un échange.");
            // The new trade starts with no Flouz offered, and cancelling it closes the trade on
            // Bruno's side too.
            Type("Label tr-mine-flouz: Flouz : 0 Flouz", "click trade-accept");
            Type("Label chat-log/2: Échange avec Bruno annulé.", "click tr-cancel");
            bruno.Wait<TradeClosed>(closed => closed.Reason == TradeEndReason.TradeEndCancelled);
        }
    }
}
