/*
 * Shows the daily and weekly challenge notebook, rebuilt from the latest RhythmState the session
 * pushes. Toggle asks for a refresh only when it opens the window. The OnState subscription made
 * in the constructor stores each state and redraws the body, and Dispose removes that
 * subscription. Refresh writes the streak subtitle, then the day bonus and milestone lines, then
 * one section for scope 0 (today) and one for scope 1 (this week). Each challenge row shows its
 * progress and rewards, and may carry a reroll button that sends a Reroll request for that
 * challenge's slot.
 */
using System;
using Peltedex.Client.Core;
using Peltedex.Client.UI;
using MMO.Shared.Protocol;
using UnityEngine.UIElements;

namespace Peltedex.Client.Gameplay
{
    /// <summary>
    /// Le Carnet de Quête : les défis quotidiens et hebdomadaires, leur avancement, la série de
    /// jours complets et le bonus qui en découle.
    /// </summary>
    public sealed class NotebookWindow : IDisposable
    {
        private readonly ZoneSessionController _session;
        private readonly WorldHud _hud;
        private readonly VisualElement _window;
        private readonly UnityEngine.UIElements.Label _subtitle;
        private readonly ScrollView _body;

        /// <summary>
        /// Latest state received. It stays null until the first RhythmStateReceived, and Refresh
        /// draws nothing while it is null.
        /// </summary>
        private RhythmState _state;

        public NotebookWindow(ZoneSessionController session, WorldHud hud)
        {
            _session = session ?? throw new ArgumentNullException(nameof(session));
            _hud = hud ?? throw new ArgumentNullException(nameof(hud));

            // Load gives the window's root element. Require then looks up the named children under
            // it, so the layout must provide nb-subtitle, nb-body and nb-close.
            _window = hud.Windows.Load("Notebook", "win-notebook");
            _subtitle = UiHelpers.Require<UnityEngine.UIElements.Label>(_window, "nb-subtitle");
            _body = UiHelpers.Require<ScrollView>(_window, "nb-body");
            UiHelpers.Require<Button>(_window, "nb-close").clicked += () => _hud.Windows.Hide(_window);

            // The subscription lasts beyond any single opening of the window, so Dispose is what
            // detaches OnState from the session.
            session.RhythmStateReceived += OnState;
        }

        public VisualElement Window => _window;

        public void Dispose()
        {
            _session.RhythmStateReceived -= OnState;
        }

        /// <summary>
        /// Ouvre ou ferme le carnet, en rafraîchissant l'état au passage.
        /// </summary>
        public void Toggle()
        {
            // The refresh goes out only when the window is about to open, so closing it sends
            // nothing. The content changes once a RhythmState reaches OnState.
            if (!_hud.Windows.IsOpen(_window))
            {
                _session.RequestSpiral(SpiralRequestKind.Refresh);
            }

            _hud.Windows.Toggle(_window);
        }

        /// <summary>
        /// The redraw happens even while the window is hidden, so the content is already current
        /// the next time it opens.
        /// </summary>
        private void OnState(RhythmState state)
        {
            _state = state;
            Refresh();
        }

        private void Refresh()
        {
            // Clearing comes before the null check, so a null state leaves an empty body while the
            // subtitle keeps its previous text.
            _body.Clear();
            if (_state == null)
            {
                return;
            }

            // Example: a streak of 3 gives "Série : 3 jour(s) de suite". Zero or a negative value
            // shows the prompt to start a streak instead. InvariantCulture keeps the digits the
            // same on every locale.
            _subtitle.text = _state.Streak > 0
                ? "Série : " + _state.Streak.ToString(System.Globalization.CultureInfo.InvariantCulture) + " jour(s) de suite"
                : "Termine les défis du jour pour lancer une série";

            // The day bonus block depends on its text alone, so a text with an empty title still
            // appears.
            if (!string.IsNullOrEmpty(_state.DayEffectText))
            {
                _body.Add(UiBuild.MakeLabel("Bonus du jour — " + _state.DayEffectTitle, "recipe-title"));
                _body.Add(UiBuild.MakeLabel(_state.DayEffectText, "hint"));
            }

            // The line appears when either count is positive. Example: TotalDays 4 and
            // NextGoalDays 7 give "Jours complets : 4 / 7 — " followed by the goal text, while
            // NextGoalDays 0 reports that every milestone is reached.
            if (_state.TotalDays > 0 || _state.NextGoalDays > 0)
            {
                var milestone = _state.NextGoalDays > 0
                    ? " / " + _state.NextGoalDays.ToString(System.Globalization.CultureInfo.InvariantCulture) + " — " + _state.NextGoalText
                    : " — tous les paliers sont atteints";
                _body.Add(UiBuild.MakeLabel("Jours complets : " + _state.TotalDays.ToString(System.Globalization.CultureInfo.InvariantCulture) + milestone, "hint"));
            }

            // Scope bytes 0 and 1 must match the Scope values the challenges carry. A challenge
            // with any other scope appears in neither section.
            AddSection("Aujourd'hui", 0, _state.DailyBonusText, _state.DailyBonusDone, _state.DailyResetUnixMs);
            AddSection("Cette semaine", 1, _state.WeeklyBonusText, _state.WeeklyBonusDone, _state.WeeklyResetUnixMs);

            if (!string.IsNullOrEmpty(_state.FeaturedDungeon))
            {
                _body.Add(UiBuild.MakeLabel("Donjon en vedette : " + _state.FeaturedDungeon, "hint"));
            }
        }

