/*
 * Turns a spell recipe into particle, sprite, wave and lightning effects under a given parent
 * transform, in three moments: preparation, impact and lingering ground effect. Gather, Impact and
 * Ground each branch on the recipe's element and scale their particle counts from the recipe's
 * Mass before calling the shared builders. Element keys arrive either in enum spelling or in the
 * palette's French words, and both paths fall back to Neutral. The builders fill a PartSpec and
 * hand it to VfxParticles.Make. Any field they leave unset keeps the PartSpec default.
 */
using System;
using MMO.Shared.World;
using UnityEngine;

namespace Peltedex.Client.Gameplay.Art
{
    public static class VfxElements
    {
        /// <summary>La clé telle qu'écrite dans les fiches, tolérante à la casse.</summary>
        public static VfxElement Parse(string key)
        {
            // Null or empty gives Neutral without parsing. Otherwise Enum.TryParse ignores case,
            // so "fire" and "FIRE" match the same member. Unknown text also falls back to Neutral,
            // but a numeric string parses to that underlying value even when no member is declared
            // for it.
            return string.IsNullOrEmpty(key)
                ? VfxElement.Neutral
                : Enum.TryParse(key, true, out VfxElement parsed) ? parsed : VfxElement.Neutral;
        }

        /// <summary>
        /// Le vocabulaire de la palette (<c>"feu"</c>, <c>"eau"</c>…) traduit en élément.
        /// </summary>
        public static VfxElement FromPalette(string element)
        {
            // The match is exact and case-sensitive, and a null string reaches the default branch.
            // No palette word maps to Arcane.
            switch (element)
            {
                case "feu": return VfxElement.Fire;
                case "eau": return VfxElement.Water;
                case "terre": return VfxElement.Earth;
                case "air": return VfxElement.Air;
                case "lumiere": return VfxElement.Light;
                case "soin": return VfxElement.Heal;
                case "bouclier": return VfxElement.Protection;
                default: return VfxElement.Neutral;
            }
        }

        internal static void Flames(Transform fx, Vector3 pos, SpellVfxRecipe r, int count, float radius, float seconds)
        {
            // Lifetime runs from 60% to 100% of seconds, so 0.5 s gives 0.3 to 0.5 s. The end
            // colour is Second darkened to half red and 40% green and blue, with zero alpha.
            VfxParticles.Make(fx, "Flammes", pos, Quaternion.identity, new PartSpec
            {
                Tex = VfxTex.Flame, Count = EffectsQuality.Count(count),
                Life0 = seconds * 0.6f, Life1 = seconds,
                Speed0 = 0.4f, Speed1 = 1.3f, Size0 = 0.28f, Size1 = 0.55f,
                From = r.Core, Mid = r.Main, To = new Color(r.Second.r * 0.5f, r.Second.g * 0.4f, r.Second.b * 0.4f, 0f), UseMid = true,
                Gravity = -0.45f, Noise = 0.3f,
                Shape = VfxShape.Sphere, Radius = radius, Shrink = true,
                Duration = 0.1f, Intensity = 1.7f,
            });
        }

        internal static void Embers(Transform fx, Vector3 pos, SpellVfxRecipe r, int count, float radius, float seconds)
        {
            // Same lifetime rule and sphere shape as Flames, but the sprites are much smaller,
            // Noise is doubled and the colour ends on Second unchanged.
            VfxParticles.Make(fx, "Braises", pos, Quaternion.identity, new PartSpec
            {
                Tex = VfxTex.Soft, Count = EffectsQuality.Count(count),
                Life0 = seconds * 0.6f, Life1 = seconds,
                Speed0 = 0.5f, Speed1 = 1.6f, Size0 = 0.06f, Size1 = 0.12f,
                From = r.Core, Mid = r.Main, To = r.Second, UseMid = true,
                Gravity = -0.25f, Noise = 0.6f,
                Shape = VfxShape.Sphere, Radius = radius, Shrink = true,
                Duration = 0.1f, Intensity = 1.9f,
            });
        }

