using System;
using System.Collections.Generic;
using MMO.Shared.World;
using UnityEngine;

namespace Peltedex.Client.Gameplay.Art
{
    /// <summary>Une affectation posée par case à la place de la graine, pour les destinations à la main.</summary>
    [Serializable]
    public sealed class BuildingPlacement
    {
        public string key;
        /// <summary>Case qui prime sur le tirage par distance ; -1 pour un poste tiré comme les autres.</summary>
        public int x = -1;
        public int y = -1;
        /// <summary>Tour autour du Y en degrés, appliqué par-dessus l'orientation d'origine du modèle.</summary>
        public float yaw;
    }

    [Serializable]
    public sealed class BuildingMapEntry
    {
        public string mapId;
        public BuildingPlacement[] items;
    }

    [Serializable]
    public sealed class BuildingsFile
    {
        public BuildingMapEntry[] maps;
    }

    /// <summary>
    /// Les destinations de chaque map, par case. Fichier vide ou absent : la scène tire ses
    /// affectations à la graine comme d'habitude.
    /// </summary>
    public static class MapBuildings
    {
        public const string Resource = "Art/buildings";
        private static Dictionary<string, BuildingPlacement[]> _maps;

        public static Dictionary<string, BuildingPlacement[]> Parse(string json)
        {
            var maps = new Dictionary<string, BuildingPlacement[]>(StringComparer.Ordinal);
            if (string.IsNullOrWhiteSpace(json))
                return maps;
            var file = JsonUtility.FromJson<BuildingsFile>(json);
            if (file?.maps == null)
                return maps;
            foreach (var map in file.maps)
                if (map != null && !string.IsNullOrEmpty(map.mapId))
                    maps[map.mapId] = map.items ?? Array.Empty<BuildingPlacement>();
            return maps;
        }

        public static void SetForTests(Dictionary<string, BuildingPlacement[]> maps) => _maps = maps;

        public static IReadOnlyList<BuildingPlacement> ForMap(string mapId)
        {
            if (_maps == null)
            {
                var asset = Resources.Load<TextAsset>(Resource);
                // A missing file is parsed as empty, so every map falls back to the seeded draw.
                _maps = Parse(asset != null ? asset.text : null);
            }
            // Never null: an unknown or null map gives an empty list.
            return mapId != null && _maps.TryGetValue(mapId, out var hit) ? hit : Array.Empty<BuildingPlacement>();
        }
    }
}
