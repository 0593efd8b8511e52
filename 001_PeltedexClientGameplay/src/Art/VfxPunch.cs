using UnityEngine;

namespace Peltedex.Client.Gameplay.Art
{
    /// <summary>
    /// Le choc du choix : le persos se contracte (s'écrase en hauteur,
    /// s'élargit de côté) puis revient. C'est la micro-animation du
    /// « il a fait un truc du type », sans nouvelle pose — et sans nouvelle
    /// image.
    /// </summary>
    internal sealed class VfxPunch : MonoBehaviour
    {
        private Vector3 _rest;
        private float _strength;
        private float _seconds;
        private float _clock;

        /// <summary>Joue un choc sur le corps.</summary>
        public static void Apply(Transform target, float strength, float seconds)
        {
            if (target == null) return;
            // Only one punch lives per target, so stacked hits never capture an already squashed
            // scale as the rest scale.
            VfxPunch existing = target.GetComponent<VfxPunch>();
            if (existing != null)
            {
                // Un nouveau choc prend le pas : on repart de zéro.
                existing._clock = 0f;
                // The stronger of the two strengths wins, so a weak hit never softens a strong
                // squash in progress.
                existing._strength = Mathf.Max(existing._strength, strength);
                return;
            }
            VfxPunch punch = target.gameObject.AddComponent<VfxPunch>();
            punch._rest = target.localScale;
            punch._strength = strength;
            punch._seconds = Mathf.Max(0.05f, seconds);
        }

        /// <summary>
        /// LateUpdate runs after animation, so the squash is applied on top of the animated scale.
        /// </summary>
        private void LateUpdate()
        {
            _clock += Time.deltaTime;
            float t = _clock / _seconds;
            if (t >= 1f)
            {
                transform.localScale = _rest;
                Destroy(this);
                return;
            }
            // Une seule oscillation, amortie.
            float wave = Mathf.Sin(t * Mathf.PI) * (1f - t);
            transform.localScale = new Vector3(
                _rest.x * (1f + _strength * 0.6f * wave),
                _rest.y * (1f - _strength * 1.0f * wave),
                _rest.z * (1f + _strength * 0.6f * wave));
        }

        private void OnDestroy()
        {
            // Restores the rest scale when removed early; a zero rest scale marks a component not
            // set up by Apply.
            if (transform != null && _rest != Vector3.zero) transform.localScale = _rest;
        }
    }
}
