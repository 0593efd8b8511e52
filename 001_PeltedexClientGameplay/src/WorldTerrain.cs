using System;
using System.Collections.Generic;
using UnityEngine;

namespace Peltedex.Client.Gameplay
{
    /// <summary>
    /// Where one map's ground colour comes from: either a tinted, repeating texture or a
    /// single flat colour.
    /// </summary>
    public sealed class TerrainSource
    {
        readonly Color32[] _pixels;
        readonly int _size;
        readonly Color _tint;
        readonly Color _flat;

        /// <summary>
        /// How many texture repeats one world unit covers. The texture repeats across a zone
        /// instead of being stretched to fit it.
        /// </summary>
        public float TilesPerUnit { get; set; } = 0.33f;

        TerrainSource(Color32[] pixels, int size, Color tint, Color flat)
        {
            _pixels = pixels;
            _size = size;
            _tint = tint;
            _flat = flat;
        }

        /// <summary>A map whose texture has not come through: it reads as its own colour.</summary>
        public static TerrainSource Flat(Color color)
        {
            return new TerrainSource(null, 0, Color.white, color);
        }

        public static TerrainSource FromPixels(Color32[] pixels, int size, Color tint)
        {
            // A missing or short pixel array falls back to flat ground in the tint colour.
            if (pixels == null || size <= 0 || pixels.Length < size * size)
            {
                return Flat(tint);
            }

            return new TerrainSource(pixels, size, tint, Color.white);
        }

        /// <summary>
        /// What this map looks like at a point, in world units. The texture wraps at its
        /// edges, so it tiles seamlessly.
        /// </summary>
        public Color Sample(float ux, float uy)
        {
            if (_pixels == null)
            {
                return _flat;
            }

            // With a 64-pixel texture and 0.33 repeats per unit, one unit spans about 21 texels.
            int x = Wrap(Mathf.FloorToInt(ux * TilesPerUnit * _size), _size);
            int y = Wrap(Mathf.FloorToInt(uy * TilesPerUnit * _size), _size);
            Color32 pixel = _pixels[y * _size + x];
            return new Color(pixel.r / 255f * _tint.r, pixel.g / 255f * _tint.g, pixel.b / 255f * _tint.b, 1f);
        }

        /// <summary>
        /// C# remainder keeps the sign of the dividend, so negative coordinates are shifted back
        /// into 0 to size - 1: -3 with size 64 gives 61.
        /// </summary>
        static int Wrap(int value, int size)
        {
            int wrapped = value % size;
            return wrapped < 0 ? wrapped + size : wrapped;
        }
    }

    /// <summary>
    /// The world map as one continuous terrain: every map is a patch whose colour comes from
    /// its zone, and the boundaries between them are bays, inlets and peninsulas instead of
    /// straight lines.
    /// </summary>
    public static class WorldTerrain
    {
        /// <summary>Ground pixels per world unit.</summary>
        public const int PixelsPerUnit = 48;

        /// <summary>Ground around the outermost maps, in world units.</summary>
        public const float MarginUnits = 0.7f;

        /// <summary>How far a node's influence reaches, in world units.</summary>
        public const float ReachUnits = 99f;

        public static Vector2Int SizeOf(WorldAtlas atlas)
        {
            // Grid positions are cell centres, so a span of Columns - 1 units plus margins: 5
            // columns give (4 + 1.4) * 48 = 259.2, rounded up to 260 pixels.
            float width = (Mathf.Max(1, atlas.Columns - 1) + 2f * MarginUnits) * PixelsPerUnit;
            float height = (Mathf.Max(1, atlas.Rows - 1) + 2f * MarginUnits) * PixelsPerUnit;
            return new Vector2Int(Mathf.CeilToInt(width), Mathf.CeilToInt(height));
        }

        /// <summary>A world position, in ground pixels.</summary>
        public static Vector2 ToPixels(float unitX, float unitY)
        {
            return new Vector2((unitX + MarginUnits) * PixelsPerUnit, (unitY + MarginUnits) * PixelsPerUnit);
        }

        public static Vector2 ToUnits(Vector2 pixels)
        {
            return new Vector2(pixels.x / PixelsPerUnit - MarginUnits, pixels.y / PixelsPerUnit - MarginUnits);
        }

        /// <summary>Where a map sits: the centre of its cell, in ground pixels.</summary>
        public static Vector2 NodeCenter(AtlasNode node)
        {
            return ToPixels(node.a, node.b);
        }

