using MMO.Shared.World;
using UnityEngine;

namespace Peltedex.Client.Gameplay
{
    // Conversion monde Unity <-> case. Le serveur raisonne en cases. Chaque case
    // est rendue comme une tuile de 1 unite, placee sur le sol horizontal
    // Unity (X est l'est, Z est le sud). Case (0,0) = coin nord-ouest pour le
    // serveur, donc coin min X / min Z pour Unity. La verite passe par des
    // conversions explicites entre ces deux axes.
    public static class GridMath
    {
        public const float CellSize = 1f;

        // Le sol est le plan des cases : Y vaut zéro partout.
        public static Vector3 CellToWorld(int cellX, int cellY)
        {
            // Grid Y maps to Unity Z, and a cell's centre is its corner plus half a cell. Example:
            // cell (3,4) gives (3.5, 0, 4.5).
            return CellToWorld((double)cellX, (double)cellY);
        }

        public static Vector3 CellToWorld(double cellX, double cellY)
        {
            return new Vector3(
                (float)((cellX + 0.5) * CellSize),
                0f,
                (float)((cellY + 0.5) * CellSize));
        }

        public static GridPoint WorldToCell(Vector3 world)
        {
            // Floor instead of truncation keeps negative positions in the correct cell: x = -0.2
            // gives cell -1.
            var x = Mathf.FloorToInt(world.x / CellSize);
            var y = Mathf.FloorToInt(world.z / CellSize);
            // The result is clamped to the short range, so far-off positions land on the edge
            // cell.
            return new GridPoint(Mathf.Clamp(x, short.MinValue, short.MaxValue),
                                 Mathf.Clamp(y, short.MinValue, short.MaxValue));
        }

        // Le visuel fait face a la case regardee : Yaw = atan2(dx, dy), une
        // direction invalide retombe sur la direction 0.
        public static float FacingToYaw(int facing)
        {
            // Grid Y runs south like Unity Z, so atan2(dx, dy) gives a yaw measured from +Z.
            if (!Directions.IsValid(facing)) facing = 0;
            var yaw = Mathf.Atan2(Directions.OffsetX(facing), Directions.OffsetY(facing)) * Mathf.Rad2Deg;
            // Repeat maps negative angles into [0, 360), so west gives 270 instead of -90.
            return Mathf.Repeat(yaw, 360f);
        }
    }
}
