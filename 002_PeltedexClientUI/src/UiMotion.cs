using UnityEngine;
using UnityEngine.UIElements;

namespace Peltedex.Client.UI
{
    /// <summary>
    /// Animations d'interface : réglage qui les active ou les coupe, classes et durées associées.
    /// Le réglage est enregistré et lu une fois ; chaque changement est signalé par <see cref="Changed"/>.
    /// </summary>
    public static class UiMotion
    {
        /// <summary>Durée de la disparition.</summary>
        public const int LeaveMs = 110;

        /// <summary>Durée maximale d'une transition.</summary>
        public const int MaxTransitionMs = 160;

        /// <summary>
        /// This class is put on the root when animations are off; the USS is expected to cancel
        /// transitions under it.
        /// </summary>
        public const string StillClass = "ui-still";
        public const string LeavingClass = "window--leaving";
        public const string ToastEnteringClass = "hud-toast--entering";
        public const string PrefKey = "peltedex.ui.motion";

        /// <summary>
        /// -1 means the setting has not been read yet; the value in PlayerPrefs is loaded on first
        /// access to Enabled, and any nonzero value counts as on.
        /// </summary>
        private static int _enabled = -1;
        public static event System.Action<bool> Changed;

        public static bool Enabled
        {
            get
            {
                if (_enabled < 0) _enabled = PlayerPrefs.GetInt(PrefKey, 1) != 0 ? 1 : 0;
                return _enabled == 1;
            }
        }

        /// <summary>Active/coupe toutes les animations d'interface.</summary>
        public static void Set(bool enabled)
        {
            _enabled = enabled ? 1 : 0;
            // PlayerPrefs.Save is not called here, so writing the value to disk depends on Unity's
            // usual save points.
            PlayerPrefs.SetInt(PrefKey, _enabled);
            Changed?.Invoke(enabled);
        }

        /// <summary>Test : change le réglage sans l'enregistrer ni le signaler.</summary>
        public static void SetForTests(bool enabled) => _enabled = enabled ? 1 : 0;

        /// <summary>Libellé du réglage.</summary>
        public static string Label(bool enabled) => enabled ? "Activés" : "Coupés";

        /// <summary>
        /// Pose la classe d'arrêt sur un arbre quand les animations sont coupées, la retire sinon.
        /// </summary>
        public static void Apply(VisualElement root) => root?.EnableInClassList(StillClass, !Enabled);

        /// <summary>
        /// Délai de disparition : nul quand les animations sont coupées.
        /// </summary>
        public static int LeaveDelay(bool enabled) => enabled ? LeaveMs : 0;
    }
}
