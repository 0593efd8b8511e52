using UnityEngine;

namespace Peltedex.Client.Gameplay.Art
{
    /// <summary>
    /// Un vêtement qui suit le mouvement avec retard : il penche selon la vitesse, dans ses bornes,
    /// et ne calcule rien quand il n’est pas visible.
    /// </summary>
    public sealed class GarmentSway : MonoBehaviour
    {
        public const float MaxDegrees = 24f;
        public const float Follow = 7f;
        public const float TeleportSpeed = 25f;     // au-delà, c’est un saut de position, pas un pas

        public float Strength = 1f;

        private Quaternion _rest;
        /// <summary>
        /// Position of the previous frame; the per-frame displacement is measured from it, so it is
        /// refreshed even while hidden.
        /// </summary>
        private Vector3 _last;
        private Vector3 _velocity;
        private float _angleX;
        private float _angleZ;
        private Renderer _renderer;

        private void Start()
        {
            _rest = transform.localRotation;
            _last = transform.position;
            _renderer = GetComponent<Renderer>();
        }

        /// <summary>Vitesse lissée ; un déplacement trop rapide remet la vitesse à zéro.</summary>
        public static Vector3 Smooth(Vector3 previous, Vector3 moved, float dt)
        {
            Vector3 velocity = moved / dt;
            // Above 25 m/s the move is treated as a jump, and the smoothed velocity restarts from
            // rest so the garment doesn't fling.
            if (velocity.magnitude > TeleportSpeed) return Vector3.zero;
            // Frame-rate independent smoothing: at dt = 0.016 the blend is about 1 - e^-0.24 ≈
            // 0.21 of the new velocity.
            return Vector3.Lerp(previous, velocity, 1f - Mathf.Exp(-15f * dt));
        }

        private void LateUpdate()
        {
            // The floor keeps the division in Smooth finite when a frame reports zero delta time.
            float dt = Mathf.Max(Time.deltaTime, 0.0001f);
            Vector3 position = transform.position;
            Vector3 moved = position - _last;
            // Updated before the visibility check, so becoming visible again doesn't read as one
            // huge displacement.
            _last = position;
            if (_renderer != null && !_renderer.isVisible)
            {
                // Hidden garments drop their velocity, so they come back from rest instead of
                // stale motion.
                _velocity = Vector3.zero;
                return;
            }
            _velocity = Smooth(_velocity, moved, dt);
            // The velocity is brought into the parent's space so the lean follows the body's
            // facing, not world axes.
            Vector3 local = transform.parent != null ? transform.parent.InverseTransformDirection(_velocity) : _velocity;
            float targetX = Target(local.z);
            // Sideways motion is negated so the garment tilts away from the direction of travel
            // about Z.
            float targetZ = Target(-local.x);
            // Follow = 7 gives a blend of about 0.11 per frame at 60 fps; the lean catches up over
            // a fraction of a second.
            float blend = 1f - Mathf.Exp(-Follow * dt);
            _angleX = Mathf.Lerp(_angleX, targetX, blend);
            _angleZ = Mathf.Lerp(_angleZ, targetZ, blend);
            // The lean is composed on the rest rotation captured in Start, so the angles never
            // accumulate.
            transform.localRotation = _rest * Quaternion.Euler(_angleX, 0f, _angleZ);
        }

        private float Target(float speed) => AngleFor(speed, Strength);

        /// <summary>L’angle visé pour une vitesse, borné à ± <see cref="MaxDegrees"/>.</summary>
        public static float AngleFor(float speed, float strength) =>
            Mathf.Clamp(speed * 6f * strength, -MaxDegrees, MaxDegrees);
    }

    /// <summary>Une couche de pose : un os, un axe, une amplitude, et l’animation qui la déclenche.</summary>
    [System.Serializable]
    public sealed class PoseLayer
    {
        public string bone;
        public float degrees;
        public string anim = "Idle";
        public string axis = "right";
        public float hz = 0.25f;
        public float rise = 0.12f;
        public float hold = 0.2f;
        public float fall = 0.2f;
    }

    /// <summary>
    /// Animation de classe. Des rotations s’ajoutent après l’Animator sur des os choisis : une onde
    /// au repos, et une enveloppe brève sur attaque, incantation, coup reçu ou victoire.
    /// </summary>
    [DefaultExecutionOrder(-50)]
    public sealed class ClassPose : MonoBehaviour
    {
        /// <summary>
        /// Layer anim names are matched as strings against ActorAnim.ToString() in Trigger, so the
        /// spelling must agree.
        /// </summary>
        public static readonly string[] Anims = { "Idle", "Attack", "Cast", "Hit", "Victory" };

        public static bool IsKnownAnim(string name) => System.Array.IndexOf(Anims, name) >= 0;

        /// <summary>
        /// Started at -999 keeps one-shot layers at rest until the first trigger.
        /// </summary>
        private sealed class Slot { public PoseLayer Layer; public Transform Bone; public float Phase; public float Started = -999f; }
        /// <summary>
        /// One entry per bone, holding the rotation written last frame, so that several layers on
        /// the same bone add up once.
        /// </summary>
        private sealed class Written { public Transform Bone; public Quaternion Rotation; public bool Valid; }

