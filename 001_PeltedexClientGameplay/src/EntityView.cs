using Peltedex.Client.Data;
using Peltedex.Client.Gameplay.Art;
using MMO.Shared.Protocol;
using MMO.Shared.World;
using UnityEngine;

namespace Peltedex.Client.Gameplay
{
    // Représentation d'un personnage (joueur ou PNJ) : un corps reconstitué en primitives Unity,
    // teinté par classe et par apparence. Si la classe a un corps artistique, il est posé sous
    // ModelSocket et la maquette primitive est masquée.
    public sealed class EntityView : MonoBehaviour
    {
        /// <summary>
        /// While this is null the entity sits on _restCell; Render clears it once the path's end
        /// time is reached.
        /// </summary>
        private PathPlayback _visual; // lecture courante — null = à l'arrêt
        /// <summary>
        /// Only kept while the new path has not started at rendered time, so there is no jump back
        /// to the new start point.
        /// </summary>
        private PathPlayback _previous; // lecture remplacée, encore rendue avant le début de la nouvelle
        private GridPoint _restCell; // case d'arrêt
        /// <summary>
        /// Keeps the last sampled direction because Sample can report a negative facing, meaning
        /// "no change".
        /// </summary>
        private int _facing; // 0..3, sens courant — préservé à l'arrêt
        private string _mountKey = string.Empty;
        private Transform _mountSocket; // ≠ null quand monté
        private ActorAnimator _mountActor; // Animator propre à la monture
        private CosmeticAura _cosmetic; // aura de l'article porté — null sans rien
        private PetFollower _pet; // compagnon équipé — null sans rien
        private RenownAura _renown; // aura de renom
        /// <summary>
        /// Remembered so LiftRider can remove the old lift before adding the new one instead of
        /// stacking offsets.
        /// </summary>
        private float _lift; // surélévation courante du cavalier

        /// <summary>Hauteur du socle sur la selle.</summary>
        public const float SaddleHeight = 0.8925f;

        public long EntityId { get; private set; }

        /// <summary>Socle du corps ARTISTIQUE : le modèle de la classe y est attaché à l'apparition.</summary>
        public Transform ModelSocket { get; private set; }

        /// <summary>Animator du corps artistique — null sans modèle (repli maquette).</summary>
        public ActorAnimator Actor { get; private set; }
        public EntityInfo Info { get; private set; }

        /// <summary>En selle : l'entité porte une monture définie (dernier état connu).</summary>
        public bool IsMounted { get { return Info != null && !string.IsNullOrEmpty(Info.Mount); } }

        /// <summary>Facteur de cadence : 3 en selle, 1 à pied.</summary>
        public int SpeedFactor { get { return IsMounted ? 3 : 1; } }

        /// <summary>Décalage de rendu (ms) retranché à l'horloge serveur pour cette entité.</summary>
        public long RenderDelayMs { get; set; }

        public PathPlayback Visual { get { return _visual; } }
        public GridPoint RestCell { get { return _restCell; } }