        internal static void Drops(Transform fx, Vector3 pos, SpellVfxRecipe r, int count, float speed, float seconds, float radius)
        {
            // The -90° X rotation and the cone shape set the emission direction for Make. Speed
            // ranges from half of speed up to speed, and the system is not additive.
            VfxParticles.Make(fx, "Gouttes", pos, Quaternion.Euler(-90f, 0f, 0f), new PartSpec
            {
                Tex = VfxTex.Drop, Count = EffectsQuality.Count(count),
                Life0 = seconds * 0.6f, Life1 = seconds,
                Speed0 = speed * 0.5f, Speed1 = speed, Size0 = 0.1f, Size1 = 0.22f,
                From = r.Core, To = r.Second, Gravity = 1.4f, Additive = false,
                Shape = VfxShape.Cone, Angle = 40f, Radius = radius,
                Duration = 0.1f, Intensity = 1.2f,
            });
        }

        internal static void Swirl(Transform fx, Vector3 pos, SpellVfxRecipe r, float radius, float seconds, int count, float rise)
        {
            // Rise sets the speed range, from 60% of rise up to rise. The emission edge takes the
            // radius argument, and Orbit is fixed at 7.
            VfxParticles.Make(fx, "Tourbillon", pos, Quaternion.Euler(-90f, 0f, 0f), new PartSpec
            {
                Tex = VfxTex.Soft, Count = EffectsQuality.Count(count),
                Life0 = seconds * 0.6f, Life1 = seconds, Speed0 = rise * 0.6f, Speed1 = rise,
                Size0 = 0.08f, Size1 = 0.14f, From = r.Core, To = r.Second,
                Shape = VfxShape.Edge, Radius = radius, Orbit = 7f, Stretch = true, Shrink = true, Noise = 0.1f,
                Duration = 0.12f, Intensity = 1.5f,
            });
        }

        internal static void DustRing(Transform fx, Vector3 pos, Color color, float radius, int count)
        {
            // Raised 0.08 above pos. The emission edge is fixed at 0.2, and the radius argument
            // drives speed instead: 0.5 gives speeds 0.6 to 1.2. Colour goes from the given colour
            // at 0.55 alpha to the colour itself.
            VfxParticles.Make(fx, "Poussière", pos + new Vector3(0f, 0.08f, 0f), Quaternion.Euler(-90f, 0f, 0f), new PartSpec
            {
                Tex = VfxTex.Smoke, RandomRotation = true, Count = EffectsQuality.Count(count),
                Life0 = 0.5f, Life1 = 0.9f, Speed0 = radius * 1.2f, Speed1 = radius * 2.4f,
                Size0 = 0.4f, Size1 = 0.75f, From = new Color(color.r, color.g, color.b, 0.55f), To = color,
                Gravity = -0.04f, Shape = VfxShape.Edge, Radius = 0.2f, Additive = false, Grow = true,
                Duration = 0.1f, Intensity = 1f,
            });
        }

        internal static void Rays(Transform fx, Vector3 pos, SpellVfxRecipe r, float size, float seconds)
        {
            // Two Star sprites. The second is tinted Main, ends at 1.25× size and lasts 10%
            // longer, and it takes 45 and -50 where the first takes 0 and 70.
            VfxSprite.Spawn(fx, pos, VfxTex.Star, r.Core, size * 0.6f, size, seconds, false, 0f, 70f);
            VfxSprite.Spawn(fx, pos, VfxTex.Star, r.Main, size * 0.5f, size * 1.25f, seconds * 1.1f, false, 45f, -50f);
        }

