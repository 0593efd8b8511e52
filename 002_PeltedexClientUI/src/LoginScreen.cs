/*
 * Drives a login or account creation form from its UXML. Start looks up the named elements,
 * throwing if a required one is missing, wires the buttons and the Enter key, shows the
 * environment name, any pending notice or configuration error, and the last saved email.
 * Submitting by button or Enter runs SubmitAsync through UiTasks. It checks the input locally,
 * disables the form, calls register or login on app.Auth with the screen's cancellation token, and
 * on success saves the email and moves the app state to character selection. _registerMode picks
 * the texts and field visibility through ApplyMode. _busy blocks new submits and mode switches
 * while a request runs.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Peltedex.Client.Core;
using Peltedex.Client.Net;
using UnityEngine;
using UnityEngine.UIElements;

namespace Peltedex.Client.UI
{
    /// <summary>
    /// Écran d'accès avec basculement connexion ↔ création de compte. Le serveur reste
    /// l'arbitre : on affiche simplement ses messages.
    /// </summary>
    [RequireComponent(typeof(UIDocument))]
    public sealed class LoginScreen : MonoBehaviour
    {
        /// <summary>
        /// PlayerPrefs key for the email, written only after a successful login or registration.
        /// </summary>
        private const string LastEmailKey = "peltedex.lastEmail";

        /// <summary>
        /// One source for the screen's lifetime; its token goes to each auth call, and OnDestroy
        /// cancels it.
        /// </summary>
        private readonly CancellationTokenSource _cancellation = new CancellationTokenSource();
        private TextField _email;
        private TextField _password;
        private TextField _confirm;
        private Label _title;
        private Label _error;
        private Label _notice;
        private Button _submit;
        private Button _toggle;
        private Button _forgot;
        private VisualElement _form;
        private bool _registerMode;
        /// <summary>
        /// Set only through SetBusy; it stays true after a success because the screen is left, and
        /// it is reset only on an ApiException.
        /// </summary>
        private bool _busy;

        private void Start()
        {
            // RootOf and Require throw InvalidOperationException naming what is missing, so a
            // mismatched UXML fails here and not on first use.
            var root = UiHelpers.RootOf(GetComponent<UIDocument>());
            _form = UiHelpers.Require<VisualElement>(root, "form");
            _title = UiHelpers.Require<Label>(root, "title");
            _email = UiHelpers.Require<TextField>(root, "email");
            _password = UiHelpers.Require<TextField>(root, "password");
            _confirm = UiHelpers.Require<TextField>(root, "password-confirm");
            _error = UiHelpers.Require<Label>(root, "error");
            _notice = UiHelpers.Require<Label>(root, "notice");
            _submit = UiHelpers.Require<Button>(root, "submit");
            _toggle = UiHelpers.Require<Button>(root, "toggle-mode");
            var env = UiHelpers.Require<Label>(root, "env");
            // Credits and forgot are optional: Q may return null, and their handlers are wired
            // only when found.
            var credits = root.Q<Button>("credits");
            if (credits != null) credits.clicked += () => CreditsScreen.Show(root);
            _forgot = root.Q<Button>("forgot");
            _password.isPasswordField = true;
            _confirm.isPasswordField = true;
            _submit.clicked += OnSubmit;
            _toggle.clicked += OnToggleMode;
            if (_forgot != null) _forgot.clicked += OnForgot;
            // Entrée dans n'importe quel champ = envoyer ; enregistré en descente pour
            // passer avant les autres gestionnaires.
            _email.RegisterCallback<KeyDownEvent>(OnKeyDown, TrickleDown.TrickleDown);
            // Registered in the trickle-down phase so OnKeyDown runs before handlers further down
            // the tree.
            _password.RegisterCallback<KeyDownEvent>(OnKeyDown, TrickleDown.TrickleDown);
            _confirm.RegisterCallback<KeyDownEvent>(OnKeyDown, TrickleDown.TrickleDown);

            var app = GameApp.Instance;
            env.text = app != null && app.Config != null ? app.Config.DisplayName : "Configuration manquante";
            // ShowMessage hides a label given null or empty text, so without GameApp or a notice
            // this label stays hidden.
            UiHelpers.ShowMessage(_notice, app != null ? app.Player.ConsumeNotice() : null);
            UiHelpers.ShowMessage(_error, app == null ? "GameApp introuvable : lance le jeu depuis la scène 00_Boot." : app.ConfigError);
            // Defaults to empty; focus then goes to the email field when it is empty, otherwise to
            // the password.
            _email.value = PlayerPrefs.GetString(LastEmailKey, string.Empty);
            ApplyMode();
            (string.IsNullOrEmpty(_email.value) ? _email : _password).Focus();
        }

        /// <summary>Annule la requête en cours si l'écran disparaît pendant un envoi.</summary>
        private void OnDestroy()
        {
            // Cancels any auth call still waiting on the token before the source is disposed.
            _cancellation.Cancel();
            _cancellation.Dispose();
        }

        private void OnKeyDown(KeyDownEvent evt)
        {
            // Return or keypad Enter submits, and stopping propagation keeps other handlers from
            // acting on the same key.
            if (UiHelpers.IsSubmitKey(evt))
            {
                evt.StopPropagation();
                OnSubmit();
            }
        }

        private void OnToggleMode()
        {
            // Ignored during a request; a switch also clears the old error.
            if (_busy) return;
            _registerMode = !_registerMode;
            UiHelpers.ShowMessage(_error, null);
            ApplyMode();
        }

        /// <summary>
        /// Ouvre la page <c>compte.html</c> du serveur dans le navigateur.
        /// En développement aucune page distante n'existe : on l'explique plutôt que d'ouvrir pour rien.
        /// </summary>
        private void OnForgot()
        {
            var app = GameApp.Instance;
            // No config gives an empty string, which fails the https test, so any non-https base
            // URL shows the explanation instead of opening a page.
            string api = app != null && app.Config != null ? app.Config.AuthBaseUrl : string.Empty;
            if (!api.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                UiHelpers.ShowMessage(_notice, "En développement, la page « Mon compte » n'existe que sur le serveur en ligne. Demande un code dans le panneau de contrôle.");
                return;
            }
            UiHelpers.ShowMessage(_notice, "La page « Mon compte » s'ouvre dans ton navigateur : saisis-y le code que l'équipe t'a donné. Pas de code ? Demande-le sur le Discord.");
            Application.OpenURL(api + "/compte.html");
        }

        private void ApplyMode()
        {
            _title.text = _registerMode ? "Créer un compte" : "Connexion";
            _submit.text = _registerMode ? "Créer le compte" : "Se connecter";
            _toggle.text = _registerMode ? "J'ai déjà un compte" : "Créer un compte";
            // The confirm field appears only when creating an account, and the forgot button only
            // when logging in.
            UiHelpers.SetVisible(_confirm, _registerMode);
            if (_forgot != null) UiHelpers.SetVisible(_forgot, !_registerMode);
        }

        private void OnSubmit()
        {
            if (_busy) return;
            // Only this early check guards against a double submit; _busy itself is set inside
            // SubmitAsync after validation passes.
            UiTasks.Run(SubmitAsync);
        }

        private async Task SubmitAsync()
        {
            var app = GameApp.Instance;
            if (app == null || app.Auth == null)
            {
                UiHelpers.ShowMessage(_error, app == null ? "GameApp introuvable : lance le jeu depuis la scène 00_Boot." : app.ConfigError);
                return;
            }
            string email = _email.value.Trim();
            string password = _password.value;
            // The email is trimmed but the password is not; the first failing check gives the
            // message, and the confirmation is compared only in register mode after the others
            // pass.
            string problem = InputValidation.ValidateEmail(email) ?? InputValidation.ValidatePassword(password, _registerMode);
            if (problem == null && _registerMode && password != _confirm.value)
                problem = "Les deux mots de passe ne correspondent pas.";
            if (problem != null) { UiHelpers.ShowMessage(_error, problem); return; }

            // Disables the form before the await, so edits and repeat clicks wait for the reply.
            SetBusy(true);
            UiHelpers.ShowMessage(_error, null);
            try
            {
                if (_registerMode)
                    await app.Auth.RegisterAsync(email, password, _cancellation.Token);
                else
                    await app.Auth.LoginAsync(email, password, _cancellation.Token);
                PlayerPrefs.SetString(LastEmailKey, email);
                app.State.TransitionTo(AppState.CharacterSelect);
            }
            catch (ApiException error)
            {
                // Only ApiException is handled: it shows a user message, clears both password
                // fields and re-enables the form.
                UiHelpers.ShowMessage(_error, UserMessages.For(error));
                _password.value = string.Empty;
                _confirm.value = string.Empty;
                SetBusy(false);
            }
        }

        private void SetBusy(bool busy)
        {
            _busy = busy;
            _form.SetEnabled(!busy);
            // Restores the same submit text that ApplyMode sets for the current mode.
            _submit.text = busy ? "Veuillez patienter…" : (_registerMode ? "Créer le compte" : "Se connecter");
        }
    }
}
