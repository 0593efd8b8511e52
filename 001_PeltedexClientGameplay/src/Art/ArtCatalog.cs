using System.Collections.Generic;
using Peltedex.Client.Gameplay.ViewModels;
using MMO.Shared.Protocol;
using UnityEngine;

namespace Peltedex.Client.Gameplay.Art
{
    /// <summary>Une entrée du catalogue d'art.</summary>
    [System.Serializable]
    public sealed class ModelEntry
    {
        public string key;
        public string prefab;
        public float yOffset;
        public float yaw;
        public float scale = 1f;
        /// <summary>Clé d'équipement posée dans la main droite, vide pour rien (défaut du catalogue).</summary>
        public string rightHand;
        /// <summary>Idem main gauche.</summary>
        public string leftHand;
        /// <summary>Nom de l'os de main droite, si l'auto-détection ne suffit pas.</summary>
        public string rightHandBone;
        public string leftHandBone;
        /// <summary>Parties du personnage qui gardent leur mesh à cet emplacement : celles que cet équipement habille déjà.</summary>
        public string[] outfitParts;
        /// <summary>Parties du personnage masquées par cet emplacement (intégral : masque + capuche).</summary>
        public string[] hideParts;
        public string note;
    }

    /// <summary>Fichier JSON du catalogue : { "models": [ ... ] }.</summary>
    [System.Serializable]
    public sealed class CatalogFile
    {
        public ModelEntry[] models;
    }

    /// <summary>
    /// Point unique de conversion des clés du catalogue en objets de scène.
    ///
    /// Chaque entrée pointe vers un prefab réel sous Assets/Resources (mesh, matériaux, squelette
    /// humanoïde, animator éventuel). Une clé absente du catalogue ou vers un prefab manquant rend
    /// <c>false</c> — l'appelant garde alors sa forme provisoire et l'entrée est signalée au log une
    /// seule fois.
    /// </summary>
    public static class ArtCatalog
    {
        public const string CatalogResource = "Art/catalog";

        private static Dictionary<string, ModelEntry> _entries;
        private static readonly HashSet<string> Warned = new HashSet<string>(System.StringComparer.Ordinal);

        public static IReadOnlyDictionary<string, ModelEntry> Entries
        {
            get
            {
                EnsureLoaded();
                return _entries;
            }
        }

        /// <summary>Clé d'apparence de classe → clé art. Les soulignés deviennent des tirets (chr_<...>).</summary>
        public static string ClassKey(string classId) => "chr_" + Slug(classId);

        public static string MonsterKey(string monsterKey) => "mon_" + Slug(monsterKey);

        public static string NpcKey(string npcKey) => "npc_" + Slug(npcKey);

        /// <summary>
        /// Example: "fire_mage" becomes "fire-mage". Null becomes empty, so a null id gives only
        /// the prefix, such as "chr_".
        /// </summary>
        public static string Slug(string id) => (id ?? string.Empty).Replace('_', '-');

        /// <summary>Outil testable hors scène : lit un catalogue JSON en dictionnaire ordinal.</summary>
        public static Dictionary<string, ModelEntry> Parse(string json)
        {
            Dictionary<string, ModelEntry> result = new Dictionary<string, ModelEntry>(System.StringComparer.Ordinal);
            // Empty or missing JSON gives an empty catalogue, not null. Every lookup then fails
            // quietly.
            if (string.IsNullOrWhiteSpace(json)) return result;

            CatalogFile file = JsonUtility.FromJson<CatalogFile>(json);
            if (file?.models == null) return result;

            foreach (ModelEntry entry in file.models)
            {
                // Entries without a key or a prefab are dropped without a warning.
                if (entry == null || string.IsNullOrWhiteSpace(entry.key) || string.IsNullOrWhiteSpace(entry.prefab))
                    continue;
                // A scale of zero or less is read as 1 so the model is never invisible or
                // inverted.
                if (entry.scale <= 0f) entry.scale = 1f;
                // If a key appears twice, the later entry replaces the earlier one.
                result[entry.key] = entry;
            }

            return result;
        }

