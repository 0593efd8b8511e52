/*
 * Runs the in-game chat and the party panel, which also shows pending party, guild and trade
 * invitations. Initialize wires the UI elements, the buttons and the session events, and it must
 * run before anything else works. Session events and typed commands only change fields and raise
 * two dirty flags. Once per frame, Update expires stale invitations against the server clock and
 * rebuilds each dirty view. OnDestroy removes the same event handlers.
 */
using System;
using Peltedex.Client.Core;
using Peltedex.Client.Net;
using Peltedex.Client.UI;
using MMO.Shared.Protocol;
using UnityEngine;
using UnityEngine.UIElements;

namespace Peltedex.Client.Gameplay
{
    /// <summary>
    /// Surface de communication du jeu : journal de chat avec canaux, saisie avec
    /// commandes slash, et panneau de groupe avec invitation. Le serveur reste l'autorité pour
    /// chaque action ; ce composant ne décide rien — il affiche et transmet.
    /// </summary>
    public sealed class SocialHud : MonoBehaviour
    {
        /// <summary>
        /// Raised only by Submit, when the parsed command is of the OpenLinks kind.
        /// </summary>
        public event Action OpenLinksRequested;

        ZoneSessionController _session;
        ChatLog _log;
        /// <summary>
        /// Null when there is no party or the last update had zero members, so a non-null value
        /// always has at least one member.
        /// </summary>
        PartyUpdated _party;
        /// <summary>
        /// These three pending invitations are independent; each is cleared by an answer, by its
        /// own expiry in Update, or by the matching server event.
        /// </summary>
        PartyInvited _invitation;
        GuildInvited _guildInvitation;
        TradeInvited _tradeInvitation;
        /// <summary>
        /// This is the default channel handed to ChatInput.Parse for text typed without a command,
        /// and it is cycled by the channel button.
        /// </summary>
        ChatChannel _channel = ChatChannel.Say;
        /// <summary>
        /// Starts at -1 so it matches no frame until the first submit.
        /// </summary>
        int _submittedFrame = -1;
        /// <summary>
        /// These dirty flags merge several events arriving in one frame into a single rebuild in
        /// Update.
        /// </summary>
        bool _chatDirty;
        bool _partyDirty;

        ScrollView _chatLog;
        Button _channelButton;
        TextField _input;
        VisualElement _partyPanel;
        VisualElement _partyMembers;
        Button _partyLeave;
        VisualElement _inviteBox;
        Label _inviteText;
        VisualElement _guildInviteBox;
        Label _guildInviteText;
        VisualElement _tradeInviteBox;
        Label _tradeInviteText;

        /// <summary>
        /// Sets the cycling order of the channel button; Whisper and System are not part of the
        /// cycle.
        /// </summary>
        static readonly ChatChannel[] SayChannels =
        {
            ChatChannel.Say, ChatChannel.Zone, ChatChannel.Party, ChatChannel.Guild
        };

        /// <summary>
        /// Pré-remplit la saisie avec un chuchotement vers un joueur et lui donne le focus.
        /// La commande /w porte le destinataire ; le curseur est placé en fin de saisie pour que
        /// l'utilisateur complète son message.
        /// </summary>
        public void StartWhisper(string name)
        {
            // This does nothing before Initialize, because _input is still null, or when no name
            // is given.
            if (_input == null || string.IsNullOrEmpty(name))
            {
                return;
            }

            // For example, the name "Ana" gives "/w Ana ", which is 7 characters, so the cursor
            // lands at index 7.
            _input.value = $"/w {name} ";
            _input.Focus();
            // Cursor placement goes through the element's scheduler, so it runs after this call
            // instead of inside it.
            _input.schedule.Execute(() =>
            {
                _input.SelectRange(_input.value.Length, _input.value.Length);
            });
        }

