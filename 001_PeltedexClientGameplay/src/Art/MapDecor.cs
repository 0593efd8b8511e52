using System;
using System.Collections.Generic;
using System.Globalization;
using MMO.Shared.World;
using UnityEngine;

namespace Peltedex.Client.Gameplay.Art
{
    /// <summary>Le choix, pour un préfixe de map, des clés possibles sur ses cases pleines et vides.</summary>
    [Serializable]
    public sealed class DecorTheme
    {
        public string mapPrefix;
        /// <summary>Clés possibles sur une case pleine, choisies à la graine sur la position.</summary>
        public string[] high;
        /// <summary>Clés possibles sur une case vide et praticable.</summary>
        public string[] low;
    }

    [Serializable]
    public sealed class DecorFile
    {
        public DecorTheme[] themes;
    }

    /// <summary>
    /// Le décor posé sur chaque case pleine et chaque case vide, par map. Les thèmes viennent de
    /// Art/decor.json, écrit par l'éditeur de map : on y met les clés du catalogue sous les préfixes de
    /// map.
    /// </summary>
    public static class MapDecor
    {
        public const string Resource = "Art/decor";
        private static List<DecorTheme> _themes;
        /// <summary>
        /// Keys already warned about, so each oversize model logs only once per session.
        /// </summary>
        private static readonly HashSet<string> OversizeWarned = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>Sur une case vide, rien qui dépasse la case.</summary>
        public const float LowMaxFootprint = 0.95f;
        public const float LowMaxHeight = 1.1f;

        /// <summary>
        /// Une case pleine tient un bosquet sur toute sa largeur, donc ses arbres plus larges que
        /// leur case, c'est voulu. Même raison pour la hauteur.
        /// </summary>
        public const float HighMaxFootprint = 1.6f;
        public const float HighMaxHeight = 4f;

        public static List<DecorTheme> Parse(string json)
        {
            var themes = new List<DecorTheme>();
            if (string.IsNullOrWhiteSpace(json))
                return themes;
            var file = JsonUtility.FromJson<DecorFile>(json);
            if (file?.themes == null)
                return themes;
            foreach (var theme in file.themes)
                if (theme != null)
                {
                    // A null prefix becomes empty, which matches every map and so serves as the
                    // fallback.
                    theme.mapPrefix ??= string.Empty;
                    themes.Add(theme);
                }
            return themes;
        }

        public static void SetThemesForTests(List<DecorTheme> themes) => _themes = themes;

        /// <summary>
        /// Le préfixe qui colle le plus long gagne (« desert » avant « des »). Un thème sans préfixe
        /// attrape tout ce qui ne colle ailleurs, ce qui sert de repli. Null si aucun ne colle.
        /// </summary>
        public static DecorTheme ThemeOf(IReadOnlyList<DecorTheme> themes, string mapId)
        {
            DecorTheme best = null;
            if (themes == null || mapId == null)
                return null;
            foreach (var theme in themes)
            {
                string prefix = theme.mapPrefix ?? string.Empty;
                if (!mapId.StartsWith(prefix, StringComparison.Ordinal))
                    continue;
                // For prefixes of equal length the first one listed wins.
                if (best != null && prefix.Length <= (best.mapPrefix ?? string.Empty).Length)
                    continue;
                best = theme;
            }
            return best;
        }

        /// <summary>
        /// Graine fixe sur la position. Le décor qu'on voit ne dépend pas du moment où la caméra
        /// arrive, et deux regards sur la même case donnent le même arbre. Ne pas remplacer par un
        /// aléatoire : ce serait le seul endroit du visuel qui changerait d'une visite à l'autre.
        /// </summary>
        public static int CellHash(int x, int y)
        {
            // The two large constants spread x and y apart before mixing, so nearby cells get
            // unrelated values.
            int h = x * 73856093 ^ y * 19349663;
            h = (h ^ (int)((uint)h >> 13)) * 1540483477;
            // Masking off the sign bit keeps the result non-negative, so % keys.Length is a valid
            // index.
            return (h ^ (int)((uint)h >> 15)) & 0x7fffffff;
        }

