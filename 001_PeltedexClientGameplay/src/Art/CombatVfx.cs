using UnityEngine;

namespace Peltedex.Client.Gameplay.Art
{
    /// <summary>
    /// Effets de combat, pièce par pièce : des primitives à l’échelle 0 au départ, sans collider ni
    /// ombre, qui vivent leur durée puis se détruisent. Tout se construit à l’exécution.
    /// </summary>
    public static class CombatVfx
    {
        public const float BoltSeconds = 0.22f;
        public const float BurstSeconds = 0.35f;
        public const float RingSeconds = 0.45f;
        public const float RiseSeconds = 0.6f;

        /// <summary>
        /// Four shards out to the sides and one straight up; all are normalised before use.
        /// </summary>
        private static readonly Vector3[] BurstDirections =
        {
            new Vector3(1, 0.6f, 0), new Vector3(-1, 0.6f, 0),
            new Vector3(0, 0.6f, 1), new Vector3(0, 0.6f, -1), new Vector3(0, 1.2f, 0),
        };

        public static void Bolt(Transform parent, Vector3 from, Vector3 to, Color color)
        {
            // The bolt size equals its duration, 0.22, only because both are passed as
            // BoltSeconds.
            var piece = Create(parent, PrimitiveType.Sphere, "Effet — projectile", color, VfxMode.Bolt, BoltSeconds, BoltSeconds);
            piece.From = from; piece.To = to;
            piece.transform.position = from;         // position de départ dès la première image
        }

        /// <summary>Le coup en plein cœur : une lueur brève et des éclats — pas de point qui traîne.</summary>
        public static void Burst(Transform parent, Vector3 center, Color color)
        {
            // The flash is white whatever the color and lives 0.21 s, shorter than the shards.
            var flash = Create(parent, PrimitiveType.Sphere, "Effet — impact", Color.white, VfxMode.Burst, 0.21f, 0.34f);
            flash.transform.position = center;
            foreach (var dir in BurstDirections)
            {
                var shard = Create(parent, PrimitiveType.Sphere, "Effet — éclat", color, VfxMode.Burst, BurstSeconds, 0.16f);
                shard.transform.position = center;
                shard.Velocity = dir.normalized * 1.6f;  // les éclats s’en vont et rétrécissent seuls
            }
        }

        public static void Ring(Transform parent, Vector3 ground, Color color)
        {
            var ring = Create(parent, PrimitiveType.Cylinder, "Effet — onde", color, VfxMode.Ring, RingSeconds, 0.95f);
            ring.transform.position = ground + new Vector3(0, 0.06f, 0);  // un peu au-dessus du sol : pas de z-fighting
        }

        public static void Rise(Transform parent, Vector3 ground, float height, Color color)
        {
            var ring = Create(parent, PrimitiveType.Cylinder, "Effet — anneau", color, VfxMode.Rise, RiseSeconds, 0.9f);
            ring.From = ground + new Vector3(0, 0.1f, 0);
            // The ring rises at least 0.6 m even for a small height.
            ring.To = ground + new Vector3(0, Mathf.Max(RiseSeconds, height), 0);
            ring.transform.position = ring.From;
        }

        private static VfxPiece Create(Transform parent, PrimitiveType type, string name, Color color,
            VfxMode mode, float seconds, float size)
        {
            var go = GameObject.CreatePrimitive(type);
            go.name = name;
            go.transform.SetParent(parent, true);    // la position dans le monde est gardée
            // Zero scale hides the primitive until VfxPiece's first Update sets its real size.
            go.transform.localScale = Vector3.zero;  // l’Update prend le relais à la première image
            var col = go.GetComponent<Collider>();
            // Destroy takes effect at frame end, so the collider exists for the rest of this
            // frame.
            if (col != null) Object.Destroy(col);

            var piece = go.AddComponent<VfxPiece>();
            piece.Mode = mode; piece.Seconds = seconds; piece.Size = size;
            var renderer = go.GetComponent<Renderer>();
            if (renderer != null)
            {
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                // renderer.material creates a per-object copy; VfxPiece destroys it in OnDestroy
                // to avoid leaking one per effect.
                piece.Material = renderer.material;  // instance : la teinte n’atteint pas le partagé
                piece.Material.color = color;
            }
            return piece;
        }

        /// <summary>La durée du plus long effet de combat.</summary>
        public static float LongestSeconds => Mathf.Max(Mathf.Max(BoltSeconds, BurstSeconds), Mathf.Max(RingSeconds, RiseSeconds));
    }

    public sealed class VfxPiece : MonoBehaviour
    {
        public VfxMode Mode;
        public float Seconds = 0.3f;
        public float Size = 0.3f;
        public Vector3 From, To, Velocity;
        public Material Material;
        private float _time;

        private void Update()
        {
            _time += Time.deltaTime;
            // Seconds is floored at 0.01 to avoid division by zero; t stays in 0..1.
            float t = Mathf.Clamp01(_time / Mathf.Max(0.01f, Seconds));
            float swell = Mathf.Sin(t * Mathf.PI);  // 0 → 1 → 0 : une pointe au milieu de la vie
            var tr = transform;
            switch (Mode)
            {
                case VfxMode.Burst:                  // des éclats qui partent et rétrécissent seuls
                    tr.position += Velocity * Time.deltaTime;
                    tr.localScale = Vector3.one * (Size * swell);
                    break;
                case VfxMode.Ring:                   // l’onde gonfle vite et se resserre à la fin
                    // Full width until 75 % of life, then a linear shrink to zero at the end.
                    float flat = t < 0.75f ? 1f : (1f - t) / 0.25f;
                    // Square root grows fast early: at t = 0.25 the diameter is already half of
                    // Size.
                    float diameter = Size * Mathf.Sqrt(t) * flat;
                    tr.localScale = new Vector3(diameter, 0.01f, diameter);
                    break;
                case VfxMode.Rise:                   // l’incantation : un anneau qui monte du pied
                    tr.position = Vector3.Lerp(From, To, t);
                    // The ring never narrows below 15 % of Size, so it stays visible at both ends
                    // of its rise.
                    float r = Size * Mathf.Max(0.15f, swell);
                    tr.localScale = new Vector3(r, 0.015f, r);
                    break;
                case VfxMode.Bolt:                   // le tir : d’un point à l’autre
                    var pos = Vector3.Lerp(From, To, t);
                    pos.y += swell * 0.35f;          // un soupçon d’arc, jamais une pluie
                    tr.position = pos;
                    tr.localScale = Vector3.one * Size;
                    break;
            }
            // The last frame is still drawn at t = 1 before the object goes.
            if (_time >= Seconds) Destroy(gameObject);
        }

        private void OnDestroy()
        {
            if (Material != null) Destroy(Material);     // l’instance, pas la matière partagée
        }
    }
}
