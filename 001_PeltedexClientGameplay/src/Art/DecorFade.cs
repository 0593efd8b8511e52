/*
 * Fades tall decor that stands between the camera and any registered character, by swapping the
 * decor's renderer materials for translucent ghost copies. RegisterOccluder and RegisterTarget
 * fill two static lists and lazily create one Runner object; the Runner calls Tick every Interval
 * seconds of unscaled time. Each Tick drops destroyed entries, casts a ray toward each active
 * target's chest height and checks it against each occluder's stored bounds. An occluder changes
 * materials only when its faded state flips; ghost materials are built on first need and cached
 * per source material.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Peltedex.Client.Gameplay.Art
{
    /// <summary>
    /// Un personnage ne disparaît plus quand il passe derrière un grand décor :
    /// le bâtiment prend un matériel fantôme (<c>Shaders/PeltedexDecorGhost</c>), puis revient.
    ///
    /// Le test d’occlusion est un rayon de la caméra vers la silhouette, contre les bornes du décor,
    /// quelques fois par seconde.
    /// </summary>
    public static class DecorFade
    {
        public const float MinHeight = 1.4f;            // un petit décor (barrique, banc) ne cache rien
        public const float GhostAlpha = 0.35f;          // bâtiments translucides plutôt que disparus
        public const float Interval = 0.15f;            // le décor n’a pas besoin des 60 fps de l’œil
        private const string ShaderPath = "Shaders/PeltedexDecorGhost";
        private const float TargetHeight = 0.85f;       // la silhouette du personnage, pas ses pieds
        private const float SlackMeters = 0.6f;         // le personnage doit être franchement derrière

        private sealed class Occluder
        {
            public GameObject Root;
            public Renderer[] Renderers;
            public Material[][] Originals;
            public Material[][] Ghosts;
            public Bounds Bounds;
            public bool Faded;
        }

        // ─── API ───

        public static void RegisterOccluder(GameObject root)
        {
            // Resolve loads the shader only once; if it is missing or unsupported, every
            // registration returns here and nothing ever fades.
            if (root == null || !Resolve()) return;
            var rs = new List<Renderer>();
            // Particle renderers are left out of both the bounds and the material swaps.
            foreach (var r in root.GetComponentsInChildren<Renderer>(true))
                if (!(r is ParticleSystemRenderer)) rs.Add(r);
            if (rs.Count == 0) return;
            // The bounds are combined once, in world space, at registration; moving the decor
            // afterwards does not update them.
            var b = rs[0].bounds;
            for (int i = 1; i < rs.Count; i++) b.Encapsulate(rs[i].bounds);
            // Example: a combined height of 1.2 m is below 1.4 m, so the object is never tracked.
            if (b.size.y < MinHeight) return;  // un banc ou un tonneau ne cache personne
            var o = new Occluder { Root = root, Renderers = rs.ToArray(), Originals = new Material[rs.Count][], Ghosts = new Material[rs.Count][], Bounds = b };
            // The shared material arrays are kept so that unfading can put back exactly the same
            // assets.
            for (int i = 0; i < rs.Count; i++) o.Originals[i] = rs[i].sharedMaterials;
            Occluders.Add(o);
            EnsureRunner();
        }

        public static void RegisterTarget(Transform target)
        {
            if (target == null || Targets.Contains(target)) return;
            Targets.Add(target);
            EnsureRunner();
        }

        /// <summary>Remise à zéro de scène.</summary>
        public static void ClearOccluders() => Occluders.Clear();

        /// <summary>Le rayon du personnage rencontre-t-il le bâtiment <b>devant</b> lui ?</summary>
        public static bool OccludesPoint(Bounds bounds, Vector3 origin, Vector3 direction, float distanceToPoint)
        {
            // Example: a target 10 m away whose ray enters the box at 9.5 m is not occluded (9.5
            // is not below 10 − 0.6 = 9.4); an entry at 8 m is occluded.
            return bounds.IntersectRay(new Ray(origin, direction), out float entry)
                   && entry < distanceToPoint - SlackMeters;
        }

        // ─── Implémentation ───

        private static readonly List<Occluder> Occluders = new List<Occluder>();
        private static readonly List<Transform> Targets = new List<Transform>();
        private static readonly Dictionary<Material, Material> GhostCache = new Dictionary<Material, Material>();
        private static Shader _shader;
        private static bool _resolved;
        private static Runner _runner;

        private static bool Resolve()
        {
            if (!_resolved)
            {
                _resolved = true;
                var s = Resources.Load<Shader>(ShaderPath);
                _shader = s != null && s.isSupported ? s : null;
                // The warning appears at most once, because _resolved is already set.
                if (_shader == null) Debug.LogWarning("[Arkös] Shader fantôme indisponible (Resources/Shaders/PeltedexDecorGhost) : pas de fondu des décors.");
            }
            return _shader != null;
        }

        private static void EnsureRunner()
        {
            // A single Runner serves every occluder and target.
            if (_runner == null) _runner = new GameObject("Décor — fondu").AddComponent<Runner>();
        }

        private static void Tick()
        {
            // Unity's null check also matches destroyed objects, so removed characters and decor
            // are pruned here.
            Targets.RemoveAll(t => t == null);
            Occluders.RemoveAll(o => o.Root == null);
            var cam = Camera.main;
            if (cam == null) return;
            var camT = cam.transform;
            foreach (var occluder in Occluders)
            {
                bool blocked = false;
                foreach (var target in Targets)
                {
                    if (!target.gameObject.activeInHierarchy) continue;
                    // A character parented under the decor never makes that same decor fade.
                    if (target.IsChildOf(occluder.Root.transform)) continue;
                    var aim = target.position + new Vector3(0, TargetHeight, 0);
                    // -- orthographique ⇒ on tire le rayon depuis loin du personnage dans le sens de la
                    //    vue ; perspective ⇒ depuis l’œil.
                    Vector3 origin, direction;
                    float dist;
                    if (cam.orthographic)
                    {
                        direction = camT.forward;
                        // In orthographic view the ray starts 80 m back along the view direction,
                        // so it begins in front of any decor, and 80 is the distance that the
                        // slack is compared against.
                        dist = 80f;
                        origin = aim - direction * dist;
                    }
                    else
                    {
                        origin = camT.position;
                        var to = aim - origin;
                        dist = to.magnitude;
                        // This guards the division when the camera sits exactly on the aim point.
                        direction = dist > 0.001f ? to / dist : camT.forward;
                    }
                    // One hidden target is enough to fade the occluder, so the remaining targets
                    // are skipped.
                    if (OccludesPoint(occluder.Bounds, origin, direction, dist)) { blocked = true; break; }
                }
                // Materials are reassigned only when the state flips, not on every tick.
                if (blocked != occluder.Faded)
                {
                    occluder.Faded = blocked;
                    Apply(occluder);
                }
            }
        }

        private static void Apply(Occluder occluder)
        {
            for (int i = 0; i < occluder.Renderers.Length; i++)
            {
                var r = occluder.Renderers[i];
                if (r == null) continue;
                if (!occluder.Faded) { r.sharedMaterials = occluder.Originals[i]; continue; }
                // Ghost arrays are built on the first fade and reused for every later fade.
                if (occluder.Ghosts[i] == null)
                {
                    var src = occluder.Originals[i];
                    var ghosts = new Material[src.Length];
                    for (int m = 0; m < src.Length; m++) ghosts[m] = GhostOf(src[m]);
                    occluder.Ghosts[i] = ghosts;
                }
                r.sharedMaterials = occluder.Ghosts[i];
            }
        }

        private static Material GhostOf(Material source)
        {
            // An empty material slot gets its own uncached ghost, which is built once per renderer
            // because the array above is kept.
            if (source == null) return new Material(_shader);
            // The null test rebuilds a cached ghost that has since been destroyed.
            if (GhostCache.TryGetValue(source, out var cached) && cached != null) return cached;
            // -- chaque matériel a sa teinte : le fantôme la garde
            var tint = Color.white;
            if (source.HasProperty("_BaseColor")) tint = source.GetColor("_BaseColor");
            else if (source.HasProperty("_Color")) tint = source.color;
            cached = new Material(_shader) { name = "Fantôme " + source.name, hideFlags = HideFlags.HideAndDontSave };
            // Alpha is forced to 1 in the colour; the translucency comes from _Alpha alone.
            cached.color = new Color(tint.r, tint.g, tint.b, 1f);
            var tex = ToonMaterials.TextureOf(source);
            if (tex != null) cached.mainTexture = tex;
            cached.SetFloat("_Alpha", GhostAlpha);
            GhostCache[source] = cached;
            return cached;
        }

        private sealed class Runner : MonoBehaviour
        {
            private float _nextAt;
            private void Update()
            {
                // Unscaled time keeps the fading running while timeScale is zero.
                if (Time.unscaledTime >= _nextAt) { _nextAt = Time.unscaledTime + Interval; Tick(); }
            }
        }
    }
}