        public void Initialize(ZoneSessionController session, WorldHud hud, string selfName)
        {
            // Only the session is null-checked; a null hud fails on the next line.
            _session = session ?? throw new ArgumentNullException(nameof(session));
            _log = new ChatLog(selfName);

            VisualElement root = hud.Root;
            _chatLog = UiHelpers.Require<ScrollView>(root, "chat-log");
            _channelButton = UiHelpers.Require<Button>(root, "chat-channel");
            _input = UiHelpers.Require<TextField>(root, "chat-input");
            _partyPanel = UiHelpers.Require<VisualElement>(root, "party-panel");
            _partyMembers = UiHelpers.Require<VisualElement>(root, "party-members");
            _partyLeave = UiHelpers.Require<Button>(root, "party-leave");
            _inviteBox = UiHelpers.Require<VisualElement>(root, "party-invite");
            _inviteText = UiHelpers.Require<Label>(root, "party-invite-text");
            _guildInviteBox = UiHelpers.Require<VisualElement>(root, "guild-invite");
            _guildInviteText = UiHelpers.Require<Label>(root, "guild-invite-text");
            _tradeInviteBox = UiHelpers.Require<VisualElement>(root, "trade-invite");
            _tradeInviteText = UiHelpers.Require<Label>(root, "trade-invite-text");

            _channelButton.text = ChatLog.Label(_channel);
            // Each call to Initialize subscribes these handlers again, and OnDestroy removes only
            // one set.
            _channelButton.clicked += NextChannel;
            // Le champ de texte intercepte ses propres touches : écouté en TrickleDown, Entrée et
            // Échap sont traités avant lui.
            _input.RegisterCallback<KeyDownEvent>(OnInputKey, TrickleDown.TrickleDown);
            // Accept does not clear _invitation locally; it is cleared when OnParty receives a
            // party with members, or when it expires.
            _partyLeave.clicked += () => _session.RequestPartyLeave();
            UiHelpers.Require<Button>(root, "party-accept").clicked
                += () => _session.RequestPartyAnswer(true);
            // Decline clears the invitation at once, because no party update is guaranteed to
            // follow a refusal.
            UiHelpers.Require<Button>(root, "party-decline").clicked += () =>
            {
                _session.RequestPartyAnswer(false);
                _invitation = null;
                _partyDirty = true;
            };

            session.ChatReceived += OnChat;
            session.ChatRefused += OnChatRefused;
            session.PartyChanged += OnParty;
            session.PartyInvitationReceived += OnInvitation;
            session.PartyRefused += OnPartyRefused;

            UiHelpers.Require<Button>(root, "guild-accept").clicked
                += () => AnswerGuild(accept: true);
            UiHelpers.Require<Button>(root, "guild-decline").clicked
                += () => AnswerGuild(accept: false);
            session.GuildInvitationReceived += OnGuildInvitation;
            session.LinkRefused += OnLinkRefused;

            UiHelpers.Require<Button>(root, "trade-accept").clicked
                += () => AnswerTrade(accept: true);
            UiHelpers.Require<Button>(root, "trade-decline").clicked
                += () => AnswerTrade(accept: false);
            session.TradeInvitationReceived += OnTradeInvitation;
            session.TradeRefused += OnTradeRefused;
            session.TradeClosedReceived += OnTradeClosed;
            session.TradeStateReceived += OnTradeState;

            // This forces a first RebuildParty, which hides the panel since nothing is pending
            // yet.
            _partyDirty = true;
        }

        void OnDestroy()
        {
            // When Initialize never ran, no handlers were attached, so there is nothing to remove.
            if (_session == null)
            {
                return;
            }

            _session.ChatReceived -= OnChat;
            _session.ChatRefused -= OnChatRefused;
            _session.PartyChanged -= OnParty;
            _session.PartyInvitationReceived -= OnInvitation;
            _session.PartyRefused -= OnPartyRefused;
            _session.GuildInvitationReceived -= OnGuildInvitation;
            _session.LinkRefused -= OnLinkRefused;
            _session.TradeInvitationReceived -= OnTradeInvitation;
            _session.TradeRefused -= OnTradeRefused;
            _session.TradeClosedReceived -= OnTradeClosed;
            _session.TradeStateReceived -= OnTradeState;
        }

        void OnTradeInvitation(TradeInvited invitation)
        {
            // A new trade invitation replaces any earlier one. Both flags are set because the chat
            // gains a system line and the panel shows the trade box.
            _tradeInvitation = invitation;
            _log.AddSystem($"{invitation.FromName} te propose un échange.");
            _chatDirty = true;
            _partyDirty = true;
        }

        void OnTradeRefused(TradeRejected rejected)
        {
            _log.AddSystem(ChatLog.Describe(rejected));
            _chatDirty = true;
        }

        /// <summary>
        /// L'échange finit : le motif devient une ligne de chat système.
        /// </summary>
        void OnTradeClosed(TradeClosed closed)
        {
            _log.AddSystem(ChatLog.Describe(closed));
            _chatDirty = true;
        }

        /// <summary>Vue serveur reçue : l'échange est ouvert, l'invitation en attente disparaît.</summary>
        void OnTradeState(TradeState state)
        {
            // Any trade state clears the invitation, whether or not this client answered it.
            if (_tradeInvitation != null)
            {
                _tradeInvitation = null;
                _partyDirty = true;
            }
        }

        void AnswerTrade(bool accept)
        {
            // The Answer request carries an empty name and zero numeric fields, and the decision
            // travels in the last argument. The box hides at once without waiting for the server.
            _session.RequestTrade(TradeRequestKind.Answer, string.Empty, 0, 0, 0, accept);
            _tradeInvitation = null;
            _partyDirty = true;
        }