        /// <summary>
        /// Appends a header with the reset countdown, then one row per challenge whose Scope
        /// matches, then the chest line. The full challenge list is scanned once for each section.
        /// </summary>
        private void AddSection(string title, byte scope, string bonusText, bool bonusDone, long resetUnixMs)
        {
            _body.Add(UiBuild.MakeLabel(title + " — " + Countdown(resetUnixMs), "recipe-title"));
            var shown = 0;
            foreach (var challenge in _state.Challenges)
            {
                if (challenge.Scope != scope)
                {
                    continue;
                }

                // This count lets an empty section show a hint instead of rows.
                shown++;
                var row = new VisualElement();
                row.AddToClassList("recipe-row");

                var text = new VisualElement();
                text.AddToClassList("recipe-text");
                text.Add(UiBuild.MakeLabel((challenge.Done ? "✔ " : string.Empty) + challenge.Text, "recipe-title"));
                // Example: Progress 2, Target 5, 50 Flouz and 20 XP give "2 / 5   ·   +50 Flouz,
                // +20 XP". Unfinished challenges also get the missing-ingredient class.
                text.Add(UiBuild.MakeLabel(
                    challenge.Progress.ToString(System.Globalization.CultureInfo.InvariantCulture) + " / " + challenge.Target.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                    "   ·   +" + challenge.RewardFlouz.ToString(System.Globalization.CultureInfo.InvariantCulture) + " Flouz, +" + challenge.RewardXp.ToString(System.Globalization.CultureInfo.InvariantCulture) + " XP",
                    "recipe-ingredients", challenge.Done ? string.Empty : "recipe-ingredient--missing"));
                row.Add(text);

                // A reroll button appears only when this challenge allows it and the reroll cost
                // is positive.
                if (challenge.CanReroll && _state.RerollCost > 0)
                {
                    // The slot value is copied when the row is built, and that copy is what the
                    // click handler sends with the Reroll request.
                    var slot = challenge.Slot;
                    row.Add(UiBuild.MakeButton(
                        "Changer (" + _state.RerollCost.ToString(System.Globalization.CultureInfo.InvariantCulture) + " Flouz)",
                        () => _session.RequestSpiral(SpiralRequestKind.Reroll, slot)));
                }

                _body.Add(row);
            }

            // When a section has no matching challenge, it returns before the chest line, so its
            // bonus text is not shown.
            if (shown == 0)
            {
                _body.Add(UiBuild.MakeLabel("Aucun défi disponible pour ton niveau.", "hint"));
                return;
            }

            if (!string.IsNullOrEmpty(bonusText))
            {
                // A done bonus reads as an opened chest; otherwise it is shown as a chest waiting
                // for its key.
                _body.Add(UiBuild.MakeLabel((bonusDone ? "✔ Coffre ouvert : " : "Coffre à la clé : ") + bonusText, "hint"));
            }
        }

        /// <summary>
        /// Measures the time left against the device's UTC clock. Examples: 30 hours left give "1 j
        /// 6 h", 90 minutes give "1 h 30 min", and a reset time at or before now gives the imminent
        /// message.
        /// </summary>
        private static string Countdown(long resetUnixMs)
        {
            var remainingMs = resetUnixMs - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            if (remainingMs <= 0)
            {
                return "nouveaux défis imminents";
            }

            var remaining = TimeSpan.FromMilliseconds(remainingMs);
            return remaining.TotalHours >= 24
                ? "renouvelé dans " + ((int)remaining.TotalDays).ToString(System.Globalization.CultureInfo.InvariantCulture) + " j " + remaining.Hours.ToString(System.Globalization.CultureInfo.InvariantCulture) + " h"
                : "renouvelé dans " + ((int)remaining.TotalHours).ToString(System.Globalization.CultureInfo.InvariantCulture) + " h " + remaining.Minutes.ToString(System.Globalization.CultureInfo.InvariantCulture) + " min";
        }
    }
}
