/*
 * Builds the small primitive parts that the spectator aesthetic pieces are made of: a color is
 * read from a hex string, and each part is a child primitive with no collider, a toon material and
 * no shadows.
 */
using UnityEngine;

namespace Peltedex.Client.Gameplay.Art
{
    /// <summary>
    /// Aides de construction des apparats esthétiques spectateur (PetFollower, CosmeticAura),
    /// rendus avec le rendu unifié <see cref="ToonMaterials"/>.
    /// </summary>
    internal static class AestheticParts
    {
        /// <summary>
        /// A string that ColorUtility cannot parse yields white rather than an error.
        /// </summary>
        public static Color Hex(string hex)
            => ColorUtility.TryParseHtmlString(hex, out Color color) ? color : Color.white;

        public static Transform Make(PrimitiveType type, string name, Transform parent, Vector3 localPosition,
                                     Vector3 localScale, Color color)
        {
            GameObject part = GameObject.CreatePrimitive(type);
            part.name = name;
            // Passing false to SetParent makes the position and scale below local to the parent.
            part.transform.SetParent(parent, false);
            part.transform.localPosition = localPosition;
            part.transform.localScale = localScale;

            Collider collider = part.GetComponent<Collider>(); // un apparat ne bloque personne
            // Object.Destroy is deferred, so the collider is still present until the end of the
            // frame.
            if (collider != null) Object.Destroy(collider);

            Renderer renderer = part.GetComponent<Renderer>();
            if (renderer != null)
            {
                ToonMaterials.Apply(renderer, color);
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            return part.transform;
        }
    }
}
