/*
 * Seven actor animation states; Idle, value zero, is the default.
 */
namespace Peltedex.Client.Gameplay.Art
{
    public enum ActorAnim
    {
        Idle,
        Walk,
        Attack,
        Cast,
        Hit,
        Die,
        Victory
    }
}
