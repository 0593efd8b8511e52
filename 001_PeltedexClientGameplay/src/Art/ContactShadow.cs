using UnityEngine;

namespace Peltedex.Client.Gameplay.Art
{
    /// <summary>
    /// Ombres et anneaux plats au sol : un quad produit à la main (sans collider, jamais sauvé) avec
    /// le matériel partagé de <c>VfxParticles.MaterialOf</c>, teinté par bloc de propriétés.
    /// </summary>
    public static class ContactShadow
    {
        /// <summary>Hauteur des pièces plates au-dessus du sol.</summary>
        public const float Lift = 0.03f;

        /// <summary>Opacité de l’ombre de contact.</summary>
        public const float ShadowAlpha = 0.5f;

        /// <summary>Opacité de l’ombre portée du soleil ; elle double l’ombre de contact au lieu de la remplacer.</summary>
        public const float CastAlpha = 0.3f;

        private static Mesh _quad;
        private static MaterialPropertyBlock _block;

        /// <summary>
        /// Example: 100 hundredths gives 0.34 + 0.28 = 0.62; the result is held between 0.45 and
        /// 1.45, so 0 gives 0.45, not 0.34.
        /// </summary>
        public static float RadiusFor(int sizeHundredths) => Mathf.Clamp(0.34f + Mathf.Max(0, sizeHundredths) / 100f * 0.28f, 0.45f, 1.45f);

        /// <summary>L’ombre plate à la racine d’un personnage.</summary>
        public static GameObject Shadow(Transform parent, float radius) =>
            Plane("Ombre", parent, VfxTex.Soft, radius, new Color(0.04f, Lift, 0.05f, ShadowAlpha), additive: false);

        /// <summary>
        /// L’ombre du soleil — la même pièce plate que l’ombre de contact, décalée vers le nord-ouest
        /// et étirée au sol. <paramref name="foot"/> est l’origine de la racine du personnage.
        /// </summary>
        public static GameObject Cast(Transform parent, Vector3 foot, float radius)
        {
            var cast = Plane("Ombre portée", parent, VfxTex.Soft, radius, new Color(0.04f, 0.04f, 0.08f, CastAlpha), additive: false);
            Vector3 direction = CastDirection();
            // Shifted 0.7 radius along the cast direction, so the stretched shadow starts near the
            // feet rather than centred on them.
            cast.transform.position = foot + direction * (radius * 0.7f) + new Vector3(0, Lift, 0);
            cast.transform.rotation = Quaternion.LookRotation(direction, Vector3.up);
            // Overrides the 2 × radius scale set in Plane: 1.6 across and 2.6 along the direction
            // of the cast.
            cast.transform.localScale = new Vector3(radius * 1.6f, 1f, radius * 2.6f);
            return cast;
        }

        /// <summary>Le sens de l’ombre portée, vers le nord-ouest.</summary>
        public static Vector3 CastDirection() => new Vector3(-0.32f, 0f, 0.56f).normalized;

        /// <summary>Le rayon de l’ombre portée pour une emprise.</summary>
        public static float CastRadiusFor(float footprint) => Mathf.Clamp(footprint * 0.42f, 0.25f, 1.1f);

        /// <summary>L’anneau au sol ; <see cref="Plane"/> prend le matériel partagé additif.</summary>
        public static GameObject Ring(Transform parent, float radius, Color color) =>
            Plane("Anneau", parent, VfxTex.Ring, radius, color, additive: true);

        private static GameObject Plane(string name, Transform parent, VfxTex texture, float radius, Color color, bool additive)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = new Vector3(0, Lift, 0);
            // The quad is one unit wide, so twice the radius gives a diameter of 2 × radius.
            go.transform.localScale = new Vector3(radius * 2f, 1f, radius * 2f);
            go.AddComponent<MeshFilter>().sharedMesh = Quad();
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = VfxParticles.MaterialOf(texture, additive, 1f);
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            // One block is reused for every plane; Clear drops the previous plane's colour before
            // the new one is set.
            if (_block == null) _block = new MaterialPropertyBlock();
            _block.Clear();  // -- la teinte sous les deux noms : _Tint pour nos shaders, _Color pour ceux de Unity
            _block.SetColor("_Tint", color);
            _block.SetColor("_Color", color);
            renderer.SetPropertyBlock(_block);
            return go;
        }

        /// <summary>Le quad unitaire partagé, couché au sol, jamais sauvé.</summary>
        public static Mesh Quad()
        {
            if (_quad == null)
            {
                _quad = new Mesh { name = "Peltedex ombre", hideFlags = HideFlags.HideAndDontSave };
                // Vertices in this order, with the triangles below, face up (+Y) under Unity's
                // clockwise winding.
                _quad.vertices = new[] { new Vector3(-0.5f, 0, -0.5f), new Vector3(-0.5f, 0, 0.5f), new Vector3(0.5f, 0, 0.5f), new Vector3(0.5f, 0, -0.5f) };
                _quad.uv = new[] { new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0) };
                _quad.colors = new[] { Color.white, Color.white, Color.white, Color.white };
                _quad.triangles = new[] { 0, 1, 2, 0, 2, 3 };
                _quad.normals = new[] { Vector3.up, Vector3.up, Vector3.up, Vector3.up };
                _quad.RecalculateBounds();
            }
            return _quad;
        }
    }
}
