using UnityEngine;

namespace Peltedex.Client.Gameplay.Art
{
    // Additive screen shake sampled each frame. Intensity decays quadratically to nothing over
    // the stated duration. Deterministic noise, no Random.
    public static class CameraShake
    {
        static float _amplitude;
        static float _duration = 1f;
        static float _until;

        /// <summary>
        /// Zero or negative amplitude or duration is ignored. A shake replaces the current one only
        /// if it is at least as strong as what remains now, and it then restarts the full decay.
        /// </summary>
        public static void Add(float amplitude, float seconds, float now)
        {
            if (amplitude <= 0f || seconds <= 0f) return;
            // A large shake is never replaced by a smaller one.
            if (amplitude >= AmplitudeAt(now))
            {
                _amplitude = amplitude;
                _duration = seconds;
                _until = now + seconds;
            }
        }

        public static void Add(float amplitude, float seconds)
        {
            Add(amplitude, seconds, Time.unscaledTime);
        }

        public static float AmplitudeAt(float now)
        {
            // Fraction of the duration left, 1 at the start and 0 at the end; _duration is never
            // zero because Add rejects non-positive seconds.
            float t = (_until - now) / _duration;
            // Quadratic falloff: halfway through, 0.3 amplitude gives 0.3 × 0.5² = 0.075.
            return t <= 0f ? 0f : _amplitude * t * t;
        }

        public static bool IsActive(float now)
        {
            return _until > now;
        }

        public static void Reset()
        {
            // _duration is left as it is, so AmplitudeAt stays finite after a reset.
            _amplitude = 0f;
            _until = 0f;
        }

        // Two PerlinNoise channels, one axis each, in a small square.
        public static Vector2 Offset(float now)
        {
            float amplitude = AmplitudeAt(now);
            if (amplitude <= 0f) return Vector2.zero;
            // Noise in 0..1 is centred and doubled to -1..1, so each axis stays within ±amplitude.
            // The different rates and fixed coordinates keep x and y uncorrelated.
            float x = (Mathf.PerlinNoise(now * 38f, 0.37f) - 0.5f) * 2f * amplitude;
            float y = (Mathf.PerlinNoise(0.91f, now * 41f) - 0.5f) * 2f * amplitude;
            return new Vector2(x, y);
        }
    }
}
