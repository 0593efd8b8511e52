/*
 * Builds and places a context menu for another player in the zone. Open clears any earlier menu,
 * checks the target and the hud panel, then builds a header (guild emblem when there is a guild,
 * name, class and level line) and a list of action buttons that call the session or the whisper
 * callback. The menu is placed near the click, kept inside the hud root, and held in _menu. Each
 * button closes the menu before it runs its action, and Close is the only place that clears _menu.
 */
using System;
using System.Globalization;
using MMO.Shared.Protocol;
using UnityEngine;
using UnityEngine.UIElements;
using Peltedex.Client.Core;
using Peltedex.Client.UI;

namespace Peltedex.Client.Gameplay
{
    // Right-click context menu on another player standing in the zone: one per session, built on
    // demand and closed by the caller or by any of its actions.
    public sealed class PlayerMenu
    {
        /// <summary>
        /// Used both as the menu's style width and in the right-edge clamp, so the two stay in
        /// step.
        /// </summary>
        private const float Width = 230f;

        private readonly WorldHud _hud;
        private readonly ZoneSessionController _session;
        private readonly LinksWindow _links;
        private readonly Action<string> _whisper;
        private readonly Func<string, string> _classNameOf;
        /// <summary>
        /// Null while no menu is shown; IsOpen and Close both read it.
        /// </summary>
        private VisualElement? _menu;

        public PlayerMenu(WorldHud hud, ZoneSessionController session, LinksWindow links,
            Action<string>? whisper, Func<string, string>? classNameOf)
        {
            _hud = hud ?? throw new ArgumentNullException(nameof(hud));
            _session = session ?? throw new ArgumentNullException(nameof(session));
            _links = links ?? throw new ArgumentNullException(nameof(links));
            // A missing whisper callback does nothing, and a missing class lookup shows the raw
            // class key.
            _whisper = whisper ?? (_ => { });
            _classNameOf = classNameOf ?? (key => key);
        }

        public bool IsOpen => _menu != null;

        // screenPosition is Unity screen space (bottom-left origin).
        public void Open(EntityInfo target, Vector2 screenPosition)
        {
            // Closing first means opening on a new player replaces the old menu, and a rejected
            // target still leaves none open.
            Close();
            if (target == null || string.IsNullOrEmpty(target.Name)) return;

            var root = _hud.Root;
            // Without a panel, ScreenToPanel below has nothing to map into, so no menu is built.
            if (root == null || root.panel == null) return;

            var menu = new VisualElement();
            menu.AddToClassList("hud-panel");
            menu.AddToClassList("player-menu");

            var head = new VisualElement();
            head.AddToClassList("player-menu-head");
            if (!string.IsNullOrEmpty(target.Guild))
            {
                var emblem = new GuildEmblemIcon();
                emblem.AddToClassList("player-menu-emblem");
                emblem.Set(target.GuildEmblem, target.GuildColor);
                head.Add(emblem);
            }

            var text = new VisualElement();
            text.AddToClassList("grow");
            text.Add(UiBuild.MakeLabel(target.Name, "player-menu-name"));
            var meta = _classNameOf(target.ClassId) + " niv. " + target.Level.ToString(CultureInfo.InvariantCulture);
            if (!string.IsNullOrEmpty(target.Guild)) meta += "  ·  « " + target.Guild + " »";
            text.Add(UiBuild.MakeLabel(meta, "player-menu-meta"));
            head.Add(text);
            menu.Add(head);

            // Captured for the action handlers.
            var name = target.Name;

            menu.Add(Item("Message privé", () => _whisper(name)));
            menu.Add(Item("Inviter dans mon groupe", () => _session.RequestPartyInvite(name)));
            menu.Add(Item("Proposer un échange", () => _session.RequestTrade(TradeRequestKind.Invite, name, 0, 0, 0, false)));
            if (_links.IsFriend(name))
            {
                // Already among the friends: the entry stays visible but disabled.
                var friended = Item("Déjà dans tes amis", null);
                friended.SetEnabled(false);
                menu.Add(friended);
            }
            else
            {
                menu.Add(Item("Ajouter en ami", () => _session.RequestFriend(FriendRequestKind.Add, name)));
            }
            // Only shown when this player's side can invite and the target has no guild yet.
            if (_links.CanInviteToGuild && string.IsNullOrEmpty(target.Guild))
                menu.Add(Item("Inviter dans ma guilde", () => _session.RequestGuild(GuildRequestKind.Invite, name, "", false, 0, 0)));

            // ScreenToPanel takes a flipped (top-left origin) reference position.
            var local = RuntimePanelUtils.ScreenToPanel(root.panel,
                new Vector2(screenPosition.x, Screen.height - screenPosition.y));
            // The right edge leaves room for the width plus an 8 px margin; a root 1280 wide gives
            // 1042, so a click mapped to x 1200 gives 1212, which is clamped to 1042.
            var maxLeft = Mathf.Max(0f, root.layout.width - Width - 8f);
            // 220 is the assumed menu height: on a 720-high root the top is capped at 500, and
            // tiny roots fall back to 0.
            var maxTop = Mathf.Max(0f, root.layout.height - 220f);
            menu.style.left = Mathf.Clamp(local.x + 12f, 0f, maxLeft);
            menu.style.top = Mathf.Clamp(local.y + 8f, 0f, maxTop);
            menu.style.width = Width;

            root.Add(menu);
            _menu = menu;
        }

        public void Close()
        {
            // Calling Close with nothing open is harmless, which lets Open and every item call it
            // freely.
            if (_menu == null) return;
            _menu.RemoveFromHierarchy();
            _menu = null;
        }

        // Every action closes the menu and then runs.
        private Button Item(string text, Action? action) =>
            UiBuild.MakeButton(text, () => { Close(); action?.Invoke(); }, "button--small", "player-menu-item");
    }
}