        /// <summary>Construit un personnage sous <paramref name="parent"/>.</summary>
        public static EntityView Create(Transform parent, EntityInfo info, Color tint, bool isSelf)
        {
            // The name is only a label; lookups use the part names inside the hierarchy.
            var root = new GameObject("Entité " + info.EntityId + " — " + info.Name);
            root.transform.SetParent(parent, false);
            EntityView view = root.AddComponent<EntityView>();

            // Corps + palette d'apparence : classe → teinte du corps ; teint/cheveux/couleur
            // → nez/cheveux/tenue.
            CreatePart(PrimitiveType.Capsule, "Corps", root.transform, new Vector3(0f, 0.8f, 0f),
                new Vector3(0.7f, 0.8f, 0.7f), tint);

            var look = info.Appearance;
            CreatePart(PrimitiveType.Sphere, "Nez", root.transform, new Vector3(0f, 1.1f, 0.38f),
                new Vector3(0.22f, 0.22f, 0.22f), AppearancePalette.Skin(look.SkinTone));
            float hairScale = AppearancePalette.HairScale(look.Hair);
            CreatePart(PrimitiveType.Sphere, "Cheveux", root.transform, new Vector3(0f, 1.5f, -0.02f),
                new Vector3(hairScale, hairScale, hairScale), AppearancePalette.Hair(look.HairColor));
            CreatePart(PrimitiveType.Cylinder, "Tenue", root.transform, new Vector3(0f, 0.85f, 0f),
                new Vector3(0.74f, 0.05f, 0.74f), AppearancePalette.Outfit(look.OutfitColor));

            // The ground marker is not in ProvisionalParts, so it stays visible even when an art
            // model hides the mock-up.
            if (isSelf)
            {
                // Petit repère au sol.
                CreatePart(PrimitiveType.Cylinder, "Repère", root.transform, new Vector3(0f, 0.02f, 0f),
                    new Vector3(0.9f, 0.01f, 0.9f), new Color(1f, 0.92f, 0.5f));
            }

            // Socle du corps ARTISTIQUE. Modèle manquant → la maquette ci-dessus reste visible.
            var socket = new GameObject("ModelSocket");
            socket.transform.SetParent(root.transform, false);
            view.ModelSocket = socket.transform;
            ActorAnimator actor;
            // The art model is only tried when a class id exists; otherwise the primitive mock-up
            // remains the body.
            if (!string.IsNullOrEmpty(info.ClassId)
                && ArtCatalog.TryAttachCharacter(socket.transform, ArtCatalog.ClassKey(info.ClassId), look, out actor))
            {
                view.Actor = actor;
                // Hides only the mock-up parts so the art model and the mock-up never render on
                // top of each other.
                foreach (string part in ProvisionalParts)
                {
                    Transform maquette = root.transform.Find(part);
                    if (maquette != null) maquette.gameObject.SetActive(false);
                }
            }

            DecorFade.RegisterTarget(root.transform);

            // SetInfo runs last so the mount, auras and pet can attach under a ModelSocket that
            // already exists, and the lift applies to the final parts.
            view.SetInfo(info);
            return view;
        }

        /// <summary>Vérité serveur (snapshot) : pose directe, sans lecture en cours.</summary>
        public void SetInfo(EntityInfo info)
        {
            Info = info;
            // Applied before the position so the rider's lift is already correct when the first
            // transform is set.
            ApplyMount(info.Mount);
            ApplyCosmetic(info.Cosmetic);
            ApplyPet(info.Pet);
            ApplyRenown(info.RenownTier, info.RenownElement);
            EntityId = info.EntityId;
            // A snapshot overrides any path playback; both current and previous playback are
            // dropped.
            _visual = null;
            _previous = null;
            _restCell = new GridPoint(info.CellX, info.CellY);
            _facing = info.Facing;
            ApplyTransform(info.CellX, info.CellY, _facing);
        }

        /// <summary>Rejeu d'un chemin serveur (horodaté). La lecture courante reste rendue tant que le
        /// nouveau chemin n'a pas commencé au temps rendu.</summary>
        public void PlayPath(PathPlayback path, long serverNowMs)
        {
            long renderedNow = serverNowMs - RenderDelayMs;
            // The old path is kept only if one is playing and the new one starts in the rendered
            // future; otherwise the switch is immediate.
            _previous = _visual != null && path.StartTimeMs > renderedNow ? _visual : null;
            _visual = path;
        }

        /// <summary>Arrivée confirmée serveur : fige l'entité sur sa case exacte, sens conservé.</summary>
        public void Stop(GridPoint cell)
        {
            _visual = null;
            _previous = null;
            _restCell = cell;
            ApplyTransform(cell.X, cell.Y, _facing);
        }