        /// <summary>Outil testable hors scène : remplace le catalogue et oublie les avertissements déjà faits.</summary>
        public static void SetEntriesForTests(Dictionary<string, ModelEntry> entries)
        {
            // Passing null makes the next lookup reload the catalogue from Resources.
            _entries = entries;
            // Clearing Warned lets each test see its own warnings again.
            Warned.Clear();
        }

        /// <summary>Outil testable hors scène : l'entrée existe-t-elle pour une clé art ?</summary>
        public static bool Has(string key)
        {
            EnsureLoaded();
            return _entries.ContainsKey(key ?? string.Empty);
        }

        /// <summary>Clé d'apparat tenu en main : eqp_&lt;clé d'objet&gt;.</summary>
        public static string EquipmentKey(string itemKey) => "eqp_" + Slug(itemKey);

        /// <summary>Clé d'accessoire de décor : prp_&lt;clé&gt; (banc, étal, porte…).</summary>
        public static string PropKey(string propKey) => "prp_" + Slug(propKey);

        /// <summary>Clé de monture : mnt_&lt;race&gt;.</summary>
        public static string MountKey(string model) => "mnt_" + Slug(model);

        /// <summary>Clé de familier : pet_&lt;variante&gt;.</summary>
        public static string PetKey(string model) => "pet_" + Slug(model);

        /// <summary>
        /// Facteur appliqué au gabarit du modèle. Les personnages, PNJ et montures prennent
        /// <see cref="CharacterSizeFactor"/>, les ressources (res_*) <see cref="ResourceSizeFactor"/> ;
        /// tout le reste garde l'échelle du catalogue.
        /// </summary>
        public const float CharacterSizeFactor = 0.85f;

        public const float ResourceSizeFactor = 0.9f;

        /// <summary>
        /// The factor multiplies the catalogue scale. Example: a chr_ entry with scale 1.2 ends up
        /// at 1.2 × 0.85 = 1.02.
        /// </summary>
        public static float SizeFactor(string key)
        {
            if (string.IsNullOrEmpty(key)) return 1f;
            if (key.StartsWith("chr_", System.StringComparison.Ordinal)) return CharacterSizeFactor;
            if (key.StartsWith("npc_", System.StringComparison.Ordinal)) return CharacterSizeFactor;
            if (key.StartsWith("mnt_", System.StringComparison.Ordinal)) return CharacterSizeFactor;
            if (key.StartsWith("res_", System.StringComparison.Ordinal)) return ResourceSizeFactor;
            return 1f;
        }

        /// <summary>
        /// Attache l'apparence d'une classe à un socket : instanciation du prefab catalogué,
        /// placement (yOffset/yaw/scale) et habillage selon l'apparence, vêtements de classe,
        /// équipements en main, puis attache d'un <see cref="ActorAnimator"/>. Rend <c>false</c>
        /// si la clé n'est pas au catalogue : l'appelant garde sa forme provisoire (manifeste non
        /// importé, etc.).
        /// </summary>
        public static bool TryAttachCharacter(Transform socket, string key,
                                              AppearanceInfo look, out ActorAnimator actor)
        {
            actor = null;
            if (socket == null || !TryInstantiate(key, socket, out GameObject instance, out ModelEntry entry))
                return false;

            // The order matters here: appearance, then class garments, then hand equipment, and
            // the animator last. The animator records the final local pose as its rest pose.
            ModelDresser.Dress(instance, look, entry);
            ClassGarments.Dress(instance, key);
            AttachHands(instance, entry);
            actor = ActorAnimator.Attach(instance);
            return true;
        }

