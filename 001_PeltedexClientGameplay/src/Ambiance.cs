using Peltedex.Client.Gameplay.Art;
using UnityEngine;

namespace Peltedex.Client.Gameplay {
    /// The shared ambiance's targets.
    ///
    /// A tuning surface and nothing else: every number the grade shader reads is
    /// chosen here, per region. The day-night clock folds one more tint over
    /// every region's look.
    public static class Ambiance {
        /// The knee every region shares.
        public const float CommonKnee = 0.74f;

        /// Each region's look; an unknown region keeps the base look.
        public static AmbianceLook For(string region) {
            AmbianceLook look = Base();
            // Region tags are matched case-sensitively; "" or null falls through to the base look.
            switch (region) {
                case "hameau":
                    // Tint components above 1 brighten that channel; they are multiplied into the
                    // image rather than clamped here.
                    look.Tint = new Color(1.03f, 0.98f, 0.90f);
                    look.Saturation = 1.02f;
                    look.Vignette = 0.30f;
                    break;
                case "prairie":
                    look.Tint = new Color(0.97f, 0.96f, 0.86f);
                    look.Exposure = 0.95f;
                    look.Saturation = 0.80f;
                    look.Contrast = 1.04f;
                    look.Vignette = 0.34f;
                    look.Haze = 0.22f;
                    look.HazeColor = new Color(0.72f, 0.78f, 0.80f);
                    break;
                case "sylve":
                    look.Tint = new Color(1.00f, 0.92f, 0.84f);
                    look.Saturation = 0.76f;
                    look.Contrast = 1.06f;
                    look.Vignette = 0.42f;
                    look.Haze = 0.18f;
                    look.HazeColor = new Color(0.46f, 0.36f, 0.32f);
                    break;
                case "marais":
                    look.Tint = new Color(0.88f, 0.98f, 0.98f);
                    look.Exposure = 0.93f;
                    look.Saturation = 0.78f;
                    look.Haze = 0.26f;
                    look.HazeColor = new Color(0.40f, 0.56f, 0.52f);
                    look.Vignette = 0.38f;
                    break;
                case "grotte":
                case "donjon":
                case "echos":
                    look.Tint = new Color(0.86f, 0.98f, 1.00f);
                    look.Exposure = 0.92f;
                    look.Contrast = 1.08f;
                    look.Vignette = 0.50f;
                    look.Haze = 0.10f;
                    look.HazeColor = new Color(0.10f, 0.20f, 0.26f);
                    break;
                case "braise":
                    look.Tint = new Color(1.06f, 0.92f, 0.82f);
                    look.Contrast = 1.08f;
                    look.Vignette = 0.45f;
                    look.Haze = 0.16f;
                    look.HazeColor = new Color(0.46f, 0.20f, 0.12f);
                    break;
                case "verriers":
                case "verrerie":
                    look.Tint = new Color(1.02f, 0.99f, 0.92f);
                    look.Saturation = 1.04f;
                    look.Vignette = 0.34f;
                    break;
                case "corail":
                case "brisants":
                    look.Tint = new Color(1.00f, 1.00f, 0.96f);
                    look.Saturation = 1.06f;
                    look.Haze = 0.18f;
                    look.HazeColor = new Color(0.62f, 0.78f, 0.86f);
                    break;
                case "orage":
                case "sanctuaire":
                    look.Tint = new Color(0.92f, 0.95f, 1.04f);
                    look.Contrast = 1.06f;
                    look.Vignette = 0.46f;
                    look.Haze = 0.20f;
                    look.HazeColor = new Color(0.26f, 0.30f, 0.46f);
                    break;
            }
            return look;
        }

        /// The shared knee, vignette and grain; every region starts here.
        public static AmbianceLook Base() {
            AmbianceLook look = AmbianceLook.Neutral;
            look.Knee = CommonKnee;
            look.Vignette = 0.28f;
            look.Grain = 0.012f;
            return look;
        }

        /// Reduced drops the grain and halves vignette and haze; Minimal drops all
        /// three. Tint, exposure, saturation, contrast and the knee always survive.
        public static AmbianceLook Scaled(AmbianceLook look, EffectsLevel level) {
            switch (level) {
                case EffectsLevel.Reduced:
                    look.Grain = 0f;
                    // Halving the values set in For, a vignette of 0.42 becomes 0.21.
                    look.Vignette *= 0.5f;
                    look.Haze *= 0.5f;
                    break;
                case EffectsLevel.Minimal:
                    look.Grain = 0f;
                    look.Vignette = 0f;
                    look.Haze = 0f;
                    break;
                default:
                    break;
            }
            return look;
        }

        /// The clock's tint for a time of day.
        ///
        /// Night before 05 and from 22; dawn warms and clears through 05–08, the
        /// middle of the day is pure daylight, and dusk passes through a sunset
        /// warmth back to night through 17–22.
        public static Color ClockTint(float hour) {
            // Hours wrap, so 25 is read as 1 and -1 as 23.
            hour = Mathf.Repeat(hour, 24f);
            Color day = Color.white;
            Color warm = new Color(1.06f, 0.97f, 0.88f);
            Color sunset = new Color(1.07f, 0.95f, 0.88f);
            Color night = new Color(0.88f, 0.92f, 1.00f);
            // Night holds from 22:00 up to 05:00, and both ends of dusk and dawn meet it without a
            // jump.
            if (hour < 5f || hour >= 22f) {
                return night;
            }
            if (hour < 8f) {
                // Each half of dawn lasts 1.5 h; at 5.75 the tint is halfway from night to warm.
                return hour < 6.5f
                    ? Color.Lerp(night, warm, (hour - 5f) / 1.5f)
                    : Color.Lerp(warm, day, (hour - 6.5f) / 1.5f);
            }
            if (hour < 17f) {
                return day;
            }
            // Each half of dusk lasts 2.5 h; at 18.25 the tint is halfway from day to sunset.
            return hour < 19.5f
                ? Color.Lerp(day, sunset, (hour - 17f) / 2.5f)
                : Color.Lerp(sunset, night, (hour - 19.5f) / 2.5f);
        }

        /// The look with the clock's colour folded in as one more factor on the
        /// tint, so the grade shader's cost does not move.
        public static AmbianceLook WithClock(AmbianceLook look, float hour) {
            Color clock = ClockTint(hour);
            look.Tint = new Color(
                look.Tint.r * clock.r, look.Tint.g * clock.g, look.Tint.b * clock.b, 1f);
            return look;
        }

        /// Each region's drifting motes; the overworld and unknown regions have none.
        public static MoteKind MotesOf(string region) {
            switch (region) {
                case "hameau":
                case "verriers":
                case "verrerie":
                    return MoteKind.Dust;
                case "prairie":
                    return MoteKind.Pollen;
                case "sylve":
                    return MoteKind.Ash;
                case "marais":
                    return MoteKind.Fireflies;
                case "braise":
                    return MoteKind.Embers;
                case "corail":
                case "brisants":
                case "orage":
                case "sanctuaire":
                    return MoteKind.Spray;
                case "grotte":
                case "donjon":
                case "echos":
                    return MoteKind.Spores;
                default:
                    return MoteKind.None;
            }
        }

        /// Reduced thins the drift, Minimal drops it.
        public static int MoteCapOf(EffectsLevel level) {
            switch (level) {
                case EffectsLevel.Reduced:
                    // These are the mote counts at each level: 28 full, 12 reduced, none at
                    // minimal.
                    return 12;
                case EffectsLevel.Minimal:
                    return 0;
                default:
                    return 28;
            }
        }
    }
}
