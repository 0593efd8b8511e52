/*
 * Draws a short-lived lightning bolt between two points as two LineRenderers that share one jagged
 * path: a wide halo and a thin core. Spawn builds the host under a parent, stores the settings,
 * creates both lines and calls Flicker once, so the bolt has points before its first Update.
 * Update then re-jags the path at most every 0.05 seconds with a new seed, fades alpha and width,
 * and destroys the host once the time runs out.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Peltedex.Client.Gameplay.Art
{
    /// <summary>
    /// L'éclair : un trait coudé qui papillote un instant.
    /// Un halo large exagère le trait pour faire lumière.
    /// </summary>
    internal sealed class VfxLightning : MonoBehaviour
    {
        private LineRenderer _halo;
        private LineRenderer _core;
        private Vector3 _a;
        private Vector3 _b;
        private int _segments;
        private float _jitter;
        private float _seconds;
        private float _clock;
        private float _nextFlicker;
        private int _seed;
        private Color _haloColor;
        private Color _coreColor;
        private float _width;

        public static void Spawn(Transform parent, Vector3 a, Vector3 b,
                                 Color halo, Color core, float width, float seconds,
                                 int segments, float jitter)
        {
            if (parent == null) return;
            GameObject host = new GameObject("Éclair");
            host.transform.SetParent(parent, false);
            VfxLightning lightning = host.AddComponent<VfxLightning>();
            lightning._a = a;
            lightning._b = b;
            // The segment count passed to LightningPoints is raised to at least three.
            lightning._segments = Mathf.Max(3, segments);
            lightning._jitter = jitter;
            lightning._seconds = Mathf.Max(0.05f, seconds);
            lightning._haloColor = halo;
            lightning._coreColor = core;
            lightning._width = width;
            // The seed comes from the endpoints; for example, a.x + b.z = 1 gives 977.
            lightning._seed = Mathf.RoundToInt((a.x + b.z) * 977f);
            lightning._halo = lightning.Line("Halo", 1.9f);
            lightning._core = lightning.Line("Cœur", 2.2f);
            lightning.Flicker();
        }

        private LineRenderer Line(string name, float intensity)
        {
            GameObject host = new GameObject(name);
            host.transform.SetParent(transform, false);
            LineRenderer line = host.AddComponent<LineRenderer>();
            // World space: the points from LightningPoints are placed as given, whatever the
            // host's transform.
            line.useWorldSpace = true;
            line.numCapVertices = 4;
            line.textureMode = LineTextureMode.Stretch;
            line.sharedMaterial = VfxParticles.MaterialOf(VfxTex.Beam, true, intensity);
            // L'éclair est une mince ligne de lumière, sans ombre.
            line.shadowCastingMode = ShadowCastingMode.Off;
            line.receiveShadows = false;
            return line;
        }

        /// <summary>Une nouvelle brisure : l'éclair vibre sur place, il ne glisse pas.</summary>
        private void Flicker()
        {
            // Bumping the seed hands LightningPoints a new seed each flicker, so the path can
            // change while the endpoints stay fixed.
            _seed++;
            List<Vector3> points = VfxParticles.LightningPoints(_a, _b, _segments, _jitter, _seed);
            // Both lines get the same points, so the core stays on the halo's path.
            _halo.positionCount = points.Count;
            _core.positionCount = points.Count;
            for (int i = 0; i < points.Count; i++)
            {
                _halo.SetPosition(i, points[i]);
                _core.SetPosition(i, points[i]);
            }
        }

        private void Update()
        {
            _clock += Time.deltaTime;
            float t = _clock / _seconds;
            if (t >= 1f)
            {
                Destroy(gameObject);
                return;
            }
            if (_clock >= _nextFlicker)
            {
                // _nextFlicker starts at zero, so the first Update flickers at once; after that,
                // at most once per frame and every 0.05 seconds.
                _nextFlicker = _clock + 0.05f;
                Flicker();
            }
            // The quadratic fade stays bright longer than a linear one: at t = 0.5 alpha is still
            // 0.75.
            float fade = 1f - t * t;
            _halo.startColor = _halo.endColor = new Color(_haloColor.r, _haloColor.g, _haloColor.b, _haloColor.a * fade);
            _core.startColor = _core.endColor = new Color(_coreColor.r, _coreColor.g, _coreColor.b, _coreColor.a * fade);
            // Both widths fall to half by the end; with width 0.1 the halo starts at 0.24 and the
            // core at 0.09, so the halo stays wider.
            _halo.widthMultiplier = _width * 2.4f * (0.5f + 0.5f * fade);
            _core.widthMultiplier = _width * 0.9f * (0.5f + 0.5f * fade);
        }
    }
}
