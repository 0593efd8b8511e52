using System.Collections.Generic;
using UnityEngine;

namespace Peltedex.Client.Gameplay.Art
{
    /// <summary>
    /// Le rendu des effets en vraies particules.
    ///
    /// Ici chaque effet est une émission <see cref="ParticleSystem"/>, et rien d'autre : on branche une
    /// texture, une forme et des couleurs, puis on laisse le moteur de particules d'Unity faire le reste
    /// — durée de vie, gravité, rotation, fondu, croissance et fin propre.
    ///
    /// Chaque texture naît du code (<see cref="TextureOf"/>) : des pixels blancs, l'alpha seul dessinant
    /// la forme. Textures et matériaux sont gardés en cache et partagés entre les effets.
    /// </summary>
    public static class VfxParticles
    {
        /// <summary>Le shader des particules, chargé depuis les ressources.</summary>
        private const string ShaderPath = "Shaders/PeltedexParticle";

        /// <summary>Le nombre de lumières d'effet allumées en même temps, au plus.</summary>
        private const int MaxLights = 3;

        private static readonly Dictionary<VfxTex, Texture2D> Textures = new Dictionary<VfxTex, Texture2D>();
        private static readonly Dictionary<long, Material> Materials = new Dictionary<long, Material>();

        /// <summary>La texture d'une forme, tracée une fois pour toutes par <see cref="AlphaAt"/>.</summary>
        public static Texture2D TextureOf(VfxTex kind)
        {
            // A cached entry can be a destroyed Unity object, which compares equal to null; in
            // that case the texture is rebuilt and the entry replaced.
            if (Textures.TryGetValue(kind, out Texture2D cached) && cached != null) return cached;

            Texture2D texture = new Texture2D(64, 64, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                hideFlags = HideFlags.HideAndDontSave,
                name = "Peltedex particule " + kind,
            };

            Color32[] pixels = new Color32[64 * 64];
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    // Sampling at pixel centres keeps the grid symmetric: pixel 0 maps to -0.984
                    // and pixel 63 to +0.984, never to the exact edge.
                    float u = (x + 0.5f) / 64f * 2f - 1f; // -1…1 : le bord du carré
                    float v = (y + 0.5f) / 64f * 2f - 1f;
                    // Shapes may return values outside 0…1 (the ring or a sum of terms), so the
                    // value is clamped before scaling to a byte.
                    byte alpha = (byte)Mathf.RoundToInt(Mathf.Clamp01(AlphaAt(kind, u, v)) * 255f);
                    pixels[y * 64 + x] = new Color32(255, 255, 255, alpha);
                }
            }

