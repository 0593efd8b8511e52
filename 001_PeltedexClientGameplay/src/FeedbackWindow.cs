/*
 * Builds the feedback panel, where the player picks a bug or an idea, types at least five
 * non-blank characters and sends them. The text goes to the server with a one-line machine
 * description, and the outcome comes back through the session's FeedbackAnswered event. _kind and
 * _waiting are shared between the handlers. Send sets _waiting only after RequestFeedback accepts
 * the request, and OnAnswered clears it and updates the status. Every change runs through
 * UpdateCount, which recomputes the counter and whether sending is allowed. Dispose must be called
 * to unhook OnAnswered from the session.
 */
using System;
using System.Globalization;
using Peltedex.Client.Core;
using Peltedex.Client.UI;
using MMO.Shared.Protocol;
using UnityEngine;
using UnityEngine.UIElements;

namespace Peltedex.Client.Gameplay
{
    /// <summary>
    /// Le retour des joueurs de la phase de test : quelques lignes — un bug ou une idée — envoyées
    /// au serveur avec une courte description de la machine. Le panneau n'envoie jamais rien tout
    /// seul : seulement quand le joueur appuie sur le bouton d'envoi.
    /// </summary>
    public sealed class FeedbackWindow : IDisposable
    {
        private readonly ZoneSessionController _session;
        private readonly WorldHud _hud;
        private readonly VisualElement _window;
        private readonly Button _bug;
        private readonly Button _idea;
        private readonly Label _prompt;
        private readonly TextField _text;
        private readonly Label _count;
        private readonly Label _status;
        private readonly Button _send;
        /// <summary>
        /// Read both when sending and when the answer arrives, to pick the thank-you text, so it
        /// reflects the selection at answer time.
        /// </summary>
        private FeedbackKind _kind = FeedbackKind.Bug;
        /// <summary>
        /// True from a request the session accepted until FeedbackAnswered fires; while true,
        /// UpdateCount keeps the send button disabled.
        /// </summary>
        private bool _waiting;

        public FeedbackWindow(ZoneSessionController session, WorldHud hud)
        {
            _session = session ?? throw new ArgumentNullException(nameof(session));
            _hud = hud ?? throw new ArgumentNullException(nameof(hud));

            // Every control below is looked up by name inside this loaded window tree, so the
            // names must match the layout.
            _window = hud.Windows.Load("Feedback", "win-feedback");
            _bug = UiHelpers.Require<Button>(_window, "fb-kind-bug");
            _idea = UiHelpers.Require<Button>(_window, "fb-kind-idea");
            _prompt = UiHelpers.Require<Label>(_window, "fb-prompt");
            _text = UiHelpers.Require<TextField>(_window, "fb-text");
            _count = UiHelpers.Require<Label>(_window, "fb-count");
            _status = UiHelpers.Require<Label>(_window, "fb-status");
            _send = UiHelpers.Require<Button>(_window, "fb-send");
            UiHelpers.Require<Button>(_window, "fb-close").clicked += () => _hud.Windows.Hide(_window);

            // The same 2000 limit is written into the counter text and into the TooLong refusal
            // message.
            _text.maxLength = 2000;
            _bug.clicked += () => SetKind(FeedbackKind.Bug);
            _idea.clicked += () => SetKind(FeedbackKind.Idea);
            _send.clicked += Send;
            // Each edit recomputes the counter and the send button's enabled state.
            _text.RegisterValueChangedCallback(_ => UpdateCount());
            // Subscribed for the window's lifetime; Dispose removes exactly this handler.
            _session.FeedbackAnswered += OnAnswered;

            // Starts in Bug mode with its prompt and an empty counter, so send begins disabled.
            SetKind(FeedbackKind.Bug);
            UpdateCount();
        }

        public VisualElement Window => _window;

        public void Toggle()
        {
            _hud.Windows.Toggle(_window);
            // Focus is deferred through the field's scheduler instead of being requested at once,
            // and only when the toggle left the window open.
            if (_hud.Windows.IsOpen(_window)) _text.schedule.Execute(() => _text.Focus());
        }

        public void Open()
        {
            // Only toggles when closed, so Open never closes an already open window.
            if (!_hud.Windows.IsOpen(_window)) Toggle();
        }

        public void Dispose() => _session.FeedbackAnswered -= OnAnswered;

        private void SetKind(FeedbackKind kind)
        {
            _kind = kind;
            UiBuild.SetActive(_bug, kind == FeedbackKind.Bug);
            UiBuild.SetActive(_idea, kind == FeedbackKind.Idea);
            _prompt.text = kind == FeedbackKind.Bug
                ? "Qu'est-ce qui ne marche pas ? Que faisais-tu juste avant ?"
                : "Qu'as-tu aimé, qu'est-ce qui t'a gêné, que voudrais-tu voir ?";
        }

