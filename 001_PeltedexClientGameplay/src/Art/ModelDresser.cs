using System;
using Peltedex.Client.Data;
using MMO.Shared.Protocol;
using UnityEngine;

namespace Peltedex.Client.Gameplay.Art
{
    // Maps a player's stored appearance indices onto a character model: only the chosen face/hair variant
    // stays shown, and each material is tinted by its surface slot (skin, hair, outfit) from the palette.
    public static class ModelDresser
    {
        // Groups whose numbered objects act as mutually-exclusive variants (only one shown).
        public const string FaceGroup = "Face";
        /// <summary>
        /// Material names starting with "Hair" and any name containing "Hair" both map to the Hair
        /// slot, so renaming this constant changes material tinting as well as variant selection.
        /// </summary>
        public const string HairGroup = "Hair";

        /// <summary>
        /// Order matters: the prefix tests run before the substring tests, so a name like
        /// "Outfit_Hair" is Outfit, while "Coat_Hair" falls through to Hair. Null or empty names
        /// are Other.
        /// </summary>
        public static MaterialSlot SlotOf(string materialName)
        {
            if (string.IsNullOrEmpty(materialName)) return MaterialSlot.Other;

            if (materialName.StartsWith(nameof(MaterialSlot.Skin), StringComparison.OrdinalIgnoreCase)) return MaterialSlot.Skin;
            if (materialName.StartsWith(HairGroup, StringComparison.OrdinalIgnoreCase)) return MaterialSlot.Hair;
            if (materialName.StartsWith(nameof(MaterialSlot.Outfit), StringComparison.OrdinalIgnoreCase)) return MaterialSlot.Outfit;

            // The base body families map to Skin by substring anywhere in the name, so these
            // checks must stay ahead of the Hair and Outfit fallbacks below.
            if (Contains(materialName, "Superhero_Male")
                || Contains(materialName, "Superhero_Female")
                || Contains(materialName, "Regular_Male")
                || Contains(materialName, "Regular_Female"))
            {
                return MaterialSlot.Skin;
            }

            if (Contains(materialName, HairGroup) || Contains(materialName, "Eyebrow")) return MaterialSlot.Hair;

            // Packed pieces use these families without the generic Outfit_ prefix. They are still meant to
            // wear the chosen wardrobe colour, not stay at the low-poly source brightness.
            if (Contains(materialName, "Peasant") || Contains(materialName, "Ranger")) return MaterialSlot.Outfit;
            // Other keeps the material's original colour in ColorOf unless the renderer is a named
            // outfit part.
            return MaterialSlot.Other;
        }

