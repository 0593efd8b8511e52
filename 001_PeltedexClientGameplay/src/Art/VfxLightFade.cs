using UnityEngine;

namespace Peltedex.Client.Gameplay.Art
{
    /// <summary>
    /// L'intensité d'une lumière d'effet : vive à la naissance, elle retombe
    /// en tombant. Une lumière additionnelle qui ne faiblit jamais éclaire des
    /// murs loin du sort, longtemps après qu'il s'est dissipé.
    /// </summary>
    internal sealed class VfxLightFade : MonoBehaviour
    {
        private Light _light;
        private float _start;
        private float _seconds;
        private float _clock;

        /// <summary>Les lumières d'effets encore vivantes.</summary>
        public static int Live { get; private set; }

        public static void ResetLive()
        {
            Live = 0;
        }

        private void OnEnable()
        {
            // Live counts enabled faders; OnDisable also runs on destroy, so each fade adds one
            // and removes one.
            Live++;
        }

        private void OnDisable()
        {
            // Clamped at zero so a ResetLive while lights are still enabled cannot drive the count
            // negative.
            Live = Mathf.Max(0, Live - 1);
        }

        public static void Attach(Light light, float seconds)
        {
            VfxLightFade fade = light.gameObject.AddComponent<VfxLightFade>();
            fade._light = light;
            fade._start = light.intensity;
            fade._seconds = Mathf.Max(0.05f, seconds);
        }

        private void Update()
        {
            _clock += Time.deltaTime;
            float t = _clock / _seconds;
            if (t >= 1f)
            {
                // Destroys the whole light object, not only this component.
                Destroy(gameObject);
                return;
            }
            // Quadratic falloff: the light stays bright early and drops fast at the end; at t =
            // 0.5 it is still 75% of start.
            _light.intensity = _start * (1f - t * t);
        }
    }
}