        private Animator _animator;
        private Slot[] _slots;
        private Written[] _written;
        private bool _dead;

        public static Vector3? AxisOf(string name)
        {
            switch (name) { case "right": return Vector3.right; case "up": return Vector3.up; case "forward": return Vector3.forward; default: return null; }
        }

        /// <summary>
        /// Enveloppe unitaire d’une pose ponctuelle — attaque, incantation, victoire.
        /// Monte de 0 à 1 sur <paramref name="rise"/>, tient <paramref name="hold"/> à 1, puis redescend
        /// sur <paramref name="fall"/>. Doux aux deux bouts : l’os ne claque pas.
        /// </summary>
        public static float Envelope(float elapsed, float rise, float hold, float fall)
        {
            // Zero or negative elapsed gives zero, which also covers a layer that has not started.
            if (elapsed <= 0f) return 0f;
            // Rise and fall are floored at 0.01 s so the divisions below never hit zero.
            rise = Mathf.Max(0.01f, rise);
            fall = Mathf.Max(0.01f, fall);
            if (elapsed < rise) return Smooth(elapsed / rise);
            if (elapsed < rise + hold) return 1f;
            float back = (elapsed - rise - hold) / fall;
            // Example: rise 0.12, hold 0.2, fall 0.2, elapsed 0.42 gives back = 0.5, so the value
            // is 0.5.
            return back >= 1f ? 0f : 1f - Smooth(back);
        }

        /// <summary>
        /// Smoothstep: zero slope at t = 0 and at t = 1.
        /// </summary>
        private static float Smooth(float t) => t * t * (3f - 2f * t);

        /// <summary>Onde de repos, oscillation entre -degrees et +degrees.</summary>
        public static float Wave(float time, float degrees, float hz, float phase) =>
            degrees * Mathf.Sin(time * hz * Mathf.PI * 2f + phase);

        public void Init(Animator animator, PoseLayer[] layers)
        {
            _animator = animator;
            var slots = new System.Collections.Generic.List<Slot>();
            var written = new System.Collections.Generic.List<Written>();
            if (layers != null)
                foreach (var layer in layers)
                {
                    // Layers with an unknown anim name or axis are skipped silently.
                    if (layer == null || !IsKnownAnim(layer.anim) || AxisOf(layer.axis) == null) continue;
                    Transform bone = animator != null ? animator.GetBoneTransform(ClassGarments.BoneOf(layer.bone)) : null;
                    if (bone == null) continue;
                    // A random phase per layer keeps several actors from swaying in step.
                    slots.Add(new Slot { Layer = layer, Bone = bone, Phase = UnityEngine.Random.value * Mathf.PI * 2f });
                    if (written.Find(w => w.Bone == bone) == null) written.Add(new Written { Bone = bone });
                }
            _slots = slots.ToArray();
            _written = written.ToArray();
            // The component stays off unless at least one bone resolved and the Animator has a
            // controller to drive it.
            enabled = _slots.Length > 0 && animator != null && animator.runtimeAnimatorController != null;
        }

        /// <summary>Attaque, incantation, victoire. La mort coupe : le gisant ne bouge plus.</summary>
        public void Trigger(ActorAnim anim)
        {
            // Die latches: after it, LateUpdate returns at once for the rest of this component's
            // life.
            if (anim == ActorAnim.Die) { _dead = true; return; }
            if (_slots == null) return;
            string name = anim.ToString();
            foreach (var slot in _slots)
                if (slot.Layer.anim == name) slot.Started = Time.time;
        }

        private void LateUpdate()
        {
            if (_dead || _slots == null || _animator == null || !_animator.enabled) return;
            // Only the body's yaw is kept, so axes turn with the character's heading but ignore
            // pitch and roll.
            Quaternion yaw = Quaternion.Euler(0f, transform.eulerAngles.y, 0f);
            foreach (var w in _written)
            {
                // L’os n’a pas bougé depuis la dernière écriture : l’Animator ne l’a pas réécrit,
                // on n’ajoute pas le delta une seconde fois.
                if (w.Valid && Quaternion.Angle(w.Bone.rotation, w.Rotation) < 0.001f) continue;
                Quaternion delta = Quaternion.identity;
                foreach (var slot in _slots)
                {
                    if (slot.Bone != w.Bone) continue;
                    float degrees = slot.Layer.anim == "Idle"
                        ? Wave(Time.time, slot.Layer.degrees, slot.Layer.hz, slot.Phase)
                        : slot.Layer.degrees * Envelope(Time.time - slot.Started, slot.Layer.rise, slot.Layer.hold, slot.Layer.fall);
                    // Near-zero contributions are skipped so an idle envelope adds no rotation.
                    if (Mathf.Abs(degrees) <= 0.001f) continue;
                    delta = Quaternion.AngleAxis(degrees, yaw * AxisOf(slot.Layer.axis).Value) * delta;
                }
                // The delta is applied in world space on top of the Animator's pose for this
                // frame.
                w.Bone.rotation = delta * w.Bone.rotation;
                w.Rotation = w.Bone.rotation;
                w.Valid = Quaternion.Angle(delta, Quaternion.identity) > 0.001f;
            }
        }
    }
}
