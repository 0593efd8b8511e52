/*
 * Five difficulty levels; None, value zero, sits below Easy.
 */
namespace Peltedex.Client.Gameplay
{
    public enum LevelDifficulty
    {
        None,
        Easy,
        Fair,
        Hard,
        Deadly
    }
}
