/*
 * Eight mote kinds; None, value zero, is the enum default.
 */
namespace Peltedex.Client.Gameplay
{
    public enum MoteKind
    {
        None,
        Pollen,
        Dust,
        Ash,
        Fireflies,
        Embers,
        Spray,
        Spores
    }
}
