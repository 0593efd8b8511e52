/*
 * Drives the boot screen. Start looks up the status, error, retry and login controls, then runs
 * the startup routine. That routine checks that the app singleton exists and has no configuration
 * error, tries to restore a saved session, and moves the app state to character selection or
 * login. Every failure goes through Fail, which shows the retry and login buttons only when the
 * failure came from the network call. One cancellation source is shared by every startup run and
 * is cancelled when the component is destroyed.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Peltedex.Client.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace Peltedex.Client.UI
{
    /// <summary>
    /// Scène technique 00_Boot : vérifie GameApp puis tente de restaurer la
    /// session. Si GameApp est absent, le message explique comment lancer le
    /// jeu depuis la scène de démarrage ; en cas d'échec réseau, propose de
    /// réessayer ou de passer à la connexion.
    /// </summary>
    [RequireComponent(typeof(UIDocument))]
    public sealed class BootScreen : MonoBehaviour
    {
        /// <summary>
        /// One source serves the component's whole lifetime, so every retry reuses its token and
        /// cancelling it in OnDestroy reaches any pending session restore.
        /// </summary>
        private readonly CancellationTokenSource _cancellation = new CancellationTokenSource();

        private Label _status;
        private Label _error;
        private Button _retry;
        private Button _toLogin;

        private void Start()
        {
            var root = UiHelpers.RootOf(GetComponent<UIDocument>());

            _status = UiHelpers.Require<Label>(root, "status");
            _error = UiHelpers.Require<Label>(root, "error");
            _retry = UiHelpers.Require<Button>(root, "retry");
            _toLogin = UiHelpers.Require<Button>(root, "to-login");

            UiHelpers.Require<Label>(root, "version").text = "v" + Application.version;
            _retry.clicked += OnRetry;
            _toLogin.clicked += OnToLogin;

            UiTasks.Run(StartupAsync);
        }

        private void OnDestroy()
        {
            // Cancel comes first so that a restore still awaiting the token is told to stop before
            // the source is released.
            _cancellation.Cancel();
            _cancellation.Dispose();
        }

        /// <summary>
        /// A retry reruns the whole startup, including the singleton and configuration checks, not
        /// just the session restore.
        /// </summary>
        private void OnRetry() => UiTasks.Run(StartupAsync);

        private void OnToLogin()
        {
            GameApp app = GameApp.Instance;
            // The state machine is asked first, so a click in a state that cannot move to login
            // does nothing instead of calling TransitionTo.
            if (app != null && app.State.CanTransitionTo(AppState.Login))
            {
                app.State.TransitionTo(AppState.Login);
            }
        }

        private async Task StartupAsync()
        {
            GameApp app = GameApp.Instance;
            // Both buttons start hidden on every run, and only the caught network failure shows
            // them again.
            UiHelpers.SetVisible(_retry, false);
            UiHelpers.SetVisible(_toLogin, false);

            if (app == null)
            {
                Fail("GameApp introuvable : lance le jeu depuis la scène 00_Boot.", false);
                return;
            }
            // Configuration errors are reported like the missing singleton, with both buttons left
            // hidden.
            if (app.ConfigError != null)
            {
                Fail(app.ConfigError, false);
                return;
            }

            // Clears any message left from a previous failed attempt.
            UiHelpers.ShowMessage(_error, null);
            _status.text = "Environnement : " + app.Config.DisplayName;

            await Task.Yield(); // une frame pour laisser la version s'afficher
            _status.text = "Ouverture de la session…";

            try
            {
                bool restored = await app.Auth.TryRestoreSessionAsync(_cancellation.Token);
                // A false result is not an error: the app goes to the login screen instead of
                // character selection.
                app.State.TransitionTo(restored ? AppState.CharacterSelect : AppState.Login);
            }
            catch (Peltedex.Client.Net.ApiException exception)
            {
                // Only ApiException is caught here. The text comes from UserMessages, and both
                // recovery buttons become visible.
                Fail(UserMessages.For(exception), canRetry: true);
            }
        }

        private void Fail(string message, bool canRetry)
        {
            _status.text = "Démarrage impossible";
            UiHelpers.ShowMessage(_error, message);
            // Retry and login visibility are tied together: either both buttons appear or neither
            // does.
            UiHelpers.SetVisible(_retry, canRetry);
            UiHelpers.SetVisible(_toLogin, canRetry);
        }
    }
}