        /// <summary>Case réellement rendue à <paramref name="serverNowMs"/>ms, décalage de rendu compris.</summary>
        public GridPoint DisplayedCell(long serverNowMs)
        {
            long renderedNow = serverNowMs - RenderDelayMs;
            // Same rule as Render, so the reported cell always matches what is drawn.
            if (_previous != null && _visual != null && renderedNow < _visual.StartTimeMs)
                return _previous.CellAt(renderedNow);
            return _visual != null ? _visual.CellAt(renderedNow) : _restCell;
        }

        /// <summary>À appeler chaque frame avec l'horloge serveur projetée.</summary>
        public void Render(long serverNowMs)
        {
            long renderedNow = serverNowMs - RenderDelayMs;
            // La lecture précédente est rendue tant que la courante n'a pas commencé.
            PathPlayback active = _visual;
            // Once rendered time reaches the new path's start, the previous playback is discarded
            // for good.
            if (_previous != null && active != null && renderedNow < active.StartTimeMs)
                active = _previous;
            else
                _previous = null;

            // Foulée du modèle : en marche tant que le parcours actif n'est pas terminé.
            bool moving = active != null && renderedNow < active.EndTimeMs;
            // Animators are updated before the early return so the stride stops when the entity is
            // at rest.
            if (Actor != null) Actor.SetMoving(moving);
            if (_mountActor != null) _mountActor.SetMoving(moving); // la monture joue la MÊME foulée

            if (active == null) return;

            double x, y;
            int facing;
            active.Sample(renderedNow, out x, out y, out facing);
            if (facing >= 0) _facing = facing;
            ApplyTransform(x, y, _facing);

            // Only the current path settles the entity; a previous playback never overwrites the
            // rest cell.
            if (ReferenceEquals(active, _visual) && renderedNow >= active.EndTimeMs)
            {
                _restCell = active.Destination;
                _visual = null;
            }
        }

        /// <summary>
        /// Monte / démonte la représentation. <paramref name="model"/> nul ou vide = à pied.
        /// Idempotent : ne reconstruit que si le modèle change réellement.
        /// </summary>
        public void ApplyMount(string model)
        {
            if (model == null) model = string.Empty;
            // Same key means no rebuild, so calling this on every snapshot does not recreate the
            // mount.
            if (string.Equals(model, _mountKey, System.StringComparison.Ordinal)) return;
            _mountKey = model;

            if (_mountSocket != null)
            {
                Destroy(_mountSocket.gameObject);
                _mountSocket = null;
                // The mount animator lives under the socket, so its reference is cleared together
                // with it.
                _mountActor = null; // détruit avec le socle
            }

            // Le cavalier est surélevé à la hauteur de la selle, la monture est portée sous lui.
            float lift = model.Length == 0 ? 0f : SaddleHeight;
            // The lift is applied even on dismount, which brings the rider back down to zero.
            LiftRider(lift);
            if (Actor != null) ClassGarments.SetMounted(Actor.gameObject, model.Length > 0);
            if (model.Length == 0) return;

            var socket = new GameObject("MountSocket");
            socket.transform.SetParent(transform, false);
            _mountSocket = socket.transform;
            var mountModel = MountFit.Attach(_mountSocket, ArtCatalog.MountKey(model), out _mountActor);
            // A null model means no art model for this mount, so a plain brown box stands in.
            if (mountModel == null)
                // Repli : monture sans modèle — maquette primitive.
                CreatePart(PrimitiveType.Cube, "MonturePlaceholder", _mountSocket, new Vector3(0f, 0.5f, 0f),
                    new Vector3(0.7f, 0.9f, 1.6f), new Color(0.55f, 0.36f, 0.2f));
        }

