using UnityEngine;

namespace Peltedex.Client.Gameplay.Art
{
    /// <summary>
    /// Le cadrage d'un portrait en buste : si le buste est mal cadré, tout le panneau est moche.
    ///
    /// Ce cadrage prend une convention FIXE : pour un corps humanoïde, le buste est le HAUT de
    /// son encombrement. Pour les autres, tout l'organisme reste visible.
    /// </summary>
    public static class PortraitFraming
    {
        /// <summary>Part de la hauteur d'un corps humanoïde gardée pour le buste.</summary>
        public const float HumanoidShare = 0.34f;

        /// <summary>Marge verticale autour du cadre (1 = le cadre colle au buste).</summary>
        public const float Margin = 1.1f;

        /// <summary>
        /// Calcule le cadrage ORTHOGRAPHIQUE d'un portrait à partir de l'encombrement d'un modèle
        /// (la caméra est posée dans le même repère) : le centre vertical du cadre et sa
        /// demi-hauteur.
        /// </summary>
        public static void Compute(Vector3 boundsCenter, Vector3 boundsSize, bool humanoid,
            out float centerY, out float halfHeight)
        {
            // The 0.01 floor keeps a flat or empty bounds from giving a zero-height frame.
            float height = Mathf.Max(0.01f, boundsSize.y);
            if (humanoid)
            {
                // The bust is the top 34% of the body: for a body 1.8 tall centred at 0.9, top =
                // 1.8, share = 0.612, centerY ≈ 1.494 and halfHeight ≈ 0.337.
                float share = height * HumanoidShare;
                float top = boundsCenter.y + height * 0.5f;
                centerY = top - share * 0.5f;
                // The 0.05 floor stops the orthographic size from collapsing to an unusable zoom.
                halfHeight = Mathf.Max(0.05f, share * 0.5f * Margin);
            }
            else
            {
                // Non-humanoids are framed on their largest dimension so a wide or long creature
                // is not cropped sideways, with the centre raised slightly by 6% of the height.
                float extent = Mathf.Max(height, boundsSize.x, boundsSize.z);
                centerY = boundsCenter.y + height * 0.06f;
                halfHeight = Mathf.Max(0.05f, extent * 0.5f * Margin);
            }
        }

        /// <summary>Vrai quand la clé de modèle est un corps humanoïde (joueur ou PNJ).</summary>
        public static bool IsHumanoid(string modelKey)
        {
            // Only the "chr_" and "npc_" prefixes count, matched case-sensitively; null or empty
            // is never humanoid.
            return !string.IsNullOrEmpty(modelKey)
                && (modelKey.StartsWith("chr_", System.StringComparison.Ordinal)
                    || modelKey.StartsWith("npc_", System.StringComparison.Ordinal));
        }
    }
}
