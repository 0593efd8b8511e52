namespace MMO.Shared.World
{
    /// <summary>
    /// Nature d'une case, un octet par case dans MapLayout.Cells. Void (0) : rien, ni sol ni
    /// obstacle ; c'est aussi ce que rend MapGrid.GetCell hors de la grille. Seul Walkable se
    /// traverse ; Obstacle arrête aussi la ligne de vue, LowObstacle non.
    /// </summary>
    public enum CellType : byte
    {
        Void = 0,
        Walkable = 1,
        Obstacle = 2,
        LowObstacle = 3,
    }
}
