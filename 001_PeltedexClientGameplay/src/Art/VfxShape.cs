/*
 * Six effect shapes; Point, value zero, is the enum default.
 */
namespace Peltedex.Client.Gameplay.Art
{
    public enum VfxShape
    {
        Point,
        Sphere,
        Cone,
        Disc,
        Edge,
        Tube
    }
}
