using Peltedex.Client.Gameplay.ViewModels;
using UnityEngine;

namespace Peltedex.Client.Gameplay.Art
{
    /// <summary>
    /// Le familier esthétique : un petit corps qui suit le propriétaire
    /// (<see cref="AestheticStyles.Pet"/>). Le modèle du catalogue est utilisé s'il existe ;
    /// sinon une forme aquatique provisoire est construite. Le style choisit teinte, placement
    /// et vitesse du suivi.
    /// </summary>
    public sealed class PetFollower : MonoBehaviour
    {
        public string Key { get; private set; } = string.Empty;
        private Transform _owner;
        private Transform _body;
        private PetStyle _style;
        private float _scale = 1f;
        private bool _placed;
        private Vector3 _at;

        public static PetFollower Create(Transform owner, string key, float sizeFactor)
        {
            GameObject host = new GameObject("Familier");
            host.transform.SetParent(owner, false);
            PetFollower pet = host.AddComponent<PetFollower>();
            // A null key becomes empty before it is used for the style and catalogue lookups.
            pet.Key = key ?? string.Empty;
            pet._owner = owner;
            pet._style = AestheticStyles.Pet(pet.Key);
            pet._scale = sizeFactor;

            GameObject corps = new GameObject("Corps");
            corps.transform.SetParent(host.transform, false);
            pet._body = corps.transform;
            // A catalogue model takes priority. The jelly body is built only when the key is not
            // catalogued or its prefab is missing.
            if (!ArtCatalog.TryAttachModel(corps.transform, ArtCatalog.PetKey(pet.Key), out ActorAnimator animator))
            {
                BuildJelly(corps.transform, pet._style);
            }
            else if (animator != null)
            {
                // A catalogued pet starts standing still. Follow moves the host object, not the
                // animator.
                animator.SetMoving(false);
            }
            // Following with a full blend snaps the pet straight to its target on creation.
            pet.Follow(1f);
            return pet;
        }

        /// <summary>Le corps provisoire, faute de modèle au catalogue : une coupole, un cœur et
        /// quatre filaments aux couleurs du style.</summary>
        private static void BuildJelly(Transform parent, PetStyle style)
        {
            Color body = AestheticParts.Hex(style.BodyColor);
            Color tentacle = AestheticParts.Hex(style.TentacleColor);
            AestheticParts.Make(PrimitiveType.Sphere, "Coupole", parent, new Vector3(0f, 0.12f, 0f),
                new Vector3(0.42f, 0.30f, 0.42f), body);
            AestheticParts.Make(PrimitiveType.Sphere, "Cœur", parent, new Vector3(0f, 0.10f, 0f),
                new Vector3(0.18f, 0.16f, 0.18f), tentacle);
            for (int i = 0; i < 4; i++)
            {
                float angle = i * Mathf.PI * 0.5f + 0.4f;
                Vector3 at = new Vector3(Mathf.Cos(angle) * 0.10f, -0.1f, Mathf.Sin(angle) * 0.10f);
                AestheticParts.Make(PrimitiveType.Capsule, "Filament " + i, parent, at,
                    new Vector3(0.05f, 0.16f, 0.05f), tentacle);
            }
        }

        private void LateUpdate()
        {
            Follow(Time.deltaTime);
        }

        private void Follow(float deltaTime)
        {
            if (_owner == null) return;

            Vector3 target = AestheticStyles.FollowTarget(_style, _owner.position,
                _owner.eulerAngles.y, Time.time, _scale);
            // The first frame jumps directly to the target. After that the position eases towards
            // it, so a pet that has just appeared does not fly in from the origin. The eased
            // position is kept in world space, as the owner carries its child along when it moves.
            Vector3 nextPos = _placed
                ? Vector3.Lerp(_at, target,
                    AestheticStyles.FollowBlend(_style.FollowSpeed, deltaTime))
                : target;
            Vector3 heading = nextPos - _at;
            transform.position = _at = nextPos;
            _placed = true;

            // Regarde dans le sens du déplacement, ou dans celui du propriétaire à l'arrêt.
            heading.y = 0f;
            // 0.0004 is a step of 0.02 units. Below that, the pet turns to match the owner's
            // heading, which avoids jitter from tiny movements.
            Quaternion turn = heading.sqrMagnitude > 0.0004f
                ? Quaternion.LookRotation(heading.normalized, Vector3.up)
                : Quaternion.Euler(0f, _owner.eulerAngles.y, 0f);
            transform.rotation = Quaternion.Slerp(transform.rotation, turn,
                AestheticStyles.FollowBlend(6f, deltaTime));

            if (_body != null)
            {
                // Un souffle de respiration : le familier n'est pas un décor.
                float breathe = 1f + Mathf.Sin(Time.time * 4f) * 0.05f;
                // The height shrinks as the width grows, so the size looks roughly constant. At
                // breathe 1.05 the scale is (1.05, 0.95, 1.05) times the size factor.
                _body.localScale = new Vector3(breathe, 2f - breathe, breathe) * _scale;
            }
        }
    }
}
