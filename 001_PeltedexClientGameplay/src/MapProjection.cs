/*
 * Maps isometric grid cells into a minimap rectangle. Fit scans the cells once in rotated
 * coordinates (a = x − y across, b = x + y upward), takes the largest whole-pixel scale that fits
 * both axes inside the margin, and centres the result. ToScreen and CenterOf then place any cell
 * point using that scale and origin. A projection built from no cells, or for a rectangle no
 * larger than twice the margin, has scale zero and reports IsValid false.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Peltedex.Client.Gameplay
{
    /// <summary>
    /// Projection d'une grille isométrique vers le rectangle d'une mini-carte. Pur
    /// (Mathf seulement) : l'échelle est entière, pour des pixels nets.
    /// </summary>
    public readonly struct MapProjection
    {
        private readonly float _scale;
        private readonly Vector2 _origin;

        private MapProjection(float scale, Vector2 origin)
        {
            _scale = scale;
            _origin = origin;
        }

        /// <summary>Largeur, en écran, du losange d'une cellule.</summary>
        public float CellWidth => _scale;

        /// <summary>
        /// Each cell diamond spans a−1..a+1 and b..b+2, so one cell is scale wide and scale/2 tall.
        /// Example: the single cell (0,0) in 240×150 with margin 4 gives min(232/1, 142/0.5) = 232,
        /// origin (120, 133), and CenterOf(0,0) lands at (120, 75), the middle of the rectangle.
        /// </summary>
        public static MapProjection Fit(IEnumerable<Vector2Int> cells, Vector2 size, float margin)
        {
            float minA = float.MaxValue, maxA = float.MinValue;
            float minB = float.MaxValue, maxB = float.MinValue;
            bool any = false;
            foreach (Vector2Int cell in cells)
            {
                any = true;
                float a = cell.x - cell.y;
                float b = cell.x + cell.y;
                minA = Mathf.Min(minA, a - 1f);
                maxA = Mathf.Max(maxA, a + 1f);
                minB = Mathf.Min(minB, b);
                maxB = Mathf.Max(maxB, b + 2f);
            }
            if (!any || size.x <= 2f * margin || size.y <= 2f * margin)
                return new MapProjection(0f, Vector2.zero);

            float scale = Mathf.Min((size.x - 2f * margin) / ((maxA - minA) * 0.5f),
                                    (size.y - 2f * margin) / ((maxB - minB) * 0.25f));
            // Taille entière : sinon les bords des cellules tombent entre deux pixels
            // et la face s'adoucit.
            scale = Mathf.Max(1f, Mathf.Floor(scale));

            float usedWidth = (maxA - minA) * 0.5f * scale;
            float usedHeight = (maxB - minB) * 0.25f * scale;
            // Screen y grows downward, so origin.y sits maxB quarter-steps below the top padding
            // and ToScreen subtracts b, putting larger x + y higher on screen.
            var origin = new Vector2(
                (size.x - usedWidth) * 0.5f - minA * 0.5f * scale,
                (size.y - usedHeight) * 0.5f + maxB * 0.25f * scale);
            return new MapProjection(scale, origin);
        }

        public bool IsValid => _scale > 0f;

        public Vector2 ToScreen(float cellX, float cellY)
        {
            float a = cellX - cellY;
            float b = cellX + cellY;
            return new Vector2(_origin.x + a * 0.5f * _scale,
                               _origin.y - b * 0.25f * _scale);
        }

        public Vector2 CenterOf(int cellX, int cellY)
        {
            return ToScreen(cellX + 0.5f, cellY + 0.5f);
        }
    }
}
