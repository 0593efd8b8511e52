/*
 * Displays the renown profile last received from the server in two tabs, clearing and rebuilding
 * the whole body on every change. Toggle asks for a fresh profile when it opens the window; the
 * reply comes through RenownSheetReceived, is stored as the only data, and triggers Refresh, as
 * tab clicks do. Until a first sheet arrives Refresh shows a loading subtitle and an empty body.
 * Wearing or removing a glow only sends a request, so the rows change only once a later sheet
 * reflects it.
 */
using System;
using System.Linq;
using Peltedex.Client.Core;
using Peltedex.Client.UI;
using Peltedex.Client.Gameplay.Art;
using Peltedex.Client.Gameplay.ViewModels;
using MMO.Shared.Protocol;
using UnityEngine;
using UnityEngine.UIElements;

namespace Peltedex.Client.Gameplay
{
    /// <summary>A renown profile. Two tabs: what the character is known for (level,
    /// progress towards the next level, whether the glow is worn) and the Firsts (the name
    /// of the first to reach each milestone level of a domain).
    ///
    /// Everything here is server data (the profile event), never a client calculation.
    /// The view keeps no state of its own beyond what the last event provided.</summary>
    public sealed class RenownWindow : IDisposable
    {
        readonly ZoneSessionController _session;
        readonly WorldHud _hud;
        readonly VisualElement _window;
        readonly Label _subtitle;
        readonly Label _info;
        readonly ScrollView _body;
        readonly Button _tabMine;
        readonly Button _tabFirsts;

        /// <summary>
        /// Null until the first profile event, then replaced whole by each new one.
        /// </summary>
        RenownSheet _sheet;
        /// <summary>
        /// Kept across closing and reopening, so the window reopens on the last tab viewed.
        /// </summary>
        Tab _tab = Tab.Mine;

        enum Tab { Mine, Firsts }

        public RenownWindow(ZoneSessionController session, WorldHud hud)
        {
            _session = session ?? throw new ArgumentNullException(nameof(session));
            _hud = hud ?? throw new ArgumentNullException(nameof(hud));

            _window = hud.Windows.Load("Renown", "win-renown");
            _subtitle = _window.Require<Label>("rn-subtitle");
            _info = _window.Require<Label>("rn-info");
            _body = _window.Require<ScrollView>("rn-body");
            _tabMine = _window.Require<Button>("rn-tab-mine");
            _tabFirsts = _window.Require<Button>("rn-tab-firsts");

            _tabMine.clicked += () => Show(Tab.Mine);
            _tabFirsts.clicked += () => Show(Tab.Firsts);
            _window.Require<Button>("rn-close").clicked += () => _hud.Windows.Hide(_window);

            session.RenownSheetReceived += OnSheet;
        }

        public VisualElement Window => _window;

        public void Dispose() => _session.RenownSheetReceived -= OnSheet;

        /// <summary>Opening asks for a fresh profile before revealing the window, so the
        /// numbers are never stale.</summary>
        public void Toggle()
        {
            // Only the closed-to-open transition asks the server; closing sends nothing.
            if (!_hud.Windows.IsOpen(_window))
            {
                _session.RequestRenown();
            }
            _hud.Windows.Toggle(_window);
            // Until the reply arrives this renders the previous sheet, or the loading text when
            // there is none.
            Refresh();
        }

        void Show(Tab tab)
        {
            _tab = tab;
            Refresh();
        }

        void OnSheet(RenownSheet sheet)
        {
            _sheet = sheet;
            Refresh();
        }

        void Refresh()
        {
            // Tab highlights are set before the null check so they are right even while loading.
            UiBuild.SetActive(_tabMine, _tab == Tab.Mine);
            UiBuild.SetActive(_tabFirsts, _tab == Tab.Firsts);
            _body.Clear();

            if (_sheet == null)
            {
                _subtitle.text = "Chargement…";
                _info.text = string.Empty;
                return;
            }

            // The worn domain is matched by ordinal comparison; when no entry matches, the
            // subtitle invites the player to pick one.
            var worn = _sheet.Entries.FirstOrDefault(e =>
                string.Equals(e.Domain, _sheet.Worn, StringComparison.Ordinal));
            _subtitle.text = worn != null
                ? "Lueur arborée : " + worn.Label + " · " + RenownText.Level(worn)
                : "Aucune maîtrise arborée : choisis-en une pour que tous voient ta lueur.";
            // Server-sent info takes priority over the exclusion notice; with neither, the line is
            // blank.
            _info.text = !string.IsNullOrEmpty(_sheet.Info)
                ? _sheet.Info
                : _sheet.Excluded
                    ? "Ce personnage a utilisé une commande de test : il garde ses maîtrises, mais ne figure pas dans les classements."
                    : string.Empty;

            if (_tab == Tab.Firsts)
            {
                BuildFirsts();
                return;
            }
            BuildMine();
        }