        internal static void Orbiters(Transform fx, Vector3 pos, VfxTex tex, Color from, Color to,
            int count, float radius, float seconds, float orbit, float size, bool additive)
        {
            // Life0 equals Life1, so every particle gets the same lifetime. Size grows up to 1.3×
            // the given size.
            VfxParticles.Make(fx, "Orbiteurs", pos, Quaternion.Euler(-90f, 0f, 0f), new PartSpec
            {
                Tex = tex, RandomRotation = true, Count = EffectsQuality.Count(count),
                Life0 = seconds, Life1 = seconds, Size0 = size, Size1 = size * 1.3f,
                From = from, To = to, Shape = VfxShape.Edge, Radius = radius, Orbit = orbit, Additive = additive,
                Duration = 0.1f, Intensity = 1.5f,
            });
        }

        /// <summary>
        /// La préparation du sort, selon l'élément.
        /// </summary>
        public static void Gather(Transform fx, SpellVfxRecipe r, Vector3 chest, Vector3 feet)
        {
            // Count is Mass × 6, rounded. Mass 1.5 gives 9. Mathf.RoundToInt sends halves to the
            // even integer, so Mass 0.25 (1.5) gives 2.
            var mass = r.Mass;
            var count = Mathf.RoundToInt(6f * mass);
            switch (r.Element)
            {
                case VfxElement.Fire:
                    Flames(fx, chest, r, count, 0.18f, 0.5f);
                    Embers(fx, chest, r, count, 0.25f, 0.6f);
                    break;
                case VfxElement.Water:
                    Drops(fx, chest, r, count, 1.6f, 0.6f, 0.15f);
                    VfxParticles.Wave(fx, feet, r.Main, 0.55f, 0.4f);
                    break;
                case VfxElement.Air:
                    // Air emits twice the count, lifted 0.1 above the feet.
                    Swirl(fx, feet + Vector3.up * 0.1f, r, 0.45f, 0.6f, count * 2, 1.4f);
                    break;
                case VfxElement.Earth:
                    DustRing(fx, feet, r.Second, 0.5f, count);
                    VfxParticles.Debris(fx, feet + Vector3.up * 0.1f, VfxFlavor.Earthy, r.Main, r.Second, count, 1.6f, 0.6f);
                    break;
                case VfxElement.Light:
                    // Ray size grows with the square root of Mass: Mass 4 gives 0.8 × 2 = 1.6.
                    Rays(fx, chest, r, 0.8f * Mathf.Sqrt(mass), 0.4f);
                    VfxParticles.Motes(fx, chest, r.Main, r.Core, 0.4f, count, 0.6f);
                    break;
                case VfxElement.Arcane:
                    // Two bolts leave the chest toward random offsets, ±0.5 on X and Z and -0.3 to
                    // 0.4 on Y.
                    for (var i = 0; i < 2; i++)
                    {
                        var end = new Vector3(UnityEngine.Random.Range(-0.5f, 0.5f), UnityEngine.Random.Range(-0.3f, 0.4f), UnityEngine.Random.Range(-0.5f, 0.5f));
                        VfxParticles.Lightning(fx, chest, chest + end, r.Main, r.Core, 0.05f, 0.2f, 5, 0.12f);
                    }
                    break;
                case VfxElement.Heal:
                    VfxParticles.Motes(fx, chest, r.Main, r.Core, 0.35f, count, 0.7f);
                    break;
                case VfxElement.Protection:
                    VfxSprite.Spawn(fx, chest, VfxTex.Hex, r.Main, 0.5f, 0.9f, 0.4f, false, 0f, 20f);
                    break;
                // Neutral, and any element not listed above, gets sparks.
                default:
                    VfxParticles.Sparks(fx, chest, Vector3.zero, r.Core, r.Main, count, 1.6f, 0.4f, r.Second);
                    break;
            }
        }

