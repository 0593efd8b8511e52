using System;
using System.Collections.Generic;
using UnityEngine;
namespace Peltedex.Client.Gameplay.Art {
    /// <summary>Une image du catalogue <c>icons.json</c>.</summary>
    [Serializable]
    public sealed class IconEntry {
        public string key;
        public string file;
        public string name;
    }

    /// <summary>Le fichier <c>icons.json</c>.</summary>
    [Serializable]
    public sealed class IconFile { public IconEntry[] icons; }

    /// <summary>
    /// Adresse les images d'icônes par clé numérique (<c>item_&lt;id&gt;</c>,
    /// <c>spell_&lt;id&gt;</c>, <c>state_&lt;id&gt;</c>) et charge le <c>Texture2D</c>
    /// correspondant depuis <c>Resources/Art/Icons</c>. La logique peut demander n'importe
    /// quelle clé : une icône absente retombe sur <c>null</c> et l'appelant peint la pastille
    /// de repli, sans jamais lancer d'erreur.
    /// </summary>
    public static class IconCatalog {
        public const string CatalogResource = "Art/icons";
        public const string IconFolder = "Art/Icons/";

        private static Dictionary<string, IconEntry> _entries;
        /// <summary>
        /// Null results are cached too, so a missing icon is not looked up again until SetForTests
        /// clears the cache.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> Textures = new Dictionary<string, Texture2D>(StringComparer.Ordinal);
        /// <summary>
        /// Each missing file is warned about once per key.
        /// </summary>
        private static readonly HashSet<string> Warned = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>Clé d'icône d'un <c>ItemTemplate</c> à partir de son identifiant de données.</summary>
        public static string ItemKey(int templateId) { return "item_" + templateId.ToString(System.Globalization.CultureInfo.InvariantCulture); }

        /// <summary>Clé d'icône d'un <c>Spell</c> à partir de son identifiant de données.</summary>
        public static string SpellKey(int spellId) { return "spell_" + spellId.ToString(System.Globalization.CultureInfo.InvariantCulture); }

        /// <summary>Clé d'icône d'un <c>BuffTemplate</c> à partir de son identifiant de données.</summary>
        public static string StateKey(int stateId) { return "state_" + stateId.ToString(System.Globalization.CultureInfo.InvariantCulture); }

        /// <summary>Décode un <c>icons.json</c> ; les entrées incomplètes sont écartées.</summary>
        public static List<IconEntry> Parse(string json) {
            var entries = new List<IconEntry>();
            if (string.IsNullOrWhiteSpace(json)) return entries;
            var doc = JsonUtility.FromJson<IconFile>(json);
            if (doc?.icons == null) return entries;
            foreach (var entry in doc.icons) if (entry != null && !string.IsNullOrWhiteSpace(entry.key)) entries.Add(entry);
            return entries;
        }

        /// <summary>Charge des entrées en mémoire pour les tests — sans toucher Resources.</summary>
        public static void SetForTests(List<IconEntry> entries) {
            Textures.Clear(); Warned.Clear();
            if (entries == null) { _entries = null; return; }
            _entries = new Dictionary<string, IconEntry>(StringComparer.Ordinal);
            // With duplicate keys, the last entry wins, as in EnsureLoaded.
            foreach (var entry in entries) _entries[entry.key] = entry;
        }

        /// <summary>Le fichier image d'une clé (<c>item_45.png</c>), ou <c>null</c> si elle n'a pas d'icône.</summary>
        public static string FileOf(string key) {
            EnsureLoaded();
            // A null key is never looked up, because a Dictionary throws on a null key.
            return key != null && _entries.TryGetValue(key, out var entry) && !string.IsNullOrWhiteSpace(entry.file) ? entry.file : null;
        }

        /// <summary>Le nom de production d'une icône (« Épée d'hinge »), ou <c>null</c> sans.</summary>
        public static string NameOf(string key) {
            EnsureLoaded();
            return key != null && _entries.TryGetValue(key, out var entry) && !string.IsNullOrWhiteSpace(entry.name) ? entry.name : null;
        }

