using System;
using System.Collections.Generic;
using UnityEngine;

namespace Peltedex.Client.Gameplay.Art
{
    // Rules for restoring tree materials that have lost their shaders: which category a material
    // belongs to, which texture it takes, and which colour it falls back to.
    public static class FoliageRules
    {
        /// <summary>
        /// These strings are compared with ==, so a caller's category must be one of these exact
        /// lowercase values.
        /// </summary>
        public const string CategoryLeaf = "leaf";
        public const string CategoryBark = "bark";
        public const string CategoryFlower = "flower";

        static readonly string[] LeafWords = { "leaf", "leaves", "foliage", "needle", "frond", "pine", "canopy" };
        static readonly string[] BarkWords = { "bark", "wood", "trunk", "branch", "stem" };
        static readonly string[] FlowerWords = { "flower", "petal", "blossom" };

        // Greens for foliage. Needles read darker and cooler than canopy.
        public static readonly Color FallbackGreen = new Color(0.43f, 0.66f, 0.31f, 1f);
        public static readonly Color LeafGreen = new Color(0.6f, 0.85f, 0.4f, 1f);
        public static readonly Color NeedleGreen = new Color(0.38f, 0.66f, 0.42f, 1f);

        // A yellower green for twisted trees.
        public static readonly Color TwistedGreen = new Color(0.5f, 0.6f, 0.34f, 1f);

        /// <summary>
        /// Returns null for a null or empty name and for a name matching no word list. Flower is
        /// tested before leaf and bark, so "leaf_blossom" is a flower and "pine_bark" a leaf.
        /// </summary>
        public static string CategoryOf(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (ContainsAny(name, FlowerWords)) return CategoryFlower;
            if (ContainsAny(name, LeafWords)) return CategoryLeaf;
            if (ContainsAny(name, BarkWords)) return CategoryBark;
            return null;
        }

        // A candidate whose key appears in the material's name, else the first candidate of the
        // same category.
        public static string PickTexture(string materialName, IReadOnlyList<KeyValuePair<string, string>> candidates)
        {
            // Null on a missing name or list. An empty list also yields null.
            if (string.IsNullOrEmpty(materialName) || candidates == null) return null;
            // A name match wins over a category match, and the first matching candidate in list
            // order is taken.
            foreach (KeyValuePair<string, string> c in candidates)
                if (!string.IsNullOrEmpty(c.Key) &&
                    materialName.IndexOf(c.Key, StringComparison.OrdinalIgnoreCase) >= 0)
                    return c.Value;
            // An uncategorised material never falls back to a same-category texture.
            string want = CategoryOf(materialName);
            if (want == null) return null;
            // A candidate qualifies by its key or by its value's file name, so
            // "Textures/oak_bark.png" counts as bark even under a key naming no category.
            foreach (KeyValuePair<string, string> c in candidates)
                if (want == CategoryOf(c.Key) ||
                    want == CategoryOf(System.IO.Path.GetFileNameWithoutExtension(c.Value ?? string.Empty)))
                    return c.Value;
            return null;
        }

        public static bool NeedsFallback(bool cutout, bool hasTexture)
        {
            return cutout && !hasTexture;
        }

        // Keeps a saturated colour; a washed-out one becomes the fallback green.
        public static Color FallbackColor(Color original)
        {
            // Hue and value are discarded; only saturation decides.
            Color.RGBToHSV(original, out float _, out float s, out float _);
            // A grey (s = 0) or pale colour under 0.2 saturation is replaced; anything at or above
            // it is kept exactly.
            return s < 0.2f ? FallbackGreen : original;
        }

        // A cutout leaf material whose colour is washed out needs a tint.
        public static bool NeedsLeafTint(string materialName, bool cutout, Color color)
        {
            // Null and uncategorised names are not leaf, so they never get a tint.
            if (!cutout || CategoryOf(materialName) != CategoryLeaf) return false;
            Color.RGBToHSV(color, out float _, out float s, out float _);
            return s < 0.2f;
        }

        public static Color LeafTintFor(string materialName)
        {
            if (!string.IsNullOrEmpty(materialName))
            {
                // Needle is tested first, so "twisted_pine" takes the needle green.
                if (materialName.IndexOf("pine", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    materialName.IndexOf("needle", StringComparison.OrdinalIgnoreCase) >= 0)
                    return NeedleGreen;
                if (materialName.IndexOf("twisted", StringComparison.OrdinalIgnoreCase) >= 0)
                    return TwistedGreen;
            }
            return LeafGreen;
        }

        static bool ContainsAny(string name, string[] words)
        {
            foreach (string w in words)
                if (name.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }
    }
}