        /// <summary>
        /// L'impact. La vague de sol démarre au niveau du sol (<c>y = 0</c>).
        /// </summary>
        public static void Impact(Transform fx, SpellVfxRecipe r, Vector3 pos, bool critical)
        {
            // A critical hit multiplies Mass by 1.5 before the count. Mass 1 gives 8 particles, or
            // 12 on a critical.
            var mass = r.Mass * (critical ? 1.5f : 1f);
            var count = Mathf.RoundToInt(8f * mass);
            // The impact point is projected to y = 0 so that ground waves and dust start on the
            // floor whatever the hit height.
            var ground = new Vector3(pos.x, 0f, pos.z);
            switch (r.Element)
            {
                case VfxElement.Fire:
                    Flames(fx, pos, r, count, 0.2f, 0.7f);
                    // Embers get double the count and a longer life than Flames. The smoke puff
                    // has its own count of Mass × 4.
                    Embers(fx, pos, r, count * 2, 0.3f, 0.9f);
                    VfxParticles.Puff(fx, pos + Vector3.up * 0.2f, new Color(0.28f, 0.26f, 0.26f, 0.7f), Mathf.RoundToInt(4f * mass), 0.2f, 0.9f, 0.5f);
                    break;
                case VfxElement.Water:
                    Drops(fx, pos, r, count * 2, 3f, 0.8f, 0.1f);
                    VfxParticles.Wave(fx, ground, r.Core, 0.9f * Mathf.Sqrt(mass), 0.45f);
                    // A second, wider wave starts 0.12 s later. The lambda captures fx, ground, r
                    // and mass, so it uses the values of this call.
                    VfxRunner.After(0.12f, () => VfxParticles.Wave(fx, ground, r.Main, 1.3f * Mathf.Sqrt(mass), 0.5f));
                    break;
                case VfxElement.Air:
                    DustRing(fx, ground, r.Core, 0.7f, count);
                    Swirl(fx, ground + Vector3.up * 0.1f, r, 0.4f, 0.5f, count, 2f);
                    // The Organic flavour adds debris on top of the air effect.
                    if (r.Flavor == VfxFlavor.Organic)
                    {
                        VfxParticles.Debris(fx, pos, VfxFlavor.Organic, r.Main, r.Second, count, 2.6f, 0.9f);
                    }
                    break;
                case VfxElement.Earth:
                    VfxParticles.Debris(fx, pos, VfxFlavor.Earthy, r.Main, r.Second, count * 2, 3f, 0.8f);
                    DustRing(fx, ground, r.Second, 0.8f * Mathf.Sqrt(mass), count);
                    VfxParticles.Wave(fx, ground, r.Main, 0.8f, 0.3f);
                    break;
                case VfxElement.Light:
                    Rays(fx, pos, r, 1.8f * Mathf.Sqrt(mass), 0.4f);
                    VfxParticles.Wave(fx, ground, r.Main, 0.8f * Mathf.Sqrt(mass), 0.4f);
                    VfxRunner.After(0.1f, () => VfxParticles.Wave(fx, ground, r.Core, 1.3f * Mathf.Sqrt(mass), 0.45f));
                    VfxParticles.Motes(fx, pos, r.Main, r.Core, 0.5f, count, 0.8f);
                    break;
                case VfxElement.Arcane:
                    // Three bolts, or five on a critical. The angle is (i + random) × 2π/3, so
                    // with three bolts each lands in its own third of the circle, and bolts 3 and
                    // 4 wrap back into the first two thirds. The whole offset, including the
                    // height, is scaled by 0.9.
                    for (var i = 0; i < 3 + (critical ? 2 : 0); i++)
                    {
                        var a = (i + UnityEngine.Random.value) * Mathf.PI * 2f / 3f;
                        var end = pos + new Vector3(Mathf.Cos(a), UnityEngine.Random.Range(-0.2f, 0.4f), Mathf.Sin(a)) * 0.9f;
                        VfxParticles.Lightning(fx, pos, end, r.Main, r.Core, 0.07f, 0.3f, 6, 0.18f);
                    }
                    VfxParticles.Sparks(fx, pos, Vector3.zero, r.Core, r.Main, count, 3f, 0.4f, r.Second);
                    break;
                // Heal and Protection share one impact, identical to the default sparks apart from
                // the speed value.
                case VfxElement.Heal:
                case VfxElement.Protection:
                    VfxParticles.Sparks(fx, pos, Vector3.zero, r.Core, r.Main, count, 2.4f, 0.4f, r.Second);
                    break;
                // Neutral and unlisted elements get sparks plus a fixed 0.7 wave whose size does
                // not depend on Mass.
                default:
                    VfxParticles.Sparks(fx, pos, Vector3.zero, r.Core, r.Main, count, 3.4f, 0.45f, r.Second);
                    VfxParticles.Wave(fx, ground, r.Main, 0.7f, 0.25f);
                    break;
            }
        }

