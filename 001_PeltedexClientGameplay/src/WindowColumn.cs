namespace Peltedex.Client.Gameplay
{
    /// <summary>
    /// Where a window is placed on screen.
    /// </summary>
    public enum WindowColumn
    {
        Left,
        Right,
        Center,
        Bottom,
        Wide
    }
}
