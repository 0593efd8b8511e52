using UnityEngine;

namespace Peltedex.Client.Gameplay
{
    /// <summary>
    /// Identité visuelle d'une falaise par biome : teinte du panneau et part de végétation.
    /// Valeurs d'ambiance propres au client — elles décident de la couleur qu'a une paroi,
    /// ce qui relève du rendu, pas de la règle partagée.
    /// </summary>
    public static class CliffLook
    {
        /// <summary>
        /// Biome keys are compared exactly and case-sensitively; unknown or null biomes get the
        /// default earthy tint.
        /// </summary>
        public static Color TintFor(string biome)
        {
            switch (biome)
            {
                case "neige":
                case "glace":
                    return new Color(0.80f, 0.86f, 0.95f);
                case "feu":
                case "braise":
                    return new Color(0.78f, 0.60f, 0.52f);
                case "sable":
                case "desert":
                    return new Color(0.92f, 0.80f, 0.60f);
                default:
                    return new Color(0.80f, 0.70f, 0.58f);
            }
        }

        /// <summary>Part de la surface du panneau que la mousse couvre.</summary>
        public static float MossFor(string biome)
        {
            // Ranges from 0 (no moss) to 1 (full cover); unknown biomes get none.
            switch (biome)
            {
                case "marais":
                    return 1f;
                case "ronces":
                    return 0.9f;
                case "terre":
                case "oasis":
                    return 0.7f;
                case "grotte":
                    return 0.5f;
                case "gres":
                    return 0.25f;
                default:
                    return 0f; // neige, glace, feu, braise, sable
            }
        }

        /// <summary>Intensité des lignes de strates qui marquent la base de la falaise.</summary>
        public static float StrataFor(string biome)
        {
            // Unknown biomes get the lightest strata, 0.3.
            switch (biome)
            {
                case "gres":
                case "basalte":
                case "grotte":
                    return 0.65f;
                case "marais":
                case "ronces":
                case "terre":
                case "oasis":
                    return 0.4f;
                default:
                    return 0.3f;
            }
        }
    }
}