        private void UpdateCount()
        {
            // Counts trimmed text: "  abc  " gives 3, which is below 5, so send stays disabled.
            int length = (_text.value ?? string.Empty).Trim().Length;
            _count.text = length.ToString(CultureInfo.InvariantCulture) + " / "
                + 2000.ToString(CultureInfo.InvariantCulture);
            _send.SetEnabled(!_waiting && length >= 5);
        }

        private void Send()
        {
            // Checked again because Send reports a short message to the player instead of silently
            // returning.
            string text = (_text.value ?? string.Empty).Trim();
            if (text.Length < 5)
            {
                ShowStatus("Écris au moins quelques mots.", error: true);
                return;
            }
            // A false return means the request was not sent: _waiting stays false and the text is
            // kept so the player can retry.
            if (!_session.RequestFeedback(_kind, text, DescribeMachine()))
            {
                ShowStatus("Pas de connexion au serveur : réessaie dans un instant.", error: true);
                return;
            }
            // Blocks further sends until the answer arrives; the UpdateCount call below applies
            // the disabled state.
            _waiting = true;
            ShowStatus("Envoi…", error: false);
            UpdateCount();
        }

        private void OnAnswered(FeedbackResult result)
        {
            // Any answer, accepted or not, ends the wait.
            _waiting = false;
            if (result.Accepted)
            {
                // Clearing without notify skips the value-changed callback, which is why
                // UpdateCount is called explicitly at the end.
                _text.SetValueWithoutNotify(string.Empty);
                ShowStatus(_kind == FeedbackKind.Bug
                    ? "Merci ! Le bug est noté, avec ta position et ta quête."
                    : "Merci ! Ton avis est bien arrivé.", error: false);
                _hud.ShowToast("Retour envoyé, merci !", 2.5f);
            }
            else
            {
                // On refusal the text stays in the field so the player can edit and resend.
                ShowStatus(Explain(result), error: true);
            }
            UpdateCount();
        }

        /// <summary>Le texte d'un refus, en français lisible : ni code d'erreur, ni JSON.</summary>
        public static string Explain(FeedbackResult result)
        {
            // A null result yields an empty status line.
            if (result == null) return string.Empty;
            switch (result.Reason)
            {
                case FeedbackRejectReason.TooShort:
                    return "Ton message est trop court.";
                case FeedbackRejectReason.TooLong:
                    return "Ton message est trop long (" + 2000.ToString(CultureInfo.InvariantCulture)
                        + " caractères au plus).";
                case FeedbackRejectReason.Throttled:
                    // Max(1, …) means a retry delay of 0 or below still reads "1 s".
                    return "Un message vient de partir : réessaie dans "
                        + Math.Max(1, result.RetryAfterSeconds).ToString(CultureInfo.InvariantCulture) + " s.";
                case FeedbackRejectReason.Failed:
                    return "Le serveur ne peut pas l'enregistrer pour l'instant : réessaie dans une minute.";
                // Any other reason, including values added to the enum later, falls back to a
                // generic refusal.
                default:
                    return "Le serveur a refusé ce message.";
            }
        }

        private void ShowStatus(string text, bool error)
        {
            _status.text = text ?? string.Empty;
            // Toggles the error style on or off so that a success clears an earlier error look.
            _status.EnableInClassList("feedback-status--error", error);
        }

        /// <summary>
        /// Ce que le client sait de lui-même, une ligne à joindre au retour : version, système,
        /// carte graphique, écran, images par seconde, mémoire et qualité. Ni compte, ni adresse.
        /// </summary>
        private static string DescribeMachine()
        {
            float smooth = Time.smoothDeltaTime;
            // The frame rate comes from the smoothed frame time: 0.02 s gives 50. Frame times
            // under 0.0001 s report 0 instead of a huge value.
            int fps = smooth > 0.0001f ? Mathf.RoundToInt(1f / smooth) : 0;
            string text = "Arkös " + Application.version
                + " · " + SystemInfo.operatingSystem
                + " · " + SystemInfo.graphicsDeviceName
                + " · " + Screen.width.ToString(CultureInfo.InvariantCulture) + "x" + Screen.height.ToString(CultureInfo.InvariantCulture)
                + " · " + fps.ToString(CultureInfo.InvariantCulture) + " i/s"
                + " · mémoire " + SystemInfo.systemMemorySize.ToString(CultureInfo.InvariantCulture) + " Mo"
                + " · qualité " + QualitySettings.GetQualityLevel().ToString(CultureInfo.InvariantCulture);
            // The line is cut to 400 characters, so a long device name can truncate the trailing
            // fields.
            return text.Length > 400
                ? text.Substring(0, 400) : text;
        }
    }
}
