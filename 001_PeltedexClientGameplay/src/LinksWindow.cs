/*
 * Shows a links window with three tabs (friends, guild and party) built from the latest snapshots
 * the session pushes through its events. Each event handler stores its snapshot and calls Refresh,
 * which clears the scroll view and rebuilds the selected tab from scratch. Buttons and input rows
 * only send requests through the session; the visible result changes when the server answers and
 * the matching event fires again. Because every rebuild discards all widgets, typed text and
 * founding choices are kept in fields. Dispose must be called to detach the three session event
 * handlers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Peltedex.Client.Core;
using Peltedex.Client.UI;
using MMO.Shared.Protocol;
using UnityEngine.UIElements;

namespace Peltedex.Client.Gameplay
{
    /// <summary>
    /// Links window: friends, the player's guild, and current party.
    /// </summary>
    public sealed class LinksWindow : System.IDisposable
    {
        /// <summary>
        /// How long a ConfirmButton stays armed after its first tap, in milliseconds, as passed to
        /// the scheduler's StartingIn.
        /// </summary>
        private const long ConfirmWindowMs = 3000L;

        private readonly ZoneSessionController _session;
        private readonly WorldHud _hud;
        /// <summary>
        /// Turns a class id from the server into display text; without one the raw id is shown.
        /// </summary>
        private readonly Func<string, string> _classNameOf;
        /// <summary>
        /// Receives the target's name when a "Message" button is pressed; defaults to doing
        /// nothing.
        /// </summary>
        private readonly Action<string> _whisper;
        /// <summary>
        /// Compared case-insensitively against guild and party member names to find the player's
        /// own row; null becomes empty.
        /// </summary>
        private readonly string _selfName;

        private readonly VisualElement _window;
        private readonly Label _subtitle;
        private readonly ScrollView _body;
        private readonly Button _tabFriends;
        private readonly Button _tabGuild;
        private readonly Button _tabParty;

        /// <summary>
        /// Latest server snapshots. Friends and guild stay null until the first answer, and the
        /// tabs show "Chargement…" meanwhile. A null party means no group.
        /// </summary>
        private FriendList _friends;
        private GuildState _guild;
        private PartyUpdated _party;
        /// <summary>
        /// Starts at Friends, the enum's default value.
        /// </summary>
        private Tab _tab;

        // Foundation-form draft state; it only lasts as long as this window.
        private byte _emblem;
        /// <summary>
        /// Emblem and colour indices chosen in the founding form, each 0 to 7 through the pickers;
        /// both start at 0.
        /// </summary>
        private byte _color;

        /// <summary>
        /// The founding name typed so far, kept here so that it survives each Refresh rebuilding
        /// the form.
        /// </summary>
        private string _draftName = string.Empty;
        /// <summary>
        /// Text typed into each InputRow, keyed by the row's key ("friend", "motd", "guild-invite",
        /// "party-invite"), so that a server event arriving mid-typing does not wipe the field.
        /// </summary>
        private readonly Dictionary<string, string> _drafts = new Dictionary<string, string>();

        public LinksWindow(ZoneSessionController session, WorldHud hud, string selfName,
            Func<string, string> classNameOf, Action<string> whisper)
        {
            _session = session ?? throw new ArgumentNullException(nameof(session));
            _hud = hud ?? throw new ArgumentNullException(nameof(hud));
            _selfName = selfName ?? string.Empty;
            // The fallbacks let the rest of the class call both delegates without null checks.
            _classNameOf = classNameOf ?? (key => key);
            _whisper = whisper ?? (_ => { });

            // Every lookup below is by element name inside this loaded template.
            _window = hud.Windows.Load("Links", "win-links");

            _subtitle = UiHelpers.Require<Label>(_window, "lk-subtitle");
            _body = UiHelpers.Require<ScrollView>(_window, "lk-body");
            _tabFriends = UiHelpers.Require<Button>(_window, "lk-tab-friends");
            _tabGuild = UiHelpers.Require<Button>(_window, "lk-tab-guild");
            _tabParty = UiHelpers.Require<Button>(_window, "lk-tab-party");

            // Closing only hides the window; the session subscriptions stay until Dispose.
            UiHelpers.Require<Button>(_window, "lk-close").clicked += () => _hud.Windows.Hide(_window);
            _tabFriends.clicked += () => Select(Tab.Friends);
            _tabGuild.clicked += () => Select(Tab.Guild);
            _tabParty.clicked += () => Select(Tab.Party);

            // These three handlers are the only way new data reaches the window; Dispose removes
            // exactly these.
            session.FriendListReceived += OnFriends;
            session.GuildStateReceived += OnGuild;
            session.PartyChanged += OnParty;

            // The first render runs with no data, so the Friends tab shows its input row and a
            // loading hint.
            Refresh();
        }

        public VisualElement Window => _window;

        /// <summary>The guild the server last described; null before the first answer arrives.</summary>
        public GuildState Guild => _guild;

        /// <summary>True when the player belongs to a guild and may invite new members.</summary>
        public bool CanInviteToGuild => _guild != null && _guild.InGuild && _guild.MyRank <= GuildRank.Officer;

        /// <summary>True when the name is on the last friend list the server sent.</summary>
        public bool IsFriend(string name)
        {
            // A missing list or empty name is never a friend; names match ordinally, ignoring
            // case.
            if (_friends == null || string.IsNullOrEmpty(name)) return false;
            foreach (FriendInfo f in _friends.Friends)
                if (string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        private enum Tab
        {
            Friends,
            Guild,
            Party
        }

        public void Dispose()
        {
            _session.FriendListReceived -= OnFriends;
            _session.GuildStateReceived -= OnGuild;
            _session.PartyChanged -= OnParty;
        }

        /// <summary>Open or close the window; opening asks the server for fresh lists first.</summary>
        public void Toggle()
        {
            // Requests go out only when opening, not when closing. The replies later arrive
            // through OnFriends and OnGuild and redraw the window.
            if (!_hud.Windows.IsOpen(_window))
            {
                _session.RequestFriend(FriendRequestKind.List, string.Empty);
                _session.RequestGuild(GuildRequestKind.Info, string.Empty);
            }
            _hud.Windows.Toggle(_window);
        }

        /// <summary>Open the window on the guild tab.</summary>
        public void ShowGuild()
        {
            // Unlike Toggle, this sends no request and redraws from whatever guild state is
            // already held.
            _tab = Tab.Guild;
            if (!_hud.Windows.IsOpen(_window)) _hud.Windows.Show(_window);
            Refresh();
        }

        private void Select(Tab tab)
        {
            _tab = tab;
            Refresh();
        }

        private void OnFriends(FriendList list)
        {
            _friends = list;
            Refresh();
        }

        private void OnGuild(GuildState state)
        {
            // True only on a change from "no guild known or not in one" to "in a guild". Because
            // _guild starts null, the first Info answer for a player already in a guild also
            // counts. For example, the reply to Toggle's request arrives with the window open and
            // switches it to the guild tab.
            bool joined = state != null && state.InGuild && (_guild == null || !_guild.InGuild);
            _guild = state;
            // The tab only switches if the window is visible; a closed window keeps its tab.
            if (joined && _hud.Windows.IsOpen(_window)) _tab = Tab.Guild; // joining shows the new guild
            Refresh();
        }

        private void OnParty(PartyUpdated party)
        {
            // An empty member list counts as "no group".
            _party = party != null && party.Members.Length > 0 ? party : null;
            Refresh();
        }

        private void Refresh()
        {
            // Marks exactly one tab button active.
            UiBuild.SetActive(_tabFriends, _tab == Tab.Friends);
            UiBuild.SetActive(_tabGuild, _tab == Tab.Guild);
            UiBuild.SetActive(_tabParty, _tab == Tab.Party);

            _subtitle.text = Subtitle();

            // Clearing drops every widget and its callbacks, which is why drafts and the
            // ConfirmButton arming do not outlast a redraw.
            _body.Clear();
            // Anything other than Friends or Guild falls to the party tab.
            switch (_tab)
            {
                case Tab.Friends:
                    BuildFriends();
                    break;
                case Tab.Guild:
                    BuildGuild();
                    break;
                default:
                    BuildParty();
                    break;
            }
        }

        private string Subtitle()
        {
            int online = 0;
            if (_friends != null)
                foreach (FriendInfo f in _friends.Friends)
                    if (f.Online) online++;

            // Picks the wording by count: 0 gives "Aucun ami en ligne", 1 gives "1 ami en ligne"
            // and 3 gives "3 amis en ligne".
            string friends = online == 0 ? "Aucun ami en ligne" : online == 1 ? "1 ami en ligne" : FormatNumber(online) + " amis en ligne";
            // The guild name is appended only while the player is in a guild.
            return _guild != null && _guild.InGuild ? friends + "   ·   " + _guild.Name : friends;
        }

        // ---- Friends ----------------------------------------------------

        private void BuildFriends()
        {
            // Both fall back to 0 without a list, though they are only displayed after the null
            // check below.
            int count = _friends != null ? _friends.Friends.Length : 0;
            int limit = _friends != null ? _friends.Limit : 0;

            _body.Add(UiBuild.MakeLabel("Ajouter un ami (nom exact du personnage, connecté ou non)", "field-label"));
            // The add field appears even while the list loads. The trimmed name is sent, and the
            // outcome arrives as a new FriendList.
            _body.Add(InputRow("friend", "Ajouter", InputValidation.NameMaxLength, name => _session.RequestFriend(FriendRequestKind.Add, name),
                false));
            _body.Add(UiBuild.MakeLabel("Vous vous voyez en ligne, et sur quelle carte, seulement quand chacun a ajouté l'autre.", "hint"));

            if (_friends == null)
            {
                _body.Add(UiBuild.MakeLabel("Chargement…", "hint"));
                return;
            }

            _body.Add(UiBuild.MakeLabel("Amis " + FormatNumber(count) + " / " + FormatNumber(limit), "link-section"));
            if (count == 0)
            {
                _body.Add(UiBuild.MakeLabel(
                    "Aucun ami pour l'instant. Clique sur un joueur dans le monde pour l'ajouter, ou tape son nom ci-dessus.", "hint"));
                return;
            }

            // Online first, then alphabetical.
            var sorted = new List<FriendInfo>(_friends.Friends);
            // Sorts a copy, so the snapshot's order is untouched. Online friends come before
            // offline ones, then names sort ordinally ignoring case. For example, online "bob",
            // offline "Alice" and online "Zed" become bob, Zed, Alice.
            sorted.Sort((a, b) => a.Online != b.Online
                ? (a.Online ? -1 : 1)
                : string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));

            foreach (FriendInfo friend in sorted)
            {
                // Gives a meta line such as "<class> niv. 12  ·  en ligne, <map> (en combat)".
                string detail = _classNameOf(friend.ClassId) + " niv. " + FormatNumber(friend.Level) + "  ·  " + FriendStatus(friend);
                VisualElement row = LinkRow(friend.Online, friend.Name, detail, null);
                VisualElement actions = Actions(row);
                // Whisper and party invite are offered only to online friends; removal is always
                // offered, behind a confirmation.
                if (friend.Online)
                {
                    actions.Add(UiBuild.MakeButton("Message", () => _whisper(friend.Name), "button--small"));
                    actions.Add(UiBuild.MakeButton("Groupe", () => _session.RequestPartyInvite(friend.Name), "button--small"));
                }
                // Each iteration's foreach variable is separate, so every button acts on its own
                // row's friend.
                actions.Add(ConfirmButton("Retirer", () => _session.RequestFriend(FriendRequestKind.Remove, friend.Name)));
                _body.Add(row);
            }
        }

        private static string FriendStatus(FriendInfo friend)
        {
            // Offline friends show only "hors ligne". Online ones add the map when known and " (en
            // combat)" when fighting.
            if (!friend.Online) return "hors ligne";
            string status = string.IsNullOrEmpty(friend.MapName) ? "en ligne" : "en ligne, " + friend.MapName;
            return friend.InFight ? status + " (en combat)" : status;
        }

        // ---- Guild ------------------------------------------------------

        private void BuildGuild()
        {
            // The three cases are no answer yet, not in a guild (founding form) and in a guild
            // (member list).
            if (_guild == null)
            {
                _body.Add(UiBuild.MakeLabel("Chargement…", "hint"));
                return;
            }

            if (!_guild.InGuild)
                BuildFoundation();
            else
                BuildGuildMembers();
        }

        private void BuildFoundation()
        {
            GuildState state = _guild;

            _body.Add(UiBuild.MakeLabel(
                "Tu ne fais partie d'aucune guilde. Un meneur ou un officier peut t'inviter, ou tu peux fonder la tienne.",
                "hint"));

            // Founding form: the name is checked here before the request is sent.
            _body.Add(UiBuild.MakeLabel("Fonder une guilde", "link-section"));
            // Shows cost, minimum level and member cap from the server's state; none of them is
            // checked here.
            _body.Add(UiBuild.MakeLabel(
                "Coût : " + Flouz(state.CreateCost) + "  ·  niveau " + FormatNumber(state.CreateMinLevel) + " minimum  ·  jusqu'à "
                + FormatNumber(state.MemberLimit) + " membres", "hint"));

            VisualElement preview = new VisualElement();
            preview.AddToClassList("guild-head");
            var crest = new GuildEmblemIcon();
            crest.AddToClassList("guild-emblem--large");
            crest.Set(_emblem, _color);
            preview.Add(crest);
            Label previewName = UiBuild.MakeLabel(_draftName.Length > 0 ? "« " + _draftName + " »" : "« Nom de la guilde »", "guild-name");
            previewName.style.color = GuildEmblems.ColorOf(_color);
            preview.Add(previewName);
            _body.Add(preview);

            _body.Add(UiBuild.MakeLabel("Nom (3 à 20 lettres ; espaces, apostrophes et traits d'union permis)", "field-label"));
            // Restores the draft name after each rebuild; the length cap comes from GuildRules.
            var nameField = new TextField { maxLength = GuildRules.NameMaxLength, value = _draftName };
            nameField.AddToClassList("text-input");
            // A keystroke only updates the preview label and does not call Refresh, so the field
            // keeps focus while typing.
            nameField.RegisterValueChangedCallback(evt =>
            {
                _draftName = evt.newValue ?? string.Empty;
                previewName.text = _draftName.Length > 0 ? "« " + _draftName + " »" : "« Nom de la guilde »";
            });
            _body.Add(nameField);

            _body.Add(UiBuild.MakeLabel("Emblème : " + GuildEmblems.SymbolName(_emblem), "field-label"));
            var emblemPicker = new VisualElement();
            emblemPicker.AddToClassList("emblem-picker");
            // Offers symbol indices 0 to 7.
            for (int index = 0; index < 8; index++)
            {
                // A per-iteration copy so that each click handler keeps its own index.
                byte symbol = (byte)index;
                // A pick rebuilds the whole tab so the selected mark, crest preview and "Emblème"
                // label all update; the name survives through _draftName.
                Button pick = UiBuild.MakeSlot(string.Empty, () => { _emblem = symbol; Refresh(); }, "emblem-pick");
                if (symbol == _emblem) pick.AddToClassList("emblem-pick--selected");
                var icon = new GuildEmblemIcon();
                icon.AddToClassList("emblem-pick-icon");
                icon.Set(symbol, _color);
                pick.Add(icon);
                pick.tooltip = GuildEmblems.SymbolName(symbol);
                emblemPicker.Add(pick);
            }
            _body.Add(emblemPicker);

            _body.Add(UiBuild.MakeLabel("Couleur : " + GuildEmblems.ColorName(_color), "field-label"));
            var colorPicker = new VisualElement();
            colorPicker.AddToClassList("emblem-picker");
            for (int index = 0; index < 8; index++)
            {
                byte color = (byte)index;
                // Like the emblem picker, each swatch stores its index and redraws the form.
                Button pick = UiBuild.MakeSlot(string.Empty, () => { _color = color; Refresh(); }, "color-pick");
                pick.style.backgroundColor = GuildEmblems.ColorOf(color);
                if (color == _color) pick.AddToClassList("color-pick--selected");
                pick.tooltip = GuildEmblems.ColorName(color);
                colorPicker.Add(pick);
            }
            _body.Add(colorPicker);

            Button found = UiBuild.MakeButton(
                "Fonder la guilde (" + Flouz(state.CreateCost) + ")",
                () =>
                {
                    // The name is trimmed and validated before sending; an invalid one shows a
                    // 2.5-second toast and sends nothing. The stored draft itself stays untrimmed.
                    string name = (_draftName ?? string.Empty).Trim();
                    if (!GuildRules.IsValidName(name))
                    {
                        _hud.ShowToast("Nom de guilde invalide : 3 à 20 lettres, espaces, apostrophes ou traits d'union.", 2.5f);
                        return;
                    }
                    // The draft fields are not reset. Once the server reports membership,
                    // BuildGuild shows the member list instead of this form.
                    _session.RequestGuild(GuildRequestKind.Found, name, string.Empty, false, _emblem, _color);
                },
                "button--primary", "spacer-top");
            _body.Add(found);
        }

        private void BuildGuildMembers()
        {
            GuildState state = _guild;
            int online = 0;
            // Counts online members for the header line.
            foreach (GuildMemberInfo m in state.Members) if (m.Online) online++;

            VisualElement head = new VisualElement();
            head.AddToClassList("guild-head");
            var emblem = new GuildEmblemIcon();
            emblem.AddToClassList("guild-emblem--large");
            emblem.Set(state.Emblem, state.Color);
            head.Add(emblem);

            VisualElement titles = new VisualElement();
            titles.AddToClassList("grow");
            Label nameLabel = UiBuild.MakeLabel(state.Name, "guild-name");
            nameLabel.style.color = GuildEmblems.ColorOf(state.Color);
            titles.Add(nameLabel);
            titles.Add(UiBuild.MakeLabel(
                GuildEmblems.RankName(state.MyRank) + "  ·  " + FormatNumber(state.Members.Length) + " / " + FormatNumber(state.MemberLimit)
                + " membres, " + FormatNumber(online) + " en ligne", "hint"));
            head.Add(titles);
            _body.Add(head);

            // Ranks are compared by value: only Leader passes the first test, and Leader or
            // Officer passes the second.
            bool isLeader = state.MyRank == GuildRank.Leader;
            bool canAdmin = state.MyRank <= GuildRank.Officer;

            // Message of the day: publishable by any officer or the leader.
            _body.Add(UiBuild.MakeLabel("Message de la guilde", "link-section"));
            _body.Add(UiBuild.MakeLabel(string.IsNullOrEmpty(state.Motd) ? "Aucun message pour l'instant." : state.Motd,
                "guild-motd"));
            // The message of the day allows empty submits, so publishing nothing sends an empty
            // message; input is capped at 200 characters.
            if (canAdmin)
                _body.Add(InputRow("motd", "Publier", 200,
                    text => _session.RequestGuild(GuildRequestKind.Motd, string.Empty, text), true));

            // Invite by name — target must be online.
            if (canAdmin)
            {
                _body.Add(UiBuild.MakeLabel("Inviter un joueur connecté", "link-section"));
                _body.Add(InputRow("guild-invite", "Inviter", InputValidation.NameMaxLength,
                    target => _session.RequestGuild(GuildRequestKind.Invite, target), false));
            }

            _body.Add(UiBuild.MakeLabel("Membres", "link-section"));
            foreach (GuildMemberInfo member in state.Members)
            {
                // Own row gets no whisper, party, rank or kick buttons.
                bool self = string.Equals(member.Name, _selfName, StringComparison.OrdinalIgnoreCase);
                string status = member.Online
                    ? (string.IsNullOrEmpty(member.MapName) ? "en ligne" : "en ligne, " + member.MapName)
                    : "hors ligne";
                string detail = _classNameOf(member.ClassId) + " niv. " + FormatNumber(member.Level) + "  ·  " + status
                                + "  ·  depuis " + Days(member.Days);

                // The rank name is shown as the row's tag.
                VisualElement row = LinkRow(member.Online, member.Name, detail, GuildEmblems.RankName(member.Rank));
                VisualElement actions = Actions(row);

                if (!self && member.Online)
                {
                    actions.Add(UiBuild.MakeButton("Message", () => _whisper(member.Name), "button--small"));
                    actions.Add(UiBuild.MakeButton("Groupe", () => _session.RequestPartyInvite(member.Name), "button--small"));
                }

                // Promotion and demotion are offered only by the leader, each on the rank it
                // changes: plain members can be promoted, officers demoted.
                if (isLeader && !self && member.Rank == GuildRank.Member)
                    actions.Add(UiBuild.MakeButton("Nommer officier",
                        () => _session.RequestGuild(GuildRequestKind.PromoteOfficer, member.Name), "button--small"));
                if (isLeader && !self && member.Rank == GuildRank.Officer)
                    actions.Add(UiBuild.MakeButton("Redevenir membre",
                        () => _session.RequestGuild(GuildRequestKind.DemoteMember, member.Name), "button--small"));
                // Handing over leadership is offered on every other member, behind a confirmation.
                if (isLeader && !self)
                    actions.Add(ConfirmButton("Passer la main",
                        () => _session.RequestGuild(GuildRequestKind.PromoteLeader, member.Name)));
                // Kick needs a rank value greater than one's own. For example, an officer sees it
                // only on plain members, while the leader sees it on officers and members.
                if (canAdmin && !self && member.Rank > state.MyRank) // an officer cannot ban another officer or the leader
                    actions.Add(ConfirmButton("Exclure", () => _session.RequestGuild(GuildRequestKind.Kick, member.Name)));

                _body.Add(row);
            }

            // Leaving or dissolving — the leader must hand over first while others remain.
            VisualElement dangerRow = new VisualElement();
            dangerRow.AddToClassList("row");
            dangerRow.AddToClassList("spacer-top");
            // A leader with other members gets a hint instead of the leave button; a lone leader
            // or any non-leader can leave. The row is added even if it ends up empty.
            if (isLeader && state.Members.Length > 1)
            {
                _body.Add(UiBuild.MakeLabel("Pour quitter la guilde, passe d'abord la main à un autre membre.", "hint"));
            }
            else
            {
                dangerRow.Add(ConfirmButton("Quitter la guilde", () => _session.RequestGuild(GuildRequestKind.Leave)));
            }
            // Dissolving is offered to the leader whatever the member count.
            if (isLeader)
                dangerRow.Add(ConfirmButton("Dissoudre la guilde", () => _session.RequestGuild(GuildRequestKind.Disband)));
            _body.Add(dangerRow);

            _body.Add(UiBuild.MakeLabel("Canal de guilde : /gu message, ou choisis « Guilde » sur le bouton de canal du chat.", "hint"));
        }

        // ---- Party ------------------------------------------------------

        private void BuildParty()
        {
            _body.Add(UiBuild.MakeLabel(
                "En groupe (4 joueurs au plus), quand l'un de vous engage des monstres, les équipiers proches sur la même carte entrent dans le combat avec lui. Le canal /g parle au groupe.", "hint"));

            _body.Add(UiBuild.MakeLabel("Inviter un joueur connecté", "link-section"));
            // The party invite field is shown whether or not the player is in a group.
            _body.Add(InputRow("party-invite", "Inviter", InputValidation.NameMaxLength, target => _session.RequestPartyInvite(target), false));

            if (_party == null)
            {
                _body.Add(UiBuild.MakeLabel("Tu n'es dans aucun groupe. Astuce : clique sur un joueur dans le monde pour l'inviter.", "hint"));
                return;
            }

            // The player leads if some member flagged IsLeader carries the player's own name.
            bool isLeader = false;
            foreach (PartyMemberInfo m in _party.Members)
                if (m.IsLeader && string.Equals(m.Name, _selfName, StringComparison.OrdinalIgnoreCase)) isLeader = true;

            _body.Add(UiBuild.MakeLabel("Membres du groupe", "link-section"));
            foreach (PartyMemberInfo member in _party.Members)
            {
                bool self = string.Equals(member.Name, _selfName, StringComparison.OrdinalIgnoreCase);
                string detail = _classNameOf(member.ClassId) + " niv. " + FormatNumber(member.Level) + "  ·  "
                                + FormatNumber(member.Hp) + " / " + FormatNumber(member.MaxHp) + " PV" + (member.InFight ? "  ·  en combat" : string.Empty);

                // Party rows always use the online dot, and only the leader's row gets the "Chef"
                // tag.
                VisualElement row = LinkRow(true, member.Name, detail, member.IsLeader ? "Chef" : null);
                VisualElement actions = Actions(row);
                if (!self) actions.Add(UiBuild.MakeButton("Message", () => _whisper(member.Name), "button--small"));
                // Only the party leader may kick, and never on their own row.
                if (isLeader && !self) actions.Add(ConfirmButton("Exclure", () => _session.RequestPartyKick(member.Name)));
                _body.Add(row);
            }

            // Leaving the party goes out at once, with no confirmation step.
            Button leave = UiBuild.MakeButton("Quitter le groupe", () => _session.RequestPartyLeave(), "button--small", "spacer-top");
            _body.Add(leave);
        }

        // ---- Shared rows ------------------------------------------------

        /// <summary>A linked-character row: presence mark, name + tag, meta line and an action slot.</summary>
        private static VisualElement LinkRow(bool online, string name, string meta, string tag)
        {
            // Builds the row layout; callers fill the action slot afterwards through Actions.
            VisualElement row = new VisualElement();
            row.AddToClassList("link-row");

            // The presence dot never takes pointer events.
            var dot = new VisualElement { pickingMode = UnityEngine.UIElements.PickingMode.Ignore };
            dot.AddToClassList("link-dot");
            dot.AddToClassList(online ? "link-dot--on" : "link-dot--off");
            row.Add(dot);

            VisualElement column = new VisualElement();
            column.AddToClassList("link-text");
            var top = new VisualElement();
            top.AddToClassList("link-line");
            top.Add(UiBuild.MakeLabel(name, "link-name"));
            if (!string.IsNullOrEmpty(tag)) top.Add(UiBuild.MakeLabel(tag, "link-tag"));
            column.Add(top);
            column.Add(UiBuild.MakeLabel(meta, "link-meta"));
            row.Add(column);

            VisualElement actions = new VisualElement();
            actions.AddToClassList("link-actions");
            row.Add(actions);
            return row;
        }

        private static VisualElement Actions(VisualElement row)
        {
            // Finds the action slot by class name. LinkRow gives that class to one child only.
            return row.Q(null, "link-actions");
        }

        /// <summary>A one-line text input paired with its action button.</summary>
        private VisualElement InputRow(string key, string action, int maxLength, Action<string> send, bool allowEmpty = false)
        {
            var row = new VisualElement();
            row.AddToClassList("row");
            row.AddToClassList("link-input-row");

            var field = new TextField { maxLength = maxLength };
            field.AddToClassList("text-input");
            field.AddToClassList("grow");
            // Restoring without notifying keeps the change callback from firing during
            // construction.
            if (_drafts.TryGetValue(key, out string draft)) field.SetValueWithoutNotify(draft);
            field.RegisterValueChangedCallback(evt => _drafts[key] = evt.newValue ?? string.Empty);
            // Registered in the trickle-down phase so that Enter is handled before it reaches the
            // field's own handling. Stopping propagation keeps the key from going further.
            field.RegisterCallback<KeyDownEvent>(evt =>
            {
                if (!UiHelpers.IsSubmitKey(evt)) return;
                Submit();
                evt.StopPropagation();
            }, TrickleDown.TrickleDown);
            row.Add(field);
            row.Add(UiBuild.MakeButton(action, Submit, "button--small"));

            // A local function shared by the Enter key and the button, so both submit paths behave
            // the same.
            void Submit()
            {
                string value = (field.value ?? string.Empty).Trim();
                // Input is trimmed first, so text of only spaces counts as empty.
                if (value.Length == 0 && !allowEmpty) return;
                send(value);
                // Setting the field's value fires the change callback, which stores an empty draft
                // under the key again.
                _drafts.Remove(key);
                field.value = string.Empty;
            }

            return row;
        }

        /// <summary>A destructive action behind a two-step confirmation: the first tap arms it, the second acts.</summary>
        private static Button ConfirmButton(string text, Action action)
        {
            // Declared before assignment so that the click lambda can refer to the button it
            // belongs to.
            Button button = null;
            bool armed = false;
            button = UiBuild.MakeButton(text, () =>
            {
                // A second tap while armed disarms, restores the label and runs the action.
                if (armed)
                {
                    armed = false;
                    button.RemoveFromClassList("armed");
                    button.text = text;
                    action();
                    return;
                }
                // A first tap arms the button, marks it with the "armed" class and a trailing "
                // ?". Each arming schedules its own reset after ConfirmWindowMs.
                armed = true;
                button.AddToClassList("armed");
                button.text = text + " ?";
                button.schedule.Execute(() =>
                {
                    armed = false;
                    button.RemoveFromClassList("armed");
                    button.text = text;
                }).StartingIn(ConfirmWindowMs);
            }, "button--small", "button--danger");
            return button;
        }

        private static string Days(int days)
        {
            // Zero or negative days read "aujourd'hui", 1 reads "1 jour" and 12 reads "12 jours".
            return days <= 0 ? "aujourd'hui" : days == 1 ? "1 jour" : FormatNumber(days) + " jours";
        }

        private static string Flouz(long amount)
        {
            // Groups digits with invariant commas, then swaps them for spaces. For example,
            // 1234567 becomes "1,234,567" and then "1 234 567 Flouz".
            return amount.ToString("#,0", CultureInfo.InvariantCulture).Replace(',', ' ') + " Flouz";
        }

        private static string FormatNumber(long value)
        {
            // Invariant culture with no grouping, so 1500 prints as "1500"; int arguments widen to
            // long.
            return value.ToString(CultureInfo.InvariantCulture);
        }
    }
}