        private static bool Contains(string text, string fragment)
        {
            return text.IndexOf(fragment, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // Outfit tint strength: imported materials are dark/saturated, so a full multiply would crush them;
        // blend toward the palette colour so the wardrobe is visible but the surface detail stays readable.
        public const float OutfitTintStrength = 0.6f;

        // Per-category paper-doll lift: the shader slides each face this fraction along its normal at
        // shade time, so flat props read as having depth. Characters stay 0.
        public const float NpcLift = 0.2f;

        public const float PropLift = 0.17f;

        public const float MonsterLift = 0.1f;

        static MaterialPropertyBlock _liftBlock;

        // Parses a part node name of the form "<group>_<index>" (e.g. Face_0003, Hair_1).
        public static bool TryParsePart(string objectName, out string group, out int index)
        {
            group = null;
            index = -1;
            if (string.IsNullOrEmpty(objectName)) return false;

            // The last underscore splits the name, so "Long_Hair_2" gives group "Long_Hair" and is
            // not treated as a Hair variant. A leading or trailing underscore fails.
            int separator = objectName.LastIndexOf('_');
            if (separator <= 0 || separator == objectName.Length - 1) return false;

            int parsedIndex;
            // NumberStyles.None rejects signs, spaces and separators, so "Face_-1" and "Face_ 3"
            // are not parts. Values that overflow int also fail.
            if (!int.TryParse(objectName.Substring(separator + 1), System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out parsedIndex)) return false;

            index = parsedIndex;

            group = objectName.Substring(0, separator);
            return true;
        }

        // Only one face and one hair cap render; every other group stays visible.
        public static bool IsPartVisible(string group, int index, AppearanceInfo look)
        {
            // Group comparison is ordinal and case-sensitive, so "face_2" stays visible regardless
            // of the chosen face.
            if (group == FaceGroup) return index == look.Face;
            if (group == HairGroup) return index == look.Hair;
            return true;
        }

        public static Color ColorOf(MaterialSlot slot, AppearanceInfo look, Color original)
        {
            switch (slot)
            {
                case MaterialSlot.Skin: return AppearancePalette.Skin((int)look.SkinTone);
                case MaterialSlot.Hair: return AppearancePalette.Hair((int)look.HairColor);
                case MaterialSlot.Outfit: return AppearancePalette.Outfit((int)look.OutfitColor);
                default: return original;
            }
        }

        public static void Dress(GameObject model, AppearanceInfo look)
        {
            Dress(model, look, null);
        }

        public static void Dress(GameObject model, AppearanceInfo look, ModelEntry entry)
        {
            if (model == null) return;

            // Inactive children are included, so a variant hidden by an earlier dressing can be
            // re-enabled when the look changes.
            foreach (Transform node in model.GetComponentsInChildren<Transform>(true))
            {
                string group;
                int index;
                if (!TryParsePart(node.name, out group, out index)) continue;
                if (group != FaceGroup && group != HairGroup) continue;

                // Only the chosen face / hair variant stays enabled.
                node.gameObject.SetActive(IsPartVisible(group, index, look));
            }

            // Hiding runs after variant selection, so an entry's hideParts wins even over the
            // chosen face or hair.
            Hide(model, entry != null ? entry.hideParts : null);
            string[] outfitParts = entry != null ? entry.outfitParts : null;

            foreach (Renderer renderer in model.GetComponentsInChildren<Renderer>(true))
            {
                // Objects named by the entry's outfit parts wear the outfit colour on otherwise unmatched materials.
                bool wornPart = NameMatches(renderer.gameObject.name, outfitParts);

                Material[] materials = renderer.sharedMaterials;
                // A fresh array is always built, and each material is replaced through the toon
                // cache, so the imported shared materials are never modified in place.
                Material[] tinted = new Material[materials.Length];

                for (int i = 0; i < materials.Length; i++)
                {
                    Material material = materials[i];
                    MaterialSlot slot = SlotOf(material != null ? material.name : null);
                    if (slot == MaterialSlot.Other && wornPart) slot = MaterialSlot.Outfit;
                    Texture mainTex = ToonMaterials.TextureOf(material);
                    Color color = ColorOf(slot, look, OriginalColor(material));

                    // Only textured skin and hair request the hair mask. Untextured materials get
                    // a plain colour.
                    bool maskHair = mainTex != null && (slot == MaterialSlot.Skin || slot == MaterialSlot.Hair);

                    // Textured outfit materials already carry their own detail: blend the wardrobe colour
                    // with white instead of applying it at full strength.
                    if (mainTex != null && slot == MaterialSlot.Outfit)
                    {
                        // At strength 0.6, a red palette colour (1,0,0) becomes (1,0.4,0.4).
                        color = Color.Lerp(Color.white, color, OutfitTintStrength);
                    }

                    tinted[i] = ToonMaterials.GetOrCreate(color, mainTex, true, maskHair, material);
                }

                renderer.sharedMaterials = tinted;
            }
        }

        // Applies the shared toon shader to every renderer, preserving each texture and cutout state.
        public static void Toonify(GameObject model, bool outline)
        {
            Toonify(model, outline, 0f);
        }

        // Paper-doll depth variant: lift > 0 pushes faces along their normals. 0 keeps the original look.
        public static void Toonify(GameObject model, bool outline, float lift)
        {
            if (model == null) return;
            // When the toon shader is unavailable the model keeps its imported materials
            // untouched.
            if (!ToonMaterials.Available) return;

            foreach (Renderer renderer in model.GetComponentsInChildren<Renderer>(true))
            {
                // Particle renderers keep their own materials.
                if (renderer is ParticleSystemRenderer) continue;

                bool meshHasColors = HasVertexColors(renderer);
                Material[] materials = renderer.sharedMaterials;
                Material[] toon = new Material[materials.Length];

                for (int i = 0; i < materials.Length; i++)
                {
                    Texture mainTex = ToonMaterials.TextureOf(materials[i]);
                    Color tint = OriginalColor(materials[i]);
                    bool cutout = ToonMaterials.IsCutout(materials[i]);

                    // Foliage gets a leaf tint by material name, or a fallback colour when it has no texture.
                    if (FoliageRules.NeedsLeafTint(materials[i] != null ? materials[i].name : null, cutout, tint))
                    {
                        // NeedsLeafTint is given a null name for a missing material, so this line
                        // relies on it returning false for null.
                        tint = FoliageRules.LeafTintFor(materials[i].name);
                    }
                    else if (FoliageRules.NeedsFallback(cutout, mainTex != null))
                    {
                        tint = FoliageRules.FallbackColor(tint);
                    }

                    toon[i] = ToonMaterials.GetOrCreate(tint, mainTex, outline, false,
                        UsesVertexColor(meshHasColors, mainTex), lift, materials[i]);
                }

                renderer.sharedMaterials = toon;
            }
        }

        // Vertex colours are used only when the mesh has them and the material carries no texture.
        public static bool UsesVertexColor(bool meshHasColors, Texture texture)
        {
            return meshHasColors && texture == null;
        }

        // Overrides the paper-doll lift of an already-toonified model without rebuilding its materials by
        // writing the _Lift per-renderer property block. A lift of 0 or less leaves the model untouched.
        public static void ApplyLift(GameObject model, float lift)
        {
            if (model == null || lift <= 0f) return;

            // The block is cached once and shared across calls, so this must only run on one
            // thread at a time. GetPropertyBlock reloads each renderer's existing values before
            // _Lift is written, so other per-renderer properties are kept.
            MaterialPropertyBlock block = _liftBlock ?? (_liftBlock = new MaterialPropertyBlock());
            foreach (Renderer renderer in model.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer is ParticleSystemRenderer) continue;
                // Garment pieces added by MonsterLook keep their own material and are skipped.
                if (renderer.GetComponent<GarmentTag>() != null) continue;

                renderer.GetPropertyBlock(block);
                block.SetFloat("_Lift", lift);
                renderer.SetPropertyBlock(block);
            }
        }

        // Category lift for an art key: characters none, NPCs NpcLift, monsters MonsterLift, everything
        // else PropLift.
        public static float LiftFor(string key)
        {
            // Prefixes are case-sensitive. An empty or null key counts as a character and gets no
            // lift.
            if (string.IsNullOrEmpty(key) || key.StartsWith("chr_", StringComparison.Ordinal)) return 0f;
            if (key.StartsWith("npc_", StringComparison.Ordinal)) return NpcLift;
            if (key.StartsWith("mon_", StringComparison.Ordinal)) return MonsterLift;
            return PropLift;
        }

        public static bool HasVertexColors(Renderer renderer)
        {
            Mesh mesh = null;
            if (renderer is SkinnedMeshRenderer) mesh = ((SkinnedMeshRenderer)renderer).sharedMesh;
            else if (renderer != null)
            {
                MeshFilter filter = renderer.GetComponent<MeshFilter>();
                mesh = filter != null ? filter.sharedMesh : null;
            }
            return mesh != null && mesh.HasVertexAttribute(UnityEngine.Rendering.VertexAttribute.Color);
        }

        // Deactivates every non-root transform whose object name contains one of the fragments
        // (case-insensitive substring).
        public static void Hide(GameObject model, string[] fragments)
        {
            if (model == null || fragments == null || fragments.Length == 0) return;

            foreach (Transform node in model.GetComponentsInChildren<Transform>(true))
            {
                // The root is skipped so a fragment matching the model's own name cannot hide the
                // whole model.
                if (node == model.transform) continue;
                if (NameMatches(node.name, fragments)) node.gameObject.SetActive(false);
            }
        }

        public static bool NameMatches(string objectName, string[] fragments)
        {
            if (string.IsNullOrEmpty(objectName) || fragments == null) return false;
            foreach (string fragment in fragments)
            {
                // Empty fragments are ignored; otherwise "" would match every name.
                if (!string.IsNullOrEmpty(fragment)
                    && objectName.IndexOf(fragment, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        static Color OriginalColor(Material material)
        {
            // Missing materials and shaders without a colour property count as white.
            if (material == null) return Color.white;
            if (material.HasProperty("_BaseColor")) return material.GetColor("_BaseColor");
            if (material.HasProperty("_Color")) return material.GetColor("_Color");
            return Color.white;
        }
    }
}
