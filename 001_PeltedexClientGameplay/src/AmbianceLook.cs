/*
 * Holds one complete set of grade values as a plain value struct, so assigning or passing a look
 * copies every field and never shares it. Neutral builds a new instance on each read, and Lerp
 * blends two looks field by field so the caller can ease from one look to another.
 */
using UnityEngine;

namespace Peltedex.Client.Gameplay {
    /// The values the grade shader reads for one frame.
    public struct AmbianceLook {
        public Color Tint;
        public float Exposure;
        public float Knee;
        public float Saturation;
        public float Contrast;
        public float Haze;
        public Color HazeColor;
        public float Vignette;
        public float Grain;

        /// A look that leaves the frame as it is.
        public static AmbianceLook Neutral => new AmbianceLook {
            Tint = Color.white,
            Exposure = 1f,
            Knee = 1f,
            Saturation = 1f,
            Contrast = 1f,
            Haze = 0f,
            HazeColor = new Color(0.30f, 0.36f, 0.52f),
            Vignette = 0f,
            Grain = 0f
        };

        /// Every value blended from a to b; t is clamped to 0..1.
        public static AmbianceLook Lerp(AmbianceLook a, AmbianceLook b, float t) {
            t = Mathf.Clamp01(t);
            // Each field is interpolated on its own, so at t = 0.5 an Exposure of 0.9 and 1.1
            // gives 1.0, and every colour channel of Tint and HazeColor is averaged the same way.
            return new AmbianceLook {
                Tint = Color.Lerp(a.Tint, b.Tint, t),
                Exposure = Mathf.Lerp(a.Exposure, b.Exposure, t),
                Knee = Mathf.Lerp(a.Knee, b.Knee, t),
                Saturation = Mathf.Lerp(a.Saturation, b.Saturation, t),
                Contrast = Mathf.Lerp(a.Contrast, b.Contrast, t),
                Haze = Mathf.Lerp(a.Haze, b.Haze, t),
                HazeColor = Color.Lerp(a.HazeColor, b.HazeColor, t),
                Vignette = Mathf.Lerp(a.Vignette, b.Vignette, t),
                Grain = Mathf.Lerp(a.Grain, b.Grain, t)
            };
        }
    }
}
