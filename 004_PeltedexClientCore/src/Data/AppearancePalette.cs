using UnityEngine;

namespace Peltedex.Client.Data
{
    /// <summary>
    /// Les couleurs et tailles que désignent les indices d'apparence d'un personnage (teint, couleur
    /// de cheveux, couleur de tenue, coiffure). Un indice hors de la table prend l'entrée la plus proche.
    /// </summary>
    public static class AppearancePalette
    {
        /// <summary>Teints : clair, mat, foncé.</summary>
        public static readonly Color[] SkinTones =
        {
            new Color(0.96f, 0.80f, 0.69f),
            new Color(0.78f, 0.58f, 0.43f),
            new Color(0.47f, 0.32f, 0.22f),
        };

        /// <summary>Cheveux : noir, châtain, roux, blond, blanc, bleu nuit.</summary>
        public static readonly Color[] HairColors =
        {
            new Color(0.10f, 0.09f, 0.09f),
            new Color(0.36f, 0.22f, 0.13f),
            new Color(0.64f, 0.27f, 0.12f),
            new Color(0.88f, 0.74f, 0.45f),
            new Color(0.88f, 0.88f, 0.85f),
            new Color(0.20f, 0.27f, 0.52f),
        };

        /// <summary>Tenues : garance, indigo, mousse, ocre.</summary>
        public static readonly Color[] OutfitColors =
        {
            new Color(0.65f, 0.20f, 0.18f),
            new Color(0.22f, 0.33f, 0.62f),
            new Color(0.27f, 0.48f, 0.27f),
            new Color(0.80f, 0.60f, 0.22f),
        };

        /// <summary>Taille de la sphère des cheveux de la maquette, par coiffure : courte, mi-longue, volumineuse.</summary>
        private static readonly float[] HairScales = { 0.46f, 0.54f, 0.62f };

        public static Color Skin(int index) => SkinTones[Clamp(index, SkinTones.Length)];

        public static Color Hair(int index) => HairColors[Clamp(index, HairColors.Length)];

        public static Color Outfit(int index) => OutfitColors[Clamp(index, OutfitColors.Length)];

        public static float HairScale(int hair) => HairScales[Clamp(hair, HairScales.Length)];

        private static int Clamp(int index, int count) => Mathf.Clamp(index, 0, count - 1);
    }
}
