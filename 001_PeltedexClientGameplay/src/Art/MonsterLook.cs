using System;
using System.Collections.Generic;
using UnityEngine;

namespace Peltedex.Client.Gameplay.Art
{
    [Serializable]
    public sealed class MonsterLookEntry
    {
        public string id;
        public GarmentPiece[] pieces;
    }

    [Serializable]
    public sealed class MonsterLookFile
    {
        public MonsterLookEntry[] monsters;
    }

    // A monster's look is a short list of primitive pieces glued to anchors on its body box. The dressing
    // is strictly additive: the original model keeps rendering and animating underneath.
    public static class MonsterLook
    {
        public const string ResourcePath = "Art/monsterlook";
        public const int TriangleBudget = 1000;

        static MonsterLookFile _file;

        /// <summary>
        /// This runs at SubsystemRegistration, so the cache and the Enabled flag reset when play
        /// starts with domain reload disabled.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            _file = null;
            Enabled = true;
        }

        public static MonsterLookFile Parse(string json)
        {
            // Missing or empty text gives an empty file rather than null, so Find does not need to
            // handle a parse failure.
            if (string.IsNullOrWhiteSpace(json)) return new MonsterLookFile { monsters = new MonsterLookEntry[0] };
            MonsterLookFile file = JsonUtility.FromJson<MonsterLookFile>(json);
            if (file == null) file = new MonsterLookFile { monsters = new MonsterLookEntry[0] };
            return file;
        }

        static MonsterLookFile Load()
        {
            // The resource is loaded once. A missing asset caches an empty file, and the load is
            // not retried.
            if (_file == null)
            {
                TextAsset asset = Resources.Load<TextAsset>(ResourcePath);
                _file = Parse(asset != null ? asset.text : null);
            }
            return _file;
        }

        public static void SetFileForTests(MonsterLookFile file)
        {
            _file = file;
        }

        // Monster keys may arrive as "mon_mobs_ch_wabbit_a" or "mobs_ch_wabbit_a"; both resolve to the
        // form without the "mon_" prefix, with dashes turned into underscores.
        public static string NormalizeKey(string key)
        {
            if (string.IsNullOrEmpty(key)) return string.Empty;
            string normalized = key.StartsWith("mon_", StringComparison.Ordinal)
                ? key.Substring(4) : key;
            return normalized.Replace('-', '_');
        }

        public static MonsterLookEntry Find(MonsterLookFile file, string key)
        {
            string wanted = NormalizeKey(key);
            if (file == null || file.monsters == null || wanted.Length == 0) return null;
            foreach (MonsterLookEntry entry in file.monsters)
            {
                // After normalisation the ids are matched exactly and case-sensitively, so file
                // ids must already use underscores.
                if (entry != null && string.Equals(entry.id, wanted, StringComparison.Ordinal)) return entry;
            }
            return null;
        }

        // Local-space anchor direction on the body box. The model's root carries the actor's facing, so
        // one local table serves every heading: "front" always means the way the monster looks.
        public static bool TryAnchor(string anchor, out Vector3 direction)
        {
            switch ((anchor ?? string.Empty).ToLowerInvariant())
            {
                // A missing or empty anchor means the centre. Unknown names are rejected, and the
                // piece is skipped.
                case "center": case "": direction = Vector3.zero; return true;
                case "top": direction = Vector3.up; return true;
                case "feet": direction = Vector3.down; return true;
                case "front": direction = Vector3.forward; return true;
                case "back": direction = Vector3.back; return true;
                case "right": direction = Vector3.right; return true;
                case "left": direction = Vector3.left; return true;
                default: direction = Vector3.zero; return false;
            }
        }

        // Triangle count of the pieces kept at the given effects level (full level by default).
        public static int CountTriangles(MonsterLookEntry entry)
        {
            return CountTriangles(entry, EffectsLevel.Full);
        }

        public static int CountTriangles(MonsterLookEntry entry, EffectsLevel level)
        {
            int total = 0;
            if (entry == null || entry.pieces == null) return 0;
            foreach (GarmentPiece piece in entry.pieces)
            {
                // The count uses the same Keeps filter as Dress, so it can be checked against
                // TriangleBudget per effects level.
                if (piece == null || !ClassGarments.Keeps(piece, level)) continue;
                GarmentMesh shape = ClassGarments.BuildShape(piece);
                total += shape != null ? shape.TriangleCount : 0;
            }
            return total;
        }