        /// <summary>Invitation de guilde reçue : annoncée dans le chat et affichée dans le panneau.</summary>
        void OnGuildInvitation(GuildInvited invitation)
        {
            _guildInvitation = invitation;
            _log.AddSystem(
                $"{invitation.FromName} t'invite dans la guilde « {invitation.GuildName} ».");
            _chatDirty = true;
            _partyDirty = true;
        }

        void OnLinkRefused(LinkRejected rejected)
        {
            _log.AddSystem(ChatLog.Describe(rejected));
            _chatDirty = true;
        }

        void AnswerGuild(bool accept)
        {
            // The empty name and text are paired with InviteAnswer; the invitation is dropped
            // locally right after sending.
            _session.RequestGuild(
                GuildRequestKind.InviteAnswer, name: string.Empty, text: string.Empty, accept);
            _guildInvitation = null;
            _partyDirty = true;
        }

        void OnChat(ChatMessage message)
        {
            _log.Add(message);
            _chatDirty = true;
        }

        void OnChatRefused(ChatRejected rejected)
        {
            _log.AddSystem(ChatLog.Describe(rejected));
            _chatDirty = true;
        }

        void OnParty(PartyUpdated party)
        {
            // An update with an empty member list counts as leaving, so the Leave button and the
            // member labels disappear.
            _party = party != null && party.Members.Length > 0 ? party : null;
            if (_party != null)
            {
                // Being in a party ends any pending party invitation; this is how accepting it
                // closes the invite box.
                _invitation = null;
            }

            _partyDirty = true;
        }

        void OnInvitation(PartyInvited invitation)
        {
            _invitation = invitation;
            _log.AddSystem($"{invitation.FromName} t'invite dans son groupe (/accepter ou /refuser).");
            _chatDirty = true;
            _partyDirty = true;
        }

        void OnPartyRefused(PartyRejected rejected)
        {
            _log.AddSystem(ChatLog.Describe(rejected));
            _chatDirty = true;
        }

        void Update()
        {
            // Before Initialize there is no log or UI, so the frame is skipped entirely.
            if (_log == null)
            {
                return;
            }

            // Entrée focalise la saisie depuis le jeu, sauf sur la trame où un message vient
            // d'être envoyé.
            if (!PointerInput.TextInputActive && Time.frameCount != _submittedFrame
                && PointerInput.ChatFocusPressed())
            {
                _input.Focus();
            }

            // Each expiry is compared to the server clock, not local time. An invitation whose
            // ExpiresAtMs is 5000 disappears on the first frame where ServerNowMs reaches 5000.
            if (_invitation != null && _session != null
                && _session.Clock.ServerNowMs >= _invitation.ExpiresAtMs)
            {
                _invitation = null;
                _partyDirty = true;
            }

            if (_guildInvitation != null && _session != null
                && _session.Clock.ServerNowMs >= _guildInvitation.ExpiresAtMs)
            {
                _guildInvitation = null;
                _partyDirty = true;
            }

            if (_tradeInvitation != null && _session != null
                && _session.Clock.ServerNowMs >= _tradeInvitation.ExpiresAtMs)
            {
                _tradeInvitation = null;
                _partyDirty = true;
            }

            // Each flag is reset before its rebuild, so a rebuild runs at most once per frame per
            // view.
            if (_chatDirty)
            {
                _chatDirty = false;
                RebuildChat();
            }

            if (_partyDirty)
            {
                _partyDirty = false;
                RebuildParty();
            }
        }

        void NextChannel()
        {
            // IndexOf gives -1 for a channel outside the array, and (-1 + 1) % 4 = 0 falls back to
            // Say. From Guild at index 3, (3 + 1) % 4 = 0 also wraps to Say.
            int index = Array.IndexOf(SayChannels, _channel);
            _channel = SayChannels[(index + 1) % SayChannels.Length];
            _channelButton.text = ChatLog.Label(_channel);
        }

        void OnInputKey(KeyDownEvent evt)
        {
            // Escape leaves the field without sending, and the typed text is kept.
            if (evt.keyCode == KeyCode.Escape)
            {
                _input.Blur();
                evt.StopPropagation();
                return;
            }

            if (UiHelpers.IsSubmitKey(evt))
            {
                Submit();
                // Recording the frame stops Update from refocusing the field on the same Enter
                // press that just sent the message.
                _submittedFrame = Time.frameCount;
                _input.Blur();
                evt.StopPropagation();
            }
        }

