/*
 * Draws the current zone in a small clickable HUD panel: a UI Toolkit canvas whose
 * generateVisualContent callback paints cell diamonds, exits, NPCs, monster groups, the active
 * quest route and a pulsing player dot. SetMap sets the title, level label and region accent and
 * drops the cached grid; SetGuide swaps the quest goal, and both mark the route dirty. Tick only
 * requests a repaint every 0.2 s while the panel is shown. Draw refits the projection only when
 * the grid instance or canvas size changes, and DrawRoute re-runs pathfinding only when the guide,
 * map or player cell changes.
 */
using System;
using System.Collections.Generic;
using MMO.Shared.Protocol;
using MMO.Shared.World;
using UnityEngine;
using UnityEngine.UIElements;

namespace Peltedex.Client.Gameplay
{
    /// <summary>
    /// Mini-map de la zone courante : cellules, portails, PNJ, groupes de monstres,
    /// joueur et itinéraire de la quête active.
    /// </summary>
    public sealed class MiniMap
    {
        public const float Width = 240f;
        public const float Height = 150f;
        private readonly WorldView _worldView;
        private readonly NpcsView _npcs;
        private readonly MonsterGroupsView _monsters;
        private readonly VisualElement _panel;
        private readonly Label _title;
        private readonly Label _levels;
        private readonly VisualElement _canvas;
        private MapGrid _cachedGrid;
        private MapProjection _projection;
        private Vector2 _projectionSize;
        private float _nextRefresh;
        private QuestGuide _guide;
        private GridPoint _routeFrom;
        private bool _routeValid;

        public MiniMap(WorldHud hud, WorldView worldView, NpcsView npcs, MonsterGroupsView monsters,
            Action onOpen)
        {
            // Only hud is required; a null world view leaves Draw with no grid, and null NPC or
            // monster views just skip those layers.
            if (hud == null) throw new ArgumentNullException(nameof(hud));
            _worldView = worldView;
            _npcs = npcs;
            _monsters = monsters;

            _panel = new VisualElement { name = "minimap" };
            _panel.AddToClassList("hud-panel");
            _panel.AddToClassList("minimap");
            _title = new Label(string.Empty) { name = "minimap-title" };
            _title.AddToClassList("minimap-title");
            _title.pickingMode = PickingMode.Ignore;
            _levels = new Label(string.Empty) { name = "minimap-levels" };
            _levels.AddToClassList("minimap-levels");
            _levels.pickingMode = PickingMode.Ignore;
            _canvas = new VisualElement { name = "minimap-canvas" };
            _canvas.AddToClassList("minimap-canvas");
            // Title, level label and canvas ignore picking, so clicks over them go to the panel's
            // ClickEvent callback that opens the world map.
            _canvas.pickingMode = PickingMode.Ignore;
            _canvas.generateVisualContent += Draw;
            _panel.Add(_title);
            _panel.Add(_levels);
            _panel.Add(_canvas);
            var north = new Label(NorthMark) { name = "minimap-north" };
            north.AddToClassList("minimap-north");
            north.pickingMode = PickingMode.Ignore;
            // The north mark is a child of the canvas, so it is drawn over the painted map
            // content.
            _canvas.Add(north);
            _panel.tooltip = "Carte du monde (M) — le haut est le nord";
            _panel.RegisterCallback<ClickEvent>(_ => onOpen?.Invoke());
            hud.AddPanelUnderWindows(_panel);
        }

        public const string NorthMark = "N";

        public Color Accent { get; private set; } = ZoneAccent.Neutral;

        public VisualElement Panel => _panel;

        public void SetGuide(QuestGuide guide)
        {
            _guide = guide;
            // A dirty route is rebuilt on the next Draw even if the player has not moved.
            _routeDirty = true;
            _canvas.MarkDirtyRepaint();
        }

        /// <summary>Vrai si la mini-map a dessiné l'itinéraire de la quête active.</summary>
        public bool HasRoute => _routeValid && _route.Count > 1;