        /// <summary>
        /// Aura de l'article porté (<paramref name="key"/> nul/vide = aucun article), posée sous le
        /// ModelSocket s'il existe. Idempotent.
        /// </summary>
        public void ApplyCosmetic(string key)
        {
            if (key == null) key = string.Empty;
            // Compared by key so a repeated snapshot with the same item leaves the existing aura
            // untouched.
            if (_cosmetic != null && string.Equals(_cosmetic.Key, key, System.StringComparison.Ordinal))
                return;
            if (_cosmetic != null) { Destroy(_cosmetic.gameObject); _cosmetic = null; }
            if (key.Length > 0)
                _cosmetic = CosmeticAura.Create(ModelSocket != null ? ModelSocket : transform, key, 0.85f);
        }

        /// <summary>
        /// Compagnon (<paramref name="key"/> nul/vide = aucun), enfant direct de l'entité. Idempotent.
        /// </summary>
        public void ApplyPet(string key)
        {
            if (key == null) key = string.Empty;
            if (_pet != null && string.Equals(_pet.Key, key, System.StringComparison.Ordinal)) return;
            if (_pet != null) { Destroy(_pet.gameObject); _pet = null; }
            // Attached to the root, not the socket, so the pet stays on the ground when the rider
            // is mounted.
            if (key.Length > 0) _pet = PetFollower.Create(transform, key, 0.85f);
        }

        /// <summary>
        /// Aura de renom (tier 0 = aucune), posée sous le ModelSocket s'il existe. Idempotent.
        /// </summary>
        public void ApplyRenown(byte tier, string element)
        {
            element = element ?? string.Empty;
            // Rebuilt only if the tier or element changes; tier 0 removes the aura.
            if (_renown != null && _renown.Tier == tier
                && string.Equals(_renown.Element, element, System.StringComparison.Ordinal)) return;
            if (_renown != null) { Destroy(_renown.gameObject); _renown = null; }
            if (tier > 0)
                _renown = RenownAura.Create(ModelSocket != null ? ModelSocket : transform, tier, element, 0.85f);
        }

        /// <summary>Soulève le socle archétypal et la maquette d'un même écart (mémorisé dans _lift).</summary>
        private void LiftRider(float lift)
        {
            if (ModelSocket != null)
            {
                Vector3 socketPosition = ModelSocket.localPosition;
                ModelSocket.localPosition = new Vector3(socketPosition.x, lift, socketPosition.z);
            }
            foreach (string part in ProvisionalParts)
            {
                Transform maquette = transform.Find(part);
                if (maquette != null)
                {
                    // Le ΔY est ajouté au Y courant de chaque partie.
                    Vector3 partPosition = maquette.localPosition;
                    // Example: a nose at 1.1 with _lift 0 mounting to 0.8925 moves to 1.9925;
                    // dismounting subtracts the same amount back.
                    maquette.localPosition = new Vector3(partPosition.x, partPosition.y - _lift + lift, partPosition.z);
                }
            }
            _lift = lift;
        }

        private void ApplyTransform(double x, double y, int facing)
        {
            transform.position = GridMath.CellToWorld(x, y);
            transform.rotation = Quaternion.Euler(0f, GridMath.FacingToYaw(facing), 0f);
        }

        private static void CreatePart(PrimitiveType type, string name, Transform parent,
            Vector3 localPosition, Vector3 localScale, Color color)
        {
            GameObject part = GameObject.CreatePrimitive(type);
            part.name = name;
            part.transform.SetParent(parent, false);
            part.transform.localPosition = localPosition;
            part.transform.localScale = localScale;
            var col = part.GetComponent<Collider>();
            // Colliders are removed so the body parts never catch raycasts or physics.
            if (col != null) Destroy(col);
            var rend = part.GetComponent<Renderer>();
            if (rend != null)
            {
                // These flat markers use a plain material colour; every other part gets the toon
                // shading.
                if (name == "Repère" || name == "Disque" || name == "Socle")
                    rend.material.color = color;
                else
                    ToonMaterials.Apply(rend, color);
            }
        }

        /// <summary>Parties de la maquette provisoire.</summary>
        private static readonly string[] ProvisionalParts = { "Corps", "Nez", "Cheveux", "Tenue" };
    }
}