        /// <summary>
        /// Attache un monstre, un PNJ, une monture ou un familier à un socket : instanciation du
        /// prefab, placement, teinte de matériaux et attache de l'animateur. Pas d'habillage
        /// d'apparence (seuls les personnages en disposent). Rend <c>false</c> sans clé connue.
        /// </summary>
        public static bool TryAttachModel(Transform socket, string key, out ActorAnimator actor)
        {
            actor = null;
            if (socket == null || !TryInstantiate(key, socket, out GameObject instance, out ModelEntry entry))
                return false;

            ModelDresser.Hide(instance, entry.hideParts);
            ModelDresser.Toonify(instance, true);
            ModelDresser.ApplyLift(instance, ModelDresser.LiftFor(key));
            // Only monsters and NPCs get a rim light. Pets and mounts keep plain toon materials.
            if (key.StartsWith("mon_", System.StringComparison.Ordinal))
            {
                MonsterLook.ApplyRim(instance,
                    MonsterLook.RimOf(EffectsQuality.Level));
                MonsterLook.Dress(instance, key);
            }
            else if (key.StartsWith("npc_", System.StringComparison.Ordinal))
            {
                // Le PNJ garde un liseré plus discret que celui d'un monstre.
                MonsterLook.ApplyRim(instance,
                    MonsterLook.RimOf(EffectsQuality.Level) * 0.7f);
            }
            AttachHands(instance, entry);
            actor = ActorAnimator.Attach(instance);
            return true;
        }

        /// <summary>
        /// Attache un accessoire de décor (prp_*) : banc, étal, porte, lanterne. Rend <c>false</c>
        /// si la clé n'est pas cataloguée : l'appelant garde sa forme provisoire.
        /// </summary>
        public static bool TryAttachProp(Transform parent, string key, out GameObject instance)
        {
            instance = null;
            if (parent == null || !TryInstantiate(key, parent, out instance, out ModelEntry entry))
                return false;

            ModelDresser.Hide(instance, entry.hideParts);
            ModelDresser.Toonify(instance, false, ModelDresser.LiftFor(key));
            return true;
        }

        /// <summary>Noms d'os de main connus, essayés dans l'ordre (conventions courantes, Mixamo).</summary>
        public static readonly string[] RightHandNames = { "handslot.r", "hand.r", "Hand.R", "RightHand", "mixamorig:RightHand" };
        /// <summary>
        /// The order is tried from first to last, and the first bone found wins. The Avatar is
        /// consulted only after every name has failed.
        /// </summary>
        public static readonly string[] LeftHandNames = { "handslot.l", "hand.l", "Hand.L", "LeftHand", "mixamorig:LeftHand" };

        /// <summary>
        /// Cherche un sous-transform par son nom, à n'importe quelle profondeur, objets inactifs
        /// compris. Null si rien.
        /// </summary>
        public static Transform FindDeep(Transform root, string name)
        {
            if (root == null || string.IsNullOrEmpty(name)) return null;
            // Inactive objects are included, and the first match in hierarchy order is returned.
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
                if (string.Equals(t.name, name, System.StringComparison.Ordinal)) return t;
            return null;
        }

        /// <summary>
        /// Cherche l'os d'une main : nom explicite s'il est donné, sinon conventions connues
        /// (handslot.r, hand.r, Mixamo), puis l'Avatar humanoïde. Null si rien, jamais d'erreur.
        /// </summary>
        public static Transform FindHand(GameObject model, string explicitName, bool right)
        {
            if (model == null) return null;
            // An explicit bone name is final. If it is not found, the convention names and the
            // Avatar are not tried.
            if (!string.IsNullOrEmpty(explicitName))
                return FindDeep(model.transform, explicitName);

            foreach (string name in right ? RightHandNames : LeftHandNames)
            {
                Transform found = FindDeep(model.transform, name);
                if (found != null) return found;
            }

            Animator animator = model.GetComponentInChildren<Animator>();
            // GetBoneTransform is only called on a humanoid rig that has an Avatar.
            if (animator != null && animator.avatar != null && animator.isHuman)
                return animator.GetBoneTransform(right ? HumanBodyBones.RightHand : HumanBodyBones.LeftHand);
            return null;
        }

