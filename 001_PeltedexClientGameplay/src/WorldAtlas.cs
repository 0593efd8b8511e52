using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Peltedex.Client.Gameplay
{
    [Serializable]
    public sealed class AtlasRegion
    {
        public string key;
        public string name;
        public string color;
    }

    /// <summary>
    /// Zone de l'atlas : une case de la grille de la carte du monde. Voisins = les quatre
    /// cases en diagonale — voir <see cref="WorldAtlas.AreNeighbours"/>.
    /// </summary>
    [Serializable]
    public sealed class AtlasNode
    {
        public string mapId;
        /// <summary>Colonne dans la grille de l'atlas.</summary>
        public int a;
        /// <summary>Ligne dans la grille de l'atlas.</summary>
        public int b;
        public string region;
        public string name;
        /// <summary>Fourchette des niveaux des monstres — zéro s'il n'y en a pas.</summary>
        public int levelMin;
        public int levelMax;
        /// <summary>Noms des monstres de la zone.</summary>
        public string[] monsters;
        /// <summary>Services présents dans la zone.</summary>
        public string[] services;
        /// <summary>Nombre de quêtes dont la cible est dans la zone.</summary>
        public int quests;
    }

    [Serializable]
    public sealed class AtlasFile
    {
        public string start;
        public AtlasRegion[] regions;
        public AtlasNode[] nodes;
    }

    /// <summary>
    /// Table des zones du monde, lue dans les ressources du client.
    /// </summary>
    public sealed class WorldAtlas
    {
        /// <summary>
        /// Path under Resources, without its extension.
        /// </summary>
        public const string Resource = "World/atlas";
        private static WorldAtlas _shared;

        private readonly Dictionary<string, AtlasNode> _nodes = new Dictionary<string, AtlasNode>(StringComparer.Ordinal);
        private readonly Dictionary<string, AtlasRegion> _regions = new Dictionary<string, AtlasRegion>(StringComparer.Ordinal);
        private readonly List<AtlasNode> _ordered = new List<AtlasNode>();

        public string Start { get; private set; } = string.Empty;
        public IReadOnlyList<AtlasNode> Nodes => _ordered;
        public IEnumerable<AtlasRegion> Regions => _regions.Values;
        /// <summary>Colonnes et lignes de la grille — taille de son rendu en losanges.</summary>
        public int Columns { get; private set; }
        public int Rows { get; private set; }

        /// <summary>
        /// Never returns null: empty or unreadable JSON gives an empty atlas with Start empty and a
        /// 0×0 grid.
        /// </summary>
        public static WorldAtlas Parse(string json)
        {
            var atlas = new WorldAtlas();
            if (string.IsNullOrWhiteSpace(json)) return atlas;
            AtlasFile file;
            try
            {
                file = JsonUtility.FromJson<AtlasFile>(json);
            }
            catch (ArgumentException)
            {
                return atlas;
            }
            if (file == null) return atlas;
            atlas.Start = file.start ?? string.Empty;
            foreach (AtlasRegion region in file.regions ?? Array.Empty<AtlasRegion>())
                if (region != null && !string.IsNullOrEmpty(region.key))
                    atlas._regions[region.key] = region;
            foreach (AtlasNode node in file.nodes ?? Array.Empty<AtlasNode>())
            {
                if (node == null || string.IsNullOrEmpty(node.mapId)) continue;
                // The first node for a map id wins; later duplicates are dropped, both from lookup
                // and from the ordered list.
                if (atlas._nodes.ContainsKey(node.mapId)) continue;
                atlas._nodes[node.mapId] = node;
                atlas._ordered.Add(node);
                // Nodes at (2, 5) and (4, 1) give 5 columns and 6 rows.
                atlas.Columns = Math.Max(atlas.Columns, node.a + 1);
                atlas.Rows = Math.Max(atlas.Rows, node.b + 1);
            }
            return atlas;
        }

        /// <summary>
        /// Loaded lazily on first use and kept for the process; a missing resource yields an empty
        /// atlas that is cached too.
        /// </summary>
        public static WorldAtlas Shared
        {
            get
            {
                if (_shared == null)
                {
                    TextAsset asset = Resources.Load<TextAsset>(Resource);
                    _shared = Parse(asset != null ? asset.text : string.Empty);
                }
                return _shared;
            }
        }

        /// <summary>
        /// Replaces the cached atlas; passing null makes the next read load the resource again.
        /// </summary>
        public static void SetSharedForTests(WorldAtlas atlas)
        {
            _shared = atlas;
        }

        public bool TryGetNode(string mapId, out AtlasNode node)
        {
            if (mapId == null)
            {
                node = null;
                return false;
            }
            return _nodes.TryGetValue(mapId, out node);
        }

        public AtlasRegion RegionOf(AtlasNode node)
        {
            if (node == null || node.region == null) return null;
            _regions.TryGetValue(node.region, out AtlasRegion region);
            return region;
        }

        /// <summary>
        /// Deux zones voisines : cases en diagonale l'une de l'autre dans la grille.
        /// </summary>
        public static bool AreNeighbours(AtlasNode first, AtlasNode second)
        {
            if (first == null || second == null) return false;
            int deltaA = Math.Abs(first.a - second.a);
            int deltaB = Math.Abs(first.b - second.b);
            // Cells sharing a side are not neighbours: only the four diagonals count, matching the
            // diamond layout.
            return deltaA == 1 && deltaB == 1;
        }

        /// <summary>
        /// Scans every node, so the cost is linear in the atlas size.
        /// </summary>
        public IEnumerable<AtlasNode> NeighboursOf(AtlasNode node)
        {
            foreach (AtlasNode candidate in _ordered)
                if (!ReferenceEquals(candidate, node) && AreNeighbours(node, candidate))
                    yield return candidate;
        }

        /// <summary>Fourchette textuelle, ou une valeur si min et max coïncident, ou vide.</summary>
        public static string LevelText(AtlasNode node)
        {
            // A levelMax of zero or below means no monsters, and gives no text whatever levelMin
            // holds.
            if (node == null || node.levelMax <= 0) return string.Empty;
            if (node.levelMin == node.levelMax)
                return string.Format(CultureInfo.InvariantCulture, "Niv. {0}", node.levelMax);
            return string.Format(CultureInfo.InvariantCulture, "Niv. {0}-{1}", node.levelMin, node.levelMax);
        }

        /// <summary>
        /// The colour is an HTML string such as "#3A7"; a missing region or unparsable colour gives
        /// white.
        /// </summary>
        public static Color ColorOf(AtlasRegion region)
        {
            if (region == null || !ColorUtility.TryParseHtmlString(region.color, out Color color))
                return Color.white;
            return color;
        }
    }
}
