using UnityEngine;

namespace Peltedex.Client.Gameplay.Art
{
    // Hit-stop and camera shake for a landed blow, scaled by the blow's weight: a critical
    // stops longer and shakes harder.
    public static class GameFeel
    {
        public static float HitStopSeconds(string weight, bool critical)
        {
            // A critical ignores the weight.
            if (critical) return 0.12f;
            switch (weight)
            {
                case "R": return 0.06f;
                case "L":
                case "U": return 0.09f;
                default: return 0.075f;
            }
        }

        public static float ShakeAmplitude(string weight, bool critical)
        {
            float amplitude;
            switch (weight)
            {
                case "L": amplitude = 0.07f; break;
                case "U": amplitude = 0.16f; break;
                case "S": amplitude = 0.025f; break;
                default: amplitude = 0f; break;
            }
            // A critical raises the amplitude by 1.6 but never below 0.04, so a weight with no
            // shake (amplitude 0) still shakes 0.04 on a critical; "U" critical gives 0.256.
            return critical ? Mathf.Max(amplitude * 1.6f, 0.04f) : amplitude;
        }

        // Slows both actors, not to zero, for the given time, then restores their speed. Respects
        // the preference and is safe with either actor missing.
        public static void HitStop(ActorAnimator a, ActorAnimator b, float seconds)
        {
            if (!EffectsQuality.Feel || seconds <= 0f) return;
            // Near zero rather than zero, so the animation keeps advancing a little during the
            // stop.
            a?.SetSpeed(0.04f);
            b?.SetSpeed(0.04f);
            VfxRunner.After(seconds, () =>
            {
                // Both actors return to normal speed 1, not to any speed they had before.
                if (a != null) a.SetSpeed(1f);
                if (b != null) b.SetSpeed(1f);
            });
        }

        public static void Shake(float amplitude, float seconds)
        {
            // Skipped entirely when the feel preference is off, so no shake state is recorded.
            if (EffectsQuality.Feel) CameraShake.Add(amplitude, seconds);
        }
    }
}
