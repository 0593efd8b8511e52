using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Peltedex.Client.Gameplay
{
    /// <summary>
    /// Les zones qu'un personnage a déjà visitées, par nom de carte. Persistées en
    /// PlayerPrefs par personnage : deux personnages d'un même compte voient chacun
    /// leur propre carte.
    /// </summary>
    public sealed class MapDiscovery
    {
        /// <summary>
        /// The character id is appended: character 42 uses key "peltedex.maps.42".
        /// </summary>
        private const string PrefsPrefix = "peltedex.maps.";

        private readonly HashSet<string> _seen = new HashSet<string>(StringComparer.Ordinal);

        public int Count => _seen.Count;

        public bool IsDiscovered(string mapId)
        {
            return !string.IsNullOrEmpty(mapId) && _seen.Contains(mapId);
        }

        public bool Discover(string mapId)
        {
            // Returns true only for a non-empty id not yet recorded, so callers can save only on a
            // real change.
            return !string.IsNullOrEmpty(mapId) && _seen.Add(mapId);
        }

        /// <summary>
        /// Sorted so the same set always produces the same string: {"b","a"} gives "a;b".
        /// </summary>
        public string Serialize()
        {
            var ordered = new List<string>(_seen);
            ordered.Sort(StringComparer.Ordinal);
            return string.Join(";", ordered);
        }

        public static MapDiscovery Parse(string text)
        {
            var result = new MapDiscovery();
            if (string.IsNullOrEmpty(text)) return result;
            // Ids are trimmed; empty pieces, as from "a;;b" or a trailing ';', are skipped by
            // Discover.
            foreach (string id in text.Split(';'))
                result.Discover(id.Trim());
            return result;
        }

        /// <summary>Clé PlayerPrefs d'un personnage.</summary>
        public static string KeyFor(long characterId)
        {
            return PrefsPrefix + characterId.ToString(CultureInfo.InvariantCulture);
        }

        public static MapDiscovery Load(long characterId)
        {
            return Parse(PlayerPrefs.GetString(KeyFor(characterId), string.Empty));
        }

        public void Save(long characterId)
        {
            PlayerPrefs.SetString(KeyFor(characterId), Serialize());
            // Written to disk at once rather than when the application quits.
            PlayerPrefs.Save();
        }
    }
}