        /// <summary>
        /// The box the centres of a set of nodes occupy, padded on every side by the given
        /// number of world units.
        /// </summary>
        public static Rect BoundsOf(IEnumerable<AtlasNode> nodes, float padUnits)
        {
            bool any = false;
            float left = 0f, top = 0f, right = 0f, bottom = 0f;
            foreach (AtlasNode node in nodes)
            {
                Vector2 center = NodeCenter(node);
                if (!any)
                {
                    left = right = center.x;
                    top = bottom = center.y;
                    any = true;
                    continue;
                }

                left = Mathf.Min(left, center.x);
                right = Mathf.Max(right, center.x);
                top = Mathf.Min(top, center.y);
                bottom = Mathf.Max(bottom, center.y);
            }

            float pad = padUnits * PixelsPerUnit;
            return any ? Rect.MinMaxRect(left - pad, top - pad, right + pad, bottom + pad) : Rect.zero;
        }

        // The coast is two octaves of value noise displacing each point: a slow one for the
        // coast's shape, a faster one for its detail. Amplitudes are in world units.
        const float CoarseScale = 1.15f;
        const float CoarseAmount = 0.62f;
        const float FineScale = 3.3f;
        const float FineAmount = 0.14f;

        // Two tints of water; the dark tone frames the playable world.
        static readonly Color FogDark = new Color(0.065f, 0.085f, 0.125f);
        static readonly Color FogLight = new Color(0.150f, 0.180f, 0.240f);

        /// <summary>
        /// Integer hash to a value in 0 to 1; unchecked so overflowing multiplications wrap instead
        /// of throwing.
        /// </summary>
        static float Hash(int x, int y)
        {
            unchecked
            {
                uint h = (uint)(x * 374761393 + y * 668265263);
                h = (h ^ (h >> 13)) * 1274126177u;
                return ((h ^ (h >> 16)) & 0xffff) / 65535f;
            }
        }

        public static float Noise(float x, float y)
        {
            int x0 = Mathf.FloorToInt(x);
            int y0 = Mathf.FloorToInt(y);
            float fx = x - x0;
            float fy = y - y0;
            // Smoothstep weights, so the noise has no creases at cell edges.
            fx = fx * fx * (3f - 2f * fx);
            fy = fy * fy * (3f - 2f * fy);

            float top = Mathf.Lerp(Hash(x0, y0), Hash(x0 + 1, y0), fx);
            float bottom = Mathf.Lerp(Hash(x0, y0 + 1), Hash(x0 + 1, y0 + 1), fx);
            return Mathf.Lerp(top, bottom, fy);
        }

        /// <summary>
        /// A point displaced across the territory boundary. The displacement is a property of
        /// the point alone, so two neighbouring draws meet on the same coast.
        /// </summary>
        public static Vector2 Warp(float ux, float uy)
        {
            // Each axis and octave reads noise at its own offset, so the displacements are not
            // correlated. Noise is centred on zero, so the coarse shift is at most 0.31 units and
            // the fine one 0.07.
            float coarseDx = (Noise(ux * CoarseScale + 11.3f, uy * CoarseScale + 4.1f) - 0.5f) * CoarseAmount;
            float coarseDy = (Noise(ux * CoarseScale + 7.7f, uy * CoarseScale + 21.5f) - 0.5f) * CoarseAmount;
            float fineDx = (Noise(ux * FineScale + 2.7f, uy * FineScale + 9.9f) - 0.5f) * FineAmount;
            float fineDy = (Noise(ux * FineScale + 15.1f, uy * FineScale + 5.3f) - 0.5f) * FineAmount;
            return new Vector2(ux + coarseDx + fineDx, uy + coarseDy + fineDy);
        }

        /// <summary>The map a point belongs to, and therefore the zone colouring it.</summary>
        public static AtlasNode NodeAt(IReadOnlyList<AtlasNode> nodes, Vector2 pixels)
        {
            Vector2 units = ToUnits(pixels);
            // The same warp as Bake, so hit testing agrees with the drawn coast.
            Vector2 local = Warp(units.x, units.y);
            AtlasNode best = null;
            float bestDist = float.MaxValue;
            foreach (AtlasNode node in nodes)
            {
                float dx = local.x - node.a;
                float dy = local.y - node.b;
                float d = dx * dx + dy * dy;
                if (d < bestDist)
                {
                    bestDist = d;
                    best = node;
                }
            }

            // With a 99-unit reach this only cuts off points very far from every map.
            if (best == null || Mathf.Sqrt(bestDist) > ReachUnits)
            {
                return null;
            }

            return best;
        }

