/*
 * Turns atlas grid cells into content-space rectangles for the world map and works out zoom and
 * pan for a viewport, using one rule throughout: a screen point equals the content point times
 * zoom, plus pan. FitZoom, PanToCenter, PanForZoomAt and ClampPan all follow that rule, so a
 * caller can fit a zoom to the bounds from BoundsOf, centre a point, then clamp the pan. The class
 * also rates a node's monster levels against the player's level and groups nodes into region
 * summaries. It places zone labels clear of visible nodes and builds the French tooltip lines for
 * a node.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Peltedex.Client.Gameplay
{
    public static class WorldMapLayout
    {
        /// <summary>
        /// The node width of 140 is larger than the 76-unit column step, so rectangles in
        /// neighbouring columns overlap by 64 units. Rows do not overlap, since the 58-unit row
        /// step exceeds the node height of 48.
        /// </summary>
        public const float StepX = 76f;
        public const float StepY = 58f;
        public const float NodeWidth = 140f;
        public const float NodeHeight = 48f;
        public const float Margin = 60f;
        /// <summary>
        /// FitZoom caps at DefaultZoom rather than MaxZoom, so fitting a view can shrink the map
        /// but never enlarge it past 1.
        /// </summary>
        public const float MinZoom = 0.5f;
        public const float MaxZoom = 1.6f;
        public const float DefaultZoom = 1f;
        public const float ZoomFactor = 1.2f;
        public const float HaloPadding = 22f;

        public static Vector2 NodeCenter(AtlasNode node)
        {
            // Each cell is centred half a step in from its grid corner. For example, a=2 and b=1
            // give (60 + 2.5*76, 60 + 1.5*58) = (250, 147).
            return new Vector2(
                Margin + (node.a + 0.5f) * StepX,
                Margin + (node.b + 0.5f) * StepY);
        }

        public static Rect NodeRect(AtlasNode node)
        {
            Vector2 center = NodeCenter(node);
            return new Rect(center.x - NodeWidth * 0.5f, center.y - NodeHeight * 0.5f, NodeWidth, NodeHeight);
        }

        public static Vector2 ContentSize(WorldAtlas atlas)
        {
            // Margin is reserved on both sides. Max(1, …) keeps an empty atlas one cell wide, so 0
            // columns gives a width of 120 + 76 = 196.
            return new Vector2(
                2f * Margin + Mathf.Max(1, atlas.Columns) * StepX,
                2f * Margin + Mathf.Max(1, atlas.Rows) * StepY);
        }

        public static Rect BoundsOf(IEnumerable<AtlasNode> nodes)
        {
            // The first node seeds all four extremes, so no sentinel values are needed. With no
            // nodes the result is Rect.zero, which FitZoom and ClampPan treat as nothing to fit.
            bool any = false;
            float left = 0f, top = 0f, right = 0f, bottom = 0f;
            foreach (AtlasNode node in nodes)
            {
                Rect rect = NodeRect(node);
                if (!any)
                {
                    left = rect.xMin; top = rect.yMin; right = rect.xMax; bottom = rect.yMax;
                    any = true;
                    continue;
                }

                left = Mathf.Min(left, rect.xMin);
                top = Mathf.Min(top, rect.yMin);
                right = Mathf.Max(right, rect.xMax);
                bottom = Mathf.Max(bottom, rect.yMax);
            }

            return any ? Rect.MinMaxRect(left, top, right, bottom) : Rect.zero;
        }

        public static float ClampZoom(float zoom)
        {
            return Mathf.Clamp(zoom, MinZoom, MaxZoom);
        }

        public static Vector2 PanToCenter(Vector2 contentPoint, float zoom, Vector2 viewportSize)
        {
            // Solves viewport/2 = point*zoom + pan for pan. With an 800x600 viewport, the point
            // (250,147) and zoom 1, the pan is (150,153).
            return viewportSize * 0.5f - contentPoint * zoom;
        }

        public static float FitZoom(Rect bounds, Vector2 viewportSize, float padding)
        {
            // Zero or negative bounds or viewport sizes would divide by zero or invert the fit, so
            // these cases fall back to DefaultZoom.
            if (bounds.width <= 0f || bounds.height <= 0f || viewportSize.x <= 0f || viewportSize.y <= 0f)
            {
                return DefaultZoom;
            }

            float byWidth = (viewportSize.x - 2f * padding) / bounds.width;
            float byHeight = (viewportSize.y - 2f * padding) / bounds.height;
            // The tighter axis wins. Take bounds of 1000x400, an 800x600 viewport and padding 40:
            // the width gives 0.72 and the height gives 1.3, so the zoom is 0.72, then clamped
            // into [0.5, 1].
            return Mathf.Clamp(Mathf.Min(byWidth, byHeight), MinZoom, DefaultZoom);
        }

        public static Vector2 PanForZoomAt(Vector2 pan, float oldZoom, float newZoom, Vector2 anchor)
        {
            if (oldZoom <= 0f)
            {
                return pan;
            }

            // Finds the content point under the anchor at the old zoom, then picks the pan that
            // keeps it there at the new zoom. With pan (0,0), zoom going from 1 to 1.2 and anchor
            // (100,100), the new pan is (-20,-20).
            Vector2 contentUnderAnchor = (anchor - pan) / oldZoom;
            return anchor - contentUnderAnchor * newZoom;
        }

        public static Vector2 ClampPan(Vector2 pan, float zoom, Vector2 viewportSize, Rect visibleBounds, float slack)
        {
            // Only the width is tested, so bounds with width but zero height are still clamped.
            if (visibleBounds.width <= 0f)
            {
                return pan;
            }

            Vector2 centerOnScreen = visibleBounds.center * zoom + pan;
            // Moves the bounds' centre on screen so it stays at least slack from each edge. Max
            // keeps the clamp range from inverting when the viewport is narrower than twice the
            // slack, which pins the centre at slack.
            float x = Mathf.Clamp(centerOnScreen.x, slack, Mathf.Max(slack, viewportSize.x - slack));
            float y = Mathf.Clamp(centerOnScreen.y, slack, Mathf.Max(slack, viewportSize.y - slack));
            return pan + new Vector2(x - centerOnScreen.x, y - centerOnScreen.y);
        }

        public static LevelDifficulty DifficultyOf(AtlasNode node, int playerLevel)
        {
            // A levelMax of zero or less marks a node without monsters, and an unset player level
            // gives no rating.
            if (node == null || node.levelMax <= 0 || playerLevel <= 0)
            {
                return LevelDifficulty.None;
            }

            // Thresholds for player level 10: levelMin of 17 or more is Deadly, 13 or more is
            // Hard, levelMax above 6 is Fair, and anything else is Easy. The checks run in this
            // order, so the harsher rating wins.
            if (node.levelMin >= playerLevel + 7)
            {
                return LevelDifficulty.Deadly;
            }

            if (node.levelMin >= playerLevel + 3)
            {
                return LevelDifficulty.Hard;
            }

            if (node.levelMax > playerLevel - 4)
            {
                return LevelDifficulty.Fair;
            }

            return LevelDifficulty.Easy;
        }

        public static string DifficultyClass(LevelDifficulty difficulty)
        {
            switch (difficulty)
            {
                case LevelDifficulty.Easy:
                    return "easy";
                case LevelDifficulty.Fair:
                    return "fair";
                case LevelDifficulty.Hard:
                    return "hard";
                case LevelDifficulty.Deadly:
                    return "deadly";
                default:
                    // None and any unlisted value give an empty string.
                    return string.Empty;
            }
        }

        public static string DifficultyText(LevelDifficulty difficulty)
        {
            switch (difficulty)
            {
                case LevelDifficulty.Easy:
                    return "Facile pour ton niveau";
                case LevelDifficulty.Fair:
                    return "À ta mesure";
                case LevelDifficulty.Hard:
                    return "Plus fort que toi";
                case LevelDifficulty.Deadly:
                    return "Très dangereux pour ton niveau";
                default:
                    // An empty result lets TooltipLines skip the difficulty line.
                    return string.Empty;
            }
        }

        /// <summary>
        /// Aggregates the atlas by its zone tags. `known` counts the discovered members so
        /// the campaign can show a fraction without leaking what is unexplored; the level
        /// span is taken from known members only, since a player who cannot see a zone must
        /// not be able to read what lurks inside from its sign.
        /// </summary>
        public static List<RegionSummary> Summaries(WorldAtlas atlas, MapDiscovery discovery, Func<AtlasNode, bool> isVisible)
        {
            // The list keeps regions in the order their first node appears, while the dictionary
            // only finds an existing summary. Nodes without a region are grouped into one shared
            // summary.
            List<RegionSummary> list = new List<RegionSummary>();
            Dictionary<string, RegionSummary> byKey = new Dictionary<string, RegionSummary>(StringComparer.Ordinal);

            foreach (AtlasNode node in atlas.Nodes)
            {
                AtlasRegion region = atlas.RegionOf(node);
                string key = region != null ? region.key : string.Empty;
                if (!byKey.TryGetValue(key, out RegionSummary summary))
                {
                    summary = new RegionSummary(region);
                    byKey[key] = summary;
                    list.Add(summary);
                }

                // Total counts every node whether discovered or not, which gives the fraction's
                // denominator.
                summary.Total++;
                if (discovery != null && discovery.IsDiscovered(node.mapId))
                {
                    summary.Known++;
                    if (node.levelMax > 0)
                    {
                        // LevelMin uses 0 to mean not yet set. Known nodes at levels 5–8 and 3–4
                        // give a span of 3–8.
                        summary.LevelMin = summary.LevelMin == 0 ? node.levelMin : Math.Min(summary.LevelMin, node.levelMin);
                        summary.LevelMax = Math.Max(summary.LevelMax, node.levelMax);
                    }
                }

                // Visibility is tested apart from discovery, so a summary can list visible nodes
                // that are not counted as known.
                if (isVisible(node))
                {
                    summary.Visible.Add(node);
                }
            }

            // Zones without a single visible map are not drawn at all.
            list.RemoveAll(s => s.Visible.Count == 0);
            return list;
        }

        /// <summary>
        /// Where the zone's name is written: at the centroid when the space is clear, otherwise
        /// at the nearest point of a grid around it where the label covers no map.
        /// </summary>
        public static Vector2 LabelAnchor(IReadOnlyList<AtlasNode> regionNodes, IReadOnlyList<AtlasNode> allVisible, Vector2 labelSize)
        {
            if (regionNodes.Count == 0)
            {
                return Vector2.zero;
            }

            // The centroid is the plain mean of the region's node centres in content units.
            Vector2 centroid = Vector2.zero;
            foreach (AtlasNode node in regionNodes)
            {
                centroid += NodeCenter(node);
            }

            centroid /= regionNodes.Count;

            Vector2 best = centroid;
            float bestDistance = float.MaxValue;
            bool found = false;

            // Searches an 81x81 grid in 12-unit steps, reaching 480 units from the centroid on
            // each axis.
            for (int dx = -40; dx <= 40; dx++)
            {
                for (int dy = -40; dy <= 40; dy++)
                {
                    Vector2 candidate = new Vector2(centroid.x + dx * 12f, centroid.y + dy * 12f);
                    float distance = (candidate - centroid).sqrMagnitude;
                    // Candidates no closer than the current best are skipped before the costlier
                    // overlap test. On equal distance the first candidate found is kept.
                    if (distance >= bestDistance)
                    {
                        continue;
                    }

                    if (Overlaps(candidate, labelSize, allVisible))
                    {
                        continue;
                    }

                    best = candidate;
                    bestDistance = distance;
                    found = true;
                }
            }

            // If every candidate overlaps a node, the label goes back to the centroid even though
            // it covers maps.
            return found ? best : centroid;
        }

        private static bool Overlaps(Vector2 center, Vector2 size, IReadOnlyList<AtlasNode> nodes)
        {
            Rect rect = new Rect(center.x - size.x * 0.5f, center.y - size.y * 0.5f, size.x, size.y);
            foreach (AtlasNode node in nodes)
            {
                // Each node rectangle is grown by 4 units on every side, so a label keeps a small
                // gap rather than just touching.
                Rect padded = NodeRect(node);
                padded.xMin -= 4f;
                padded.yMin -= 4f;
                padded.xMax += 4f;
                padded.yMax += 4f;
                if (rect.Overlaps(padded))
                {
                    return true;
                }
            }

            return false;
        }

        public static List<string> TooltipLines(AtlasNode node, AtlasRegion region, bool known, bool here, int playerLevel)
        {
            List<string> lines = new List<string>();
            // An unexplored node shows only the exploration hint. Its region, monsters and the
            // "you are here" line stay hidden.
            if (!known)
            {
                lines.Add("Pas encore explorée.");
                lines.Add("Passe par une carte voisine pour la découvrir.");
                return lines;
            }

            if (here)
            {
                lines.Add("Tu es ici");
            }

            if (region != null)
            {
                lines.Add(region.name);
            }

            if (node.levelMax > 0)
            {
                // Reuses the atlas level text, swapping its abbreviated prefix for the full word.
                lines.Add("Monstres : " + WorldAtlas.LevelText(node).Replace("Niv. ", "niveau "));

                string difficulty = DifficultyText(DifficultyOf(node, playerLevel));
                if (difficulty.Length > 0)
                {
                    lines.Add(difficulty);
                }

                if (node.monsters != null && node.monsters.Length > 0)
                {
                    lines.Add(string.Join(", ", node.monsters));
                }
            }
            else
            {
                lines.Add("Zone paisible : aucun monstre.");
            }

            if (node.services != null && node.services.Length > 0)
            {
                // An empty entry is a blank separator line before the service list.
                lines.Add(string.Empty);
                foreach (string service in node.services)
                {
                    lines.Add("· " + service);
                }
            }

            if (node.quests > 0)
            {
                // Singular and plural differ, and the count is formatted with the invariant
                // culture so digits never depend on the device locale.
                lines.Add(node.quests == 1 ? "1 quête à recevoir ici" : node.quests.ToString(CultureInfo.InvariantCulture) + " quêtes à recevoir ici");
            }

            return lines;
        }
    }
}
