using UnityEngine;

namespace Peltedex.Client.Gameplay
{
    /// <summary>
    /// The accent colour of a zone, blended from a gold base towards the zone's own colour.
    /// </summary>
    public static class ZoneAccent
    {
        public const float TopWidth = 3f;

        public static Color Of(Color region)
        {
            // 60 percent of the way from the gold base to the zone's colour, at 0.9 alpha.
            Color accent = Color.Lerp(new Color(0.886f, 0.745f, 0.471f, 1f), region, 0.6f);
            accent.a = 0.9f;
            return accent;
        }

        /// <summary>The accent for a node outside any zone.</summary>
        public static readonly Color Neutral = new Color(0.886f, 0.745f, 0.471f, 0.55f);
    }
}
