using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using MMO.Shared.Protocol;

namespace Peltedex.Client.Gameplay
{
    /// <summary>
    /// A service the world offers at a place on the atlas, classified from its raw service string.
    /// </summary>
    public sealed class Poi
    {
        public Poi(PoiKind kind, string detail)
        {
            Kind = kind;
            Detail = detail ?? string.Empty;
        }

        public PoiKind Kind { get; }

        /// <summary>The names that follow the service's prefix, e.g. "Alchimie", joined by commas.</summary>
        public string Detail { get; }
    }

    /// <summary>
    /// Sorts raw service strings into marker kinds and draws the markers.
    /// </summary>
    public static class WorldPois
    {
        const string CraftPrefix = "Atelier : ";
        const string DungeonPrefix = "Donjon : ";

        /// <summary>
        /// Every kind not listed, Quest included, reads as the tracked quest.
        /// </summary>
        public static string NameOf(PoiKind kind)
        {
            switch (kind)
            {
                case PoiKind.Shop: return "Marchand";
                case PoiKind.Auction: return "Hôtel de vente";
                case PoiKind.Craft: return "Atelier";
                case PoiKind.Dungeon: return "Donjon";
                case PoiKind.Teleporter: return "Téléporteur";
                default: return "Quête suivie";
            }
        }

        public static Color ColorOf(PoiKind kind)
        {
            switch (kind)
            {
                case PoiKind.Shop: return new Color(0.98f, 0.82f, 0.25f);
                case PoiKind.Auction: return new Color(0.72f, 0.45f, 0.95f);
                case PoiKind.Craft: return new Color(0.96f, 0.55f, 0.18f);
                case PoiKind.Dungeon: return new Color(0.95f, 0.25f, 0.25f);
                case PoiKind.Teleporter: return new Color(0.30f, 0.85f, 0.95f);
                default: return new Color(1f, 0.95f, 0.45f);
            }
        }

        /// <summary>Maps one service string to what the player sees on the map.</summary>
        public static bool TryClassify(string service, out PoiKind kind, out string detail)
        {
            // Out values get defaults so callers can read them even when the result is false.
            kind = PoiKind.Shop;
            detail = string.Empty;
            if (string.IsNullOrEmpty(service))
            {
                return false;
            }

            // Exact matches must equal the whole string; only the crafting and dungeon services
            // carry a suffix after a prefix.
            if (service == "Marchand") { kind = PoiKind.Shop; return true; }
            if (service == "Hôtel de vente") { kind = PoiKind.Auction; return true; }
            if (service == "Téléporteur") { kind = PoiKind.Teleporter; return true; }

            if (service.StartsWith(CraftPrefix, StringComparison.Ordinal))
            {
                kind = PoiKind.Craft;
                detail = service.Substring(CraftPrefix.Length);
                return true;
            }

            if (service.StartsWith(DungeonPrefix, StringComparison.Ordinal))
            {
                kind = PoiKind.Dungeon;
                detail = service.Substring(DungeonPrefix.Length);
                return true;
            }

            return false;
        }

        /// <summary>
        /// The services of a node, in a stable reading order, one entry per kind: two crafting
        /// stations at the same place are one "Atelier" with both names, not two pins.
        /// </summary>
        public static List<Poi> ServicesOf(AtlasNode node)
        {
            List<Poi> pois = new List<Poi>();
            if (node?.services == null)
            {
                return pois;
            }

            Dictionary<PoiKind, List<string>> byKind = new Dictionary<PoiKind, List<string>>();
            foreach (string service in node.services)
            {
                // Strings that match no kind are dropped without a marker.
                if (!TryClassify(service, out PoiKind kind, out string detail))
                {
                    continue;
                }

                if (!byKind.TryGetValue(kind, out List<string> details))
                {
                    details = new List<string>();
                    byKind[kind] = details;
                }

                // A kind is kept even with no detail, so a bare "Marchand" still yields one marker
                // with an empty detail.
                if (detail.Length > 0)
                {
                    details.Add(detail);
                }
            }

            // Kinds are emitted in Order; a kind missing from Order, such as Quest, never comes
            // out of here even if classified.
            foreach (PoiKind kind in Order)
            {
                if (byKind.TryGetValue(kind, out List<string> details))
                {
                    pois.Add(new Poi(kind, string.Join(", ", details)));
                }
            }

            return pois;
        }

