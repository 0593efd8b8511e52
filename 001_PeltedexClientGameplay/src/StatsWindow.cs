/*
 * Shows the character sheet: level, point capital, one row per characteristic with +1 and +5
 * buttons, and summaries of gear, professions, achievements and bestiary. The constructor gets the
 * window from the HUD's window registry, binds three tabs to three groups, subscribes Refresh to
 * character changes and OnRefused to server refusals, then draws once. Refresh rebuilds every row
 * from the character view model each time it runs. A click changes nothing locally; it only sends
 * an allocation request through the session. Dispose drops both subscriptions.
 */
using System;
using System.Globalization;
using Peltedex.Client.Core;
using Peltedex.Client.Gameplay.ViewModels;
using Peltedex.Client.UI;
using MMO.Shared.Protocol;
using UnityEngine.UIElements;

namespace Peltedex.Client.Gameplay
{
    /// <summary>
    /// Personnage : capital de points, caractéristiques et ce que chacune produit.
    ///
    /// La fenêtre affiche de l'état, elle n'en détient pas : elle est reformée à chaque
    /// changement du personnage. Un bouton que le capital ne permet pas est grisé ; le
    /// serveur tranche en dernier, et un refus s'affiche en message.
    /// </summary>
    public sealed class StatsWindow : System.IDisposable
    {
        /// <summary>
        /// All three dependencies are checked for null before any element is looked up, so a
        /// missing one fails at construction rather than on the first event.
        /// </summary>
        public StatsWindow(ZoneSessionController session, WorldHud hud, ClientState state)
        {
            this._session = session ?? throw new System.ArgumentNullException(nameof(session));
            this._hud = hud ?? throw new System.ArgumentNullException(nameof(hud));
            this._state = state ?? throw new System.ArgumentNullException(nameof(state));

            // Load returns the element already registered under "win-stats" when the window was
            // loaded before; each Require below expects its named element to exist in that tree.
            VisualElement root = hud.Windows.Load("Stats", "win-stats");
            this._window = root;
            this._level = root.Require<Label>("stats-level");
            this._points = root.Require<Label>("stats-points");
            this._rows = root.Require<VisualElement>("stats-rows");
            this._gear = root.Require<Label>("stats-gear");
            this._professions = root.Require<Label>("stats-professions");
            this._achievements = root.Require<Label>("stats-achievements");
            this._bestiary = root.Require<Label>("stats-bestiary");
            this._costNote = root.Require<Label>("stats-cost-note");

            root.Require<Button>("stats-close").clicked += () => hud.Windows.Hide(root);
            // The two arrays list tab buttons and their groups in the same order, 0 to 2.
            WindowTabs.Bind(
                new[]
                {
                    root.Require<Button>("stats-tab-0"),
                    root.Require<Button>("stats-tab-1"),
                    root.Require<Button>("stats-tab-2"),
                },
                new[]
                {
                    root.Require<VisualElement>("stats-group-0"),
                    root.Require<VisualElement>("stats-group-1"),
                    root.Require<VisualElement>("stats-group-2"),
                },
                0);

            // These two subscriptions are removed in Dispose; the Refresh call that follows fills
            // the window before any change arrives.
            state.CharacterChanged += this.Refresh;
            session.CharacterRefused += this.OnRefused;
            this.Refresh();
        }

        public VisualElement Window => _window;

        /// <summary>
        /// Refresh runs after every toggle, whether the window has just opened or closed.
        /// </summary>
        public void Toggle()
        {
            this._hud.Windows.Toggle(this._window);
            this.Refresh();
        }

        /// <summary>
        /// Unsubscribes both handlers; the window element itself stays in the HUD.
        /// </summary>
        public void Dispose()
        {
            this._state.CharacterChanged -= this.Refresh;
            this._session.CharacterRefused -= this.OnRefused;
        }

        /// <summary>
        /// Rebuilds the whole window from the current character; it runs on construction, on each
        /// CharacterChanged and on each Toggle.
        /// </summary>
        private void Refresh()
        {
            CharacterViewModel character = this._state.Character;
            // Rows are cleared and the badge updated before the sheet check, so a character
            // without a sheet shows no stale rows and still gets a current badge.
            this._rows.Clear();
            this._hud.SetStatsBadge(character.CapitalPoints);

            // Without a sheet only the level label has text, a waiting message; every other label
            // is blanked and no rows are built.
            if (!character.HasSheet)
            {
                this._level.text = "En attente du serveur…";
                this._points.text = string.Empty;
                this._gear.text = string.Empty;
                this._professions.text = string.Empty;
                this._achievements.text = string.Empty;
                this._bestiary.text = string.Empty;
                this._costNote.text = string.Empty;
                return;
            }

            this._level.text = "Niveau " + character.Level.ToString(CultureInfo.InvariantCulture);
            this._points.text = character.PointsText();
            this._gear.text = character.GearText();
            this._professions.text = character.ProfessionsText();
            this._achievements.text = character.AchievementsText();
            this._bestiary.text = character.BestiaryText();

            // Each row gets a new line element: a names column with the name and an optional hint,
            // then the value, then the +1 and +5 buttons.
            foreach (StatRow row in character.Rows())
            {
                var line = new VisualElement();
                line.AddToClassList("stat-row");

                var names = new VisualElement();
                names.AddToClassList("stat-names");
                names.Add(UiBuild.MakeLabel(row.Name, "stat-name"));

                int cost = character.NextPointCost(row.Stat);
                // A cost above 1 is appended to the hint, so cost 3 with hint "Agilité" gives
                // "Agilité · 3 pts par point"; at cost 1 the hint is kept as is, and an empty hint
                // then adds no label.
                string hint = cost > 1 ? row.Hint + " · " + cost.ToString(CultureInfo.InvariantCulture) + " pts par point" : row.Hint;
                if (!string.IsNullOrEmpty(hint))
                    names.Add(UiBuild.MakeLabel(hint, "stat-hint"));

                line.Add(names);
                line.Add(UiBuild.MakeLabel(row.Value.ToString(CultureInfo.InvariantCulture), "stat-value"));

                // The row's stat byte is copied into a local that both click handlers capture, so
                // each button requests its own characteristic.
                byte stat = row.Stat;
                Button plusOne = UiBuild.MakeButton("+1", () => this._session.RequestStatAllocate(stat, 1), "button--small");
                // Each amount is checked separately by CanAllocate, so the +1 and +5 buttons can
                // differ in state.
                plusOne.SetEnabled(character.CanAllocate(stat, 1));
                Button plusFive = UiBuild.MakeButton("+5", () => this._session.RequestStatAllocate(stat, 5), "button--small");
                plusFive.SetEnabled(character.CanAllocate(stat, 5));

                line.Add(plusOne);
                line.Add(plusFive);
                this._rows.Add(line);
            }

            this._costNote.text = character.CostNote();
        }

        /// <summary>
        /// Turns the refusal reason into text with ServiceMessages.Describe and shows it as a HUD
        /// toast, passing 4f as the duration argument; the window's content is not touched.
        /// </summary>
        private void OnRefused(CharacterRejected rejected)
        {
            this._hud.ShowToast(ServiceMessages.Describe(rejected.Reason), 4f);
        }

        private readonly ZoneSessionController _session;
        private readonly WorldHud _hud;
        private readonly ClientState _state;
        private readonly VisualElement _window;
        private readonly Label _level;
        private readonly Label _points;
        private readonly VisualElement _rows;
        private readonly Label _gear;
        private readonly Label _professions;
        private readonly Label _achievements;
        private readonly Label _bestiary;
        private readonly Label _costNote;
    }
}