        // Local-space bounds of everything the viewer can see, inverse-facing applied per corner so the
        // answer does not depend on the actor's yaw at spawn.
        public static Bounds LocalBodyBounds(GameObject model, Quaternion facing, out bool found)
        {
            Quaternion inverse = Quaternion.Inverse(facing);
            Bounds combined = new Bounds();
            found = false;
            // model must not be null. Inactive and disabled renderers and earlier garments are
            // left out, so the box measures only the visible body.
            foreach (Renderer renderer in model.GetComponentsInChildren<Renderer>(true))
            {
                if (!(renderer is SkinnedMeshRenderer) && !(renderer is MeshRenderer)) continue;
                if (!renderer.enabled || !renderer.gameObject.activeInHierarchy) continue;
                if (renderer.GetComponent<GarmentTag>() != null) continue;
                Bounds world = renderer.bounds;
                // Each of the 8 corners of the world AABB is un-rotated separately. A box rotated
                // 45° therefore grows, but it never loses volume.
                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 point = world.center + Vector3.Scale(world.extents,
                        new Vector3((corner & 1) == 0 ? -1f : 1f, (corner & 2) == 0 ? -1f : 1f, (corner & 4) == 0 ? -1f : 1f));
                    // Only rotation is undone, not position. The box is centred where the model
                    // sits relative to the world origin, and Dress rotates it back before use.
                    Vector3 local = inverse * point;
                    if (!found) { combined = new Bounds(local, Vector3.zero); found = true; }
                    else combined.Encapsulate(local);
                }
            }
            return combined;
        }

        // Toon rim light strength for monsters per effects level; 0 at Minimal.
        public static float RimOf(EffectsLevel level)
        {
            switch (level)
            {
                case EffectsLevel.Reduced: return 0.3f;
                case EffectsLevel.Minimal: return 0f;
                default: return 0.5f;
            }
        }

        static MaterialPropertyBlock _rimBlock;

        public static void ApplyRim(GameObject model, float strength)
        {
            if (model == null) return;
            MaterialPropertyBlock block = _rimBlock ?? (_rimBlock = new MaterialPropertyBlock());
            foreach (Renderer renderer in model.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer is ParticleSystemRenderer) continue;
                if (renderer.GetComponent<GarmentTag>() != null) continue;
                renderer.GetPropertyBlock(block);
                block.SetFloat("_Rim", strength);
                renderer.SetPropertyBlock(block);
            }
        }

        // Applies the look under `model` and returns the number of pieces placed; 0 when there is no look,
        // dressing is disabled, or the body has no measurable size.
        public static int Dress(GameObject model, string key)
        {
            return Dress(model, Find(Load(), key), ClassGarments.OptionalAllowed);
        }

        public static int Dress(GameObject model, MonsterLookEntry entry, bool withOptional)
        {
            if (model == null || entry == null || entry.pieces == null) return 0;

            // Old pieces are removed even when dressing is disabled, so turning Enabled off clears
            // existing looks on the next Dress call.
            ClassGarments.Remove(model);
            if (!Enabled) return 0;

            Quaternion facing = Quaternion.Euler(0f, model.transform.eulerAngles.y, 0f);
            Bounds body = LocalBodyBounds(model, facing, out bool found);
            // Bodies under 0.1 units tall, or with no visible mesh, get no pieces.
            if (!found || body.size.y < 0.1f) return 0;

            // The effects level decides which pieces are kept.
            EffectsLevel level = EffectsQuality.Level;

            // Anchors are fractions of the box half-extents, so a hulking boss gets proportionally
            // larger parts.
            float fit = body.size.y / ClassGarments.ModelHeight;
            int placed = 0;
            foreach (GarmentPiece piece in entry.pieces)
            {
                if (piece == null) continue;
                if (piece.optional && !withOptional) continue;
                if (!ClassGarments.Keeps(piece, level)) continue;

                if (!TryAnchor(piece.anchor, out Vector3 direction)) continue;
                Mesh mesh = ClassGarments.MeshFor(piece);
                if (mesh == null) continue;

                // Direction times extents puts "top" on the box's upper face. The piece offsets
                // are then scaled by fit.
                Vector3 anchored = body.center + Vector3.Scale(direction, body.extents)
                    + new Vector3(piece.x, piece.y, piece.z) * fit;

                GameObject node = new GameObject("Mon_" + piece.kind);
                node.AddComponent<GarmentTag>();
                // The position is set in world space by re-applying the facing to the facing-free
                // box point, before parenting.
                node.transform.position = facing * anchored;
                node.transform.rotation = facing * Quaternion.Euler(piece.rx, piece.ry, piece.rz);
                node.transform.localScale = Vector3.one * fit;

                MeshFilter filter = node.AddComponent<MeshFilter>();
                filter.sharedMesh = mesh;
                MeshRenderer renderer = node.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = ClassGarments.MaterialFor(piece);
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

                // Parent under the named bone when the rig has it, so the piece follows animations; the
                // world pose is kept on reparenting.
                Transform bone = FindBone(model.transform, piece.bone);
                // The first bone whose name contains the fragment wins, in hierarchy order, and
                // the root itself is excluded.
                node.transform.SetParent(bone != null ? bone : model.transform, true);

                // Feel flags: sway, spin and pulse.
                if (piece.sway > 0f)
                {
                    GarmentSway sway = node.AddComponent<GarmentSway>();
                    sway.Strength = piece.sway;
                }
                if (piece.spin != 0f || piece.pulse > 0f)
                {
                    GarmentLife life = node.AddComponent<GarmentLife>();
                    life.SpinDegreesPerSecond = piece.spin;
                    life.Pulse = piece.pulse;
                }
                placed++;
            }
            return placed;
        }

        public static Transform FindBone(Transform root, string fragment)
        {
            if (root == null || string.IsNullOrEmpty(fragment)) return null;
            foreach (Transform candidate in root.GetComponentsInChildren<Transform>(true))
            {
                if (candidate != root && candidate.name.IndexOf(fragment, StringComparison.OrdinalIgnoreCase) >= 0) return candidate;
            }
            return null;
        }

        public static bool Enabled { get; set; } = true;
    }
}
