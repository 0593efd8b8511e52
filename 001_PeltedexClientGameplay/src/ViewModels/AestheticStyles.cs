/*
 * Holds immutable style records for the orbiting aura and the following pet, and resolves a key to
 * a preset by exact ordinal match, falling back to a default. It also computes per-frame positions
 * from a style and the time. Orbit gives one orb's offset around its owner, and FollowTarget gives
 * the point the pet heads for. FollowBlend turns a follow speed and a frame time into an
 * interpolation factor toward that point.
 */
using UnityEngine;

namespace Peltedex.Client.Gameplay.ViewModels
{
    /// <summary>Style d'aura : orbes en orbite autour du personnage.</summary>
    public sealed class AuraStyle
    {
        public AuraStyle(string key, int count, float radius, float height, float size,
            float turnsPerSecond, float bob, string[] colors)
        {
            Key = key;
            Count = count;
            Radius = radius;
            Height = height;
            Size = size;
            TurnsPerSecond = turnsPerSecond;
            Bob = bob;
            Colors = colors;
        }

        public string Key { get; }
        public int Count { get; }
        public float Radius { get; }
        public float Height { get; }
        public float Size { get; }
        public float TurnsPerSecond { get; }
        public float Bob { get; }
        public string[] Colors { get; }
    }

    /// <summary>Style du familier qui suit le personnage.</summary>
    public sealed class PetStyle
    {
        public PetStyle(string key, string bodyColor, string tentacleColor, float hover,
            float side, float behind, float followSpeed, float bob)
        {
            Key = key;
            BodyColor = bodyColor;
            TentacleColor = tentacleColor;
            Hover = hover;
            Side = side;
            Behind = behind;
            FollowSpeed = followSpeed;
            Bob = bob;
        }

        public string Key { get; }
        public string BodyColor { get; }
        public string TentacleColor { get; }
        public float Hover { get; }
        public float Side { get; }
        public float Behind { get; }
        public float FollowSpeed { get; }
        public float Bob { get; }
    }

    /// <summary>Constantes esthétiques et fonctions pures d'aura et de familier.</summary>
    public static class AestheticStyles
    {
        public static readonly AuraStyle FoamRing = new AuraStyle(
            "ronde_ecume", 7, 0.78f, 1f, 0.17f, 0.32f, 0.12f,
            new[] { "#F4FBFF", "#BFE8F2", "#8FD3E6", "#F2D4CC" });
        public static readonly AuraStyle DefaultAura = new AuraStyle(
            string.Empty, 5, 0.7f, 1.1f, 0.12f, 0.4f, 0.1f, new[] { "#FFE08A", "#FFF4C8" });
        public static readonly PetStyle StormJelly = new PetStyle(
            "meduson_orage", "#7AD8FF", "#B9A2FF", 1.25f, -0.85f, 0.75f, 3.5f, 0.15f);
        public static readonly PetStyle DefaultPet = new PetStyle(
            string.Empty, "#E8E0C8", "#C8B898", 1.1f, -0.85f, 0.75f, 3.5f, 0.12f);

        /// <summary>
        /// Any key that is not exactly FoamRing's key, null included, yields DefaultAura.
        /// </summary>
        public static AuraStyle Aura(string key)
        {
            return string.Equals(key, FoamRing.Key, System.StringComparison.Ordinal)
                ? FoamRing : DefaultAura;
        }

        /// <summary>
        /// Same rule as Aura: only an exact ordinal match with StormJelly's key selects it, and
        /// anything else gives DefaultPet.
        /// </summary>
        public static PetStyle Pet(string key)
        {
            return string.Equals(key, StormJelly.Key, System.StringComparison.Ordinal)
                ? StormJelly : DefaultPet;
        }

        public static Vector3 Orbit(AuraStyle style, int index, float time)
        {
            // A null style or a non-positive count returns a zero offset, which also keeps the
            // division below from running with zero.
            if (style == null || style.Count <= 0) return Vector3.zero;
            // Orbs are spaced evenly around the circle. With Count 7, orb 2 starts at 2/7 of a
            // turn, about 1.795 radians, and the whole ring then turns TurnsPerSecond full turns
            // per second.
            float angle = index / (float)style.Count * Mathf.PI * 2f;
            float turn = angle + time * style.TurnsPerSecond * Mathf.PI * 2f;
            // Each orb bobs around Height by up to ±Bob at 2.2 radians per second. The extra
            // 2*angle phase keeps neighbouring orbs out of step.
            float height = style.Height + Mathf.Sin(time * 2.2f + angle * 2f) * style.Bob;
            // The offset is relative to the owner: a horizontal circle of Radius in X and Z, with
            // the bobbing height in Y.
            return new Vector3(
                Mathf.Cos(turn) * style.Radius,
                height,
                Mathf.Sin(turn) * style.Radius);
        }

        public static Vector3 FollowTarget(
            PetStyle style, Vector3 owner, float ownerYawDegrees, float time, float sizeFactor)
        {
            if (style == null) return owner;
            // The local offset (Side, 0, -Behind) is rotated by the owner's yaw, so the pet keeps
            // the same place beside and behind the owner as it turns. For DefaultPet that offset
            // is 0.85 toward negative X and 0.75 behind.
            Vector3 back = Quaternion.Euler(0f, ownerYawDegrees, 0f) *
                new Vector3(style.Side, 0f, -style.Behind);
            // A sine at 0.6 cycles per second with amplitude Bob. Unlike the offsets and the hover
            // height, it is not scaled by sizeFactor.
            float bob = Mathf.Sin(time * 2f * Mathf.PI * 0.6f) * style.Bob;
            return owner + back * sizeFactor + new Vector3(0f, style.Hover * sizeFactor + bob, 0f);
        }

        public static float FollowBlend(float followSpeed, float deltaTime)
        {
            // Frame-rate independent exponential smoothing. With speed 3.5 and a 1/60 s frame, 1 -
            // e^(-0.0583) ≈ 0.057. Negative speed or time counts as zero, which gives 0, so the
            // pet does not move that frame.
            return Mathf.Clamp01(1f - Mathf.Exp(-Mathf.Max(0f, followSpeed) * Mathf.Max(0f, deltaTime)));
        }
    }
}
