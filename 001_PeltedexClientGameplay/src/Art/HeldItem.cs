using UnityEngine;
namespace Peltedex.Client.Gameplay.Art {
    /// <summary>
    /// Outil porté, qui suit la main du personnage avec un léger balancement.
    ///
    /// L'outil se place sur la main, orienté selon le cap du corps ; son inclinaison
    /// suit la vitesse lissée de la main, exprimée dans le repère du corps.
    /// (L'ordre entre les scripts est imposé par <c>[DefaultExecutionOrder]</c>.)
    /// </summary>
    [DefaultExecutionOrder(100)]
    public sealed class HeldItem : MonoBehaviour {
        /// <summary>L'accroche qui suit le corps.</summary>
        public Transform Hand;
        /// <summary>Le corps, dont l'eulerAngles.y donne le cap : le mouvement de la main
        /// est lu dans ce repère et non dans celui du monde.</summary>
        public Transform Facing;
        public Vector3 Offset;
        public Vector3 Euler;
        public float Sway;

        private Vector3 _last;
        private Vector3 _velocity;
        private float _angleX;
        private float _angleZ;

        /// <summary>La rotation du corps autour de l'axe vertical (yaw).</summary>
        public static Quaternion FacingOf(Transform model) {
            return Quaternion.Euler(0f, model != null ? model.eulerAngles.y : 0f, 0f);
        }

        /// <summary>Colle l'outil sans inertie, par exemple à l'apparition, où il n'y a
        /// pas d'instant précédent à comparer.</summary>
        public void Snap() {
            if (Hand == null) return;
            _last = Hand.position;
            Place(0f, 0f);
        }

        private void Place(float angleX, float angleZ) {
            var orientation = FacingOf(Facing) * Quaternion.Euler(angleX, 0f, angleZ);
            // The offset is turned with the body's heading and the tilt, so the tool stays on the
            // same side of the hand.
            transform.SetPositionAndRotation(Hand.position + orientation * Offset, orientation * Quaternion.Euler(Euler));
        }

        private void LateUpdate() {
            if (Hand == null) return; // pas de main, pas d'outil
            // The floor on dt guards the exponential weight and smoothing against a zero delta on
            // a paused frame.
            float dt = Mathf.Max(Time.deltaTime, 1e-4f);
            // A per-frame displacement, not divided by dt, so the sway depends on frame rate.
            var moved = Hand.position - _last;
            // _last is updated even when sway is off, so turning sway on later does not start with
            // a jump.
            _last = Hand.position;
            if (Sway <= 0f) { // sans balancement : collé à la main
                Place(0f, 0f);
                return;
            }

            _velocity = GarmentSway.Smooth(_velocity, moved, dt);
            // Velocity moves into the body's frame: forward motion (z) tilts around X, and
            // sideways motion tilts around Z with its sign flipped.
            var local = Quaternion.Inverse(FacingOf(Facing)) * _velocity;
            // A frame-rate-independent blend factor. Example: at 60 fps, dt = 1/60 gives about
            // 0.11 per frame.
            float weight = 1f - Mathf.Exp(-7f * dt);
            _angleX = Mathf.Lerp(_angleX, GarmentSway.AngleFor(local.z, Sway), weight);
            _angleZ = Mathf.Lerp(_angleZ, GarmentSway.AngleFor(-local.x, Sway), weight);
            Place(_angleX, _angleZ);
        }
    }

}
