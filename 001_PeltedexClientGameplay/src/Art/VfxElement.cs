/*
 * Nine effect elements; Neutral, value zero, is the enum default.
 */
namespace Peltedex.Client.Gameplay.Art
{
    public enum VfxElement
    {
        Neutral,
        Earth,
        Fire,
        Water,
        Air,
        Light,
        Heal,
        Protection,
        Arcane
    }
}
