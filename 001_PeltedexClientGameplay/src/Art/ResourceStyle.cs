/*
 * Turns a JSON catalog of resource styles into checked ResourceStyle objects and looks them up by
 * key. TryGet loads the Art/resources text asset on its first call, runs the text through Parse
 * and keeps the results in a static dictionary. That dictionary is reused until Reset clears it,
 * and the next lookup then reloads the asset.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Peltedex.Client.Gameplay.Art
{
    [System.Serializable]
    public sealed class ResourceStyleFile
    {
        /// <summary>
        /// JsonUtility fills this from the top-level "resources" field. A missing field leaves it
        /// null, which Parse treats as an empty catalog.
        /// </summary>
        public ResourceStyleEntry[] resources;
    }

    // Forme, couleurs et effet d'une ressource.
    public sealed class ResourceStyle
    {
        public string Key;
        public string Shape;
        public Color Main;
        public Color Accent;
        public bool Glow;
    }

    // Catalogue -> styles résolus. La source unique est l'asset Art/resources.
    public static class ResourceStyles
    {
        public const string CatalogResource = "Art/resources";

        /// <summary>
        /// Null until the first TryGet. Lookups use ordinal comparison, so keys are case-sensitive.
        /// </summary>
        private static Dictionary<string, ResourceStyle> _styles;

        public static List<ResourceStyle> Parse(string json)
        {
            var list = new List<ResourceStyle>();
            if (string.IsNullOrWhiteSpace(json))
            {
                return list;
            }
            ResourceStyleFile file;
            try
            {
                // JsonUtility throws ArgumentException on malformed text; the catch below turns
                // that into an empty list.
                file = JsonUtility.FromJson<ResourceStyleFile>(json);
            }
            catch (ArgumentException)
            {
                return list;
            }
            if (file == null || file.resources == null)
            {
                return list;
            }
            foreach (var entry in file.resources)
            {
                Color main;
                // An entry is skipped when it is null, its key is blank, its shape is not exactly
                // one of Shapes (case-sensitive), or its main color cannot be parsed by
                // ColorUtility.
                if (entry == null || string.IsNullOrWhiteSpace(entry.key) || Array.IndexOf(Shapes, entry.shape) < 0 ||
                    !ColorUtility.TryParseHtmlString(entry.main, out main))
                {
                    continue;
                }
                Color accent;
                // The accent color is optional. A missing or unparseable accent reuses the main
                // color.
                if (!ColorUtility.TryParseHtmlString(entry.accent, out accent))
                {
                    accent = main;
                }
                list.Add(new ResourceStyle { Key = entry.key, Shape = entry.shape, Main = main, Accent = accent, Glow = entry.glow });
            }
            return list;
        }

        /// <summary>Style d'une ressource par sa clé de catalogue ; Art/resources est chargé paresseusement.</summary>
        public static bool TryGet(string resource, out ResourceStyle style)
        {
            style = null;
            if (string.IsNullOrEmpty(resource))
            {
                return false;
            }
            if (_styles == null)
            {
                // The dictionary is created before the asset is read. A missing asset therefore
                // leaves it empty but non-null, and the load is not retried until Reset.
                _styles = new Dictionary<string, ResourceStyle>(StringComparer.Ordinal);
                var asset = Resources.Load<TextAsset>(CatalogResource);
                if (asset != null)
                {
                    foreach (var catalogStyle in Parse(asset.text))
                    {
                        // Indexer assignment, so a duplicate key in the catalog keeps the last
                        // entry.
                        _styles[catalogStyle.Key] = catalogStyle;
                    }
                }
            }
            return _styles.TryGetValue(resource, out style);
        }

        /// <summary>Oublie le catalogue chargé (un test peut altérer l'asset).</summary>
        public static void Reset()
        {
            // The next TryGet reloads and reparses the asset.
            _styles = null;
        }

        // Formes reconnues dans le catalogue.
        public static readonly string[] Shapes = { "tuft", "reed", "flower", "rock", "crystal", "log", "branch", "fish", "ear", "root", "gourd", "pepper" };
    }
}
