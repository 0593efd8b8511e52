/*
 * Six cursor kinds; Default, value zero, is the enum default.
 */
namespace Peltedex.Client.Gameplay
{
    public enum CursorKind
    {
        Default,
        Attack,
        Talk,
        Exit,
        Move,
        Forbidden
    }
}
