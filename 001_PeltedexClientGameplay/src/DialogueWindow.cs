/*
 * Displays one server-sent dialogue node at a time, with the NPC name, its text, a numbered button
 * per choice and an optional service button, and turns clicks into choice, service or close
 * requests on the session. Session events drive the state: DialogueShown replaces the node, while
 * DialogueEnded and MapSwitched clear it and hide the window without sending anything back. _node
 * also serves as the open flag, so a close request goes out only when the window is hidden while
 * it still holds a node. Refusals and objective-progress quest events appear as toasts, not in the
 * window.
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
    /// <summary>Fenêtre de dialogue : texte du PNJ et choix ; le serveur fait autorité et clôt seul si besoin.</summary>
    public sealed class DialogueWindow : IDisposable
    {
        /// <summary>
        /// Delay after a choice during which further choice clicks are ignored, unless a new node
        /// arrives first.
        /// </summary>
        private const float AnswerTimeoutSeconds = 1.5f;

        private readonly ZoneSessionController _session;
        private readonly WorldHud _hud;
        private readonly VisualElement _window;
        private readonly Label _npc;
        private readonly Label _text;
        private readonly VisualElement _choices;

        private DialogueNode _node;
        /// <summary>
        /// Unscaled time until which choices are blocked; zero means no answer is pending.
        /// </summary>
        private float _awaitingUntil;
        /// <summary>
        /// True only while CloseFromServer hides the window, so the closed handler can tell
        /// server-driven hides from player ones.
        /// </summary>
        private bool _closingFromServer;

        public DialogueWindow(ZoneSessionController session, WorldHud hud)
        {
            _session = session ?? throw new ArgumentNullException(nameof(session));
            _hud = hud ?? throw new ArgumentNullException(nameof(hud));
            _window = hud.Windows.Load("Dialogue", "win-dialogue");
            _npc = _window.Require<Label>("dlg-npc");
            _text = _window.Require<Label>("dlg-text");
            _choices = _window.Require<VisualElement>("dlg-choices");
            _window.Require<Button>("dlg-close").clicked += () => _hud.Windows.Hide(_window);
            hud.Windows.WindowClosed += OnWindowClosed;

            session.DialogueShown += OnNode;
            session.DialogueEnded += OnEnded;
            session.DialogueRefused += OnRefused;
            session.QuestEventReceived += OnQuestEvent;
            session.MapSwitched += OnMapSwitched;
        }

        public bool IsOpen => _node != null;

        public void Dispose()
        {
            _hud.Windows.WindowClosed -= OnWindowClosed;
            _session.DialogueShown -= OnNode;
            _session.DialogueEnded -= OnEnded;
            _session.DialogueRefused -= OnRefused;
            _session.QuestEventReceived -= OnQuestEvent;
            _session.MapSwitched -= OnMapSwitched;
        }

        private void OnNode(DialogueNode node)
        {
            _node = node;
            // A fresh node lifts any pending block, so its choices can be clicked at once.
            _awaitingUntil = 0f;
            _npc.text = node.NpcName;
            _text.text = node.Text;
            _choices.Clear();
            for (int i = 0; i < node.Choices.Length; i++)
            {
                DialogueChoiceInfo choice = node.Choices[i];
                // Copied into a per-iteration local so each lambda keeps its own value. The server
                // index can differ from the on-screen number: the second button reads "2." but
                // sends whatever choice.Index holds.
                byte index = choice.Index;
                var button = new Button { text = (i + 1).ToString(CultureInfo.InvariantCulture) + ". " + choice.Text };
                button.AddToClassList("dialogue-choice");
                button.clicked += () => Choose(index);
                _choices.Add(button);
            }

            if (node.Service != ServiceKind.None)
            {
                // Captured now so the button asks for this node's NPC even if _node changes before
                // the click.
                string npcId = node.NpcId;
                var service = new Button { text = ServiceMessages.ServiceButton(node.Service) };
                service.AddToClassList("dialogue-choice");
                service.AddToClassList("dialogue-service");
                service.clicked += () =>
                {
                    // The hide that follows is the same call the ✕ button makes, made while _node
                    // is still set.
                    _session.RequestServiceOpen(npcId);
                    _hud.Windows.Hide(_window);
                };
                _choices.Add(service);
            }

            _hud.Windows.Show(_window);
        }

        private void OnEnded(DialogueClosed closed)
        {
            CloseFromServer();
        }

        private void OnMapSwitched(MapChanged changed)
        {
            CloseFromServer();
        }

        // L'arrêt serveur clôt côté client sans renvoyer de demande de fermeture.
        private void CloseFromServer()
        {
            // Cleared before hiding, so OnWindowClosed also returns early on the null node.
            _node = null;
            _closingFromServer = true;
            _hud.Windows.Hide(_window);
            _closingFromServer = false;
        }

        // Fermer la fenêtre depuis l'interface (✕) demande au serveur de couper l'échange.
        private void OnWindowClosed(VisualElement window)
        {
            // Ignores other windows, server-driven hides and windows whose node is already
            // cleared, so each exchange sends at most one close request.
            if (window != _window || _closingFromServer || _node == null)
            {
                return;
            }

            // Cleared before the request so a second close event for the same node sends nothing
            // more.
            _node = null;
            _session.RequestDialogueClose();
        }

        private void Choose(byte index)
        {
            // Example: a click at 10.0 s blocks choices until 11.5 s, so a click at 11.0 s is
            // dropped and one at 11.6 s is sent.
            if (_node == null || UnityEngine.Time.unscaledTime < _awaitingUntil)
            {
                return;
            }

            _awaitingUntil = UnityEngine.Time.unscaledTime + AnswerTimeoutSeconds;
            // The node's Sequence goes with the index, which ties the answer to the node it was
            // chosen on.
            _session.RequestDialogueChoice(_node.Sequence, index);
        }

        private void OnRefused(DialogueRejected rejected)
        {
            Say(UserMessages.For(rejected.Reason), 3f);
        }

        private void OnQuestEvent(QuestEvent questEvent)
        {
            if (questEvent.Kind == QuestEventKind.ObjectiveProgress)
            {
                Say(questEvent.Text, 5f);
            }
        }

        private void Say(string message, float seconds)
        {
            // A null or empty message produces no toast.
            if (!string.IsNullOrEmpty(message))
            {
                _hud.ShowToast(message, seconds);
            }
        }
    }
}