        // Le prefab d'un équipement est instancié sous l'os de la main. Un os introuvable ne fait
        // pas planter : un avertissement par modèle et par main, et l'équipement n'est pas affiché.

        private static void AttachHands(GameObject model, ModelEntry entry)
        {
            AttachHand(model, entry.rightHand, entry.rightHandBone, true);
            AttachHand(model, entry.leftHand, entry.leftHandBone, false);
        }

        private static void AttachHand(GameObject model, string equipmentKey, string boneName, bool right)
        {
            if (string.IsNullOrEmpty(equipmentKey)) return;

            Transform bone = FindHand(model, boneName, right);
            if (bone == null)
            {
                // This warning key is separate from catalogue keys, so it is logged once per model
                // name and side.
                if (Warned.Add(model.name + "/" + (right ? "R" : "L")))
                    Debug.LogWarning($"[Art] « {model.name} » : main {(right ? "droite" : "gauche")} introuvable, « {equipmentKey} » n'est pas affiché. Renseigner rightHandBone / leftHandBone dans le catalogue.");
                return;
            }

            // The equipment is a normal catalogue entry, so it gets its own yOffset, yaw, scale
            // and collider removal under the hand bone.
            if (TryInstantiate(equipmentKey, bone, out GameObject hand, out _))
                ModelDresser.Toonify(hand, true);
        }

        /// <returns>
        /// <c>false</c> si <paramref name="key"/> est vide ou absent du catalogue, ou si le prefab
        /// référencé est introuvable dans Resources.
        /// </returns>
        private static bool TryInstantiate(string key, Transform parent, out GameObject instance, out ModelEntry entry)
        {
            instance = null;
            entry = null;
            EnsureLoaded();

            // A missing key is warned about once per key. Warned is shared with prefab errors, so
            // a key warns only once, whatever the cause.
            if (string.IsNullOrEmpty(key) || !_entries.TryGetValue(key, out entry))
            {
                if (!string.IsNullOrEmpty(key) && Warned.Add(key))
                    Debug.LogWarning($"[Art] Aucun modèle déclaré pour « {key} » dans catalog.json : importer / assembler le manifeste qui le contient (Arkös › Art). Forme provisoire conservée.");
                return false;
            }

            GameObject prefab = Resources.Load<GameObject>(entry.prefab);
            if (prefab == null)
            {
                if (Warned.Add(key))
                    Debug.LogWarning($"[Art] Prefab introuvable pour « {key} » : Resources/{entry.prefab}. Forme provisoire conservée.");
                return false;
            }

            // The instance is named after its key. The hand warnings and the test stage rely on
            // that name.
            instance = Object.Instantiate(prefab, parent, false);
            instance.name = key;
            instance.transform.localPosition = new Vector3(0f, entry.yOffset, 0f);
            instance.transform.localRotation = Quaternion.Euler(0f, entry.yaw, 0f);
            // Position, rotation and scale replace the prefab's root transform entirely.
            instance.transform.localScale = Vector3.one * (entry.scale * SizeFactor(key));
            // Collisions et interactions sont déjà portées par les sockets : les colliders du
            // modèle sont retirés.
            foreach (Collider collider in instance.GetComponentsInChildren<Collider>(true))
                DestroyNow(collider);
            return true;
        }

        /// <summary>
        /// Retire un élément d'un modèle : <c>Object.Destroy</c> en jeu,
        /// <c>Object.DestroyImmediate</c> hors lecture.
        /// </summary>
        private static void DestroyNow(Object target)
        {
            // Destroy is deferred to the end of the frame and cannot be used outside Play mode.
            // DestroyImmediate covers editor use.
            if (Application.isPlaying) Object.Destroy(target);
            else Object.DestroyImmediate(target);
        }

        private static void EnsureLoaded()
        {
            // The load is attempted once. A missing catalog asset is cached as an empty catalogue
            // and is not retried.
            if (_entries != null) return;
            TextAsset asset = Resources.Load<TextAsset>(CatalogResource);
            _entries = Parse(asset != null ? asset.text : null);
        }
    }
}
