/*
 * Three effect flavors; Energy, value zero, is the enum default.
 */
namespace Peltedex.Client.Gameplay.Art
{
    public enum VfxFlavor
    {
        Energy,
        Organic,
        Earthy
    }
}
