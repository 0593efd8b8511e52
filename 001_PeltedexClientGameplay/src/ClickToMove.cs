/*
 * Each frame, reads the pointer and, when the world view is ready and not in combat, projects it
 * onto the ground plane y = 0 to find the grid cell underneath. Walkable cells get the hover
 * highlight and, on a press, are sent to the world view as a move request. A pointer over the HUD
 * clears the hover and does nothing else, and a press in the world first releases HUD focus.
 */
using Peltedex.Client.Core;
using MMO.Shared.World;
using UnityEngine;

namespace Peltedex.Client.Gameplay
{
    /// <summary>
    /// Traduit un clic sur le sol en déplacement serveur, hors combat et
    /// une fois la carte prête. Un pointeur au-dessus de l'interface
    /// n'agit pas sur le monde.
    /// </summary>
    public sealed class ClickToMove : MonoBehaviour
    {
        [SerializeField] private Camera worldCamera;
        [SerializeField] private WorldView worldView;

        [SerializeField] private WorldHud hud;

        private void Update()
        {
            if (worldView == null || !worldView.IsReady || worldView.CombatMode)
            {
                return;
            }

            // Falls back to Camera.main when no camera is assigned, and skips the frame if neither
            // exists.
            var cam = worldCamera != null ? worldCamera : Camera.main;
            if (cam == null)
            {
                return;
            }

            Vector2 point;
            bool pressed;
            bool held;
            if (!PointerInput.TryRead(out point, out pressed, out held))
            {
                return;
            }

            // The HUD check comes before any world handling, so a click on a panel neither moves
            // the character nor keeps a stale hover.
            if (hud != null && hud.IsPointerOverUi(point))
            {
                worldView.SetHover(null);
                return;
            }

            if (pressed && hud != null)
            {
                hud.ReleaseFocus();
            }

            ProcessWorldPointer(cam, point, pressed);
        }

        private void ProcessWorldPointer(Camera cam, Vector2 point, bool click)
        {

            var ray = cam.ScreenPointToRay(point);
            var ground = new Plane(Vector3.up, Vector3.zero);
            float distance;
            // A ray parallel to the ground or pointing away from it never meets the plane, and the
            // hover is cleared.
            if (!ground.Raycast(ray, out distance))
            {
                worldView.SetHover(null);
                return;
            }

            var cell = GridMath.WorldToCell(ray.GetPoint(distance));
            // A grid value of 0 counts as not walkable, and any other value counts as walkable;
            // non-walkable cells get no hover and ignore clicks.
            bool walkable = worldView.Map.Grid.GetCell(cell.X, cell.Y) != 0;
            worldView.SetHover(walkable ? (GridPoint?)cell : null);

            if (click && walkable)
            {
                worldView.RequestMoveTo(cell);
            }
        }
    }
}
