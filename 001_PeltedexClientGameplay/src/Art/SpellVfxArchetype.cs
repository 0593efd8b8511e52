/*
 * Nineteen spell effect archetypes, from Strike to Ultimate; Strike has value zero and so is the
 * enum's default.
 */
namespace Peltedex.Client.Gameplay.Art
{
    public enum SpellVfxArchetype
    {
        Strike,
        Melee,
        Projectile,
        Ray,
        Zone,
        Seal,
        Trap,
        Dash,
        Teleport,
        Swap,
        Protect,
        Invuln,
        Reflect,
        Heal,
        Buff,
        Debuff,
        Pull,
        Taunt,
        Ultimate
    }
}