        /// <summary>The atlas node the tracked quest points at, plus the label the server gave it.</summary>
        public static AtlasNode QuestNode(QuestGuide guide, WorldAtlas atlas, out string label)
        {
            label = string.Empty;
            // Cast to object so the null test is a plain reference check.
            if ((object)guide == null || atlas == null || string.IsNullOrEmpty(guide.QuestId))
            {
                return null;
            }

            // The target map wins; the guide's own map is the fallback when no target is set.
            string target = string.IsNullOrEmpty(guide.TargetMapId) ? guide.MapId : guide.TargetMapId;
            if (string.IsNullOrEmpty(target) || !atlas.TryGetNode(target, out AtlasNode node))
            {
                return null;
            }

            label = guide.Label ?? string.Empty;
            return node;
        }

        /// <summary>
        /// Where each marker of one kind sits, relative to the location's centre, so several
        /// places of the same kind read as a row instead of a single bigger mark.
        /// </summary>
        public static Vector2[] RowOffsets(int count, float spacing, float y)
        {
            // A negative count gives an empty array.
            Vector2[] offsets = new Vector2[Mathf.Max(0, count)];
            for (int i = 0; i < offsets.Length; i++)
            {
                // Centred on zero: three markers at spacing 10 sit at -10, 0 and 10.
                offsets[i] = new Vector2((i - (offsets.Length - 1) * 0.5f) * spacing, y);
            }

            return offsets;
        }

        /// <summary>
        /// Each kind keeps its own silhouette so the icons are told apart without their colour.
        /// Non-null only for kinds drawn as polygons: a kind without a shape is drawn as a dot.
        /// </summary>
        public static Vector2[] ShapePoints(PoiKind kind, Vector2 center, float radius)
        {
            switch (kind)
            {
                case PoiKind.Auction:
                    return Regular(center, radius, 4, -90f);
                case PoiKind.Craft:
                    return Regular(center, radius * 0.85f, 4, 45f);
                case PoiKind.Dungeon:
                    return Regular(center, radius * 1.1f, 3, -90f);
                case PoiKind.Quest:
                    // A five-pointed star: ten points 36 degrees apart, alternating full and 0.45
                    // radius.
                    Vector2[] pts = new Vector2[10];
                    for (int i = 0; i < pts.Length; i++)
                    {
                        float a = (-90 + i * 36f) * Mathf.Deg2Rad;
                        float r = i % 2 == 0 ? radius : radius * 0.45f;
                        pts[i] = center + new Vector2(Mathf.Cos(a) * r, Mathf.Sin(a) * r);
                    }

                    return pts;
                default:
                    return null;
            }
        }

        private static Vector2[] Regular(Vector2 center, float radius, int sides, float startDegrees)
        {
            Vector2[] pts = new Vector2[sides];
            for (int i = 0; i < sides; i++)
            {
                float a = (startDegrees + i * 360f / sides) * Mathf.Deg2Rad;
                pts[i] = center + new Vector2(Mathf.Cos(a) * radius, Mathf.Sin(a) * radius);
            }

            return pts;
        }

        /// <summary>Draws one marker at a map position, shaped for its kind.</summary>
        public static void Draw(Painter2D painter, PoiKind kind, Vector2 center, float radius)
        {
            Color color = ColorOf(kind);
            // The outline is the same shape two pixels larger, filled black first so the coloured
            // fill leaves a dark rim.
            Vector2[] shape = ShapePoints(kind, center, radius + 2f);
            if (shape == null)
            {
                MapPaint.Dot(painter, center, radius + 2f, Color.black);
                MapPaint.Dot(painter, center, radius, color);
                if (kind == PoiKind.Teleporter)
                {
                    // Teleporters get a dark ring and an inner coloured dot so they differ from
                    // the plain shop dot.
                    MapPaint.Dot(painter, center, radius * 0.55f, new Color(0.05f, 0.1f, 0.15f));
                    MapPaint.Dot(painter, center, radius * 0.25f, color);
                }

                return;
            }

            Fill(painter, shape, Color.black);
            Fill(painter, ShapePoints(kind, center, radius), color);
        }

        /// <summary>
        /// Expects at least one point; every caller passes three or more.
        /// </summary>
        private static void Fill(Painter2D painter, Vector2[] points, Color color)
        {
            painter.fillColor = color;
            painter.BeginPath();
            painter.MoveTo(points[0]);
            for (int i = 1; i < points.Length; i++)
            {
                painter.LineTo(points[i]);
            }

            painter.ClosePath();
            painter.Fill();
        }

        /// <summary>The order services are read in.</summary>
        public static readonly PoiKind[] Order =
        {
            PoiKind.Shop, PoiKind.Auction, PoiKind.Craft, PoiKind.Dungeon, PoiKind.Teleporter
        };
    }
}