        public static string Pick(string[] keys, int x, int y)
        {
            if (keys == null || keys.Length == 0)
                return null;
            string key = keys[CellHash(x, y) % keys.Length];
            // A blank entry in the list is a deliberate choice to leave that cell bare.
            return string.IsNullOrWhiteSpace(key) ? null : key;
        }

        /// <summary>Tour de 0, 90, 180 ou 270°, propre à la case.</summary>
        public static float YawOf(int x, int y) =>
            (float)((CellHash(x, y) / 7) % 4 * 90);

        /// <summary>
        /// Réduction propre à la case, entre 0,84 et 1, à appliquer par-dessus le facteur qui fait
        /// tenir le modèle dans la case. Deux arbres côte à côte restent de tailles différentes.
        /// </summary>
        public static float SizeJitter(int x, int y) =>
            1f - (CellHash(x, y) / 31 % 17) / 100f;

        /// <summary>Quelques degrés, propres à la case ; la tige ne se cale pas sur l'autre.</summary>
        public static float YawJitter(int x, int y) =>
            (float)(CellHash(x, y) / 53 % 37 - 18);

        /// <summary>
        /// Le facteur qui fait tenir un modèle mesuré en mètres dans une case. Jamais agrandir :
        /// le plus petit des facteurs d'emprise et de hauteur l'emporte.
        /// </summary>
        public static float FitFactor(Vector3 size, float maxFootprint, float maxHeight)
        {
            float factor = 1f;
            float foot = Mathf.Max(size.x, size.z);
            // The small minimum avoids dividing by zero on a model with no visible size.
            if (foot > maxFootprint && foot > 0.0001f)
                factor = Mathf.Min(factor, maxFootprint / foot);
            if (size.y > maxHeight && size.y > 0.0001f)
                factor = Mathf.Min(factor, maxHeight / size.y);
            return factor;
        }

        /// <summary>
        /// L'emprise habillée : tout ce qui se voit, soit les renderers actifs.
        /// </summary>
        public static Vector3 MeasureSize(GameObject model)
        {
            bool any = false;
            var bounds = default(Bounds);
            // Inactive children are left out, and disabled renderers are skipped below, so hidden
            // parts do not widen the measure.
            foreach (var r in model.GetComponentsInChildren<Renderer>(false))
            {
                if (!r.enabled)
                    continue;
                if (!any)
                {
                    bounds = r.bounds;
                    any = true;
                }
                else
                {
                    bounds.Encapsulate(r.bounds);
                }
            }
            // A model with no renderer measures zero, and FitFactor then leaves it at 1.
            return any ? bounds.size : Vector3.zero;
        }

        /// <summary>
        /// Ajuste à la baisse le facteur que le catalogue a choisi, et le signale une fois par clé.
        /// Renvoie 1 quand rien ne dépasse. Le modèle n'est pas encore placé.
        /// </summary>
        public static float FitToCell(GameObject prop, string key, bool low)
        {
            var size = MeasureSize(prop);
            float fit = FitFactor(size, low ? LowMaxFootprint : HighMaxFootprint,
                low ? LowMaxHeight : HighMaxHeight);
            // The tolerance avoids rescaling, and warning, for a rounding-level excess.
            if (fit >= 0.999f)
                return 1f;
            prop.transform.localScale *= fit;
            if (OversizeWarned.Add(key))
            {
                string hint = ArtCatalog.Entries.TryGetValue(key, out var entry)
                    ? " Mettre \"scale\": " + (entry.scale * fit).ToString("0.###", CultureInfo.InvariantCulture) +
                      " dans catalog.json."
                    : string.Empty;
                Debug.LogWarning(
                    $"[Art] {key} mesure {size.x:0.##} × {size.y:0.##} × {size.z:0.##} unités : réduit ×{fit:0.###} pour tenir dans sa case.{hint}");
            }
            return fit;
        }

