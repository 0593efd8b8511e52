/*
 * Three effects levels; Full, value zero, is the enum default.
 */
namespace Peltedex.Client.Gameplay.Art
{
    public enum EffectsLevel
    {
        Full,
        Reduced,
        Minimal
    }
}
