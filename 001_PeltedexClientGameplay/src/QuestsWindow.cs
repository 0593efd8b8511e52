/*
 * A journal window that rebuilds all of its content from the latest quest snapshot reported by the
 * session. The snapshot is kept in a field, and Refresh runs on construction, on each
 * QuestsChanged event and on every toggle; with no snapshot yet, only the header is set. Active
 * quests get a title, a summary and the current step, and completed ones get a single line under
 * their own heading.
 */
using System;
using Peltedex.Client.Core;
using Peltedex.Client.Gameplay.ViewModels;
using Peltedex.Client.UI;
using MMO.Shared.Protocol;
using UnityEngine.UIElements;

namespace Peltedex.Client.Gameplay
{
    /// <summary>Journal de quêtes : en-tête, quêtes en cours détaillées, terminées listées.</summary>
    public sealed class QuestsWindow : IDisposable
    {
        private readonly ZoneSessionController _session;
        private readonly WorldHud _hud;
        private readonly VisualElement _window;
        private readonly Label _title;
        private readonly ScrollView _list;

        /// <summary>
        /// Null until the session's first QuestsChanged; Refresh handles that case.
        /// </summary>
        private QuestSnapshot _snapshot;

        public QuestsWindow(ZoneSessionController session, WorldHud hud)
        {
            _session = session ?? throw new ArgumentNullException(nameof(session));
            _hud = hud ?? throw new ArgumentNullException(nameof(hud));
            _window = hud.Windows.Load("Quests", "win-quests");
            _title = _window.Require<Label>("quests-title");
            _list = _window.Require<ScrollView>("quests-list");
            _window.Require<Button>("quests-close").clicked += () => _hud.Windows.Hide(_window);
            session.QuestsChanged += OnQuests;
            // Runs with a null snapshot, so the header shows whatever QuestLogText gives for no
            // data and the list stays empty.
            Refresh();
        }

        public VisualElement Window => _window;

        public void Toggle()
        {
            _hud.Windows.Toggle(_window);
            // Rebuilds from the stored snapshot after every toggle, including a toggle that just
            // hid the window.
            Refresh();
        }

        public void Dispose() => _session.QuestsChanged -= OnQuests;

        private void OnQuests(QuestSnapshot snapshot)
        {
            _snapshot = snapshot;
            Refresh();
        }

        private void Refresh()
        {
            // Set before the null check, so the header is refreshed even when there is no
            // snapshot.
            _title.text = QuestLogText.Header(_snapshot);
            // Cleared and rebuilt each time, so repeated refreshes don't pile up entries.
            _list.Clear();
            if (_snapshot == null)
            {
                return;
            }

            var active = QuestLogText.WithState(_snapshot, QuestStatus.Active);
            foreach (QuestInfo quest in active)
            {
                _list.Add(UiBuild.MakeLabel(QuestLogText.Title(quest), "quest-title"));
                _list.Add(UiBuild.MakeLabel(quest.Summary, "quest-text"));
                _list.Add(UiBuild.MakeLabel("→ " + QuestLogText.Step(quest), "quest-text"));
            }

            // An empty active list shows a hint instead of a blank area.
            if (active.Count == 0)
            {
                _list.Add(UiBuild.MakeLabel("Aucune quête en cours.", "hint"));
            }

            var completed = QuestLogText.WithState(_snapshot, QuestStatus.Completed);
            // The Terminées heading appears only when at least one quest is completed.
            if (completed.Count > 0)
            {
                _list.Add(UiBuild.MakeLabel("Terminées", "spell-group-title"));
                foreach (QuestInfo quest in completed)
                {
                    _list.Add(UiBuild.MakeLabel("(fait) " + quest.Title, "quest-text"));
                }
            }
        }
    }
}