        public void SetMap(string mapId, string name)
        {
            var atlas = WorldAtlas.Shared;
            string levels = string.Empty;
            Accent = ZoneAccent.Neutral;
            // A map missing from the atlas keeps the neutral accent and an empty level label.
            if (atlas.TryGetNode(mapId, out AtlasNode node))
            {
                Color regionColor = WorldAtlas.ColorOf(atlas.RegionOf(node));
                // Walkable cells use the region colour darkened halfway towards black.
                _floor = Color.Lerp(regionColor, Color.black, 0.5f);
                // L'étiquette de zone relève le bord de la mini-map : c'est le même
                // code couleur que sur la carte du monde.
                Accent = ZoneAccent.Of(regionColor);
                levels = WorldAtlas.LevelText(node);
            }
            _panel.style.borderTopColor = Accent;
            _panel.style.borderTopWidth = ZoneAccent.TopWidth;
            _mapId = mapId ?? string.Empty;
            _routeDirty = true;
            _title.text = name ?? string.Empty;
            _levels.text = levels ?? string.Empty;
            // An empty level text hides the label so it takes no room in the panel.
            _levels.style.display = string.IsNullOrEmpty(levels) ? DisplayStyle.None : DisplayStyle.Flex;
            // Clearing the cached grid makes the next Draw refit the projection even if the same
            // grid object is still in use.
            _cachedGrid = null;
            _canvas.MarkDirtyRepaint();
        }

        public void SetVisible(bool visible)
        {
            _panel.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
        }

        public void Tick()
        {
            if (_panel.resolvedStyle.display == DisplayStyle.None) return;
            if (Time.unscaledTime < _nextRefresh) return;
            // Repaints are throttled to at most five per second on unscaled time, so a paused or
            // slowed game still updates the player dot and its pulse.
            _nextRefresh = Time.unscaledTime + 0.2f;
            _canvas.MarkDirtyRepaint();
        }

        // Les cellules que la mini-map sait dessiner, en cache avec la projection.
        private List<Vector2Int> _cachedCells = new List<Vector2Int>();
        private string _mapId = string.Empty;
        private readonly List<GridPoint> _route = new List<GridPoint>();
        /// <summary>
        /// Starts dirty so the first applicable guide triggers a path build.
        /// </summary>
        private bool _routeDirty = true;

        private static readonly Color ObstacleColor = new Color(0.10f, 0.11f, 0.14f);
        private static readonly Color LowColor = new Color(0.20f, 0.30f, 0.42f);
        private static readonly Color ExitColor = new Color(0.95f, 0.70f, 0.25f);
        private static readonly Color MonsterColor = new Color(0.92f, 0.28f, 0.22f);
        private static readonly Color RouteColor = new Color(0.95f, 0.12f, 0.10f);
        private Color _floor = new Color(0.30f, 0.36f, 0.30f);

        /// <summary>
        /// Dessine l'itinéraire de la quête active. Recalculé seulement quand il change
        /// (nouveau guide, nouvelle carte ou nouvelle position) : la mini-map se redessine
        /// cinq fois par seconde, pas le chemin.
        /// </summary>
        private void DrawRoute(Painter2D painter, MapView map, EntityView self)
        {
            // No route while the goal is unset (negative X) or sits on another map; the previous
            // route is then marked invalid and rebuilt once a goal applies again.
            if (_guide == null || self == null || _guide.GoalX < 0
                || !string.Equals(_guide.MapId, _mapId, StringComparison.Ordinal))
            {
                // With _routeValid false, HasRoute reports no route to outside callers.
                _routeValid = false;
                _routeDirty = true;
                return;
            }
            // The route starts at the destination of the current visual move when there is one,
            // otherwise at the resting cell.
            GridPoint from = self.Visual != null ? self.Visual.Destination : self.RestCell;
            if (_routeDirty || from != _routeFrom)
            {
                _routeFrom = from;
                _routeDirty = false;
                // TryBuild clears and refills the reused _route list; its result decides whether
                // anything is drawn until the next rebuild.
                _routeValid = QuestRoute.TryBuild(map.PathFinder, from, _guide.GoalX, _guide.GoalY, _route);
            }
            // A single-point route means the player already stands at the stop cell, so nothing is
            // stroked.
            if (!_routeValid || _route.Count < 2) return;
            painter.strokeColor = Color.black;
            // The path is stroked twice, a wide black pass then a narrower red one on top, giving
            // a dark outline; widths follow the cell size with floors of 4 and 2.5 pixels, so
            // scale 20 gives 6.8 and 4.
            painter.lineWidth = Mathf.Max(4f, _projection.CellWidth * 0.34f);
            painter.lineJoin = LineJoin.Round;
            painter.lineCap = LineCap.Round;
            StrokeRoute(painter);
            painter.strokeColor = RouteColor;
            painter.lineWidth = Mathf.Max(2.5f, _projection.CellWidth * 0.20f);
            StrokeRoute(painter);
            // The last point is the stop cell, which may be a free neighbour of the quest goal
            // rather than the goal cell.
            GridPoint goal = _route[_route.Count - 1];
            Vector2 dot = _projection.CenterOf(goal.X, goal.Y);
            MapPaint.Dot(painter, dot, Mathf.Max(5f, _projection.CellWidth * 0.55f), Color.black);
            MapPaint.Dot(painter, dot, Mathf.Max(3.5f, _projection.CellWidth * 0.40f), RouteColor);
        }