        void BuildMine()
        {
            // A profile with no entries gets two explanatory hints instead of sections.
            if (_sheet.Entries.Length == 0)
            {
                _body.Add(UiBuild.MakeLabel(
                    "Chaque sort lancé, chaque monstre vaincu et chaque lieu parcouru fait monter une maîtrise de 1 à 100.",
                    "hint"));
                _body.Add(UiBuild.MakeLabel(
                    "Le meilleur joueur actif de chaque maîtrise en devient le Tenant : son nom s'affiche pour tous.",
                    "hint"));
                return;
            }

            // Sections come in this fixed order, each with its heading; a kind with no entries
            // gets no heading, and entries of any other kind are not listed.
            foreach (var kind in new[]
                     {
                         RenownDomainKind.Spell, RenownDomainKind.Bestiary, RenownDomainKind.Zone,
                     })
            {
                var group = _sheet.Entries.Where(e => e.Kind == kind).ToList();
                if (group.Count == 0)
                {
                    continue;
                }

                _body.Add(UiBuild.MakeLabel(RenownText.Section(kind), "link-section"));
                foreach (var entry in group)
                {
                    _body.Add(BuildEntry(entry));
                }
            }
        }

        VisualElement BuildEntry(RenownEntry entry)
        {
            // The same ordinal match as the subtitle decides which row is marked as worn and gets
            // the remove button.
            var worn = string.Equals(entry.Domain, _sheet.Worn, StringComparison.Ordinal);
            var row = new VisualElement();
            row.AddToClassList("link-row");
            row.AddToClassList("renown-row");
            // These class toggles let the stylesheet set apart the worn row and the rows the
            // character holds as Tenant.
            row.EnableInClassList("renown-row--worn", worn);
            row.EnableInClassList("renown-row--tenant", entry.IsTenant);

            // The element's own colour, the same as the glow's.
            var dot = new VisualElement { pickingMode = PickingMode.Ignore };
            dot.AddToClassList("renown-dot");
            dot.style.backgroundColor = new StyleColor(RenownAura.ColorOf(entry.Element));
            row.Add(dot);

            var text = new VisualElement();
            text.AddToClassList("link-text");
            var line = new VisualElement();
            line.AddToClassList("link-line");
            if (entry.IsTenant)
            {
                var crown = new CrownIcon();
                crown.AddToClassList("renown-crown");
                line.Add(crown);
            }
            line.Add(UiBuild.MakeLabel(entry.Label, "link-name"));
            line.Add(UiBuild.MakeLabel(RenownText.Level(entry), "link-tag"));
            text.Add(line);

            // The permille bar: progress towards the next level, full at the top level.
            var bar = new VisualElement { pickingMode = PickingMode.Ignore };
            bar.AddToClassList("renown-bar");
            var fill = new VisualElement { pickingMode = PickingMode.Ignore };
            fill.AddToClassList("renown-bar-fill");
            // Permille 437 gives a 43.7% fill; values outside 0 to 1000 are clamped, and from
            // level 100 the bar is full whatever the permille.
            fill.style.width = new Length(
                entry.Level >= 100 ? 100f : Mathf.Clamp(entry.Permille / 10f, 0f, 100f),
                LengthUnit.Percent);
            fill.style.backgroundColor = new StyleColor(RenownAura.ColorOf(entry.Element));
            bar.Add(fill);
            text.Add(bar);

            // The ranking line depends on whether the character is excluded from rankings and on
            // the server's minimum level for a Tenant.
            text.Add(UiBuild.MakeLabel(RenownText.Ranking(entry, _sheet.Excluded, _sheet.TenantMinLevel),
                "link-meta"));
            text.Add(UiBuild.MakeLabel(RenownText.Glow(entry.Level), "link-meta"));
            row.Add(text);

            var action = new VisualElement();
            action.AddToClassList("link-actions");
            // Copied to a local so the button's closure keeps this entry's domain.
            var domain = entry.Domain;
            // Removing the glow sends an empty domain; wearing sends this entry's domain, and the
            // server's next sheet decides what is shown.
            action.Add(worn
                ? UiBuild.MakeButton("Ne plus arborer", () => _session.RequestRenownWear(string.Empty),
                    "button--small")
                : UiBuild.MakeButton("Arborer", () => _session.RequestRenownWear(domain),
                    "button--small"));
            row.Add(action);

            return row;
        }

        void BuildFirsts()
        {
            // The explanatory hint always leads the Firsts tab, even when the list is empty.
            _body.Add(UiBuild.MakeLabel(
                "Le premier joueur à atteindre la maîtrise 25, 50, 75 ou 100 d'un domaine y est gravé pour toujours.",
                "hint"));
            if (_sheet.Firsts.Length == 0)
            {
                _body.Add(UiBuild.MakeLabel(
                    "La Pierre attend encore son premier nom : il pourrait être le tien.",
                    "hint"));
                return;
            }

            // Each mark becomes a crowned row with the holder's name and its description, in the
            // order the server sent them.
            foreach (var mark in _sheet.Firsts)
            {
                var row = new VisualElement();
                row.AddToClassList("link-row");
                row.AddToClassList("renown-row");
                var crown = new CrownIcon();
                crown.AddToClassList("renown-crown");
                row.Add(crown);

                var text = new VisualElement();
                text.AddToClassList("link-text");
                text.Add(UiBuild.MakeLabel(mark.Name, "link-name"));
                text.Add(UiBuild.MakeLabel(RenownText.First(mark), "link-meta"));
                row.Add(text);

                _body.Add(row);
            }
        }
    }
}
