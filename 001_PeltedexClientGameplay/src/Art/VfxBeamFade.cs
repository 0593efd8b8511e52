/*
 * Fades a LineRenderer beam over a set time: each frame its alpha drops linearly while its width
 * narrows, and once the time runs out the whole GameObject holding the line is destroyed.
 */
using UnityEngine;

namespace Peltedex.Client.Gameplay.Art
{
    /// <summary>
    /// Le faisceau s'efface en s'amincissant, pendant que les particules se
    /// consomment sur place. Un faisceau brutal n'a ni commencement ni fin.
    /// </summary>
    internal sealed class VfxBeamFade : MonoBehaviour
    {
        private LineRenderer _line;
        private Color _color;
        private float _width;
        private float _seconds;
        private float _clock;

        public static void Attach(LineRenderer line, Color color, float width, float seconds)
        {
            VfxBeamFade fade = line.gameObject.AddComponent<VfxBeamFade>();
            fade._line = line;
            fade._color = color;
            fade._width = width;
            // The 0.05 second floor keeps the divisor in Update from being zero or tiny.
            fade._seconds = Mathf.Max(0.05f, seconds);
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
            float fade = 1f - t;
            Color color = new Color(_color.r, _color.g, _color.b, _color.a * fade);
            _line.startColor = color;
            _line.endColor = color;
            // Width keeps 40% at the end; halfway, fade 0.5 gives 0.7 of the width.
            _line.widthMultiplier = _width * (0.4f + 0.6f * fade);
        }
    }
}