        private void StrokeRoute(Painter2D painter)
        {
            painter.BeginPath();
            // Points are cell centres, so the line runs through the middle of each diamond.
            painter.MoveTo(_projection.CenterOf(_route[0].X, _route[0].Y));
            for (int i = 1; i < _route.Count; i++)
                painter.LineTo(_projection.CenterOf(_route[i].X, _route[i].Y));
            painter.Stroke();
        }

        private void Draw(MeshGenerationContext context)
        {
            var map = _worldView != null ? _worldView.Map : null;
            MapGrid grid = map != null ? map.Grid : null;
            Rect rect = _canvas.contentRect;
            // With no grid or a canvas under 16 px wide or tall nothing is drawn and the cached
            // projection is kept.
            if (grid == null || rect.width < 16f || rect.height < 16f) return;
            Vector2 size = new Vector2(rect.width, rect.height);
            // The grid is compared by reference, so a new grid object for the same map also
            // triggers a refit.
            if (!ReferenceEquals(grid, _cachedGrid) || size != _projectionSize)
            {
                _cachedGrid = grid;
                _cachedCells = MapPaint.DrawableCells(grid);
                // A 4-pixel margin keeps diamonds off the canvas edge.
                _projection = MapProjection.Fit(_cachedCells, size, 4f);
                _projectionSize = size;
            }
            if (!_projection.IsValid) return;
            Painter2D painter = context.painter2D;
            float scale = _projection.CellWidth;
            foreach (Vector2Int cell in _cachedCells)
            {
                CellType type = grid.GetCell(cell.x, cell.y);
                // Low obstacles and walkable floor get their own colours; every other cell type is
                // drawn as a plain obstacle.
                Color color = type == CellType.LowObstacle ? LowColor
                    : type == CellType.Walkable ? _floor
                    : ObstacleColor;
                // Un portail se voit quel que soit le type de sa cellule.
                if (map.IsExit(new GridPoint(cell.x, cell.y))) color = ExitColor;
                MapPaint.Diamond(painter, _projection.CenterOf(cell.x, cell.y), scale, color);
            }
            // Les PNJ d'abord, le joueur par-dessus : c'est lui qui y est.
            if (_npcs != null)
                foreach (NpcInfo npc in _npcs.Npcs)
                {
                    // Plain NPCs get a smaller marker than NPCs with an icon, and each has a
                    // floor, so scale 6 gives 2 and 4.5 pixels.
                    float npcSize = npc.Icon == NpcIcon.Plain ? Mathf.Max(2f, scale * 0.3f) : Mathf.Max(4.5f, scale * 0.5f);
                    MapPaint.DrawNpc(painter, _projection.CenterOf(npc.CellX, npc.CellY), npcSize, npc.Icon);
                }
            if (_monsters != null)
                foreach (MonsterGroupInfo group in _monsters.VisibleGroups)
                {
                    Vector2 monsterDot = _projection.CenterOf(group.CellX, group.CellY);
                    // Each monster group is a black disc under a smaller red one, which reads as
                    // an outlined dot.
                    MapPaint.Dot(painter, monsterDot, Mathf.Max(3f, scale * 0.4f), Color.black);
                    MapPaint.Dot(painter, monsterDot, Mathf.Max(2f, scale * 0.3f), MonsterColor);
                }
            EntityView self = _worldView.Self;
            // The route comes after monsters and before the player dot, so the player stays on top
            // of its own path.
            DrawRoute(painter, map, self);
            if (self != null)
            {
                // Same cell choice as in DrawRoute, so the dot sits on the route's first point.
                GridPoint from = self.Visual != null ? self.Visual.Destination : self.RestCell;
                Vector2 dot = _projection.CenterOf(from.X, from.Y);
                // The pulse scales the dot between 0.85 and 1.15 over about 1.26 s; with repaints
                // every 0.2 s it is sampled about six times per cycle.
                float pulse = 1f + 0.15f * Mathf.Sin(Time.unscaledTime * 5f);
                MapPaint.Dot(painter, dot, Mathf.Max(4f, scale * 0.55f) * pulse, Color.black);
                MapPaint.Dot(painter, dot, Mathf.Max(3f, scale * 0.4f) * pulse, Color.white);
            }
        }
    }
}
