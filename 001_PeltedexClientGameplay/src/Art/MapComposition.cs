using System;
using System.Collections.Generic;
using MMO.Shared.World;
using UnityEngine;

namespace Peltedex.Client.Gameplay.Art
{
    /// <summary>Un objet posé à la main, case par case (composition.json, écrit par map-editor).</summary>
    [Serializable]
    public sealed class CompositionProp
    {
        /// <summary>
        /// Cell coordinates on the map grid.
        /// </summary>
        public int x;
        public int y;
        /// <summary>Clé du catalogue.</summary>
        public string key;
        /// <summary>Décalage sur le papier, en unités-monde, à l'intérieur de la case.</summary>
        public float dx;
        public float dy;
        /// <summary>Tour de l'objet, en degrés, par-dessus l'orientation d'origine du modèle.</summary>
        public float yaw;
        /// <summary>Facteur sur la taille d'origine. 0 = taille d'origine (zéro écrit = rien de changé).</summary>
        public float scale = 1f;
        /// <summary>Une touffe du cortège plutôt qu'un obstacle.</summary>
        public bool scatter;
    }

    [Serializable]
    public sealed class CompositionMap
    {
        public string mapId;
        public CompositionProp[] props;
    }

    [Serializable]
    public sealed class CompositionFile
    {
        public int version;
        public CompositionMap[] maps;
    }

    /// <summary>
    /// Les objets du décor posés à la main case par case, par map (Art/composition, écrit par map-editor).
    /// Ce qui manque au fichier ne casse pas la scène : on la rend sans.
    /// </summary>
    public static class MapComposition
    {
        public const string Resource = "Art/composition";
        /// <summary>
        /// ScaleOf clamps to these bounds, e.g. 2 becomes 1.2 and 0.1 becomes 0.4.
        /// </summary>
        public const float MinScale = 0.4f;
        public const float MaxScale = 1.2f;
        /// <summary>Décalage qui ne sort pas de sa case.</summary>
        public const float MaxOffset = 0.4f;

        /// <summary>
        /// Filled on the first ForMap call and kept for the session; SetForTests replaces it.
        /// </summary>
        private static Dictionary<string, CompositionMap> _maps;

        public static Dictionary<string, CompositionMap> Parse(string json)
        {
            var maps = new Dictionary<string, CompositionMap>(StringComparer.Ordinal);
            if (string.IsNullOrWhiteSpace(json))
                return maps;
            // JsonUtility can return an object whose arrays are still null, so each level is
            // checked.
            var file = JsonUtility.FromJson<CompositionFile>(json);
            if (file?.maps == null)
                return maps;
            foreach (var map in file.maps)
                if (map != null && !string.IsNullOrEmpty(map.mapId))
                    maps[map.mapId] = map;
            return maps;
        }

        public static void SetForTests(Dictionary<string, CompositionMap> maps) => _maps = maps;

        public static CompositionMap ForMap(string mapId)
        {
            if (_maps == null)
            {
                var asset = Resources.Load<TextAsset>(Resource);
                // A missing asset gives an empty dictionary, so the load is not retried on every
                // call.
                _maps = Parse(asset != null ? asset.text : null);
            }
            return mapId != null && _maps.TryGetValue(mapId, out var hit) ? hit : null;
        }

        /// <summary>Les objets à planter, case par case. Le cortège est écarté ; pour une case prise deux fois, le dernier l'emporte.</summary>
        public static Dictionary<GridPoint, CompositionProp> Obstacles(CompositionMap map)
        {
            var result = new Dictionary<GridPoint, CompositionProp>();
            if (map?.props == null)
                return result;
            foreach (var prop in map.props)
            {
                if (prop == null || prop.scatter || string.IsNullOrWhiteSpace(prop.key))
                    continue;
                // The key is checked so that an entry with no key never claims a cell.
                result[new GridPoint(prop.x, prop.y)] = prop;
            }
            return result;
        }

        /// <summary>Les touffes du cortège imposé, case par case (un même point peut en avoir plusieurs).</summary>
        public static Dictionary<GridPoint, List<CompositionProp>> Scatter(CompositionMap map)
        {
            var result = new Dictionary<GridPoint, List<CompositionProp>>();
            if (map?.props == null)
                return result;
            foreach (var prop in map.props)
            {
                if (prop == null || !prop.scatter || string.IsNullOrWhiteSpace(prop.key))
                    continue;
                var point = new GridPoint(prop.x, prop.y);
                if (!result.TryGetValue(point, out var list))
                {
                    list = new List<CompositionProp>();
                    result[point] = list;
                }
                list.Add(prop);
            }
            return result;
        }

        /// <summary>Écart horizontal seul, borné pour ne pas sortir de sa case.</summary>
        public static Vector3 Offset(CompositionProp prop) =>
            prop == null ? Vector3.zero : new Vector3(Mathf.Clamp(prop.dx, -MaxOffset, MaxOffset), 0f, Mathf.Clamp(prop.dy, -MaxOffset, MaxOffset));

        /// <summary>Facteur borné ; un fichier écrit à la main hors bornes ne casse rien.</summary>
        public static float ScaleOf(CompositionProp prop) =>
            prop == null || prop.scale <= 0f ? 1f : Mathf.Clamp(prop.scale, MinScale, MaxScale);
    }
}
