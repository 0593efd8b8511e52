/*
 * Delegate: takes targetX and targetY, returns bool, outputs a uint sequence.
 */
namespace Peltedex.Client.Gameplay
{
    public delegate bool MoveSender(int targetX, int targetY, out uint sequence);
}
