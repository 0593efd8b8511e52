using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
namespace Peltedex.Client.Gameplay.Art {
    /// <summary>Schéma de <c>ground.json</c> :
    /// la famille du sol d'une carte. <c>mapPrefix</c> n'est PAS un préfixe au sens du
    /// filesystem : c'est le slug d'une famille (<c>landes</c> peut couvrir
    /// <c>landes_01</c> et <c>landes_02</c>).</summary>
    [Serializable]
    public sealed class GroundStyle {
        /// <summary>Slug du biome ; une carte d'instance en hérite par son préfixe.</summary>
        public string mapPrefix;
        /// <summary>Couleur exacte du joint gravé : `#RRGGBB` ou `#RRGGBBAA` explicite.</summary>
        public string jointColor;
        /// <summary>Chemin Resources de la texture du sol.</summary>
        public string texture;
        /// <summary>Couleur des obstacles : `#RRGGBB`.</summary>
        public string obstacleColor;
        /// <summary>Teinte de fond : `#RRGGBB`.</summary>
        public string color = "#7FA05E";
        /// <summary>Intensité du joint.</summary>
        public float joint = 0.06f;
        /// <summary>Variation de teinte d'une case à l'autre (0 = uniforme).</summary>
        public float variation = 0.05f;
        /// <summary>UV de monde par mètre ; jamais utilisé comme index d'atlas.</summary>
        public float tiling = 0.25f;
        /// <summary>Couleur multiplicative propre à la texture, si l'atlas n'est pas neutre.</summary>
        public string textureTint = "#FFFFFF";
    }
    /// <summary>Fichier ground.json (versionné, comme store.json).</summary>
    [Serializable]
    public sealed class GroundFile { public GroundStyle[] styles; }
    /// <summary>
    /// Chargement et résolution des styles de sol, couleurs des cases et des joints.
    /// </summary>
    public static class GroundStyles {
        /// <summary>Fichier de style embarqué ; jamais mirroré depuis les cartes serveur.</summary>
        public const string Resource = "Art/ground";

        /// <summary>Le style de repli quand aucune famille ne correspond.</summary>
        public static readonly GroundStyle Default = new GroundStyle();

        /// <summary>
        /// Null means not loaded yet; ForMap loads the file once on first use.
        /// </summary>
        private static List<GroundStyle> _styles;

        /// <summary>Décode un ground.json : tolérant à un json vide,
        /// mapPrefix jamais null.</summary>
        public static List<GroundStyle> Parse(string json) {
            var styles = new List<GroundStyle>();
            if (string.IsNullOrWhiteSpace(json)) return styles;
            // JsonUtility fills missing fields with the class initialisers, so colour, tiling and
            // the others keep their defaults.
            var doc = JsonUtility.FromJson<GroundFile>(json);
            if (doc?.styles == null) return styles;
            foreach (var s in doc.styles) {
                if (s == null) continue;
                // An empty prefix matches every map id, so such a style acts as a catch-all that
                // any longer prefix beats.
                s.mapPrefix = s.mapPrefix ?? string.Empty;
                styles.Add(s);
            }
            return styles;
        }

        /// <summary>Tests seulement : injecte les styles sans passer par Resources.</summary>
        public static void SetForTests(List<GroundStyle> styles) { _styles = styles; }

        /// <summary>
        /// Le style dont le préfixe est le plus long — ou <see cref="Default"/>.
        /// Deux styles du même préfixe : le premier l'emporte (déterministe).
        /// </summary>
        public static GroundStyle StyleOf(IReadOnlyList<GroundStyle> styles, string mapId) {
            GroundStyle best = null;
            // A null map id, or a null list, returns Default even when a catch-all style exists.
            if (styles == null || mapId == null) return Default;
            foreach (var style in styles) {
                string prefix = style.mapPrefix ?? string.Empty;
                if (!mapId.StartsWith(prefix, StringComparison.Ordinal)) continue;
                // With <=, a later style of equal length never replaces an earlier one, so the
                // first wins.
                if (best != null && prefix.Length <= (best.mapPrefix ?? string.Empty).Length) continue;
                best = style;
            }
            return best ?? Default;
        }

