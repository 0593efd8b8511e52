/*
 * A single persistent client object that builds the shared services once and then turns state
 * changes into scene loads. Awake creates the state machine, player context and secret store, then
 * picks a configuration through EnvironmentSelector. A command-line option wins; otherwise an
 * editor or debug build gets development and any other build gets production. The auth client is
 * created only when that configuration passes validation. Every later transition loads the
 * matching scene through SceneNames. An expired session leaves a notice for the next screen and
 * returns to Login when that transition is allowed.
 */
using Peltedex.Client.Data;
using Peltedex.Client.Net;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Peltedex.Client.Core
{
    /// <summary>
    /// Point d'entrée unique du client (GameObject persistant de la scène de Boot). Expose la machine d'état,
    /// la configuration et l'état partagé par les écrans.
    /// </summary>
    public sealed class GameApp : MonoBehaviour
    {
        public static GameApp Instance { get; private set; }

        [SerializeField] private EnvironmentConfig development;
        [SerializeField] private EnvironmentConfig production;
        [SerializeField] private ClassCatalog classCatalog;

        public EnvironmentConfig Config { get; private set; }
        public string ConfigError { get; private set; }

        public ClassCatalog Classes => classCatalog;

        public AuthApiClient Auth { get; private set; }
        public AppStateMachine State { get; private set; }
        public PlayerContext Player { get; private set; }

        // Stockage des jetons, unique pour toute l'application, choisi une fois pour toutes à la création,
        // voir SecretStoreFactory.
        public ISecretStore Secrets { get; private set; }

        private void Awake()
        {
            // Any later copy destroys itself and returns before setup, so only the first instance
            // ever subscribes to events or owns the services.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }

            Instance = this;
            // Keeps this object alive across the scene loads started in OnStateChanged; without it
            // the state machine and player context would be destroyed at the first transition.
            DontDestroyOnLoad(gameObject);

            Application.runInBackground = true;
            Application.targetFrameRate = 60;

            State = new AppStateMachine(AppState.Boot);
            Player = new PlayerContext();

            Secrets = SecretStoreFactory.CreateDefault();

            // GetCommandLineArgs includes the executable path at index 0. The selector only reacts
            // to its option followed by a value, so that entry is harmless.
            Config = EnvironmentSelector.Select(development, production, System.Environment.GetCommandLineArgs(),
                Application.isEditor || Debug.isDebugBuild);

            // The chosen serialized field can be unassigned, leaving Config null.
            if (Config == null)
            {
                ConfigError = "Aucun EnvironmentConfig n'est assigné à GameApp (scène 00_Boot). " +
                              "Lance le menu Arkös > Étape 8 > Générer les scènes et assets.";
            }
            else
            {
                // The code below treats a null result as a valid configuration.
                ConfigError = Config.Validate();
            }

            // On failure, Auth stays null, which makes CreateZoneSession throw with ConfigError as
            // its reason.
            if (ConfigError == null)
            {
                ClientLog.Verbose = Config.VerboseLogging;
                Auth = new AuthApiClient(
                    HttpTransportFactory.Create(Config.AuthBaseUrl),
                    Config.AuthBaseUrl,
                    Config.HttpTimeoutSeconds,
                    Secrets,
                    null);
                // Voir GameApp.OnSessionExpired : une session qui ne rafraîchit plus ramène à la connexion
                // plutôt que de laisser l'écran monde orphelin.
                Auth.SessionExpired += OnSessionExpired;
                ClientLog.Info($"Environnement « {Config.DisplayName} » : API Auth {Config.AuthBaseUrl} ; " +
                               $"secrets protégés par {Secrets.ProtectionName}.");
            }
            else
            {
                ClientLog.Error(ConfigError);
            }

            // Subscribed whether or not the configuration is valid, so transitions still load
            // scenes.
            State.Changed += OnStateChanged;
        }

        private void OnDestroy()
        {
            // A duplicate destroyed in Awake reaches here too. It must not clear the live
            // Instance.
            if (Instance != this)
            {
                return;
            }

            Instance = null;
            if (State != null)
            {
                State.Changed -= OnStateChanged;
            }
            if (Auth != null)
            {
                Auth.SessionExpired -= OnSessionExpired;
            }
        }

        /// <summary>Fabrique le contrôleur d'entrée en jeu sur l'API Orchestrator configurée.</summary>
        public ZoneSessionController CreateZoneSession()
        {
            // Both values are null together only after a configuration failure.
            if (Auth == null || Config == null)
            {
                throw new System.InvalidOperationException("Le client n'est pas configuré : " + ConfigError);
            }

            // Each call of the factory lambda below builds a fresh NetworkClient with this
            // config's connect timeout. The retry counts and backoff bounds come from the same
            // config; see ZoneSessionSettings.DelayFor.
            EnvironmentConfig config = Config;
            ZoneSessionSettings settings = new ZoneSessionSettings
            {
                MaxInitialAttempts = config.MaxInitialAttempts,
                MaxReconnectAttempts = config.MaxReconnectAttempts,
                BaseDelaySeconds = config.ReconnectBaseDelaySeconds,
                MaxDelaySeconds = config.ReconnectMaxDelaySeconds
            };

            return new ZoneSessionController(
                Auth,
                () => new NetworkClient(System.TimeSpan.FromSeconds(config.ConnectTimeoutSeconds), null),
                settings,
                null);
        }

        private void OnStateChanged(AppState previous, AppState next)
        {
            ClientLog.Info($"État : {previous} → {next}");
            // Loads the scene by name. The previous scene is replaced, and this object survives
            // through DontDestroyOnLoad.
            SceneManager.LoadSceneAsync(SceneNames.For(next));
        }

        private void OnSessionExpired()
        {
            // A synthetic 401 carrying the code "auth.invalid_refresh_token" makes
            // UserMessages.For return its session-expired text. The next screen reads that text
            // once through ConsumeNotice.
            Player.SetNotice(UserMessages.For(new ApiException(ApiFailureKind.Http, 401, "auth.invalid_refresh_token", string.Empty, string.Empty, null)));
            // From Login, moving to Login is not allowed and TransitionTo would throw. The check
            // skips the transition when it is illegal.
            if (State.CanTransitionTo(AppState.Login))
            {
                State.TransitionTo(AppState.Login);
            }
        }
    }
}
