/*
 * Fourteen effect texture names; VfxLightning passes Beam to VfxParticles.MaterialOf for its
 * lines.
 */
namespace Peltedex.Client.Gameplay.Art
{
    public enum VfxTex
    {
        Soft,
        Ring,
        Star,
        Beam,
        Crescent,
        Rune,
        Leaf,
        Shard,
        Smoke,
        Hex,
        Flame,
        Drop,
        Chevron,
        Hawk
    }
}