        /// <summary>
        /// Le style d'une carte ; les styles sont chargés une fois depuis Resources.
        /// </summary>
        public static GroundStyle ForMap(string mapId) {
            if (_styles == null) {
                var asset = Resources.Load<TextAsset>(Resource);
                // A missing asset gives an empty list, so every map gets Default; the empty list
                // is cached and the file is not reloaded.
                _styles = Parse(asset != null ? asset.text : null);
            }
            return StyleOf(_styles, mapId);
        }

        /// <summary>Résout d'abord le nom filesystem exact, puis l'éventuel ancien suffixe
        /// numérique `terrain_01` → `terrain` — avant d'accepter une mauvaise case.</summary>
        public static IEnumerable<string> TextureCandidates(string path) {
            if (string.IsNullOrWhiteSpace(path)) yield break;
            string trimmed = path.Trim();
            yield return trimmed;
            int separator = trimmed.LastIndexOf('_');
            // Skip a name with no '_' or with '_' first or last; "terrain_" gives nothing more.
            if (separator <= 0 || separator >= trimmed.Length - 1) yield break;
            bool digits = true;
            for (int i = separator + 1; i < trimmed.Length; i++)
                digits &= char.IsDigit(trimmed[i]);
            // Only an all-digit suffix is stripped: "terrain_01" also tries "terrain", while
            // "terrain_a" tries only itself.
            if (digits) yield return trimmed.Substring(0, separator);
        }

        /// <summary>
        /// Returns the first candidate that loads, or null when none of them do.
        /// </summary>
        public static Texture LoadTexture(string path) {
            foreach (var candidate in TextureCandidates(path)) {
                var texture = Resources.Load<Texture>(candidate);
                if (texture != null) return texture;
            }
            return null;
        }

        public static Color ParseColor(string hex, Color fallback) {
            if (string.IsNullOrWhiteSpace(hex)) return fallback;
            string color = hex.Trim();
            // A missing '#' is added, so "7FA05E" parses like "#7FA05E".
            if (!color.StartsWith("#", StringComparison.Ordinal)) color = "#" + color;
            return ColorUtility.TryParseHtmlString(color, out Color parsed) ? parsed : fallback;
        }

        /// <summary>
        /// Teinte de la case (x, y) : base modulée dans ±variation, stable d'une
        /// session à l'autre.
        /// </summary>
        public static Color CellColor(Color baseColor, float variation, int x, int y) {
            if (variation <= 0f) return baseColor;
            // Only -1, 0 or +1 times variation, so there are three tint steps. Example: variation
            // 0.05 gives ×0.95, ×1 or ×1.05.
            int offset = MapDecor.CellHash(x, y) % 3; // -1, 0, 1
            // Variation is capped at 1, so the scale stays within [0, 2] and the channels are
            // clamped back to [0, 1].
            float scale = 1f + (offset - 1) * Mathf.Clamp01(variation);
            return new Color(
                Mathf.Clamp01(baseColor.r * scale),
                Mathf.Clamp01(baseColor.g * scale),
                Mathf.Clamp01(baseColor.b * scale),
                baseColor.a);
        }

        /// <summary>Couleur du joint gravé : couleur exacte si présente, sinon l'assombrissement legacy.</summary>
        public static Color JointColor(GroundStyle style, Color floor) {
            // An unreadable jointColor falls back to the floor colour itself, not to the darkened
            // joint.
            if (style != null && !string.IsNullOrWhiteSpace(style.jointColor)) return ParseColor(style.jointColor, floor);
            // Without an explicit colour, the joint is 72 % of the floor in RGB and keeps the
            // floor's alpha.
            return new Color(floor.r * 0.72f, floor.g * 0.72f, floor.b * 0.72f, floor.a);
        }

        /// <summary>Message d'avertissement pour une couleur illisible de ground.json.</summary>
        public static string ColorHint(string field, string value) {
            return string.Format(CultureInfo.InvariantCulture, "[Art] ground.json : {0} « {1} » illisible (attendu #RRGGBB).", field, value);
        }
    }
}
