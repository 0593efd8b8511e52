/*
 * Four effect modes; Burst, value zero, is the enum default.
 */
namespace Peltedex.Client.Gameplay.Art
{
    public enum VfxMode
    {
        Burst,
        Ring,
        Rise,
        Bolt
    }
}
