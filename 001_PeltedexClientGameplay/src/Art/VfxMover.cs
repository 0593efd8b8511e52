using System;
using UnityEngine;

namespace Peltedex.Client.Gameplay.Art
{
    /// <summary>
    /// Déplace la tête d'un projectile en décrivant l'arc balistique sur son
    /// temps d'envol calculé. L'arrivée est repérée ici, pas dans l'animation :
    /// elle se joue de toute façon et n'est plus niée à l'envoi.
    /// </summary>
    internal sealed class VfxMover : MonoBehaviour
    {
        private Vector3 _from;
        private Vector3 _to;
        private float _seconds;
        private float _arc;
        private float _clock;
        private Action _arrive;
        private float _lingerSeconds;

        public static VfxMover Launch(GameObject head, Vector3 from, Vector3 to, float seconds,
                                      float arc, float lingerSeconds, Action onArrive = null)
        {
            VfxMover mover = head.AddComponent<VfxMover>();
            mover._from = from;
            mover._to = to;
            // A floor of 0.03 seconds keeps the division by _seconds finite when a zero or
            // negative flight time is passed.
            mover._seconds = Mathf.Max(0.03f, seconds);
            mover._arc = arc;
            mover._lingerSeconds = lingerSeconds;
            mover._arrive = onArrive;
            head.transform.position = from;
            return mover;
        }

        private void Update()
        {
            _clock += Time.deltaTime;
            float t = Mathf.Clamp01(_clock / _seconds);
            Vector3 point = Vector3.Lerp(_from, _to, t);
            // The sine is zero at both ends, so the head starts at from and lands exactly on to,
            // peaking at _arc halfway; arc 2 gives +2 units at t = 0.5.
            point.y += Mathf.Sin(t * Mathf.PI) * _arc;
            transform.position = point;

            if (t < 1f) return;

            // À l'impact : la trace ne s'allonge plus, les particules attachées
            // à la tête sont effacées, et ce qui reste se consume.
            foreach (ParticleSystem system in GetComponentsInChildren<ParticleSystem>())
            {
                ParticleSystem.EmissionModule emission = system.emission;
                emission.enabled = false;
                // Only local-space particles move with the head, so they are cleared; world-space
                // ones keep their place and fade out during the linger.
                if (system.main.simulationSpace == ParticleSystemSimulationSpace.Local) system.Clear();
            }
            // The arrival callback runs before destruction is scheduled, so it can still read the
            // head's position.
            if (_arrive != null) _arrive();
            Destroy(gameObject, _lingerSeconds);
            // Disabling stops Update, so arrival fires once even though the object lives on for
            // _lingerSeconds.
            enabled = false;
        }
    }
}
