using UnityEngine;

namespace Peltedex.Client.Gameplay.Art
{
    /// <summary>
    /// Fait vivre une apparence : marche, gestes et mort.
    ///
    /// Si le modèle porte un <see cref="Animator"/> doté d'un contrôleur, ce sont de vraies
    /// animations qui jouent, par les paramètres que le contrôleur connaît. Sinon, parce que le
    /// modèle n'est pas encore rigué ou n'a pas de contrôleur, une animation procédurale prend le
    /// relais sur tout ce qui peut bouger sans déformer l'humain : position, inclinaison, hauteur.
    /// La marche fait sautiller le corps au lieu de le laisser glisser sur le sol.
    /// </summary>
    public sealed class ActorAnimator : MonoBehaviour
    {
        public const string MovingParameter = "Moving";

        private Animator _animator;
        private System.Collections.Generic.HashSet<string> _parameters;
        private Vector3 _basePosition;
        private Quaternion _baseRotation;
        private bool _moving;
        private bool _dead;
        private ActorAnim _oneShot;
        private float _oneShotTime;    // secondes réelles écoulées dans le geste en cours
        private float _speed = 1f;     // facteur de vitesse des animations
        private float _walkClock;
        private ClassPose _pose;

        /// <summary>Fixe le facteur de vitesse des animations, borné entre 0 et 4, et le transmet à
        /// l'animateur s'il y en a un.</summary>
        public void SetSpeed(float speed)
        {
            // The speed is clamped to 0-4. Zero freezes both the procedural motion and the
            // Animator.
            _speed = Mathf.Clamp(speed, 0f, 4f);
            if (_animator != null) _animator.speed = _speed;
        }

        /// <summary>
        /// An Animator without a controller counts as "no animator", so the procedural fallback
        /// runs instead.
        /// </summary>
        public bool UsesAnimator => _animator != null && _parameters != null;

        public static ActorAnimator Attach(GameObject model)
        {
            ActorAnimator actor = model.AddComponent<ActorAnimator>();
            // The rest pose is captured here. LateUpdate rebuilds position and rotation from it
            // every frame, so procedural offsets never build up.
            actor._basePosition = model.transform.localPosition;
            actor._baseRotation = model.transform.localRotation;
            actor._animator = model.GetComponentInChildren<Animator>();
            actor._pose = model.GetComponent<ClassPose>();
            if (actor._animator != null && actor._animator.runtimeAnimatorController != null)
            {
                // Parameter names are cached once. A trigger or bool is only set if the controller
                // declares it, which avoids Animator warnings about unknown parameters.
                actor._parameters = new System.Collections.Generic.HashSet<string>();
                foreach (AnimatorControllerParameter parameter in actor._animator.parameters)
                    actor._parameters.Add(parameter.name);
            }

            return actor;
        }

        /// <summary>Image de l'état du serveur. Sans effet sur un mort : il ne bouge plus.</summary>
        public void SetMoving(bool moving)
        {
            // Death is final for this component. Nothing clears _dead.
            if (_dead || _moving == moving) return;
            _moving = moving;
            if (UsesAnimator && _parameters.Contains(MovingParameter))
                _animator.SetBool(MovingParameter, moving);
        }

        /// <summary>Un geste du serveur. Sans effet sur un mort.</summary>
        public void Play(ActorAnim anim)
        {
            // Walk comes only through SetMoving, and Idle means no gesture.
            if (_dead || anim == ActorAnim.Idle || anim == ActorAnim.Walk) return;
            if (anim == ActorAnim.Die) _dead = true;
            if (_pose != null) _pose.Trigger(anim);

            if (UsesAnimator)
            {
                // The enum name is the trigger name. Renaming an ActorAnim value breaks the
                // controllers that use it.
                string state = anim.ToString();
                if (_parameters.Contains(state)) _animator.SetTrigger(state);
            }
            else
            {
                _oneShot = anim;
                _oneShotTime = 0f;
            }
        }

        private void LateUpdate()
        {
            if (UsesAnimator) return;

            Transform self = transform;
            Vector3 position = _basePosition;
            Quaternion rotation = _baseRotation;

            // The walk clock resets whenever movement stops. At speed 1 the hop repeats every π/10
            // ≈ 0.31 s and reaches 0.08 at its peak.
            _walkClock = _moving ? _walkClock + Time.deltaTime * _speed : 0f;
            if (_moving) position.y += Mathf.Abs(Mathf.Sin(_walkClock * 10f)) * 0.08f;

            if (_oneShot != ActorAnim.Idle)
            {
                _oneShotTime += Time.deltaTime * _speed;
                Procedural(_oneShot, _oneShotTime, ref position, ref rotation);
                // Die never returns to Idle, so the last frame of the fall (85°, -0.25) is held
                // for good. Other gestures end on Idle, which Procedural leaves untouched.
                if (_oneShot != ActorAnim.Die && _oneShotTime > OneShotLength(_oneShot))
                    _oneShot = ActorAnim.Idle;
            }

            self.localPosition = position;
            self.localRotation = rotation;
        }

        public static float OneShotLength(ActorAnim anim)
        {
            switch (anim)
            {
                case ActorAnim.Attack: return 0.35f;
                case ActorAnim.Cast: return 0.5f;
                case ActorAnim.Hit: return 0.25f;
                case ActorAnim.Die: return 0.5f;
                case ActorAnim.Victory: return 0.9f;
                default: return 0f;
            }
        }

        private void Procedural(ActorAnim anim, float time, ref Vector3 position, ref Quaternion rotation)
        {
            // The 0.01 floor avoids dividing by zero for gestures of length 0. The ratio is
            // clamped at 1, so a gesture that runs late holds its end pose.
            float ratio = Mathf.Clamp01(time / Mathf.Max(0.01f, OneShotLength(anim)));

            switch (anim)
            {
                case ActorAnim.Attack:
                    position.z += Mathf.Sin(ratio * Mathf.PI) * 0.35f;
                    break;
                case ActorAnim.Cast:
                    position.y += Mathf.Sin(ratio * Mathf.PI) * 0.18f;
                    break;
                case ActorAnim.Hit:
                    // This is a shake of three back-and-forth swings that fades out as the ratio
                    // reaches 1.
                    position.x += Mathf.Sin(ratio * Mathf.PI * 6f) * 0.08f * (1f - ratio);
                    break;
                case ActorAnim.Die:
                    // Bascule et reste à terre : un mort ne se relève pas.
                    rotation = _baseRotation * Quaternion.Euler(Mathf.Lerp(0f, 85f, ratio), 0f, 0f);
                    position.y -= 0.25f * ratio;
                    break;
                case ActorAnim.Victory:
                    position.y += Mathf.Abs(Mathf.Sin(ratio * Mathf.PI * 3f)) * 0.3f;
                    break;
            }
        }
    }
}