        /// <summary>
        /// La clé imposée prime sur celle que le thème de la map tirerait pour la case.
        /// </summary>
        public static bool TryPlace(Transform parent, string mapId, int x, int y, CellType type, Vector3 center,
            string forcedKey = null)
        {
            // Only full and empty cells get decor; any other type is left to other code.
            if (type != CellType.Obstacle && type != CellType.LowObstacle)
                return false;
            string key = forcedKey;
            if (string.IsNullOrWhiteSpace(key))
            {
                if (_themes == null)
                {
                    var asset = Resources.Load<TextAsset>(Resource);
                    _themes = Parse(asset != null ? asset.text : null);
                }
                var theme = ThemeOf(_themes, mapId);
                if (theme == null)
                    return false;
                key = Pick(type == CellType.Obstacle ? theme.high : theme.low, x, y);
            }
            // A forced key on a full cell is still fitted with the high limits.
            return PlaceKey(parent, key, x, y, center, low: type == CellType.LowObstacle);
        }

        /// <summary>
        /// Un objet posé à la main (composition.json) : sa taille, son tour et son écart. Les réglages
        /// aléatoires du jitter (par la graine) ne s'y appliquent pas, pour qu'un objet placé reste celui
        /// qu'on a voulu.
        /// </summary>
        public static bool PlaceComposed(Transform parent, CompositionProp prop, Vector3 center, bool low)
        {
            if (prop == null || string.IsNullOrWhiteSpace(prop.key))
                return false;
            if (!ArtCatalog.TryAttachProp(parent, prop.key, out var model))
                return false;
            model.name = prop.key + " " + prop.x + "," + prop.y + (prop.scatter ? " (cortège)" : string.Empty);
            // The model's local height from the catalogue is kept and scaled with it, so its base
            // stays on the ground.
            var at = model.transform.localPosition;
            var position = center + MapComposition.Offset(prop);
            float scale = MapComposition.ScaleOf(prop);
            model.transform.localScale *= scale;
            model.transform.position = position + new Vector3(0f, at.y * scale, 0f);
            model.transform.rotation = Quaternion.Euler(0f, model.transform.localEulerAngles.y + prop.yaw, 0f);
            float fit = FitToCell(model, prop.key, low);
            // The position is set again after FitToCell, since the fit shrinks the model and the
            // height offset must shrink too.
            model.transform.position = position + new Vector3(0f, at.y * scale * fit, 0f);
            DecorFade.RegisterOccluder(model);
            // Scatter tufts and low-cell items cast no ground shadow.
            if (!low && !prop.scatter)
                AddCastShadow(parent, model, center);
            return true;
        }

        /// <summary>
        /// Une ombre au sol sous un élément voyant (arbre, rocher, mégalithe). Rien sous ce qui est
        /// trop petit.
        /// </summary>
        private static void AddCastShadow(Transform parent, GameObject model, Vector3 center)
        {
            var size = MeasureSize(model);
            float foot = Mathf.Max(size.x, size.z);
            if (foot < 0.2f)
                return;
            // The shadow sits at the cell centre, not at the offset model.
            ContactShadow.Cast(parent, center,
                ContactShadow.CastRadiusFor(foot));
        }

        /// <summary>Les réglages de la case s'appliquent : la taille jitterée, la rotation.</summary>
        public static bool PlaceKey(Transform parent, string key, int x, int y, Vector3 center, bool low)
        {
            if (string.IsNullOrWhiteSpace(key) ||
                !ArtCatalog.TryAttachProp(parent, key, out var model))
                return false;
            model.name = key + " " + x + "," + y;
            var at = model.transform.localPosition;
            model.transform.position = center + new Vector3(0f, at.y, 0f);
            model.transform.rotation = Quaternion.Euler(0f, model.transform.localEulerAngles.y + YawOf(x, y), 0f);
            // The cell fit comes before the jitter, so the jitter only shrinks further and never
            // pushes a model past its cell.
            float fit = FitToCell(model, key, low);
            if (!low)
            {
                float jitter = SizeJitter(x, y);
                model.transform.localScale *= jitter;
                model.transform.rotation = Quaternion.Euler(0f, model.transform.eulerAngles.y + YawJitter(x, y), 0f);
                // fit keeps the total scale, so the height offset below matches the final size.
                fit *= jitter;
            }
            model.transform.position = center + new Vector3(0f, at.y * fit, 0f);
            DecorFade.RegisterOccluder(model);
            if (!low)
                AddCastShadow(parent, model, center);
            return true;
        }
    }
}
