using System;
using System.Collections.Generic;
using MMO.Shared.World;
using UnityEngine;

namespace Peltedex.Client.Gameplay.Art
{
    /// <summary>Le sol d'une case, par la lettre qui la désigne dans la légende.</summary>
    [Serializable]
    public sealed class SiteGround
    {
        public string key;
        public string texture;
        public string tint;
        public float tiling;
    }

    /// <summary>Un élément de décor posé à la main sur une case, et par-dessus ce qui y serait semé.</summary>
    [Serializable]
    public sealed class SiteProp
    {
        public int x;
        public int y;
        /// <summary>Clé du catalogue.</summary>
        public string key;
    }

    /// <summary>La carte d'une map : une ligne de lettres par rangée de cases, haut-gauche vers bas-droite.</summary>
    [Serializable]
    public sealed class SiteMap
    {
        public string mapId;
        /// <summary>
        /// Row y is ground[y]; column x is the character at x.
        /// </summary>
        public string[] ground;
        public SiteGround[] legend;
        public SiteProp[] props;
    }

    [Serializable]
    public sealed class SitesFile
    {
        public SiteMap[] maps;
    }

    /// <summary>
    /// Ce que Blender a dessiné sur le papier, case par case : une lettre de sol par case, la
    /// légende de ces lettres et les éléments posés à la main (Art/sites).
    /// </summary>
    public static class MapSites
    {
        public const string Resource = "Art/sites";
        /// <summary>La case ne porte rien, y compris sur une case plaine et libre : le papier a choisi le vide.</summary>
        public const char None = '.';
        private static Dictionary<string, SiteMap> _maps;

        public static Dictionary<string, SiteMap> Parse(string json)
        {
            var maps = new Dictionary<string, SiteMap>(StringComparer.Ordinal);
            if (string.IsNullOrWhiteSpace(json))
                return maps;
            var file = JsonUtility.FromJson<SitesFile>(json);
            if (file?.maps == null)
                return maps;
            foreach (var map in file.maps)
                if (map != null && !string.IsNullOrEmpty(map.mapId))
                    maps[map.mapId] = map;
            return maps;
        }

        public static void SetForTests(Dictionary<string, SiteMap> maps) => _maps = maps;

        /// <summary>La carte de la map, ou null si elle n'en a pas (ou si le fichier manque).</summary>
        public static SiteMap ForMap(string mapId)
        {
            if (_maps == null)
            {
                var asset = Resources.Load<TextAsset>(Resource);
                _maps = Parse(asset != null ? asset.text : null);
            }
            return mapId != null && _maps.TryGetValue(mapId, out var hit) ? hit : null;
        }

        /// <summary>La lettre de la case, <see cref="None"/> hors papier ou case vierge.</summary>
        public static char GroundAt(SiteMap map, int x, int y)
        {
            // Out of range, a null row or a short row all read as None rather than throwing.
            if (map?.ground == null || y < 0 || y >= map.ground.Length)
                return None;
            string row = map.ground[y];
            return row != null && x >= 0 && x < row.Length ? row[x] : None;
        }

        /// <summary>La clé du catalogue que la case a reçue, ou null si elle n'en a pas.</summary>
        public static string KeyAt(SiteMap map, int x, int y)
        {
            if (map?.props == null)
                return null;
            foreach (var prop in map.props)
            {
                // The first matching entry wins; later duplicates for the same cell are ignored.
                if (prop == null || prop.x != x || prop.y != y)
                    continue;
                return string.IsNullOrWhiteSpace(prop.key) ? null : prop.key;
            }
            return null;
        }

        /// <summary>La description d'une lettre de la légende, null si le papier en parle sans la définir.</summary>
        public static SiteGround GroundOf(SiteMap map, char letter)
        {
            if (map?.legend == null)
                return null;
            foreach (var entry in map.legend)
                if (entry != null && !string.IsNullOrEmpty(entry.key) && entry.key[0] == letter)
                    return entry;
            return null;
        }
    }
}
