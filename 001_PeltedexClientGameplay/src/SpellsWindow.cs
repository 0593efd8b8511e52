/*
 * Shows the spell book: the known spells grouped into cards, a mastery panel and per-tier variant
 * choices. Each known spell carries its combat-bar key and arrows to reorder it. Refresh throws
 * the whole list away and rebuilds it, and it runs on creation, on each toggle, when the character
 * changes and when SpellBarOrder raises Changed. Bar order is stored per character id through
 * SpellBarOrder. The arrows rebuild an order from the current bar ids and write it back. Variant
 * picks are sent as session requests. Dispose must unhook both events, since SpellBarOrder.Changed
 * is static and would otherwise keep this window alive.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Peltedex.Client.Core;
using Peltedex.Client.Gameplay.ViewModels;
using Peltedex.Client.UI;
using MMO.Shared.Protocol;
using UnityEngine;
using UnityEngine.UIElements;

namespace Peltedex.Client.Gameplay
{
    /// <summary>
    /// Le grimoire : tous les sorts que le personnage a appris, dans l'ordre <i>qu'il choisit</i>,
    /// et par quelle touche ils se lancent. L'ordre de la barre est gardé par
    /// <see cref="SpellBarOrder"/>, pour chaque personnage.
    /// </summary>
    public sealed class SpellsWindow : IDisposable
    {
        /// <summary>
        /// Icon edge length passed to UiIcons.ApplySpell for each card.
        /// </summary>
        private const float IconSize = 44f;

        private readonly ZoneSessionController _session;
        private readonly WorldHud _hud;
        private readonly ClientState _state;
        private readonly VisualElement _window;
        private readonly ScrollView _list;

        public SpellsWindow(ZoneSessionController session, WorldHud hud, ClientState state)
        {
            _session = session ?? throw new ArgumentNullException(nameof(session));
            _hud = hud ?? throw new ArgumentNullException(nameof(hud));
            _state = state ?? throw new ArgumentNullException(nameof(state));

            _window = hud.Windows.Load("Spells", "win-spells");
            _list = UiHelpers.Require<ScrollView>(_window, "spells-list");
            UiHelpers.Require<Button>(_window, "spells-close").clicked += () => _hud.Windows.Hide(_window);

            // Both handlers are removed in Dispose; the static SpellBarOrder.Changed would
            // otherwise hold this instance.
            state.CharacterChanged += Refresh;
            SpellBarOrder.Changed += Refresh;
            Refresh();
        }

        public VisualElement Window => _window;

        public void Toggle()
        {
            _hud.Windows.Toggle(_window);
            // Rebuilds after every toggle, whether the window just opened or closed.
            Refresh();
        }

        public void Dispose()
        {
            _state.CharacterChanged -= Refresh;
            SpellBarOrder.Changed -= Refresh;
        }

        /// <summary>
        /// Falls back to 0 when there is no app, player or selected character, and that id is then
        /// used to read and write the bar order.
        /// </summary>
        private static long CharacterId()
        {
            GameApp app = GameApp.Instance;
            return app != null && app.Player != null && app.Player.SelectedCharacter != null
                ? app.Player.SelectedCharacter.Id : 0L;
        }

        private void Refresh()
        {
            // The scroll position is saved before Clear, which resets it, and restored once the
            // rebuild is done.
            float scroll = _list.scrollOffset.y;
            _list.Clear();

            // Without a character sheet only a waiting hint is shown: no mastery panel, groups or
            // cards.
            if (!_state.Character.HasSheet)
            {
                _list.Add(UiBuild.MakeLabel("En attente du serveur…", "hint"));
                return;
            }

            // Only known spells enter the bar, so unknown spells never get a slot or arrows.
            List<SpellBookEntry> all = new List<SpellBookEntry>();
            foreach (SpellBookEntry spell in _state.Character.Sheet.Spells)
            {
                if (spell.Known) all.Add(spell);
            }

            long characterId = CharacterId();
            SpellBarOrder order = SpellBarOrder.Read(characterId);
            // Arrange orders the known spells by the stored order for this character, matching
            // them by SpellId.
            List<SpellBookEntry> shown = order.Arrange(all, s => s.SpellId);

            // A spell's index in barIds is its bar slot; Card looks it up by id, so the grouping
            // order below doesn't affect slots.
            List<int> barIds = new List<int>();
            foreach (SpellBookEntry spell in shown) barIds.Add(spell.SpellId);

            _list.Add(UiBuild.MakeLabel(
                "Les flèches rangent tes sorts dans la barre de combat (touches 1 à 0, puis Maj + 1 à 0).",
                "hint"));

            // 0 une fois tous les choix faits : l'avertissement disparaît sans fermer la fenêtre.
            int pendingVariants = _state.Character.PendingVariantChoices();
            // Singular and plural wording differ; at 0 no warning is added.
            if (pendingVariants > 0)
            {
                _list.Add(UiBuild.MakeLabel(
                    pendingVariants == 1
                        ? "1 variante de sort à choisir (gratuit la première fois)."
                        : pendingVariants + " variantes de sort à choisir (gratuit la première fois).",
                    "hint", "spell-variant-pending"));
            }

            AddMasteryPanel();
            // Cards follow the group layout from SpellGroups, while bar positions come from
            // barIds.
            foreach (SpellGroup group in _state.Character.SpellGroups())
            {
                _list.Add(UiBuild.MakeLabel(group.Title, "spell-group-title"));
                foreach (SpellBookEntry spell in group.Entries)
                    _list.Add(Card(spell, barIds, characterId));
            }

            // Deferred so the offset is applied after the new content exists; setting it at once
            // would act on a just-cleared list.
            _list.schedule.Execute(() => _list.scrollOffset = new Vector2(0f, scroll));
        }

        /// <summary>
        /// La Maîtrise des éclairs : pour chaque éclair maîtrisé et connu, son niveau, une jauge
        /// de progression et ce que le niveau suivant apporte.
        /// </summary>
        private void AddMasteryPanel()
        {
            // Only spells that are both mastery spells and known get a row.
            List<SpellBookEntry> masteries = new List<SpellBookEntry>();
            foreach (SpellBookEntry spell in _state.Character.Sheet.Spells)
                if (spell.Mastery && spell.Known) masteries.Add(spell);
            // No mastery spells means no panel at all, not an empty section.
            if (masteries.Count == 0) return;

            VisualElement panel = new VisualElement();
            panel.AddToClassList("mastery-panel");
            panel.Add(UiBuild.MakeLabel("Maîtrise des éclairs", "section-title"));
            panel.Add(UiBuild.MakeLabel(
                "Chaque lancer fait progresser l'éclair lancé, même dans un combat perdu. "
                    + "Le nouveau niveau compte dès le combat suivant.", "hint"));
            foreach (SpellBookEntry mastery in masteries)
            {
                VisualElement row = new VisualElement();
                row.AddToClassList("mastery-row");

                VisualElement head = new VisualElement();
                head.AddToClassList("mastery-head");
                head.Add(UiBuild.MakeLabel(mastery.Name, "mastery-name"));
                head.Add(UiBuild.MakeLabel(
                    "Niveau " + mastery.MasteryLevel.ToString(CultureInfo.InvariantCulture)
                    + " / " + mastery.RankCount.ToString(CultureInfo.InvariantCulture), "mastery-level"));
                row.Add(head);

                VisualElement bar = new VisualElement { pickingMode = PickingMode.Ignore };
                bar.AddToClassList("bar");
                bar.AddToClassList("mastery-bar");
                VisualElement fill = new VisualElement { pickingMode = PickingMode.Ignore };
                fill.AddToClassList("bar-fill");
                fill.AddToClassList("bar-fill--xp");
                // MasteryProgress is scaled to a percentage width, so 0.4 fills 40 % of the bar.
                fill.style.width = Length.Percent(CharacterViewModel.MasteryProgress(mastery) * 100f);
                bar.Add(fill);
                row.Add(bar);

                row.Add(UiBuild.MakeLabel(CharacterViewModel.MasteryNextText(mastery), "hint", "mastery-note"));
                string effect = CharacterViewModel.MasteryNextEffect(mastery);
                if (!string.IsNullOrEmpty(effect)) row.Add(UiBuild.MakeLabel(effect, "spell-next", "mastery-note"));
                panel.Add(row);
            }
            _list.Add(panel);
        }

        private VisualElement Card(SpellBookEntry spell, List<int> barIds, long characterId)
        {
            VisualElement card = new VisualElement();
            card.AddToClassList("spell-card");
            // Unknown spells get the locked style, and with no bar slot they also get no key label
            // or arrows.
            card.EnableInClassList("spell-card--locked", !spell.Known);

            VisualElement icon = new VisualElement { pickingMode = PickingMode.Ignore };
            icon.AddToClassList("spell-card-icon");
            UiIcons.ApplySpell(icon, spell.SpellId, spell.Name, IconSize);
            card.Add(icon);

            VisualElement body = new VisualElement();
            body.AddToClassList("spell-card-body");

            VisualElement head = new VisualElement();
            head.AddToClassList("spell-card-head");
            head.Add(UiBuild.MakeLabel(spell.Name, "spell-card-name"));
            string element = CombatText.ElementName(spell.Element);
            if (!string.IsNullOrEmpty(element))
                head.Add(UiBuild.MakeLabel(element, "spell-element", "spell-element--" + spell.Element));
            string rank = CharacterViewModel.RankText(spell);
            if (!string.IsNullOrEmpty(rank))
                head.Add(UiBuild.MakeLabel(rank, "spell-rank"));
            body.Add(head);

            body.Add(UiBuild.MakeLabel(CharacterViewModel.SpellLine(spell), "spell-line"));

            if (spell.EffectLines != null)
                foreach (string line in spell.EffectLines)
                    body.Add(UiBuild.MakeLabel(line, "spell-effect"));

            string next = CharacterViewModel.NextRankText(spell);
            if (!string.IsNullOrEmpty(next)) body.Add(UiBuild.MakeLabel(next, "spell-next"));

            if (!string.IsNullOrEmpty(spell.Description))
                body.Add(UiBuild.MakeLabel(spell.Description, "spell-desc"));
            if (!string.IsNullOrEmpty(spell.Flavor))
                body.Add(UiBuild.MakeLabel(spell.Flavor, "spell-flavor"));

            AddVariants(body, spell);

            card.Add(body);

            // IndexOf gives -1 for spells not in barIds, which skips the bar controls.
            int slot = barIds.IndexOf(spell.SpellId);
            if (spell.Known && slot >= 0)
            {
                VisualElement bar = new VisualElement();
                bar.AddToClassList("spell-card-bar");

                // Les touches 1 à 0, puis Maj + les mêmes dix : vingt en tout.
                bar.Add(UiBuild.MakeLabel(slot < PointerInput.SpellSlots
                    ? PointerInput.SlotKeyLabel(slot) : "—", "spell-slot-key"));

                // The id is captured for the two arrow callbacks, which act on this render's
                // barIds.
                int id = spell.SpellId;
                Button up = UiBuild.MakeButton("‹", () => MoveInBar(barIds, id, -1, characterId), "button--small", "spell-move");
                Button down = UiBuild.MakeButton("›", () => MoveInBar(barIds, id, +1, characterId), "button--small", "spell-move");
                // The first slot can't move up and the last can't move down.
                up.SetEnabled(slot > 0);
                down.SetEnabled(slot < barIds.Count - 1);
                bar.Add(up);
                bar.Add(down);

                card.Add(bar);
            }

            return card;
        }

        /// <summary>
        /// Un palier de variantes par niveau du sort, dans l'ordre. Les paliers non atteints restent
        /// affichés éteints : le joueur voit ce qui l'attend. Tant qu'aucune option d'un palier atteint
        /// n'est choisie, chacune porte un bouton « Choisir ».
        /// </summary>
        private void AddVariants(VisualElement body, SpellBookEntry spell)
        {
            // Unknown spells and spells without variant data show no tiers.
            if (!spell.Known || spell.Variants == null) return;
            for (int tier = 0; tier < spell.Variants.Length; tier++)
            {
                SpellVariantTierInfo info = spell.Variants[tier];
                VisualElement group = new VisualElement();
                group.AddToClassList("spell-variant");
                group.EnableInClassList("spell-variant--locked", !info.Reached);
                group.Add(UiBuild.MakeLabel(CharacterViewModel.VariantTierTitle(info), "spell-variant-title"));
                // Tiers not yet reached show only their title; their options stay hidden.
                if (info.Options != null && info.Reached)
                {
                    // Tier index and spell id are copied into locals so each button's callback
                    // keeps its own values.
                    byte tierIndex = (byte)tier;
                    int spellId = spell.SpellId;
                    for (int option = 0; option < info.Options.Length; option++)
                    {
                        // Choices are 1-based because Chosen == 0 means nothing is picked yet;
                        // option index 1 sends choice 2.
                        byte choice = (byte)(option + 1);
                        SpellVariantOptionInfo shown = info.Options[option];
                        bool picked = info.Chosen == choice;

                        VisualElement row = new VisualElement();
                        row.AddToClassList("spell-variant-row");
                        row.EnableInClassList("spell-variant-row--chosen", picked);
                        string label = CharacterViewModel.VariantOptionText(shown) + (picked ? "  ✓" : string.Empty);
                        row.Add(UiBuild.MakeLabel(label, "spell-variant-text"));
                        // "Choisir" buttons appear on every option only while the tier has no
                        // choice. After that, the reset note below replaces them.
                        if (info.Chosen == 0)
                            row.Add(UiBuild.MakeButton("Choisir",
                                () => _session.RequestSpellVariant(spellId, tierIndex, choice),
                                "button--small"));
                        group.Add(row);
                        if (!string.IsNullOrEmpty(shown.Description))
                            group.Add(UiBuild.MakeLabel(shown.Description, "spell-variant-desc"));
                    }
                    if (info.Chosen != 0)
                        group.Add(UiBuild.MakeLabel(
                            "Pour changer : chez le maître de réinitialisation, contre des Flouz.",
                            "spell-variant-note"));
                }
                body.Add(group);
            }
        }

        /// <summary>
        /// Déplace un sort d'une case dans la barre et garde le nouvel ordre pour ce personnage.
        /// </summary>
        private static void MoveInBar(List<int> barIds, int spellId, int delta, long characterId)
        {
            // The order is rebuilt from the list shown on screen. It is written for this character
            // only when Move reports true, so a move that doesn't happen leaves the stored order
            // as it was.
            SpellBarOrder order = new SpellBarOrder(barIds);
            if (order.Move(barIds, spellId, delta))
                order.Write(characterId);
        }
    }
}
