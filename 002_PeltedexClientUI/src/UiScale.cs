/*
 * Keeps the player's UI zoom factor in PlayerPrefs, snaps it to the 0.05 grid within 0.70–1.30,
 * and can raise it further so scaled text stays at least 12 px. Set and the AutoFloor setter save
 * their value and then call ApplyToScene, which pushes the effective factor into the panel
 * settings of every active UIDocument and toggles the compact class. Install runs after the first
 * scene load, hooks later scene loads and quitting, and creates a hidden watcher that reapplies
 * whenever the screen size changes. On quit, Restore puts Reference back into the last panel
 * settings that Apply changed.
 */
using System;
using System.Globalization;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using Object = UnityEngine.Object;

namespace Peltedex.Client.UI
{
    /// <summary>UI-Zoomfaktor des Spielers (0,7–1,3, Schritt 0,05).</summary>
    public static partial class UiScale
    {
        public const string PrefKey = "peltedex.ui.scale";

        public const float Min = 0.70f;
        public const float Max = 1.30f;
        public const float Step = 0.05f;

        // Textgrößen: mindestens 12 px, Standard 14 px.
        public const float Match = 0.5f;
        public const float BaseTextPixels = 14f;
        public const float MinTextPixels = 12f;
        public static readonly Vector2Int Reference = new(1920, 1080);
        public const float MinEffectiveScale = MinTextPixels / BaseTextPixels; // 0,857

        /// <summary>
        /// -1 marks "not loaded yet": Factor reads PlayerPrefs lazily on first access, and Install
        /// resets it to force a reload.
        /// </summary>
        private static float _factor = -1f;
        public static float Factor
        {
            get
            {
                // A missing key yields 1, and a stored out-of-range value such as 2.0 is clamped
                // to 1.3.
                if (_factor < 0f) _factor = Clamp(PlayerPrefs.GetFloat(PrefKey, 1f));
                return _factor;
            }
        }

        /// <summary>
        /// Example: 0.83 / 0.05 = 16.6 rounds to 17, giving 0.85; 0.2 snaps to 0.2 and is then
        /// clamped up to 0.7; negative input returns 1.
        /// </summary>
        public static float Clamp(float factor)
        {
            // NaN scheitert an jedem Vergleich; ein Faktor 0 wäre ungültig.
            if (float.IsNaN(factor) || factor <= 0f) return 1f;
            // Auf zwei Dezimalstellen runden, da 0,05 als float nicht exakt ist.
            return Mathf.Clamp(
                (float)Math.Round(Mathf.Round(factor / Step) * Step, 2),
                Min, Max);
        }

        /// Reine Formel mit gegebenen Werten.
        public static float EffectiveFactor(
            float width, float height, float userFactor, bool autoFloor)
        {
            float baseF = Clamp(userFactor);
            if (!autoFloor) return baseF;

            // kleinster Faktor F mit F·ScreenScale ≥ 0,857
            float needed = Mathf.Ceil(MinEffectiveScale / ScreenScale(width, height) * 100f) / 100f;
            // The result is never below the user factor. If ScreenScale gives 0.5, needed is
            // ceil(171.43)/100 = 1.72; max(1.0, 1.72) = 1.72, which is capped at AutoMax to give
            // 1.5.
            return Mathf.Clamp(Mathf.Max(baseF, needed), baseF, Mathf.Max(baseF, AutoMax));
        }

        public static float EffectiveNow =>
            EffectiveFactor(Screen.width, Screen.height, Factor, AutoFloor);

        /// <summary>
        /// If ScreenScale gives 1 and the factor is 1.3, 1080 / 1.3 ≈ 831, which is below 900, so
        /// IsCompact is true. A non-positive scale falls back to the raw height.
        /// </summary>
        public static float LogicalHeight(float width, float height, float factor)
        {
            float scale = ScreenScale(width, height) * factor;
            return scale > 0f ? height / scale : height;
        }

        public static bool IsCompact(float width, float height, float factor) =>
            LogicalHeight(width, height, factor) < CompactLogicalHeight;

        /// Unter dieser logischen Schirmhöhe gilt der Kompaktmodus.
        public const float CompactLogicalHeight = 900f;

        public const string CompactClass = "ui-compact";
        /// <summary>
        /// This cap is higher than Max, so the auto floor may push the effective factor past the
        /// user's range.
        /// </summary>
        public const float AutoMax = 1.5f;
        public const string AutoPrefKey = "peltedex.ui.autofloor";