        /// <summary>
        /// La texture d'une icône, ou <c>null</c> si la clé n'a pas d'image. Mise en cache :
        /// un <c>Resources.Load</c> par icône et par repeinte coûterait trop cher.
        /// </summary>
        public static Texture2D TextureFor(string key) {
            if (string.IsNullOrEmpty(key)) return null;
            if (Textures.TryGetValue(key, out var cached)) return cached;
            Texture2D loaded = null;
            var file = FileOf(key);
            if (file != null) {
                // Resources paths carry no extension: "item_45.png" loads as "item_45".
                loaded = Resources.Load<Texture2D>(IconFolder + System.IO.Path.ChangeExtension(file, null));
                if (loaded == null && Warned.Add(key))
                    Debug.LogWarning("[Icônes] Image absente pour « " + key + " » : Resources/Art/Icons/" + file + ". Pastille de repli affichée.");
            }
            Textures[key] = loaded;
            return loaded;
        }

        /// <summary>
        /// Les <i>initiales</i> d'un nom : la première lettre de ses deux premiers mots,
        /// ou, s'il n'a qu'un mot, sa première lettre et la suivante qui en diffère.
        /// « Planche incrustée » donne « PI », sans table des noms.
        /// </summary>
        public static string Initials(string name) {
            if (string.IsNullOrWhiteSpace(name)) return string.Empty;
            var letters = new List<char>(2);
            bool atStart = true;
            foreach (char c in name) {
                if (char.IsLetterOrDigit(c)) {
                    // Digits also count as word starts, so "Arc 2" gives "A2".
                    if (atStart && !IsSmallWord(name, c)) {
                        letters.Add(char.ToUpperInvariant(c));
                        if (letters.Count == 2) break;
                    }
                    atStart = false;
                } else atStart = true;
            }
            // The second letter is the first one that differs in uppercase: "Pioche" gives "PI",
            // while "Aa" keeps only "A".
            if (letters.Count == 1) // un seul mot significatif : « Pioche » donne « PI »
                foreach (char c in name)
                    if (char.IsLetterOrDigit(c) && char.ToUpperInvariant(c) != letters[0]) { letters.Add(char.ToUpperInvariant(c)); break; }
            return new string(letters.ToArray());
        }

        /// <summary>Un mot commençant par « d » dans un nom qui contient « de » est tenu
        /// pour un mot de liaison.</summary>
        private static bool IsSmallWord(string name, char first) {
            // When the name contains " de ", every word starting with 'd' is skipped, not only
            // "de"; "Dague de fer" gives "F" then "FE".
            return char.ToLowerInvariant(first) == 'd' && name.IndexOf(" de ", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>Une couleur de repli stable pour la pastille, tirée de la clé seule.</summary>
        public static Color FallbackColor(string key) {
            // CellHash is assumed to return a non-negative value; the hue is taken mod 360 and
            // scaled to [0, 1).
            return Color.HSVToRGB((MapDecor.CellHash(key != null ? key.Length : 0, StableHash(key)) % 360) / 360f, 0.35f, 0.42f);
        }

        /// <summary>Hachage FNV-1a stable d'une chaîne — le code de hachage de <c>String</c> n'est pas reproductible d'un processus à l'autre.</summary>
        public static int StableHash(string value) {
            unchecked {
                uint hash = 2166136261;
                // The standard FNV-1a offset and prime over UTF-16 code units; wrapping
                // multiplication is intended.
                foreach (char c in value ?? string.Empty) hash = (hash ^ c) * 16777619;
                // The sign bit is masked so the result is never negative and can safely be used
                // with %.
                return (int)(hash & 0x7FFFFFFF);
            }
        }

        private static void EnsureLoaded() {
            if (_entries != null) return;
            // A missing catalogue still leaves an empty dictionary, so every lookup returns null
            // and the file is not reloaded.
            _entries = new Dictionary<string, IconEntry>(StringComparer.Ordinal);
            var asset = Resources.Load<TextAsset>(CatalogResource);
            foreach (var entry in Parse(asset != null ? asset.text : null)) _entries[entry.key] = entry;
        }
    }

    /// <summary>Une rangée d'une boucle de bord : sa hauteur v et son profil p.</summary>
    [Serializable]
    public sealed class EdgeRing {
        public float v;
        public float[] p;
    }

    /// <summary>Une boucle de bord : profils du dessus et de la face intérieure,
    /// abscisses u et rangées.</summary>
    [Serializable]
    public sealed class EdgeLoop {
        public float[] top;
        public float[] inner;
        public float[] u;
        public EdgeRing[] rings;
    }

    [Serializable]
    public sealed class EdgeFile {
        public int version;
        public string mapId;
        public string biome;
        public EdgeLoop[] loops;
    }
}