            texture.SetPixels32(pixels);
            // The second argument drops the CPU copy of the pixels; after this the texture can no
            // longer be read or rewritten from script.
            texture.Apply(false, true); // inaltérables : un effet ne corrige pas ses pixels
            Textures[kind] = texture;
            return texture;
        }

        /// <summary>
        /// L'alpha d'une forme à un point du carré : <paramref name="u"/> et <paramref name="v"/> visent
        /// de -1 à 1 du bord à l'autre, l'origine au milieu. 1 est le plein, 0 le vide — et
        /// <see cref="TextureOf"/> l'écrête avant d'écrire.
        /// </summary>
        public static float AlphaAt(VfxTex kind, float u, float v)
        {
            float r = Mathf.Sqrt(u * u + v * v);
            switch (kind)
            {
                case VfxTex.Ring:
                {
                    // Un trait qui se fond des deux côtés de son centre.
                    float ring = 1f - Mathf.Abs(r - 0.82f) / 0.14f;
                    return ring <= 0f ? 0f : ring * ring;
                }

                case VfxTex.Star:
                {
                    float spike = 1f - (Mathf.Sqrt(Mathf.Abs(u)) + Mathf.Sqrt(Mathf.Abs(v)));
                    float hub = Mathf.Clamp01(1f - r * 2.2f);
                    return Mathf.Max(spike <= 0f ? 0f : spike * spike, hub * hub);
                }

                case VfxTex.Beam:
                {
                    float line = 1f - Mathf.Abs(v);
                    return line <= 0f ? 0f : line * line;
                }

                case VfxTex.Crescent:
                {
                    float body = Mathf.Clamp01((0.94f - r) / 0.08f);
                    // The cut is a second, larger disc shifted right by 0.42; only pixels outside
                    // it keep their alpha, which leaves the crescent on the left.
                    float cut = Mathf.Clamp01((Mathf.Sqrt((u - 0.42f) * (u - 0.42f) + v * v) - 0.8f) / 0.08f);
                    return body * cut;
                }

                case VfxTex.Rune:
                {
                    // Le sceau du cercle enchanté : deux anneaux, douze rayons entre eux et six points
                    // posés aux sommets d'un hexagone.
                    float outer = Band(r, 0.92f, 0.035f);
                    float inner = Band(r, 0.6f, 0.03f);
                    // turn runs from -0.5 to 0.5, so turn * 12 minus its floor gives the position
                    // within one of twelve 30° sectors; values near 0 or 1 lie on a spoke line.
                    float turn = Mathf.Atan2(v, u) / (Mathf.PI * 2f);
                    float spoke = turn * 12f - Mathf.Floor(turn * 12f);
                    // Rays are only drawn between the inner ring (0.6) and the outer ring (0.92),
                    // so they join the two without crossing the centre.
                    float ray = r > 0.62f && r < 0.9f && (spoke < 0.07f || spoke > 0.93f) ? 1f : 0f;
                    float gems = 0f;
                    for (int gem = 0; gem < 6; gem++)
                    {
                        float angle = gem * Mathf.PI / 3f;
                        float dx = u - Mathf.Cos(angle) * 0.76f;
                        float dy = v - Mathf.Sin(angle) * 0.76f;
                        gems = Mathf.Max(gems, Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy) / 0.055f));
                    }
                    return Mathf.Max(Mathf.Max(outer, inner), Mathf.Max(ray * 0.8f, gems));
                }

                case VfxTex.Leaf:
                {
                    // Un fuseau pointu aux deux bouts, avec sa nervure centrale.
                    if (Mathf.Abs(u) >= 0.98f) return 0f;
                    float body = Mathf.Clamp01((0.42f * Mathf.Pow(1f - u * u, 0.7f) - Mathf.Abs(v)) / 0.08f);
                    float rib = Mathf.Abs(v) < 0.025f ? 0.35f : 0f; // la nervure centrale
                    return Mathf.Min(1f, body * 0.85f + body * rib);
                }

                case VfxTex.Shard:
                {
                    if (u < -0.5f || u > 0.95f) return 0f;
                    // The half-width falls linearly from 0.4 at u = -0.5 to zero at u = 0.95,
                    // giving a wedge pointing along +u.
                    return Mathf.Clamp01((0.4f * (0.95f - u) / 1.45f - Mathf.Abs(v)) / 0.06f);
                }

                case VfxTex.Smoke:
                {
                    // Un disque doux troublé par deux octaves de bruit : des bouffées plutôt qu'une boule.
                    float body = Mathf.Clamp01(1f - r);
                    float puffs = ValueNoise(u * 2.2f + 3f, v * 2.2f + 7f) * 0.65f + ValueNoise(u * 5f + 11f, v * 5f + 2f) * 0.35f;
                    return body * body * (0.45f + 0.75f * puffs);
                }

                case VfxTex.Hex:
                {
                    // Un bord d'hexagone net et un léger remplissage qui s'éteint vers le bord.
                    float d = Mathf.Max(Mathf.Abs(u) * 0.8660254f + Mathf.Abs(v) * 0.5f, Mathf.Abs(v));
                    float edge = Band(d, 0.8f, 0.06f);
                    float facet = d < 0.8f ? 0.12f * (1f - d / 0.8f) : 0f;
                    return Mathf.Max(edge, facet);
                }

                case VfxTex.Flame:
                {
                    // Arrondie en bas et plus étroite en pointe : le corps d'une flamme.
                    float t = (v + 0.9f) / 1.85f; // 0 au talon, 1 à la pointe
                    if (t <= 0f || t >= 1f) return 0f;
                    // Below t = 0.28 the width follows a rounded base, reaching its full 0.42 at t
                    // = 0.28; above it the width tapers to zero at the tip.
                    float width = t < 0.28f
                        ? 0.42f * Mathf.Sqrt(Mathf.Max(0f, 1f - (t - 0.28f) / 0.28f * ((t - 0.28f) / 0.28f)))
                        : 0.42f * Mathf.Pow(1f - (t - 0.28f) / 0.72f, 1.25f);
                    return Mathf.Clamp01((width - Mathf.Abs(u)) / 0.1f) * (0.55f + 0.45f * (1f - t));
                }

                case VfxTex.Chevron:
                {
                    if (u < -0.3f || u > 0.9f) return 0f;
                    float arm = (0.8f - u) * 0.9f;
                    float d = Mathf.Abs(Mathf.Abs(v) - arm);
                    return Mathf.Clamp01(1f - d / 0.11f);
                }

                case VfxTex.Hawk:
                {
                    // La silhouette en vol d'un oiseau : le corps, la tête et deux ailes en V.
                    float body = Mathf.Clamp01(1f - ((u - 0.1f) * (u - 0.1f) / 0.2f + v * v / 0.012f));
                    float head = Mathf.Clamp01(1f - ((u - 0.55f) * (u - 0.55f) + v * v) / 0.012f);
                    float av = Mathf.Abs(v);
                    float wings = 0f;
                    if (av < 0.92f)
                    {
                        float centre = 0.3f - 0.7f * av;                 // la hauteur de l'aile à cet endroit
                        float half = 0.05f + 0.13f * (1f - av / 0.92f);  // elle s'amincit vers la pointe
                        wings = Mathf.Clamp01(1f - Mathf.Abs(u - centre) / half);
                    }
                    return Mathf.Clamp01(Mathf.Max(body, Mathf.Max(head, wings)));
                }

                case VfxTex.Drop:
                {
                    // Goutte : un disque et une pointe claire décalée.
                    float round = Mathf.Clamp01((0.86f - r) / 0.1f);
                    float du = u + 0.32f, dv = v - 0.32f;
                    float tip = Mathf.Clamp01(1f - Mathf.Sqrt(du * du + dv * dv) / 0.2f);
                    return Mathf.Min(1f, round * 0.65f + tip);
                }

                default:
                {
                    float soft = 1f - r; // une bulle
                    return soft <= 0f ? 0f : soft * soft;
                }
            }
        }

        /// <summary>La caméra que regarde le joueur, ou la première caméra à défaut.</summary>
        public static Camera ViewCamera()
        {
            Camera camera = Camera.main;
            if (camera != null) return camera;
            // With no main camera this falls back to the first of all cameras, and returns null
            // when none exist.
            return Camera.allCamerasCount > 0 ? Camera.allCameras[0] : null;
        }

        /// <summary>1 au centre du trait, 0 à plus d'une demi-largeur.</summary>
        private static float Band(float value, float center, float half)
        {
            float band = 1f - Mathf.Abs(value - center) / half;
            return band <= 0f ? 0f : band * band;
        }

        /// <summary>Un bruit reproductible : les bouffées de fumée ne bougent pas d'une image à l'autre.</summary>
        private static float Hash(float x, float y)
        {
            // The hash uses only the cell coordinates, so the same cell always gives the same
            // value and a cached smoke texture never changes between rebuilds.
            float h = Mathf.Sin(x * 127.1f + y * 311.7f) * 43758.547f;
            return h - Mathf.Floor(h);
        }

        /// <summary>Un bruit de valeur lissé.</summary>
        private static float ValueNoise(float x, float y)
        {
            float cx = Mathf.Floor(x), cy = Mathf.Floor(y);
            float fx = x - cx, fy = y - cy;
            // The smoothstep curve flattens the blend at cell borders, so the noise has no visible
            // creases where cells meet.
            fx = fx * fx * (3f - 2f * fx);
            fy = fy * fy * (3f - 2f * fy);
            float a = Mathf.Lerp(Hash(cx, cy), Hash(cx + 1f, cy), fx);
            float b = Mathf.Lerp(Hash(cx, cy + 1f), Hash(cx + 1f, cy + 1f), fx);
            return Mathf.Lerp(a, b, fy);
        }

        private static Shader _shader;

        /// <summary>Le shader de particules du projet ; Sprites/Default s'il manque.</summary>
        private static Shader ParticleShader()
        {
            // The lookup runs once; after that the cached shader is reused even if it came from
            // the fallback.
            if (_shader == null)
            {
                _shader = Resources.Load<Shader>(ShaderPath);
                if (_shader == null) _shader = Shader.Find("Sprites/Default");
            }
            return _shader;
        }

        /// <summary>Le matériau d'une forme, d'un mélange et d'une intensité, partagé par tout ce qui le montre.</summary>
        public static Material MaterialOf(VfxTex tex, bool additive, float intensity)
        {
            // The key packs the shape above bit 40, the blend flag at bit 32 and the intensity in
            // hundredths in the low bits, so 1.6 and 1.604 share one material (both round to 160)
            // while 1.6 and 1.61 do not. A negative intensity would sign-extend into the upper
            // bits, so callers only pass positive values.
            long key = ((long)tex << 40) | ((additive ? 1L : 0L) << 32) | Mathf.RoundToInt(intensity * 100f);
            if (Materials.TryGetValue(key, out Material cached) && cached != null) return cached;

            Material material = new Material(ParticleShader())
            {
                hideFlags = HideFlags.HideAndDontSave,
                name = "Peltedex particule " + tex + (additive ? " add" : " alpha"),
                mainTexture = TextureOf(tex),
            };
            // Blend factors are only set on shaders exposing them; other shaders keep their own
            // blending, and the additive flag then only changes the cache key.
            if (material.HasProperty("_SrcBlend"))
            {
                material.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
                material.SetFloat("_DstBlend", (float)(additive
                    ? UnityEngine.Rendering.BlendMode.One
                    : UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha));
            }
            if (material.HasProperty("_Intensity")) material.SetFloat("_Intensity", intensity);
            Materials[key] = material;
            return material;
        }

        /// <summary>
        /// Une émission d'Unity, bâtie d'après <see cref="PartSpec"/> : durée, vitesse, taille, forme,
        /// couleurs, croissance et rendu. Sans boucle, elle se détruit seule une fois éteinte.
        /// </summary>
        internal static ParticleSystem Make(Transform parent, string name, Vector3 position, Quaternion rotation, PartSpec spec)
        {
            if (parent == null) return null;
            GameObject host = new GameObject(name);
            host.transform.SetParent(parent, false);
            host.transform.position = position;
            host.transform.rotation = rotation;

            ParticleSystem system = host.AddComponent<ParticleSystem>();
            // A freshly added system may already be running; stopping and clearing it first lets
            // the modules below be set before the one explicit Play at the end.
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            ParticleSystem.MainModule main = system.main;
            main.loop = spec.Loop;
            // Une durée nulle est refusée : l'assemblage du moteur tombe dans NaN.
            main.duration = Mathf.Max(0.05f, spec.Duration);
            main.playOnAwake = false;
            // The upper bound is raised to the lower one, so a spec whose second value is smaller
            // collapses to a constant instead of an inverted range.
            main.startLifetime = new ParticleSystem.MinMaxCurve(spec.Life0, Mathf.Max(spec.Life0, spec.Life1));
            main.startSpeed = new ParticleSystem.MinMaxCurve(spec.Speed0, Mathf.Max(spec.Speed0, spec.Speed1));
            main.startSize = new ParticleSystem.MinMaxCurve(spec.Size0, Mathf.Max(spec.Size0, spec.Size1));
            // Le blanc laisse le dégradé de couleur jouer tout seul à l'affichage.
            main.startColor = Color.white;
            if (spec.RandomRotation) main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.gravityModifier = spec.Gravity;
            main.simulationSpace = spec.World ? ParticleSystemSimulationSpace.World : ParticleSystemSimulationSpace.Local;
            // The pool holds twice the requested count, never under 16 nor over 300: a count of 5
            // gives 16, a count of 60 gives 120, and a count of 200 gives 300.
            main.maxParticles = Mathf.Clamp(Mathf.Max(spec.Count * 2, 16), 16, EffectsQuality.MaxParticlesPerSystem);
            // Only non-looping emissions destroy their host when they finish; looping ones
            // (trails, projectile halos) stay alive until their owner removes them.
            main.stopAction = spec.Loop ? ParticleSystemStopAction.None : ParticleSystemStopAction.Destroy;

            ParticleSystem.EmissionModule emission = system.emission;
            emission.enabled = true;
            emission.rateOverTime = spec.Rate;
            emission.rateOverDistance = spec.RateOverDistance;
            // With neither a rate over time nor a rate over distance, the emission falls back to a
            // single burst at time zero, clamped to 1…300 so the cast to short cannot overflow. A
            // count of zero still emits one particle.
            if (spec.Rate <= 0f && spec.RateOverDistance <= 0f)
                emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)Mathf.Clamp(spec.Count, 1, EffectsQuality.MaxParticlesPerSystem)) });

            ParticleSystem.ShapeModule shape = system.shape;
            shape.enabled = spec.Shape != VfxShape.Point;
            switch (spec.Shape)
            {
                case VfxShape.Sphere:
                    shape.shapeType = ParticleSystemShapeType.Sphere;
                    shape.radius = spec.Radius;
                    break;
                case VfxShape.Cone:
                    shape.shapeType = ParticleSystemShapeType.Cone;
                    shape.angle = spec.Angle;
                    shape.radius = spec.Radius;
                    break;
                case VfxShape.Tube:
                    shape.shapeType = ParticleSystemShapeType.Cone; // angle nul : un tube qui ne s'évase pas
                    shape.angle = 0f;
                    shape.radius = spec.Radius;
                    shape.radiusThickness = 0.35f;
                    break;
                case VfxShape.Disc:
                    shape.shapeType = ParticleSystemShapeType.Circle;
                    shape.radius = spec.Radius;
                    shape.radiusThickness = 1f; // tout le disque plutôt que le seul cercle
                    break;
                case VfxShape.Edge:
                    shape.shapeType = ParticleSystemShapeType.Circle;
                    shape.radius = spec.Radius;
                    shape.radiusThickness = 0f;
                    break;
            }

            if (Mathf.Abs(spec.Orbit) > 0.001f)
            {
                ParticleSystem.VelocityOverLifetimeModule velocity = system.velocityOverLifetime;
                velocity.enabled = true;
                // Zero linear curves are set on all three axes so that only the orbit around the
                // local Y axis moves the particles.
                velocity.space = ParticleSystemSimulationSpace.Local;
                velocity.x = new ParticleSystem.MinMaxCurve(0f);
                velocity.y = new ParticleSystem.MinMaxCurve(0f);
                velocity.z = new ParticleSystem.MinMaxCurve(0f);
                velocity.orbitalY = new ParticleSystem.MinMaxCurve(spec.Orbit);
            }

            if (spec.Noise > 0.001f)
            {
                ParticleSystem.NoiseModule noise = system.noise;
                noise.enabled = true;
                noise.strength = spec.Noise;
                noise.frequency = 1.4f;
                noise.quality = ParticleSystemNoiseQuality.Low;
            }

            ParticleSystem.ColorOverLifetimeModule colors = system.colorOverLifetime;
            colors.enabled = true;
            Gradient gradient = new Gradient();
            // Alpha follows the starting colour only: full at birth, 80% at 60% of the lifetime
            // and zero at death; the alpha of the end colour is ignored.
            gradient.SetKeys(
                spec.UseMid
                    ? new[] { new GradientColorKey(spec.From, 0f), new GradientColorKey(spec.Mid, 0.3f), new GradientColorKey(spec.To, 1f) }
                    : new[] { new GradientColorKey(spec.From, 0f), new GradientColorKey(spec.To, 1f) },
                new[] { new GradientAlphaKey(spec.From.a, 0f), new GradientAlphaKey(spec.From.a * 0.8f, 0.6f), new GradientAlphaKey(0f, 1f) });
            colors.color = new ParticleSystem.MinMaxGradient(gradient);

            if (spec.Grow || spec.Shrink)
            {
                ParticleSystem.SizeOverLifetimeModule size = system.sizeOverLifetime;
                size.enabled = true;
                AnimationCurve curve = spec.Grow
                    ? new AnimationCurve(new Keyframe(0f, 0.05f), new Keyframe(0.35f, 0.85f), new Keyframe(1f, 1f))
                    : AnimationCurve.Linear(0f, 1f, 1f, 0f);
                // The curve scales the start size: growing particles start at 5% and reach 85% by
                // 35% of the lifetime; shrinking ones go linearly from full size to nothing.
                size.size = new ParticleSystem.MinMaxCurve(1f, curve);
            }

            ParticleSystemRenderer renderer = host.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = MaterialOf(spec.Tex, spec.Additive, spec.Intensity);
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            if (spec.Stretch)
            {
                renderer.renderMode = ParticleSystemRenderMode.Stretch;
                renderer.lengthScale = 2.2f;
                renderer.velocityScale = 0.12f;
            }
            else
            {
                // À plat : le dessin couché, face au ciel ; sinon face à la caméra.
                renderer.renderMode = spec.Flat ? ParticleSystemRenderMode.HorizontalBillboard : ParticleSystemRenderMode.Billboard;
            }

            // Play is called last so that every module set above is in place before the first
            // particles spawn.
            system.Play();
            return system;
        }

        /// <summary>Le halo doux qui naît, grandit et s'efface.</summary>
        public static void Glow(Transform parent, Vector3 position, Color color, float size, float seconds)
        {
            Make(parent, "Lueur", position, Quaternion.identity, new PartSpec
            {
                Tex = VfxTex.Soft, Count = 1,
                Life0 = seconds, Life1 = seconds, Size0 = size, Size1 = size,
                From = color, To = color, Grow = true, Duration = seconds, Intensity = 1.8f,
            });
        }

        /// <summary>L'étoile qui luit, grandit et s'efface.</summary>
        public static void StarFlash(Transform parent, Vector3 position, Color color, float size, float seconds)
        {
            Make(parent, "Étoile", position, Quaternion.identity, new PartSpec
            {
                Tex = VfxTex.Star, Count = 1,
                Life0 = seconds, Life1 = seconds, Size0 = size, Size1 = size,
                From = color, To = color, Grow = true, Duration = seconds, Intensity = 1.8f,
            });
        }

        /// <summary>
        /// Des éclats étirés qui partent en cône le long de <paramref name="direction"/> (monde), ou en
        /// gerbe dans tous les sens quand elle est nulle.
        /// </summary>
        /// <param name="body">Une couleur intermédiaire facultative du dégradé.</param>
        public static void Sparks(Transform parent, Vector3 position, Vector3 direction, Color from, Color to, int count, float speed, float seconds, Color? body = null)
        {
            // A direction shorter than 0.01 counts as none, since LookRotation needs a non-zero
            // vector; the sparks then spread as a sphere.
            bool aiming = direction.sqrMagnitude > 0.0001f;
            Make(parent, "Étincelles", position, aiming ? Quaternion.LookRotation(direction) : Quaternion.identity, new PartSpec
            {
                Tex = VfxTex.Soft, Count = EffectsQuality.Count(count),
                Life0 = seconds * 0.5f, Life1 = seconds, Speed0 = speed * 0.5f, Speed1 = speed,
                Size0 = 0.07f, Size1 = 0.13f, From = from, To = to, Gravity = 0.6f,
                Shape = aiming ? VfxShape.Cone : VfxShape.Sphere, Angle = 28f, Radius = 0.08f,
                Stretch = true, Shrink = true, Duration = 0.1f, Intensity = 1.6f,
                UseMid = body.HasValue, Mid = body ?? Color.white,
            });
        }

        /// <summary>La bouffée de fumée qui monte et s'étend.</summary>
        public static void Puff(Transform parent, Vector3 position, Color color, int count, float radius, float seconds, float rise)
        {
            // A negative rise gives negative gravity, which makes the smoke climb.
            Make(parent, "Bouffée", position, Quaternion.identity, new PartSpec
            {
                Tex = VfxTex.Smoke, RandomRotation = true, Count = EffectsQuality.Count(count),
                Life0 = seconds * 0.6f, Life1 = seconds, Speed0 = 0.2f, Speed1 = 0.8f,
                Size0 = 0.25f, Size1 = 0.5f, From = new Color(color.r, color.g, color.b, 0.6f), To = color,
                Gravity = -rise, Shape = VfxShape.Sphere, Radius = radius, Additive = false,
                Grow = true, Duration = 0.1f, Intensity = 1f,
            });
        }

        /// <summary>L'anneau qui s'élargit à plat au sol.</summary>
        public static void Wave(Transform parent, Vector3 position, Color color, float radius, float seconds)
        {
            // The small lift keeps the flat ring from sinking into the ground plane; Pad and
            // Scorch use 0.03 and 0.02 for the same reason.
            Make(parent, "Onde", position + new Vector3(0f, 0.04f, 0f), Quaternion.identity, new PartSpec
            {
                Tex = VfxTex.Ring, Count = 1,
                Life0 = seconds, Life1 = seconds, Size0 = radius * 2f, Size1 = radius * 2f,
                From = color, To = color, Flat = true, Grow = true,
                Duration = seconds, Intensity = 1.6f,
            });
        }

        /// <summary>La nappe posée à plat au sol, en partie transparente.</summary>
        public static void Pad(Transform parent, Vector3 position, Color color, float size, float seconds)
        {
            Make(parent, "Nappe", position + new Vector3(0f, 0.03f, 0f), Quaternion.identity, new PartSpec
            {
                Tex = VfxTex.Soft, Count = 1,
                Life0 = seconds, Life1 = seconds, Size0 = size, Size1 = size,
                From = new Color(color.r, color.g, color.b, 0.7f), To = color,
                Flat = true, Duration = seconds, Intensity = 1.2f,
            });
        }

        /// <summary>Un faisceau qui monte du sol. <paramref name="up"/> (faux) le descend du ciel.</summary>
        public static void Column(Transform parent, Vector3 position, Color from, Color to, float radius, float height, float seconds, int count, bool up = true)
        {
            // The cone shape emits along its local forward axis, so a pitch of -90° sends the
            // particles upward and +90° sends them downward.
            Quaternion rotation = Quaternion.Euler(up ? -90f : 90f, 0f, 0f); // le tube part droit vers l'avant
            Make(parent, "Colonne", position, rotation, new PartSpec
            {
                Tex = VfxTex.Soft, Count = EffectsQuality.Count(count),
                Life0 = seconds * 0.6f, Life1 = seconds,
                Speed0 = height / seconds * 0.8f, Speed1 = height / seconds * 1.3f,
                Size0 = 0.12f, Size1 = 0.26f, From = from, To = to,
                Shape = VfxShape.Tube, Radius = radius, Shrink = true,
                Duration = 0.12f, Intensity = 1.6f,
            });
        }

        /// <summary>Les grains lents qui flottent et montent dans l'air.</summary>
        public static void Motes(Transform parent, Vector3 position, Color from, Color to, float radius, int count, float seconds)
        {
            Make(parent, "Lucioles", position, Quaternion.identity, new PartSpec
            {
                Tex = VfxTex.Soft, Count = EffectsQuality.Count(count),
                Life0 = seconds * 0.7f, Life1 = seconds, Speed0 = 0.2f, Speed1 = 0.7f,
                Size0 = 0.1f, Size1 = 0.2f, From = from, To = to, Gravity = -0.12f,
                Shape = VfxShape.Sphere, Radius = radius, Shrink = true,
                Duration = 0.2f, Intensity = 1.8f,
            });
        }

        /// <summary>
        /// La traînée d'un projectile : une émission à la distance, simulée en monde pour qu'elle reste
        /// derrière le projectile. Chaque <see cref="VfxElement"/> lui donne sa texture, sa gravité et son
        /// agitation.
        /// </summary>
        internal static ParticleSystem Trail(Transform head, Color from, Color to, float size, float seconds, float density, VfxElement element = VfxElement.Neutral)
        {
            VfxTex tex = VfxTex.Soft;
            float gravity = 0f;
            float noise = 0f;
            bool additive = true;
            bool arc = false;

            switch (element)
            {
                case VfxElement.Fire:
                    tex = VfxTex.Flame; gravity = -0.35f; noise = 0.25f; // monte et vacille
                    break;
                case VfxElement.Water:
                    tex = VfxTex.Drop; gravity = 0.9f; additive = false; // tombe et s'égoutte
                    break;
                case VfxElement.Air:
                    arc = true; noise = 0.15f; // étirée par le vent
                    break;
                case VfxElement.Earth:
                    tex = VfxTex.Shard; gravity = 1.1f; additive = false; // débris, et lourds
                    break;
                case VfxElement.Arcane:
                    noise = 0.9f; // nuage agité
                    break;
                case VfxElement.Light:
                    tex = VfxTex.Star; // flocons, et non la perle sphérique
                    break;
            }

            // Without a rate over time, the trail emits only as its head moves: with density 14
            // and a scale of 1, that is 14 particles per unit of distance, never fewer than 2.
            return Make(head, "Traînée", head.position, Quaternion.identity, new PartSpec
            {
                Tex = tex, Gravity = gravity, Noise = noise, Additive = additive,
                Stretch = arc, RandomRotation = tex == VfxTex.Shard || tex == VfxTex.Star,
                Count = 60, RateOverDistance = Mathf.Max(2f, density * EffectsQuality.ParticleScale),
                Life0 = seconds * 0.6f, Life1 = seconds,
                Size0 = size * 0.6f, Size1 = size, From = from, To = to,
                Shrink = true, World = true, Loop = true,
                Duration = 1f, Intensity = 1.6f,
            });
        }

        /// <summary>
        /// Le rayon : un trait droit de <paramref name="a"/> à <paramref name="b"/> qui s'efface
        /// (<see cref="VfxBeamFade"/>).
        /// </summary>
        public static void Beam(Transform parent, Vector3 a, Vector3 b, Color color, float width, float seconds)
        {
            if (parent == null) return;
            GameObject host = new GameObject("Rayon");
            host.transform.SetParent(parent, false);
            LineRenderer line = host.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.positionCount = 2;
            line.SetPosition(0, a);
            line.SetPosition(1, b);
            line.numCapVertices = 6;
            line.textureMode = LineTextureMode.Stretch;
            line.sharedMaterial = MaterialOf(VfxTex.Beam, true, 1.8f);
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.widthMultiplier = width;
            line.startColor = color;
            line.endColor = color;
            VfxBeamFade.Attach(line, color, width, seconds);
        }

        /// <summary>
        /// La foudre en deux traits, un halo et un cœur, confiée à <see cref="VfxLightning"/>.
        /// </summary>
        public static void Lightning(Transform parent, Vector3 a, Vector3 b, Color halo, Color core, float width, float seconds, int segments = 8, float jitter = 0.35f)
        {
            VfxLightning.Spawn(parent, a, b, halo, core, width, seconds, segments, jitter);
        }

        /// <summary>La lueur vive ajoutée au-dessus du point visé, en nombre borné.</summary>
        public static void FlashLight(Transform parent, Vector3 position, Color color, float intensity, float range, float seconds)
        {
            // Lights stop once three are alive at the same time, and none are added at all when
            // the quality setting turns them off.
            if (!EffectsQuality.Lights || VfxLightFade.Live >= MaxLights) return;
            if (parent == null) return;

            GameObject host = new GameObject("Lumière");
            host.transform.SetParent(parent, false);
            host.transform.position = position + new Vector3(0f, 0.8f, 0f);
            Light light = host.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = color;
            light.intensity = intensity;
            light.range = range;
            light.shadows = LightShadows.None;
            VfxLightFade.Attach(light, seconds);
        }

        /// <summary>L'éclat qui jaillit du coup — feuilles, fragments, ou gerbe d'étincelles.</summary>
        public static void Debris(Transform parent, Vector3 position, VfxFlavor flavor, Color from, Color to, int count, float speed, float seconds)
        {
            if (flavor == VfxFlavor.Energy)
            {
                Sparks(parent, position, Vector3.zero, from, to, count, speed, seconds);
                return;
            }

            bool organic = flavor == VfxFlavor.Organic;
            Make(parent, organic ? "Feuilles" : "Éclats", position, Quaternion.identity, new PartSpec
            {
                Tex = organic ? VfxTex.Leaf : VfxTex.Shard, RandomRotation = true,
                Count = EffectsQuality.Count(count), Life0 = seconds * 0.6f, Life1 = seconds,
                Speed0 = speed * 0.4f, Speed1 = speed, Size0 = organic ? 0.22f : 0.14f, Size1 = organic ? 0.36f : 0.26f,
                From = from, To = to, Gravity = organic ? 0.25f : 1.3f, Shape = VfxShape.Sphere, Radius = 0.1f,
                Additive = false, Shrink = !organic, Duration = 0.1f, Intensity = 1.1f,
            });
        }

        /// <summary>La trace du feu au sol, qui s'efface en quelques secondes.</summary>
        public static void Scorch(Transform parent, Vector3 position, float size, float seconds)
        {
            Make(parent, "Marque", position + new Vector3(0f, 0.02f, 0f), Quaternion.identity, new PartSpec
            {
                Tex = VfxTex.Smoke, RandomRotation = true, Count = 1,
                Life0 = seconds, Life1 = seconds, Size0 = size, Size1 = size,
                From = new Color(0.04f, 0.03f, 0.03f, 0.55f), To = new Color(0.04f, 0.03f, 0.03f, 0.55f),
                Flat = true, Additive = false, Duration = seconds, Intensity = 1f,
            });
        }

        /// <summary>
        /// Le noyau qui voyage du lancer : halo, cœur et traînée.
        /// Donne le <c>GameObject</c> pour que l'appelant le déplace et le retire.
        /// </summary>
        internal static GameObject Head(Transform parent, Vector3 position, Color main, Color core, Color tail, float size, float trailSeconds, VfxElement element = VfxElement.Neutral)
        {
            if (parent == null) return null;
            GameObject host = new GameObject("Projectile");
            host.transform.SetParent(parent, false);
            host.transform.position = position;

            // The halo and core loop with a five-second life so they stay visible for as long as
            // the projectile exists; the caller removes them by destroying the host.
            Make(host.transform, "Halo", position, Quaternion.identity, new PartSpec
            {
                Tex = VfxTex.Soft, Count = 1, Rate = 0f,
                Life0 = 5f, Life1 = 5f, Size0 = size * 2.2f, Size1 = size * 2.2f,
                From = main, To = main, Loop = true, Duration = 5f, Intensity = 1.6f,
            });
            Make(host.transform, "Cœur", position, Quaternion.identity, new PartSpec
            {
                Tex = VfxTex.Soft, Count = 1,
                Life0 = 5f, Life1 = 5f, Size0 = size, Size1 = size,
                From = core, To = core, Loop = true, Duration = 5f, Intensity = 2f,
            });

            Trail(host.transform, main, tail, size, trailSeconds, 14f, element);
            return host;
        }

        /// <summary>
        /// Un fil de points le long d'un trait, pour la foudre qui zigzague.
        /// <paramref name="jitter"/> est l'écart maximal, nul aux deux bouts et plein au milieu ;
        /// <paramref name="seed"/> rend le tracé reproductible.
        /// </summary>
        public static List<Vector3> LightningPoints(Vector3 a, Vector3 b, int segments, float jitter, int seed)
        {
            // At least two segments are used; the jitter only moves the inner points, and a and b
            // stay exactly in place.
            int n = Mathf.Max(2, segments);
            List<Vector3> points = new List<Vector3>(n + 1) { a };
            Vector3 delta = b - a;
            Vector3 axis = delta.sqrMagnitude > 0.0001f ? delta.normalized : Vector3.forward;
            // The first side axis is perpendicular to the bolt and to world up; a vertical bolt
            // has no such axis, so world right is used instead.
            Vector3 across = Vector3.Cross(axis, Vector3.up);
            if (across.sqrMagnitude < 0.0001f) across = Vector3.right;
            across.Normalize();
            Vector3 other = Vector3.Cross(axis, across).normalized;
            // The same seed always gives the same points, so a bolt can be redrawn identically.
            System.Random random = new System.Random(seed);
            for (int i = 1; i < n; i++)
            {
                float along = i / (float)n;
                // The sine makes the offset zero at both ends and largest at the midpoint, so the
                // zigzag closes on a and b.
                float reach = Mathf.Sin(along * Mathf.PI);
                float u = (float)random.NextDouble() * 2f - 1f;
                float v = (float)random.NextDouble() * 2f - 1f;
                points.Add(a + delta * along + (across * u + other * v) * jitter * reach);
            }
            points.Add(b);
            return points;
        }
    }
}