        /// Mindest-12-px-Boden an den Zoomfaktor koppeln.
        public static bool AutoFloor
        {
            get => PlayerPrefs.GetInt(AutoPrefKey, 0) != 0;
            set
            {
                // The setter saves and reapplies immediately, but it does not raise Changed.
                PlayerPrefs.SetInt(AutoPrefKey, value ? 1 : 0);
                PlayerPrefs.Save();
                ApplyToScene();
            }
        }

        /// <summary>
        /// If ScreenScale gives 1, a factor of 0.9 yields 14 · 0.9 = 12.6 px.
        /// </summary>
        public static float TextPixels(float width, float height, float factor) =>
            BaseTextPixels * ScreenScale(width, height) * factor;

        /// <summary>
        /// Example: 0.83 snaps to 0.85 and prints as "85 %"; the invariant culture keeps the digits
        /// independent of locale.
        /// </summary>
        public static string Percent(float factor) =>
            Mathf.RoundToInt(Clamp(factor) * 100f)
                .ToString(CultureInfo.InvariantCulture) + " %";

        /// Meldet einen neu gesetzten Zoomfaktor.
        public static event Action<float> Changed;

        public static void Set(float factor)
        {
            float next = Clamp(factor);
            // The value is compared after snapping, so Set(1.02) while the factor is 1.0 saves
            // nothing and raises no event.
            if (Mathf.Approximately(next, Factor)) return;
            // This must precede ApplyToScene, because EffectiveNow reads Factor.
            _factor = next;
            PlayerPrefs.SetFloat(PrefKey, next);
            PlayerPrefs.Save();
            ApplyToScene();
            Changed?.Invoke(next);
        }

        /// Erfasst Änderungen der Auflösung.
        private sealed class UiScaleWatcher : MonoBehaviour
        {
            /// <summary>
            /// Both start at 0, so the first Update with a nonzero screen size always reapplies.
            /// </summary>
            private int _width, _height;

            private void Update()
            {
                if (Screen.width == _width && Screen.height == _height) return;
                _width = Screen.width;
                _height = Screen.height;
                ApplyToScene();
            }
        }

        /// Setzt die Referenzauflösung passend zum effektiven Faktor.
        public static void Apply(PanelSettings settings)
        {
            // Only panels in ScaleWithScreenSize mode are adjusted; all others are left untouched.
            if (settings == null || settings.scaleMode != PanelScaleMode.ScaleWithScreenSize)
                return;
            var wanted = ReferenceForExact(EffectiveNow);
            if (settings.referenceResolution == wanted) return;
            settings.referenceResolution = wanted;
            // Only the most recently changed settings are remembered, and Restore reverts only
            // that one.
            _touched = settings;
        }

        private static PanelSettings _touched;

        /// Wendet den Faktor auf alle UIDocuments an und setzt die Kompaktklasse.
        public static void ApplyToScene()
        {
            // Inactive documents are skipped; they pick up the factor on a later apply.
            foreach (var o in Object.FindObjectsByType(
                         typeof(UIDocument), FindObjectsInactive.Exclude))
            {
                if (o is not UIDocument doc) continue;
                Apply(doc.panelSettings);
                doc.rootVisualElement?.EnableInClassList(
                    CompactClass,
                    IsCompact(Screen.width, Screen.height, EffectiveNow));
            }
        }

        /// <summary>
        /// Runs after the first scene has loaded; sceneLoaded covers every later load.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Install()
        {
            // Abmelden vor dem Anmelden verhindert doppelte Handler.
            SceneManager.sceneLoaded -= OnSceneLoaded;
            SceneManager.sceneLoaded += OnSceneLoaded;
            Application.quitting -= Restore;
            Application.quitting += Restore;
            _factor = -1f; // Wert neu aus den PlayerPrefs laden
            ApplyToScene();

            // The watcher is created only in play mode and only once. HideAndDontSave with
            // DontDestroyOnLoad keeps it alive across scene loads.
            if (Application.isPlaying && _watcher == null)
            {
                var go = new GameObject("[UiScaleWatcher]")
                    { hideFlags = HideFlags.HideAndDontSave };
                Object.DontDestroyOnLoad(go);
                _watcher = go.AddComponent<UiScaleWatcher>();
            }
        }

        private static UiScaleWatcher _watcher;

        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode) => ApplyToScene();

        private static void Restore()
        {
            // The field is cleared so a second quitting call does nothing.
            if (_touched != null) { _touched.referenceResolution = Reference; _touched = null; }
        }
    }
}
