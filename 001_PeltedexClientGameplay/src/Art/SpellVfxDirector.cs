/*
 * Turns a spell's visual recipe into timed particle, sprite, light and camera-shake calls parented
 * under a given transform. Cast picks a path from the recipe's archetype, or hands the whole cast
 * to a script found by recipe id. It plays some layers at once, schedules later ones through
 * VfxRunner.After, and returns the delay before the impact lands. Hit, Healed, Status, React and
 * Triggered play the receiving side; Healed and Status fall back to Aura with a recipe rebuilt
 * under the archetype they need. Two pieces of static state are shared by all calls: a count of
 * live decorative effects, capped by EffectsQuality, and a per-cell table of when each aura was
 * last shown.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using MMO.Shared.Protocol;
using MMO.Shared.World;

namespace Peltedex.Client.Gameplay.Art
{
    /// <summary>
    /// Plays the effects described by a <see cref="SpellVfxRecipe"/>: the cast, the impact,
    /// status auras and cell decorations.
    /// </summary>
    public static class SpellVfxDirector
    {
        /// <summary>
        /// Converts a cell count into world-space reach, as in reach = (size + 0.5) * CellSize; a
        /// size of 2 gives 2.5 units.
        /// </summary>
        const float CellSize = 1f;
        /// <summary>
        /// Maps a packed cell-and-archetype key to the Time.time at which that aura last played.
        /// Only AlreadyShown reads or writes it, and entries stay until Reset clears them.
        /// </summary>
        static readonly Dictionary<long, float> LastAura = new Dictionary<long, float>();

        /// <summary>
        /// Runs at subsystem registration, before any scene loads, so the decorative counter, aura
        /// timestamps, light tracking and shake state from an earlier play session do not carry
        /// over.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            Reset();
            VfxLightFade.ResetLive();
        }

        /// <summary>
        /// Public clear of this class's shared state. Gameplay code can call it as well as the
        /// startup hook.
        /// </summary>
        public static void Reset()
        {
            _decorative = 0;
            LastAura.Clear();
            CameraShake.Reset();
        }

        /// <summary>
        /// Decorative effects currently holding a budget slot. TryBeginDecorative raises it, and a
        /// callback it schedules lowers it again after the effect's lifetime.
        /// </summary>
        static int _decorative;

        /// <summary>
        /// Budget gate for optional layers. Callers pass the lifetime of what they are about to
        /// spawn and skip those layers when this returns false. With the cap reached, every further
        /// call fails until a scheduled release frees a slot.
        /// </summary>
        internal static bool TryBeginDecorative(float seconds)
        {
            if (_decorative >= EffectsQuality.MaxDecorative) return false;
            _decorative++;
            // Mathf.Max keeps the count at zero or above when a Reset has zeroed it while releases
            // were still pending.
            VfxRunner.After(seconds, () => _decorative = Mathf.Max(0, _decorative - 1));
            return true;
        }

        /// <summary>
        /// Weight "R" travels at 22 units per second and every other weight at 15. The result is
        /// clamped to 0.12 to 0.5 seconds: 6 units at weight "L" gives 0.4 s, 12 units at "R" gives
        /// 0.545 and is clamped to 0.5, and 1 unit gives 0.067 and is raised to 0.12.
        /// </summary>
        public static float FlightSeconds(string weight, float distance)
        {
            float speed = weight == "R" ? 22f : 15f;
            return Mathf.Clamp(distance / speed, 0.12f, 0.5f);
        }

        /// <summary>Plays the cast and returns the delay in seconds before its impact lands.</summary>
        public static float Cast(Transform fx, SpellVfxRecipe r,
            Vector3 casterPos, float casterHeight, Vector3 aimPos,
            GridPoint casterCell, GridPoint aimCell)
        {
            // Without a parent or recipe nothing plays, and a zero delay lets the caller apply the
            // impact at once.
            if (fx == null || r == null) return 0f;
            var main = r.Main; var second = r.Second; var core = r.Core;
            float mass = r.Mass;
            // Effects leave from 60% of the caster's height and aim 0.6 above the target's feet.
            Vector3 chest = casterPos + Vector3.up * casterHeight * 0.6f;
            Vector3 target = aimPos + Vector3.up * 0.6f;

            // Only the horizontal offset counts. Under 0.1 units (squared length below 0.01) the
            // cast is treated as self-cast and dir is zero, so offsets along dir collapse onto the
            // caster.
            Vector3 flat = aimPos - casterPos; flat.y = 0f;
            bool selfCast = flat.sqrMagnitude < 0.01f;
            Vector3 dir = selfCast ? Vector3.zero : flat.normalized;

            var arch = r.Archetype;
            // A scripted recipe drives every beat itself.
            var scripted = SpellVfxScripts.Find(r.id);
            // A scripted recipe may still request the generic gathering effect. After that, the
            // script's own return value is the impact delay and no archetype case runs.
            if (scripted != null)
            {
                if (scripted.gather) Incantation(fx, r, chest, casterPos);
                return SpellVfxScripts.RunCast(scripted, new ScriptCtx(fx, r, casterPos, casterHeight, aimPos, casterCell, aimCell));
            }

            // Melee and strike start at once, with no gathering effect.
            if (arch != SpellVfxArchetype.Melee && arch != SpellVfxArchetype.Strike) Incantation(fx, r, chest, casterPos);

            switch (arch)
            {
                case SpellVfxArchetype.Strike:
                case SpellVfxArchetype.Melee:
                    // A strike aimed more than 1.6 units away plays entirely at the target point.
                    // Closer strikes, and all melee, throw sparks 0.7 ahead of the caster at 55%
                    // height, with a count of 10 × mass rounded (mass 1.5 gives 15). The slash is
                    // skipped on self-cast because a zero direction has no facing.
                    if (arch == SpellVfxArchetype.Strike && flat.magnitude > 1.6f)
                    {
                        VfxParticles.Column(fx, aimPos, main, second, 0.35f, 1.5f, 0.5f, Mathf.RoundToInt(14 * mass), true);
                        VfxParticles.Wave(fx, aimPos, main, 0.7f, 0.4f);
                        VfxElements.Ground(fx, r, aimPos, 0.7f, 0.8f);
                        return 0.2f;
                    }
                    VfxParticles.Sparks(fx, casterPos + dir * 0.7f + Vector3.up * casterHeight * 0.55f, dir, core, main, Mathf.RoundToInt(10 * mass), 4f, 0.4f, second);
                    if (!selfCast) Slash(fx, r, casterPos + Vector3.up * casterHeight * 0.55f, dir);
                    return 0.1f;

                case SpellVfxArchetype.Projectile:
                case SpellVfxArchetype.Trap:
                {
                    // With nothing to fly toward, a self-cast projectile or trap shows an aura on
                    // the caster and lands at once.
                    if (selfCast) { Aura(fx, r, aimPos, casterHeight); return 0f; }
                    bool trap = arch == SpellVfxArchetype.Trap;
                    // A trap lands just above the ground after a fixed 0.35 s on a 1.2 arc. A
                    // projectile flies to target height and takes its travel time from
                    // FlightSeconds. Head size grows with the square root of mass, so mass 4 gives
                    // a 0.4 projectile head.
                    Vector3 end = trap ? aimPos + Vector3.up * 0.1f : target;
                    float flight = trap ? 0.35f : FlightSeconds(r.weight, Vector3.Distance(chest, end));
                    float size = (trap ? 0.12f : 0.2f) * Mathf.Sqrt(mass);
                    float wind = WindupSeconds(r.weight);
                    Charge(fx, r, chest, wind);
                    // The "bolt" tag replaces the travelling head with an instant lightning arc
                    // after the windup, so the impact comes just 0.1 s after it.
                    if (!trap && r.Has("bolt"))
                    {
                        VfxRunner.After(wind, () => VfxParticles.Lightning(fx, chest, end, main, core, 0.12f * Mathf.Sqrt(mass), 0.35f, 9, 0.4f));
                        return wind + 0.1f;
                    }
                    // Light-weight projectiles lob on a 0.6 arc; every other projectile weight
                    // flies straight.
                    float arc = trap ? 1.2f : (r.weight == "L" ? 0.6f : 0f);
                    VfxRunner.After(wind, () =>
                    {
                        var head = VfxParticles.Head(fx, chest, main, core, second, size, 0.35f, r.Element);
                        // When Head returns null nothing is launched, but the returned delay still
                        // includes the flight time.
                        if (head == null) return;
                        VfxMover.Launch(head, chest, end, flight, arc, 0.5f, () =>
                        {
                            if (trap) { VfxParticles.Puff(fx, aimPos, second, 6, 0.3f, 0.5f, 0.1f); VfxParticles.Wave(fx, aimPos, main, 0.55f, 0.4f); }
                        });
                    });
                    // Example: weight "L" over 6 units waits 0.18 windup plus 0.4 flight, so the
                    // impact lands after 0.58 s.
                    return wind + flight;
                }

                case SpellVfxArchetype.Ray:
                {
                    // A ray has no travel time, so its impact lands 0.08 s after the windup, when
                    // the two beams appear.
                    float wind = WindupSeconds(r.weight);
                    Charge(fx, r, chest, wind);
                    VfxRunner.After(wind, () =>
                    {
                        VfxParticles.Beam(fx, chest, target, main, 0.45f * Mathf.Sqrt(mass), 0.35f);
                        VfxParticles.Beam(fx, chest, target, core, 0.16f * Mathf.Sqrt(mass), 0.3f);
                        VfxParticles.Sparks(fx, target, Vector3.zero, core, main, Mathf.RoundToInt(8 * mass), 3f, 0.4f, second);
                    });
                    return wind + 0.08f;
                }

                case SpellVfxArchetype.Zone:
                    // The 0.35 s delay falls just after the 0.30 s announcement at which
                    // ZoneBurst's cells begin to erupt.
                    ZoneBurst(fx, r, aimPos, aimCell, casterCell, false);
                    return 0.35f;

                case SpellVfxArchetype.Ultimate:
                    // The 0.5 s delay matches the ultimate announcement time used by ZoneBurst.
                    Ultimate(fx, r, aimPos, aimCell, casterCell);
                    return 0.5f;

                case SpellVfxArchetype.Seal:
                {
                    // Seal radius is the recipe size plus half a cell, so size 2 gives 2.5; with
                    // no size it is 0.6. The pad, rune and ground layers play only if a budget
                    // slot can be held for 1.2 s, the rune's lifetime.
                    float reach = (r.size > 0 ? r.size + 0.5f : 0.6f) * CellSize;
                    VfxParticles.Wave(fx, aimPos, main, reach, 0.6f);
                    VfxParticles.Column(fx, aimPos, second, core, reach, 0.5f, 0.8f, Mathf.RoundToInt(14 * mass));
                    if (TryBeginDecorative(1.2f))
                    {
                        VfxParticles.Pad(fx, aimPos, second, reach * 2f, 0.9f);
                        VfxSprite.Spawn(fx, aimPos + Vector3.up * 0.05f, VfxTex.Rune, main, reach * 1.6f, reach * 2f, 1.2f, true, 0f, 28f);
                        VfxElements.Ground(fx, r, aimPos, reach, 1.2f);
                    }
                    return 0.1f;
                }

                // A dash throws sparks backwards, opposite the direction of travel, and a puff at
                // the caster's feet. The impact is immediate.
                case SpellVfxArchetype.Dash:
                    if (!selfCast)
                    {
                        Vector3 back = -dir;
                        VfxParticles.Sparks(fx, casterPos + Vector3.up * 0.3f, back, core, main, Mathf.RoundToInt(8 * mass), 3f, 0.35f);
                    }
                    VfxParticles.Puff(fx, casterPos + Vector3.up * 0.1f, second, 6, 0.3f, 0.5f, 0.05f);
                    return 0f;

                case SpellVfxArchetype.Teleport:
                    // The departure column plays now. The arrival column, anchored 2.2 above the
                    // destination, and its ground ring play 0.25 s later, which is also the
                    // returned delay.
                    VfxParticles.Column(fx, casterPos, main, core, 0.35f, 2.2f, 0.3f, Mathf.RoundToInt(22 * mass));
                    VfxParticles.Beam(fx, casterPos + Vector3.up * 0.1f, aimPos + Vector3.up * 0.1f, core, 0.14f, 0.3f);
                    VfxRunner.After(0.25f, () =>
                    {
                        VfxParticles.Column(fx, aimPos + Vector3.up * 2.2f, core, main, 0.35f, 2.2f, 0.3f, Mathf.RoundToInt(22 * mass), false);
                        VfxParticles.Wave(fx, aimPos, main, 0.9f, 0.4f);
                    });
                    return 0.25f;

                case SpellVfxArchetype.Swap:
                    // Parallel beams in two colours join the two figures, and a glow marks each
                    // end.
                    VfxParticles.Beam(fx, chest, target, main, 0.3f, 0.3f);
                    VfxParticles.Beam(fx, chest + Vector3.up * 0.3f, target + Vector3.up * 0.3f, second, 0.2f, 0.3f);
                    VfxParticles.Glow(fx, chest, core, 1.1f, 0.3f);
                    VfxParticles.Glow(fx, target, core, 1.1f, 0.3f);
                    return 0.2f;

                case SpellVfxArchetype.Pull:
                    // A second, thinner beam appears 0.15 s later and reaches only halfway back
                    // from the target. Sparks at the target fly toward the caster, opposite dir.
                    VfxParticles.Beam(fx, chest, target, main, 0.2f, 0.35f);
                    VfxRunner.After(0.15f, () => VfxParticles.Beam(fx, chest, Vector3.Lerp(target, chest, 0.5f), core, 0.14f, 0.2f));
                    VfxParticles.Sparks(fx, target, -dir, core, main, Mathf.RoundToInt(8 * mass), 3f, 0.35f);
                    return 0.15f;

                default:
                    // Archetypes without a cast case, such as heals and buffs, play their aura at
                    // the aim point.
                    Aura(fx, r, aimPos, casterHeight);
                    return 0.05f;
            }
        }

        /// <summary>
        /// Only "L", "U" and "S" wind up. Any other weight, including "R" and null, gets zero, and
        /// Charge then draws nothing.
        /// </summary>
        public static float WindupSeconds(string weight)
        {
            switch (weight)
            {
                case "L": return 0.18f;
                case "U": return 0.30f;
                case "S": return 0.08f;
                default: return 0f;
            }
        }

        static void Charge(Transform fx, SpellVfxRecipe r, Vector3 chest, float seconds)
        {
            // The charge glow, 0.5 + 0.5 × mass across (1.0 at mass 1), lasts slightly longer than
            // the windup so it overlaps the launch.
            if (seconds <= 0f) return;
            VfxParticles.Glow(fx, chest, r.Core, 0.5f + 0.5f * r.Mass, seconds + 0.05f);
            VfxParticles.Motes(fx, chest, r.Main, r.Core, 0.6f, Mathf.RoundToInt(8 * r.Mass), seconds + 0.1f);
        }

        static void Slash(Transform fx, SpellVfxRecipe r, Vector3 from, Vector3 dir)
        {
            // Computed in the camera's plane, so the crescent faces down the swing as the
            // player sees it.
            Camera c = VfxParticles.ViewCamera();
            // With no view camera no slash is drawn.
            if (c == null) return;
            // Screen angle of the swing: a direction along the camera's right axis gives 0
            // degrees, and one along its up axis gives 90.
            float facing = Mathf.Atan2(Vector3.Dot(dir, c.transform.up), Vector3.Dot(dir, c.transform.right)) * Mathf.Rad2Deg;
            // Two crescents drift along the swing: an inner core-coloured one that is smaller and
            // fades by 0.22 s, and a larger main-coloured one that lasts 0.30 s.
            float span = 1.5f * Mathf.Sqrt(r.Mass);
            VfxSprite.Spawn(fx, from + dir * 0.8f, VfxTex.Crescent, r.Core, span * 0.8f, span * 1.2f, 0.22f, false, facing, movedir: dir * 0.9f);
            VfxSprite.Spawn(fx, from + dir * 0.8f, VfxTex.Crescent, r.Main, span, span * 1.5f, 0.30f, false, facing, movedir: dir * 1.1f);
        }

        static void Incantation(Transform fx, SpellVfxRecipe r, Vector3 chest, Vector3 feet)
        {
            // Glow strength grows with the square root of mass, so mass 4 gives 0.9. Only heavy
            // weights "L" and "U" add a ring at the feet.
            float force = 0.45f * Mathf.Sqrt(r.Mass);
            VfxParticles.Glow(fx, chest, r.Main, force, 0.25f);

            // Element-specific gathering effect.
            VfxElements.Gather(fx, r, chest, feet);

            if (r.weight == "L" || r.weight == "U")
            {
                VfxParticles.Wave(fx, feet, r.Second, 0.8f * Mathf.Sqrt(r.Mass), 0.45f);
            }
        }

        // Suppresses a repeat aura of the same kind on the same cell within 0.6 seconds.
        static bool AlreadyShown(SpellVfxArchetype kind, Vector3 pos)
        {
            // Packs the cell X, cell Y and archetype into one key. Cell (2,3) with an archetype
            // value of 5 gives (2<<24)^(3<<8)^5 = 33555205.
            GridPoint cell = GridMath.WorldToCell(pos);
            long key = ((long)cell.X << 24) ^ ((long)cell.Y << 8) ^ (int)kind;
            float now = Time.time;
            // A repeat within 0.6 s is suppressed without refreshing the timestamp, so suppression
            // ends 0.6 s after the aura that was actually shown.
            if (LastAura.TryGetValue(key, out float seen) && now - seen < 0.6f) return true;
            LastAura[key] = now;
            return false;
        }

        static void Aura(Transform fx, SpellVfxRecipe r, Vector3 pos, float height)
        {
            // The duplicate check uses the archetype of the recipe passed in, so a synthesised
            // heal or status recipe is throttled under its substituted kind.
            if (AlreadyShown(r.Archetype, pos)) return;
            var main = r.Main; var second = r.Second; var core = r.Core;
            float mass = r.Mass;
            // Aura glows sit at 55% of the figure's height, slightly below the cast origin.
            Vector3 chest = pos + Vector3.up * height * 0.55f;

            // Each status kind gets its own layering. Any archetype not listed here, Protect
            // included, takes the hex shield in the default case.
            switch (r.Archetype)
            {
                case SpellVfxArchetype.Heal:
                    VfxParticles.Motes(fx, pos + Vector3.up * 0.2f, main, core, 0.5f, Mathf.RoundToInt(16 * mass), 0.9f);
                    VfxParticles.Column(fx, pos, main, core, 0.45f, height, 0.7f, Mathf.RoundToInt(12 * mass));
                    VfxParticles.Glow(fx, chest, main, 1.5f * Mathf.Sqrt(mass), 0.5f);
                    VfxParticles.FlashLight(fx, pos, main, 1.4f, 3.5f, 0.6f);
                    break;
                case SpellVfxArchetype.Debuff:
                    VfxParticles.Column(fx, pos + Vector3.up * height, second, main, 0.4f, height, 0.6f, Mathf.RoundToInt(12 * mass), false);
                    VfxParticles.Wave(fx, pos, second, 0.8f, 0.5f);
                    VfxParticles.Sparks(fx, chest, Vector3.zero, core, second, Mathf.RoundToInt(8 * mass), 1.2f, 0.4f);
                    break;
                case SpellVfxArchetype.Taunt:
                    VfxParticles.Wave(fx, pos, main, 1.1f, 0.5f);
                    VfxParticles.StarFlash(fx, pos + Vector3.up * (height + 0.4f), core, 0.9f, 0.5f);
                    break;
                case SpellVfxArchetype.Invuln:
                    VfxParticles.Glow(fx, chest, core, 2.0f * Mathf.Sqrt(mass), 0.7f);
                    VfxParticles.Wave(fx, pos, main, 1.1f, 0.6f);
                    VfxParticles.Motes(fx, pos, core, main, 0.6f, Mathf.RoundToInt(14 * mass), 1.0f);
                    break;
                case SpellVfxArchetype.Reflect:
                    VfxParticles.Wave(fx, pos, main, 0.9f, 0.5f);
                    VfxParticles.Sparks(fx, chest, Vector3.zero, core, main, Mathf.RoundToInt(10 * mass), 1.4f, 0.5f);
                    break;
                case SpellVfxArchetype.Buff:
                    VfxParticles.Column(fx, pos, main, core, 0.4f, height * 1.1f, 0.6f, Mathf.RoundToInt(14 * mass));
                    VfxParticles.StarFlash(fx, chest, core, 0.9f, 0.4f);
                    break;
                default:
                    // Protect — layered hex shield.
                    VfxSprite.Spawn(fx, chest, VfxTex.Hex, second, 1.3f, 2.0f, 0.7f, spinDegPerSec: 12f);
                    VfxSprite.Spawn(fx, chest + Vector3.up * 0.15f, VfxTex.Hex, main, 1.0f, 1.6f, 0.6f, rotationDeg: 30f, spinDegPerSec: -18f);
                    VfxParticles.Wave(fx, pos, main, 1.0f, 0.5f);
                    VfxParticles.Column(fx, pos, main, second, 0.5f, height * 1.1f, 0.7f, Mathf.RoundToInt(16 * mass));
                    VfxParticles.Glow(fx, chest, second, 1.4f * Mathf.Sqrt(mass), 0.5f);
                    break;
            }
        }

        /// <summary>
        /// Shape outline first, surface burst second.
        /// </summary>
        static void ZoneBurst(Transform fx, SpellVfxRecipe r,
            Vector3 aimPos, GridPoint aimCell, GridPoint casterCell, bool ultimate)
        {
            // An empty shape defaults to a circle and a non-positive size to 1 before the cell
            // list is built.
            string shape = string.IsNullOrEmpty(r.shape) ? "circle" : r.shape;
            int size = r.size > 0 ? r.size : 1;
            var cells = SpellVfxGeometry.Cells(shape, size, aimCell, casterCell);
            // Spread from the epicentre is the spell reading correctly.
            cells.Sort((a, b) => (Mathf.Abs(a.X - aimCell.X) + Mathf.Abs(a.Y - aimCell.Y))
                .CompareTo(Mathf.Abs(b.X - aimCell.X) + Mathf.Abs(b.Y - aimCell.Y)));
            // After the sort by distance from the aim cell, truncating to MaxZoneCells drops the
            // farthest cells first.
            int shown = Mathf.Min(cells.Count, EffectsQuality.MaxZoneCells);
            // Past nine cells the layout reads, not each cell: every cell still shows,
            // but each one spends less.
            int perCell = shown > 9 ? 5 : 8;
            float cellGlow = shown > 9 ? 0.7f : 1f;
            var flavor = r.Flavor;

            for (int i = 0; i < shown; i++)
            {
                var c = cells[i];
                Vector3 at = GridMath.CellToWorld(c.X, c.Y);
                int ring = Mathf.Abs(c.X - aimCell.X) + Mathf.Abs(c.Y - aimCell.Y);
                // Pads use the decorative budget, so once it is exhausted the remaining cells lose
                // their pad but still erupt.
                float announce = AnnounceSeconds(ultimate);
                if (TryBeginDecorative(announce + 0.1f))
                    VfxParticles.Pad(fx, at, r.Main, CellSize * 0.95f, announce);
                // Cells erupt in rings after the announcement: ring 3 of a normal zone fires at
                // 0.30 + 3 × 0.045 = 0.435 s.
                float stagger = announce + ring * 0.045f;
                // Parity follows the position in the sorted list, not a checkerboard on the grid.
                bool even = i % 2 == 0;
                VfxRunner.After(stagger, () =>
                {
                    VfxParticles.Sparks(fx, at + Vector3.up * 0.3f, Vector3.up, r.Core, r.Main, perCell * 2, 3.5f, 0.45f, r.Second);
                    // Every cell flashes; in a wide field only every other cell throws
                    // debris and a column.
                    VfxParticles.Glow(fx, at + Vector3.up * 0.4f, r.Main, cellGlow * Mathf.Sqrt(r.Mass), 0.3f);
                    if (shown <= 9 || even)
                    {
                        VfxParticles.Debris(fx, at + Vector3.up * 0.2f, flavor, r.Main, r.Second, perCell, 2.6f, 0.7f);
                        VfxParticles.Column(fx, at, r.Main, r.Second, 0.3f, 1.2f * r.Mass, 0.4f, perCell);
                    }
                });
            }

            // Example: size 1 gives 1.5; the wave, the rune (sized from this) and a light of range
            // reach + 2 play as the announcement ends.
            float reach = ((size) + 0.5f) * CellSize;
            VfxRunner.After(AnnounceSeconds(ultimate), () =>
            {
                VfxParticles.Wave(fx, aimPos, r.Second, reach, 0.5f);
                VfxElements.Impact(fx, r, aimPos + Vector3.up * 0.5f, false);
                VfxSprite.Spawn(fx, aimPos + Vector3.up * 0.05f, VfxTex.Rune, r.Main, reach * 1.5f, reach * 2f, 0.7f, true, 0f, 40f);
                VfxParticles.FlashLight(fx, aimPos, r.Main, 2f, reach + 2f, 0.4f);
                GameFeel.Shake(GameFeel.ShakeAmplitude(r.weight, false), 0.3f);
            });
        }

        /// <summary>
        /// Ultimates announce for 0.5 s and ordinary zones for 0.3 s. Cast's returned delays follow
        /// these two values.
        /// </summary>
        static float AnnounceSeconds(bool ultimate) => ultimate ? 0.50f : 0.30f;

        static void Ultimate(Transform fx, SpellVfxRecipe r, Vector3 aimPos, GridPoint aimCell, GridPoint casterCell)
        {
            var main = r.Main; var second = r.Second; var core = r.Core;
            // Ultimate reach defaults to size 3, giving 3.5. ZoneBurst still applies its own
            // default of 1 when building the cell list.
            float reach = ((r.size > 0 ? r.size : 3) + 0.5f) * CellSize;
            // Announce → cascade → payoff
            VfxParticles.Column(fx, aimPos, main, core, 0.6f, 6f, 0.9f, 60);
            VfxParticles.Glow(fx, aimPos + Vector3.up * 0.5f, core, 4f, 0.7f);
            VfxParticles.StarFlash(fx, aimPos + Vector3.up * 3f, core, 2.4f, 0.7f);
            VfxSprite.Spawn(fx, aimPos + Vector3.up * 0.05f, VfxTex.Rune, main, reach * 1.4f, reach * 2.1f, 1.6f, true, 0f, 35f);
            VfxSprite.Spawn(fx, aimPos + Vector3.up * 0.06f, VfxTex.Rune, core, reach * 1.0f, reach * 1.5f, 1.6f, true, 15f, -55f);
            // Shockwaves and a shake at "U" strength follow 0.2 s later, whatever the recipe's
            // weight.
            VfxRunner.After(0.2f, () =>
            {
                VfxParticles.Wave(fx, aimPos, second, reach, 0.8f);
                VfxParticles.Wave(fx, aimPos, core, reach * 0.7f, 1.0f);
                GameFeel.Shake(GameFeel.ShakeAmplitude("U", false), 0.5f);
            });
            // Passing true stretches the per-cell announcement to 0.5 s, under the opening column
            // and runes.
            ZoneBurst(fx, r, aimPos, aimCell, casterCell, true);
            VfxParticles.FlashLight(fx, aimPos, core, 2.8f, reach + 3f, 0.9f);
        }

        /// <summary>
        /// Plays the impact on the struck figure. It returns early on invulnerable hits; otherwise
        /// its layers grow with criticals and mass, and a scripted recipe can replace or add to
        /// them. Victim may be null, in which case no recoil is applied.
        /// </summary>
        public static void Hit(Transform fx, SpellVfxRecipe r, Vector3 pos, bool critical, bool invulnerable, bool reflected, Transform victim = null)
        {
            if (fx == null || r == null) return;
            float mass = r.Mass;
            // A blocked hit shows only a white ring and a translucent glow, with no elemental
            // impact, scorch or recoil.
            if (invulnerable)
            {
                VfxParticles.Wave(fx, pos - Vector3.up * 0.5f, Color.white, 0.7f, 0.35f);
                VfxParticles.Glow(fx, pos, new Color(1f, 1f, 1f, 0.6f), 0.9f, 0.25f);
                return;
            }
            // Targeted FX are hit-reaction layers; the host motion owns the character's
            // position and rotation. Do not rotate or displace the victim root here.
            var main = r.Main; var core = r.Core;
            // Critical hits flash at 1.9 instead of 1.2, scaled by the square root of mass.
            VfxParticles.StarFlash(fx, pos, core, (critical ? 1.9f : 1.2f) * Mathf.Sqrt(mass), 0.25f);
            VfxParticles.Glow(fx, pos, main, 1.1f * Mathf.Sqrt(mass), 0.3f);
            var hitScript = SpellVfxScripts.Find(r.id);
            // quietHit suppresses only the generic elemental impact. The script's own hit layer
            // still runs.
            if (hitScript == null || !hitScript.quietHit) VfxElements.Impact(fx, r, pos, critical);
            if (hitScript != null) SpellVfxScripts.RunHit(hitScript, fx, r, pos, critical);
            // Short local light at the point of contact.
            VfxParticles.FlashLight(fx, pos, main, critical ? 2.2f : 1.4f, 3.5f, 0.25f);
            // Heavy or critical fire and earth blows leave a scorch mark on the ground.
            if (critical || r.weight == "L" || r.weight == "U")
            {
                if (r.Element == VfxElement.Fire || r.Element == VfxElement.Earth)
                    VfxParticles.Scorch(fx, pos - Vector3.up * (pos.y - 0.02f), critical ? 1.6f : 1.2f, 2.2f);
            }
            // The struck figure recoils briefly, except at minimal effects quality.
            if (victim != null && EffectsQuality.Level != EffectsLevel.Minimal)
                VfxPunch.Apply(victim, critical ? 0.09f : 0.05f, 0.18f);
            // Critical and reflected rings are independent, so a reflected critical shows both.
            if (critical) VfxParticles.Wave(fx, pos - Vector3.up * 0.5f, core, 1.1f, 0.4f);
            if (reflected) VfxParticles.Wave(fx, pos - Vector3.up * 0.5f, r.Second, 0.9f, 0.4f);
        }

        /// <summary>
        /// Follow is used only on the scripted path. Without a script the aura plays once at pos
        /// and does not follow.
        /// </summary>
        public static void Healed(Transform fx, SpellVfxRecipe r, Vector3 pos, float height, Transform follow = null)
        {
            if (fx == null || r == null) return;
            var script = SpellVfxScripts.Find(r.id);
            if (script != null) { SpellVfxScripts.RunStatus(script, fx, r, pos, height, follow); return; }
            // Aura's switch only picks the heal layers if the archetype is Heal, so other recipes
            // are copied under that archetype first.
            Aura(fx, r.Archetype == SpellVfxArchetype.Heal ? r : AsHeal(r), pos, height);
        }

        public static void Status(Transform fx, SpellVfxRecipe r, Vector3 pos, float height, FightStatusKind kind, Transform follow = null)
        {
            if (fx == null || r == null) return;
            var script = SpellVfxScripts.Find(r.id);
            if (script != null) { SpellVfxScripts.RunStatus(script, fx, r, pos, height, follow); return; }
            // Barrier and Immunity both map to Buff, and any kind not named maps to Protect.
            var expected = kind == FightStatusKind.Taunt ? SpellVfxArchetype.Taunt
                : kind == FightStatusKind.Invulnerable ? SpellVfxArchetype.Invuln
                : kind == FightStatusKind.Reflect ? SpellVfxArchetype.Reflect
                : (kind == FightStatusKind.Immunity || kind == FightStatusKind.Barrier) ? SpellVfxArchetype.Buff
                : SpellVfxArchetype.Protect;
            Aura(fx, r.Archetype == expected ? r : AsKind(r, expected), pos, height);
        }

        /// <summary>True when the family declares how its fiction answers being struck.</summary>
        public static bool HasReaction(SpellVfxRecipe r)
        {
            // A null recipe, no script, or an empty react list all give false.
            var script = r == null ? null : SpellVfxScripts.Find(r.id);
            return script != null && script.react != null && script.react.Length > 0;
        }

        /// <summary>The victim's authored answer to one accepted blow.</summary>
        public static void React(Transform fx, SpellVfxRecipe r, Vector3 victimFeet, float height, Vector3 attackerFeet)
        {
            // Without a script nothing plays; there is no generic reaction.
            if (fx == null || r == null) return;
            var script = SpellVfxScripts.Find(r.id);
            if (script != null) SpellVfxScripts.RunReact(script, fx, r, victimFeet, height, attackerFeet);
        }

        /// <summary>
        /// Something known occurred at a cell — a trap sprung, a mine closed — arriving after
        /// the trigger already happened. Without a scripted trigger, a short column plays.
        /// </summary>
        public static void Triggered(Transform fx, SpellVfxRecipe r, Vector3 pos)
        {
            if (fx == null || r == null) return;
            var script = SpellVfxScripts.Find(r.id);
            // A script with no trigger entries takes the generic column, like an unscripted
            // recipe.
            if (script != null && script.trigger != null && script.trigger.Length > 0)
            {
                SpellVfxScripts.RunTrigger(script, fx, r, pos);
                return;
            }
            // Column height is 1.8 × mass and the count is 18 × mass rounded, so mass 2 gives a
            // 3.6-unit column of 36.
            VfxParticles.Column(fx, pos, r.Main, r.Core, 0.4f, 1.8f * r.Mass, 0.5f, Mathf.RoundToInt(18 * r.Mass));
            VfxParticles.Wave(fx, pos, r.Second, 0.9f, 0.45f);
            VfxParticles.Sparks(fx, pos + Vector3.up * 0.2f, Vector3.up, r.Core, r.Main, Mathf.RoundToInt(10 * r.Mass), 3f, 0.45f);
            VfxParticles.FlashLight(fx, pos, r.Main, 1.6f, 3.5f, 0.35f);
        }

        // Heals and statuses reuse the Aura path with a synthesised archetype.
        static SpellVfxRecipe AsHeal(SpellVfxRecipe r)
            => new SpellVfxRecipe { id = r.id, name = r.name, arch = "heal", weight = r.weight,
                c0 = r.c0, c1 = r.c1, c2 = r.c2, shape = r.shape, size = r.size, elem = r.elem, tags = r.tags };

        /// <summary>
        /// Arch comes from the lowercased enum name, such as "invuln" for Invuln. Aura reaches the
        /// intended case only if the recipe reads that name back as the same archetype.
        /// </summary>
        static SpellVfxRecipe AsKind(SpellVfxRecipe r, SpellVfxArchetype kind)
            => new SpellVfxRecipe { id = r.id, name = r.name, arch = kind.ToString().ToLowerInvariant(),
                weight = r.weight, c0 = r.c0, c1 = r.c1, c2 = r.c2, shape = r.shape, size = r.size,
                elem = r.elem, tags = r.tags };
    }
}