        void RebuildChat()
        {
            // Every line of the log is recreated from scratch on each rebuild, and no labels are
            // reused.
            _chatLog.Clear();
            Label last = null;

            foreach (ChatLine line in _log.Lines)
            {
                // Each label gets a channel modifier class; for example, a Party line gets
                // "chat-line--group".
                last = UiBuild.MakeLabel(ChatLog.Format(line),
                    new[] { "chat-line", "chat-line--" + CssOf(line.Channel) });
                _chatLog.Add(last);
            }

            // Reporte le défilement : sur la trame où le message apparaît, le ScrollView est encore
            // à sa hauteur d'avant.
            if (last != null)
            {
                _chatLog.schedule.Execute(() => _chatLog.ScrollTo(last));
            }
        }

        void Submit()
        {
            // The current channel is the default for plain text. The field is emptied before
            // dispatch, so it is cleared even when parsing yields an error.
            ChatCommand command = ChatInput.Parse(_input.value, _channel);
            _input.value = string.Empty;

            switch (command.Kind)
            {
                case ChatCommandKind.Say:
                    // RequestChat returning false is shown as a local system line, and nothing is
                    // sent.
                    if (!_session.RequestChat(command.Channel, command.Text, command.Target))
                    {
                        _log.AddSystem("Impossible d'envoyer : tu n'es pas connecté au monde.");
                    }

                    break;
                case ChatCommandKind.PartyInvite:
                    _session.RequestPartyInvite(command.Target);
                    break;
                case ChatCommandKind.PartyKick:
                    _session.RequestPartyKick(command.Target);
                    break;
                case ChatCommandKind.PartyAccept:
                    // As with the Accept button, the invitation stays until a party update or
                    // expiry removes it.
                    _session.RequestPartyAnswer(true);
                    break;
                case ChatCommandKind.PartyDecline:
                    _session.RequestPartyAnswer(false);
                    _invitation = null;
                    _partyDirty = true;
                    break;
                case ChatCommandKind.PartyLeave:
                    _session.RequestPartyLeave();
                    break;
                case ChatCommandKind.FriendAdd:
                    _session.RequestFriend(FriendRequestKind.Add, command.Target);
                    break;
                case ChatCommandKind.GuildInvite:
                    _session.RequestGuild(
                        GuildRequestKind.Invite, name: command.Target, text: string.Empty, accept: false);
                    break;
                case ChatCommandKind.OpenLinks:
                    OpenLinksRequested?.Invoke();
                    break;
                case ChatCommandKind.TradeInvite:
                    _session.RequestTrade(TradeRequestKind.Invite, command.Target, 0, 0, 0, false);
                    break;
                case ChatCommandKind.Error:
                    _log.AddSystem(command.Error);
                    break;
            }

            // The chat is marked dirty after every command, because a failed send and a parse
            // error both add system lines.
            _chatDirty = true;
        }

        void RebuildParty()
        {
            // The panel is shown whenever there is a party or any of the three invitations, and it
            // is hidden only when all four are absent.
            bool any = _party != null || _invitation != null || _guildInvitation != null
                || _tradeInvitation != null;
            UiHelpers.SetVisible(_partyPanel, any);

            // Member labels are rebuilt in full from the latest party update, in its order.
            _partyMembers.Clear();
            if (_party != null)
            {
                foreach (PartyMemberInfo member in _party.Members)
                {
                    _partyMembers.Add(UiBuild.MakeLabel(
                        ViewModels.PartyText.Member(member), new[] { "party-member" }));
                }
            }

            // The Leave button is shown only while a party with members exists.
            UiHelpers.SetVisible(_partyLeave, _party != null);
            UiHelpers.SetVisible(_inviteBox, _invitation != null);
            if (_invitation != null)
            {
                _inviteText.text = $"{_invitation.FromName} t'invite dans son groupe.";
            }

            UiHelpers.SetVisible(_tradeInviteBox, _tradeInvitation != null);
            if (_tradeInvitation != null)
            {
                _tradeInviteText.text = $"{_tradeInvitation.FromName} te propose un échange.";
            }

            UiHelpers.SetVisible(_guildInviteBox, _guildInvitation != null);
            if (_guildInvitation != null)
            {
                _guildInviteText.text =
                    $"{_guildInvitation.FromName} t'invite dans la guilde « {_guildInvitation.GuildName} ».";
            }
        }

        /// <summary>
        /// Maps a channel to its CSS suffix. Say and any channel not listed fall through to
        /// "local".
        /// </summary>
        static string CssOf(ChatChannel channel)
        {
            switch (channel)
            {
                case ChatChannel.Zone: return "zone";
                case ChatChannel.Party: return "group";
                case ChatChannel.Whisper: return "private";
                case ChatChannel.Guild: return "guild";
                case ChatChannel.System: return "system";
                default: return "local";
            }
        }
    }
}