        public static void Ground(Transform fx, SpellVfxRecipe r, Vector3 pos, float radius, float seconds)
        {
            // Count is Mass × 10, rounded. This switch has no default branch, so Neutral and any
            // unlisted element leave no ground effect.
            var count = Mathf.RoundToInt(10f * r.Mass);
            switch (r.Element)
            {
                case VfxElement.Fire:
                    Embers(fx, pos, r, count, radius * 0.8f, seconds);
                    break;
                case VfxElement.Water:
                    VfxParticles.Wave(fx, pos, r.Main, radius, seconds * 0.5f);
                    // The second wave starts at 30% of the duration, 80% as wide and tinted
                    // Second.
                    VfxRunner.After(seconds * 0.3f, () => VfxParticles.Wave(fx, pos, r.Second, radius * 0.8f, seconds * 0.5f));
                    break;
                case VfxElement.Air:
                    Swirl(fx, pos, r, radius * 0.7f, seconds, count, 0.6f);
                    break;
                case VfxElement.Earth:
                    DustRing(fx, pos, r.Second, radius * 0.6f, count);
                    break;
                case VfxElement.Light:
                case VfxElement.Heal:
                    VfxParticles.Motes(fx, pos, r.Main, r.Core, radius * 0.8f, count, seconds);
                    break;
                case VfxElement.Arcane:
                    // A single bolt crosses the zone along world X, from +0.7 × radius to -0.7 ×
                    // radius.
                    VfxParticles.Lightning(fx, pos + Vector3.right * radius * 0.7f, pos - Vector3.right * radius * 0.7f,
                        r.Main, r.Core, 0.05f, seconds * 0.5f, 6, 0.2f);
                    break;
                case VfxElement.Protection:
                    // The hexagon is lifted 0.04 above pos, grows from 1.4 to 1.8 × radius and
                    // lasts the whole duration. Its true flag differs from the Gather hexagon.
                    VfxSprite.Spawn(fx, pos + Vector3.up * 0.04f, VfxTex.Hex, r.Main, radius * 1.4f, radius * 1.8f, seconds, true, 0f, 10f);
                    break;
            }
        }
    }

    /// <summary>
    /// Les réglages d'un système de particules, lus par <c>VfxParticles.Make</c>.
    /// </summary>
    internal sealed class PartSpec
    {
        /// <summary>
        /// Defaults apply whenever a builder leaves a field out. For example, a spec that sets no
        /// Count gives 10 particles, and one that sets no Additive stays additive.
        /// </summary>
        public VfxTex Tex; public int Count = 10; public float Rate;
        public float Life0 = .4f, Life1 = .6f, Speed0, Speed1, Gravity;
        public float Size0 = .2f, Size1 = .3f, RateOverDistance;
        public Color From = Color.white, Mid = Color.white, To = Color.white;
        public bool Additive = true, Stretch, Flat, Grow, Shrink, World, Loop;
        public bool RandomRotation; public VfxShape Shape;
        public float Radius = .1f, Angle = 25f, Duration = .5f, Intensity = 1.4f;
        public float Orbit, Noise; public bool UseMid;
    }
}