        /// <summary>
        /// The world baked into a texture, in ground pixel coordinates, unflipped.
        /// <paramref name="source"/> gives a known map's own ground and is asked once per map;
        /// unknown maps read as fog, and bordering zones blend instead of stepping.
        /// </summary>
        public static Color32[] Bake(WorldAtlas atlas, Func<AtlasNode, bool> isKnown, Func<AtlasNode, TerrainSource> source)
        {
            Vector2Int size = SizeOf(atlas);
            Color32[] pixels = new Color32[size.x * size.y];
            // An atlas without maps bakes to plain dark water.
            int count = atlas.Nodes.Count;
            if (count == 0)
            {
                Fill(pixels, FogDark);
                return pixels;
            }

            float[] ax = new float[count];
            float[] ay = new float[count];
            bool[] known = new bool[count];
            TerrainSource[] sources = new TerrainSource[count];
            for (int i = 0; i < count; i++)
            {
                AtlasNode node = atlas.Nodes[i];
                ax[i] = node.a;
                ay[i] = node.b;
                known[i] = isKnown(node);
                // Sources are asked once, up front, and only for known maps; unknown entries stay
                // null and are never sampled.
                sources[i] = known[i] ? source(node) : null;
            }

            for (int py = 0; py < size.y; py++)
            {
                for (int px = 0; px < size.x; px++)
                {
                    // Samples at pixel centres; this is ToUnits of the centre point.
                    float ux = (px + 0.5f) / PixelsPerUnit - MarginUnits;
                    float uy = (py + 0.5f) / PixelsPerUnit - MarginUnits;
                    Vector2 local = Warp(ux, uy);

                    int nearest = -1;
                    int second = -1;
                    float nearestSq = float.MaxValue;
                    float secondSq = float.MaxValue;
                    for (int i = 0; i < count; i++)
                    {
                        float dx = local.x - ax[i];
                        float dy = local.y - ay[i];
                        float d = dx * dx + dy * dy;
                        // The previous nearest moves down to second, so both the nearest and the
                        // runner-up are tracked in one pass.
                        if (d < nearestSq)
                        {
                            secondSq = nearestSq;
                            second = nearest;
                            nearestSq = d;
                            nearest = i;
                        }
                        else if (d < secondSq)
                        {
                            secondSq = d;
                            second = i;
                        }
                    }

                    float nearestDistance = Mathf.Sqrt(nearestSq);
                    // With a single map the second distance is set far past the blend band, so the
                    // pixel takes its own colour fully.
                    float secondDistance = second >= 0 ? Mathf.Sqrt(secondSq) : nearestDistance + 10f;
                    Color fog = FogAt(ux, uy);
                    // Textures are sampled at the unwarped point: the warp moves the boundary, not
                    // the pattern.
                    Color own = known[nearest] ? sources[nearest].Sample(ux, uy) : fog;

                    // Near the border between two maps the colours blend; the band is wider
                    // where known ground meets fog.
                    Color beyond = second >= 0 && known[second] ? sources[second].Sample(ux, uy) : fog;
                    float blendDistance = second < 0 || known[nearest] == known[second] ? 0.24f : 0.6f;
                    // Zero on the warped border gives an even mix and rises to 1 over the band:
                    // with a 0.24 band, a gap of 0.12 units between the two distances gives 75
                    // percent own colour.
                    float blend = Mathf.Clamp01((secondDistance - nearestDistance) / blendDistance);
                    pixels[py * size.x + px] = Color.Lerp(beyond, own, 0.5f + 0.5f * blend);
                }
            }

            return pixels;
        }

        /// <summary>
        /// The tint of water at a point: a noisy blend of the dark and the light tone. The blend
        /// is a property of the point alone.
        /// </summary>
        public static Color FogAt(float ux, float uy)
        {
            // The weights sum to 1, keeping the blend between the two tones.
            float channel = Noise(ux * 1.6f, uy * 1.6f) * 0.6f + Noise(ux * 4.3f + 8.1f, uy * 4.3f + 3.7f) * 0.4f;
            return Color.Lerp(FogDark, FogLight, channel);
        }

        /// <summary>Mirrors rows for an image drawn with its y axis down.</summary>
        public static Color32[] FlipRows(Color32[] pixels, int width, int height)
        {
            // Assumes pixels holds width * height entries.
            Color32[] flipped = new Color32[pixels.Length];
            for (int y = 0; y < height; y++)
            {
                Array.Copy(pixels, y * width, flipped, (height - 1 - y) * width, width);
            }

            return flipped;
        }

        static void Fill(Color32[] pixels, Color color)
        {
            Color32 value = color;
            for (int i = 0; i < pixels.Length; i++)
            {
                pixels[i] = value;
            }
        }
    }
}
