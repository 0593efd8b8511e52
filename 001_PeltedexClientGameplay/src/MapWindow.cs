/*
 * Presents a map window with two tabs. The zone view paints the current map grid cell by cell on a
 * canvas, with NPCs, monster groups and the player on top. The world view shows a baked terrain
 * image of the atlas inside a content layer that is moved by translate and scale. SetMap records
 * the current map, marks it discovered and asks for a recenter; the terrain is rebaked only while
 * the world tab is showing and the discovered count differs from the count at the last bake.
 * Centering waits on _centerPending until the viewport has a usable size. Dragging, wheel zoom and
 * hover tooltips all share _zoom and _pan.
 */
using System;
using System.Collections.Generic;
using Peltedex.Client.Gameplay.Art;
using Peltedex.Client.Gameplay.ViewModels;
using Peltedex.Client.UI;
using MMO.Shared.Protocol;
using UnityEngine;
using UnityEngine.UIElements;

namespace Peltedex.Client.Gameplay
{
    // The map window is a presenter over two views: the current zone grid and
    // the world atlas, baked into one terrain image.
    public sealed class MapWindow
    {
        /// <summary>
        /// SelectTab swaps these two texts into the legend label; the zone text names the palette
        /// that Draw uses.
        /// </summary>
        private const string ZoneLegend = "Blanc : toi · Bleu : PNJ · Rouge : monstres · Ambre : sortie · Bleu sombre : eau ou obstacle bas";
        private const string WorldLegend = "Glisser : déplacer · Molette : zoom · Survole une zone pour voir son nom · Brouillard : zone à découvrir";

        /// <summary>
        /// Passed to WorldMapLayout.ClampPan together with the visible bounds every time the pan is
        /// clamped.
        /// </summary>
        private const float PanSlack = 60f;
        /// <summary>
        /// Width and height in pixels of every ground sample read by ReadSample, so each cached
        /// array holds 128 × 128 = 16384 pixels; the same size is handed to
        /// TerrainSource.FromPixels.
        /// </summary>
        private const int SampleSize = 128;

        private readonly WorldHud _hud;
        private readonly WorldView _worldView;
        private readonly NpcsView _npcs;
        private readonly MonsterGroupsView _monsters;
        private readonly MapDiscovery _discovery;
        /// <summary>
        /// Optional; when null, PlayerLevel reports 0 to the tooltip builder.
        /// </summary>
        private readonly Func<int> _playerLevel;
        private readonly VisualElement _window;
        private readonly Label _name;
        private readonly Label _legend;
        /// <summary>
        /// _canvas is the zone view; _world is the world viewport that receives pointer and wheel
        /// events; _content is the layer inside it that carries the terrain and the glyphs and is
        /// translated and scaled.
        /// </summary>
        private readonly VisualElement _canvas;
        private readonly VisualElement _world;
        private readonly VisualElement _content;
        private readonly VisualElement _regionBar;
        private readonly Button _tabZone;
        private readonly Button _tabWorld;

        /// <summary>
        /// Owned by this window: a rebake destroys the previous texture once the new one has
        /// replaced it.
        /// </summary>
        private Texture2D _terrain;
        /// <summary>
        /// Cache of ground samples keyed by texture path with ordinal comparison; a null entry
        /// records a failed read, so that path is not read again.
        /// </summary>
        private readonly Dictionary<string, Color32[]> _samples = new Dictionary<string, Color32[]>(StringComparer.Ordinal);
        /// <summary>
        /// Starts at -1 so that it differs from the discovered count before the first bake.
        /// </summary>
        private int _bakedCount = -1;
        /// <summary>
        /// Content-space rectangle around the discovered maps; it limits panning and is what FitAll
        /// frames.
        /// </summary>
        private Rect _visibleBounds = Rect.zero;

        private string _mapName = string.Empty;
        private string _currentMapId = string.Empty;
        private QuestGuide _guide;
        private bool _worldTab;
        /// <summary>
        /// Because the content's transform origin is its top-left corner, content point c appears
        /// at pan + c × zoom: with pan (100, 50) and zoom 2, content (10, 10) shows at (120, 70).
        /// </summary>
        private float _zoom = 1f;
        private Vector2 _pan = Vector2.zero;
        /// <summary>
        /// Set by anything that wants the world view recentred; cleared only by
        /// TryApplyPendingCenter once a center can actually be computed.
        /// </summary>
        private bool _centerPending = true;
        /// <summary>
        /// Unscaled time at which Tick may next repaint the zone canvas.
        /// </summary>
        private float _nextRefresh;
        /// <summary>
        /// Drag state: the pointer that started the drag and its last position, in panel
        /// coordinates.
        /// </summary>
        private bool _dragging;
        private int _dragPointer;
        private Vector2 _lastPointer;

        /// <summary>
        /// Glyph radius and row layout for the service markers in DrawContent; the legend reuses
        /// the radius slightly reduced.
        /// </summary>
        private const float PoiRadius = 8f;
        private const float PoiSpacing = 22f;
        private const float PoiRowY = 26f;

        public MapWindow(WorldHud hud, WorldView worldView, NpcsView npcs, MonsterGroupsView monsters,
            MapDiscovery discovery, Func<int> playerLevel = null)
        {
            // Only the HUD is mandatory; a missing discovery set is replaced by a fresh one, so
            // discoveries would then live only as long as this window.
            _hud = hud ?? throw new ArgumentNullException(nameof(hud));
            _worldView = worldView;
            _npcs = npcs;
            _monsters = monsters;
            _discovery = discovery ?? new MapDiscovery();
            _playerLevel = playerLevel;
            _window = hud.Windows.Load("Map", "win-map");
            _name = _window.Require<Label>("map-name");
            _legend = _window.Require<Label>("map-legend");
            _canvas = _window.Require<VisualElement>("map-canvas");
            _world = _window.Require<VisualElement>("map-world");
            _content = _window.Require<VisualElement>("map-world-content");
            _regionBar = _window.Require<VisualElement>("map-regions");
            _tabZone = _window.Require<Button>("map-tab-zone");
            _tabWorld = _window.Require<Button>("map-tab-world");
            _window.Require<Button>("map-close").clicked += () => _hud.Windows.Hide(_window);
            // Both zoom buttons anchor at the viewport centre, so the point in the middle of the
            // view stays where it is.
            _window.Require<Button>("map-zoom-in").clicked += () => ZoomAt(ViewportSize * 0.5f, WorldMapLayout.ZoomFactor);
            _window.Require<Button>("map-zoom-out").clicked += () => ZoomAt(ViewportSize * 0.5f, 0.8333333f);
            _window.Require<Button>("map-center").clicked += CenterOnCurrent;
            _window.Require<Button>("map-fit").clicked += FitAll;
            _tabZone.clicked += () => SelectTab(false);
            _tabWorld.clicked += () => SelectTab(true);

            // Draw paints the zone grid; DrawContent paints the overlay glyphs in content
            // coordinates, so they pan and zoom with the terrain.
            _canvas.generateVisualContent += Draw;
            _content.generateVisualContent += DrawContent;
            // Scaling around the top-left corner is what lets UpdateHover invert the view with
            // (local - pan) / zoom.
            _content.style.transformOrigin = new TransformOrigin(0f, 0f, 0f);
            // Before layout the viewport can be zero-sized, so a pending center is retried
            // whenever the world element's geometry changes.
            _world.RegisterCallback<GeometryChangedEvent>(_ => TryApplyPendingCenter());
            _world.RegisterCallback<PointerDownEvent>(OnPointerDown);
            _world.RegisterCallback<PointerMoveEvent>(OnPointerMove);
            // Release ends the drag; losing capture only clears the flag, because the pointer is
            // then no longer held.
            _world.RegisterCallback<PointerUpEvent>(evt => EndDrag(evt.pointerId));
            _world.RegisterCallback<PointerCaptureOutEvent>(_ => _dragging = false);
            // Leaving the map altogether must not leave a tooltip orbiting an
            // empty cursor — the captured drag above still finishes normally.
            _world.RegisterCallback<PointerLeaveEvent>(_ => _hud.HideTooltip());
            _world.RegisterCallback<WheelEvent>(OnWheel);
            BuildPoiLegend();
            // The window starts on the zone view.
            SelectTab(false);
        }

        public VisualElement Window { get { return _window; } }

        /// <summary>
        /// Null arguments become empty strings. The map is marked discovered before RefreshWorld
        /// runs, so a new discovery changes the count and triggers a rebake.
        /// </summary>
        public void SetMap(string mapId, string name)
        {
            _mapName = name ?? string.Empty;
            _currentMapId = mapId ?? string.Empty;
            _discovery.Discover(_currentMapId);
            _centerPending = true;
            RefreshTitle();
            RefreshWorld();
        }

        /// <summary>
        /// Repaints the content layer so the quest glyph follows the new guide.
        /// </summary>
        public void SetGuide(QuestGuide guide)
        {
            _guide = guide;
            _content.MarkDirtyRepaint();
        }

        // A key for the glyphs drawn on the world view: the tracked quest, a
        // shop, an auction house, a crafting table, a dungeon and a teleporter.
        private void BuildPoiLegend()
        {
            // Every legend element ignores picking, so pointer events over it still reach _world
            // as their target and neither drags nor hover tooltips are blocked.
            VisualElement legend = new VisualElement
            {
                name = "map-poi-legend",
                pickingMode = PickingMode.Ignore,
            };
            legend.style.position = Position.Absolute;
            legend.style.left = 8f;
            legend.style.bottom = 8f;
            legend.style.flexDirection = FlexDirection.Row;
            legend.style.flexWrap = Wrap.Wrap;
            legend.style.maxWidth = 460f;
            legend.style.paddingLeft = legend.style.paddingRight = 8f;
            legend.style.paddingTop = legend.style.paddingBottom = 4f;
            legend.style.backgroundColor = new Color(0.04f, 0.05f, 0.08f, 0.78f);
            legend.style.borderTopLeftRadius = legend.style.borderTopRightRadius = 6f;
            legend.style.borderBottomLeftRadius = legend.style.borderBottomRightRadius = 6f;

            // The order of this array is the left-to-right order of the legend entries.
            foreach (PoiKind kind in new[]
            {
                PoiKind.Quest, PoiKind.Shop, PoiKind.Auction,
                PoiKind.Craft, PoiKind.Dungeon, PoiKind.Teleporter,
            })
            {
                VisualElement entry = new VisualElement { pickingMode = PickingMode.Ignore };
                entry.style.flexDirection = FlexDirection.Row;
                entry.style.alignItems = Align.Center;
                entry.style.marginRight = 10f;

                VisualElement glyph = new VisualElement { pickingMode = PickingMode.Ignore };
                glyph.style.width = 18f;
                glyph.style.height = 18f;
                // Each glyph is drawn centred in its 18-pixel box, with a radius 1.5 smaller than
                // on the map so it fits.
                glyph.generateVisualContent += ctx =>
                    WorldPois.Draw(ctx.painter2D, kind, new Vector2(9f, 9f), PoiRadius - 1.5f);

                Label label = new Label(WorldPois.NameOf(kind)) { pickingMode = PickingMode.Ignore };
                label.AddToClassList("hint");
                entry.Add(glyph);
                entry.Add(label);
                legend.Add(entry);
            }

            // Added to the viewport rather than to the content layer, so it stays fixed in the
            // corner while the map pans and zooms.
            _world.Add(legend);
        }

        // The discovered set is owned by the session, not by a window that can
        // be closed and reopened.
        public MapDiscovery Discovery { get { return _discovery; } }

        /// <summary>
        /// Opening the window asks for a recenter and a refresh; the repaint happens whether the
        /// window opened or closed.
        /// </summary>
        public void Toggle()
        {
            _hud.Windows.Toggle(_window);
            if (_hud.Windows.IsOpen(_window))
            {
                _centerPending = true;
                RefreshWorld();
            }
            Repaint();
        }

        // Opens straight on the whole-world view.
        public void ShowWorld()
        {
            // The tab is selected first so that RefreshWorld sees the world tab and can bake.
            // Toggle is only called when the window is closed, so this never closes it.
            SelectTab(true);
            if (!_hud.Windows.IsOpen(_window))
            {
                _hud.Windows.Toggle(_window);
            }
            _centerPending = true;
            RefreshWorld();
            Repaint();
        }

        // While open, the zone view is repainted twice a second.
        public void Tick()
        {
            // Nothing runs while the window is closed.
            if (!_hud.Windows.IsOpen(_window))
            {
                return;
            }
            TryApplyPendingCenter();
            // Only the zone view is repainted here, at most once every 0.5 seconds of unscaled
            // time, so moving NPCs and monsters show up without a repaint every frame.
            if (!_worldTab && Time.unscaledTime >= _nextRefresh)
            {
                _nextRefresh = Time.unscaledTime + 0.5f;
                _canvas.MarkDirtyRepaint();
            }
        }

        private void Repaint()
        {
            _canvas.MarkDirtyRepaint();
            _content.MarkDirtyRepaint();
        }

        /// <summary>
        /// The region bar is hidden in both tabs. Every switch to the world tab asks for a recenter
        /// on the current map.
        /// </summary>
        private void SelectTab(bool world)
        {
            _worldTab = world;
            _canvas.EnableInClassList("hidden", world);
            _world.EnableInClassList("hidden", !world);
            _regionBar.EnableInClassList("hidden", true);
            _tabZone.EnableInClassList("map-tab--active", !world);
            _tabWorld.EnableInClassList("map-tab--active", world);
            _legend.text = world ? WorldLegend : ZoneLegend;
            RefreshTitle();
            if (world)
            {
                _centerPending = true;
                RefreshWorld();
            }
        }

        private void RefreshTitle()
        {
            _name.text = _worldTab ? "Carte du monde" : _mapName;
        }

        // ---- zone view -------------------------------------------------------

        private void Draw(MeshGenerationContext context)
        {
            // With no map or grid loaded, the zone canvas stays empty.
            MapView map = _worldView != null ? _worldView.Map : null;
            MMO.Shared.World.MapGrid grid = map != null ? map.Grid : null;
            if (grid == null)
            {
                return;
            }

            Rect rect = _canvas.contentRect;
            // A canvas under 8 pixels on either side is not drawn.
            if (rect.width < 8f || rect.height < 8f)
            {
                return;
            }

            // Integer cells only: a fractional scale smears every wall sideways.
            float cell = Mathf.Floor(Mathf.Min(rect.width / grid.Width, rect.height / grid.Height));
            // When the grid has more cells than the canvas has pixels, the floored size is 0 and
            // nothing is drawn.
            if (cell < 1f)
            {
                return;
            }
            // The leftover space is split evenly to centre the grid: a 300 × 200 canvas and a 40 ×
            // 30 grid give cell = floor(min(7.5, 6.67)) = 6, ox = (300 - 240) / 2 = 30 and oy =
            // (200 - 180) / 2 = 10.
            float ox = (rect.width - cell * grid.Width) / 2f;
            float oy = (rect.height - cell * grid.Height) / 2f;
            Painter2D painter = context.painter2D;

            for (int y = 0; y < grid.Height; y++)
            {
                for (int x = 0; x < grid.Width; x++)
                {
                    MMO.Shared.World.CellType cellType = grid.GetCell(x, y);
                    // Void cells are skipped and leave the background showing.
                    if (cellType == MMO.Shared.World.CellType.Void)
                    {
                        continue;
                    }
                    // Any cell type that is neither low obstacle nor walkable is drawn as an
                    // obstacle, and an exit cell overrides its terrain colour.
                    Color color = cellType == MMO.Shared.World.CellType.LowObstacle ? LowColor
                        : cellType == MMO.Shared.World.CellType.Walkable ? FloorColor
                        : ObstacleColor;
                    if (map.IsExit(new MMO.Shared.World.GridPoint(x, y)))
                    {
                        color = ExitColor;
                    }
                    // Shrinking each square by half a pixel leaves a thin seam between cells that
                    // reads as a grid.
                    FillSquare(painter, ox + x * cell, oy + y * cell, cell - 0.5f, color);
                }
            }

            if (_npcs != null)
            {
                foreach (NpcInfo npc in _npcs.Npcs)
                {
                    // Plain NPCs get a smaller dot than NPCs with an icon, and the minimums keep
                    // both visible on small cells: with cell 6, a plain NPC gets max(2, 2.1) = 2.1
                    // and an iconed one max(5, 3.3) = 5.
                    float radius = npc.Icon == NpcIcon.Plain
                        ? Mathf.Max(2f, cell * 0.35f)
                        : Mathf.Max(5f, cell * 0.55f);
                    MapPaint.DrawNpc(painter,
                        new Vector2(ox + (npc.CellX + 0.5f) * cell, oy + (npc.CellY + 0.5f) * cell), radius, npc.Icon);
                }
            }

            if (_monsters != null)
            {
                foreach (MonsterGroupInfo group in _monsters.VisibleGroups)
                {
                    // Monster groups are drawn at their cell centres, after the NPCs, so they lie
                    // on top of them.
                    Dot(painter, ox + (group.CellX + 0.5f) * cell, oy + (group.CellY + 0.5f) * cell,
                        Mathf.Max(2f, cell * 0.38f), MonsterColor);
                }
            }

            EntityView self = _worldView.Self;
            if (self != null)
            {
                // While the player's visual exists the marker sits on the destination of its move;
                // otherwise it sits on the rest cell.
                MMO.Shared.World.GridPoint at = self.Visual != null ? self.Visual.Destination : self.RestCell;
                float x = ox + (at.X + 0.5f) * cell;
                float y = oy + (at.Y + 0.5f) * cell;
                // A larger black dot under a smaller white one gives the player marker an outline.
                Dot(painter, x, y, Mathf.Max(3f, cell * 0.55f), Color.black);
                Dot(painter, x, y, Mathf.Max(2f, cell * 0.4f), Color.white);
            }
        }

        /// <summary>
        /// Fills an axis-aligned square whose top-left corner is (x, y).
        /// </summary>
        private static void FillSquare(Painter2D painter, float x, float y, float size, Color color)
        {
            painter.fillColor = color;
            painter.BeginPath();
            painter.MoveTo(new Vector2(x, y));
            painter.LineTo(new Vector2(x + size, y));
            painter.LineTo(new Vector2(x + size, y + size));
            painter.LineTo(new Vector2(x, y + size));
            painter.ClosePath();
            painter.Fill();
        }

        private static void Dot(Painter2D painter, float x, float y, float radius, Color color)
        {
            MapPaint.Dot(painter, new Vector2(x, y), radius, color);
        }

        // A neighbour of a known map is on the horizon even before stepping
        // through — the edge belongs to both — so its name is not a spoiler.
        public static bool IsVisibleOnWorldMap(
            WorldAtlas atlas, MapDiscovery discovery, AtlasNode node)
        {
            // A null argument gives false. Otherwise a map is visible if it is discovered itself
            // or if any of its atlas neighbours is.
            if (atlas == null || discovery == null || node == null)
            {
                return false;
            }
            if (discovery.IsDiscovered(node.mapId))
            {
                return true;
            }
            foreach (AtlasNode neighbour in atlas.NeighboursOf(node))
            {
                if (discovery.IsDiscovered(neighbour.mapId))
                {
                    return true;
                }
            }
            return false;
        }

        // ---- world view ------------------------------------------------------

        private Vector2 ViewportSize { get { return new Vector2(_world.contentRect.width, _world.contentRect.height); } }
        private int PlayerLevel { get { return _playerLevel == null ? 0 : _playerLevel(); } }

        /// <summary>
        /// With an empty atlas nothing is refreshed. The terrain is only baked while the world tab
        /// is showing; SelectTab calls this again when that tab is chosen.
        /// </summary>
        private void RefreshWorld()
        {
            WorldAtlas atlas = WorldAtlas.Shared;
            if (atlas.Nodes.Count == 0)
            {
                return;
            }
            if (_worldTab && (_terrain == null || _bakedCount != _discovery.Count))
            {
                BakeTerrain(atlas);
            }
            _content.MarkDirtyRepaint();
            TryApplyPendingCenter();
        }

        // Rebaked only when the discovered set changes; zoom and pan never
        // touch this — they move a layer.
        private void BakeTerrain(WorldAtlas atlas)
        {
            // Each atlas node is baked as discovered or not and gets its ground source from
            // SourceFor.
            Vector2Int size = WorldTerrain.SizeOf(atlas);
            Color32[] pixels = WorldTerrain.Bake(atlas,
                node => _discovery.IsDiscovered(node.mapId), SourceFor);

            Texture2D texture = new Texture2D(size.x, size.y, TextureFormat.RGBA32, false)
            {
                name = "WorldTerrain",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
            };
            // WorldTerrain packs row 0 as the south edge; the image lays its
            // first row at the top, so the rows are flipped on the way in.
            texture.SetPixels32(WorldTerrain.FlipRows(pixels, size.x, size.y));
            // No mipmaps are built, and the CPU copy of the pixels is dropped once they are
            // uploaded.
            texture.Apply(false, true);

            // The old texture is destroyed only after its replacement is complete.
            if (_terrain != null)
            {
                UnityEngine.Object.Destroy(_terrain);
            }
            _terrain = texture;
            // Remembers the count this bake matches, so the next refresh skips baking until a new
            // map is discovered.
            _bakedCount = _discovery.Count;

            // The content layer takes the texture's pixel size, so content coordinates are terrain
            // pixels at zoom 1.
            _content.style.width = size.x;
            _content.style.height = size.y;
            _content.style.backgroundImage = new StyleBackground(Background.FromTexture2D(_terrain));

            List<AtlasNode> seen = new List<AtlasNode>();
            foreach (AtlasNode node in atlas.Nodes)
            {
                if (_discovery.IsDiscovered(node.mapId))
                {
                    seen.Add(node);
                }
            }
            // Bounds of the discovered nodes, with 1.2 passed to BoundsOf; when nothing is
            // discovered, the whole image is used.
            _visibleBounds = seen.Count > 0 ? WorldTerrain.BoundsOf(seen, 1.2f) : new Rect(0f, 0f, size.x, size.y);
        }

        /// <summary>
        /// A map without a ground texture, or whose sample could not be read, is drawn as a flat
        /// tint.
        /// </summary>
        private TerrainSource SourceFor(AtlasNode node)
        {
            GroundStyle style = GroundStyles.ForMap(node.mapId);
            // The client's own colour is only the fallback for a map that declares none.
            Color tint = GroundStyles.ParseColor(style.color, new Color(0.45f, 0.6f, 0.35f));
            if (string.IsNullOrEmpty(style.texture))
            {
                return TerrainSource.Flat(tint);
            }

            Color32[] pixels;
            // Each texture path is read at most once per window, whether or not the read succeeds.
            if (!_samples.TryGetValue(style.texture, out pixels))
            {
                pixels = ReadSample(style.texture);
                _samples[style.texture] = pixels;
            }
            return pixels == null
                ? TerrainSource.Flat(tint)
                : TerrainSource.FromPixels(pixels, SampleSize,
                    GroundStyles.ParseColor(style.textureTint, Color.white));
        }

        // The texture is blitted through a RenderTexture and read from there,
        // so its import settings do not matter.
        private static Color32[] ReadSample(string path)
        {
            Texture source = GroundStyles.LoadTexture(path);
            if (source == null)
            {
                return null;
            }

            // Blitting scales the source into a 128 × 128 temporary target whatever its size. The
            // previously active render texture is restored and the temporary one released in
            // finally, even when reading fails.
            RenderTexture render = RenderTexture.GetTemporary(SampleSize, SampleSize, 0, RenderTextureFormat.ARGB32);
            RenderTexture previous = RenderTexture.active;
            Texture2D read = null;
            try
            {
                Graphics.Blit(source, render);
                RenderTexture.active = render;
                read = new Texture2D(SampleSize, SampleSize, TextureFormat.RGBA32, false);
                read.ReadPixels(new Rect(0f, 0f, SampleSize, SampleSize), 0, 0);
                // The pixels are returned before the readback texture is destroyed in finally.
                return read.GetPixels32();
            }
            catch (Exception)
            {
                // Any failure in the readback yields null, which SourceFor turns into a flat tint.
                return null;
            }
            finally
            {
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(render);
                if (read != null)
                {
                    UnityEngine.Object.Destroy(read);
                }
            }
        }

        // ---- view control ----------------------------------------------------

        private void UpdateHover(PointerMoveEvent evt)
        {
            // Tooltips are shown only when the pointer is directly over the viewport or the
            // content layer, not over a child such as the legend.
            VisualElement over = evt.target as VisualElement;
            if (!_worldTab || _terrain == null || (over != _world && over != _content))
            {
                _hud.HideTooltip();
                return;
            }
            WorldAtlas atlas = WorldAtlas.Shared;
            Vector2 local = _world.WorldToLocal(new Vector2(evt.position.x, evt.position.y));
            // Undoes the view transform: with pan (100, 50) and zoom 2, local point (120, 70) maps
            // to content (10, 10).
            Vector2 content = (local - _pan) / _zoom;
            AtlasNode node = WorldTerrain.NodeAt(atlas.Nodes, content);
            // Points outside the terrain image give no tooltip even if NodeAt finds a node.
            if (node == null || content.x < 0f || content.y < 0f
                || content.x > _terrain.width || content.y > _terrain.height)
            {
                _hud.HideTooltip();
                return;
            }

            bool discovered = _discovery.IsDiscovered(node.mapId);
            // Fog names nothing, except a map beside one already discovered.
            if (!discovered && !IsVisibleOnWorldMap(atlas, _discovery, node))
            {
                _hud.HideTooltip();
                return;
            }
            // An undiscovered but visible neighbour is titled as an unknown zone; the lines also
            // state whether this is the current map and use the player level.
            List<string> lines = WorldMapLayout.TooltipLines(
                node, atlas.RegionOf(node), discovered, node.mapId == _currentMapId, PlayerLevel);
            // When the tracked quest leads to this map, a blank line and the quest name are added,
            // with a fallback text if the name is empty.
            AtlasNode questNode = WorldPois.QuestNode(_guide, atlas, out string questName);
            if (questNode != null && questNode.mapId == node.mapId)
            {
                lines.Add(string.Empty);
                lines.Add("Quête suivie : " + (questName.Length > 0 ? questName : "objectif ici"));
            }
            _hud.ShowTooltip(
                new TooltipModel(discovered ? node.name : "Zone inconnue", "rarity-0", lines),
                new Vector2(evt.position.x, evt.position.y));
        }

        private void ApplyView()
        {
            // Writes the shared pan and zoom to the content layer's style; nothing else moves the
            // terrain.
            _content.style.translate = new Translate(_pan.x, _pan.y);
            _content.style.scale = new Scale(new Vector3(_zoom, _zoom, 1f));
        }

        private void ClampAndApply()
        {
            // Every change of pan or zoom ends here, so the view stays limited to the discovered
            // bounds.
            _pan = WorldMapLayout.ClampPan(_pan, _zoom, ViewportSize, _visibleBounds, PanSlack);
            ApplyView();
        }

        private void CenterOn(Vector2 contentPoint, float zoom)
        {
            // The zoom is clamped first, and the pan is computed for the clamped value.
            _zoom = WorldMapLayout.ClampZoom(zoom);
            _pan = WorldMapLayout.PanToCenter(contentPoint, _zoom, ViewportSize);
            ClampAndApply();
        }

        private void TryApplyPendingCenter()
        {
            // The request stays pending until the world tab is showing, the viewport is at least
            // 16 pixels on both sides and a terrain exists.
            if (!_centerPending || !_worldTab)
            {
                return;
            }
            Vector2 viewport = ViewportSize;
            if (viewport.x < 16f || viewport.y < 16f || _terrain == null)
            {
                return;
            }
            _centerPending = false;
            CenterOnCurrent();
        }

        private void CenterOnCurrent()
        {
            // When the current map is not in the atlas, the view falls back to framing everything
            // discovered.
            if (WorldAtlas.Shared.TryGetNode(_currentMapId, out AtlasNode node))
            {
                CenterOn(WorldTerrain.NodeCenter(node), WorldMapLayout.DefaultZoom);
            }
            else
            {
                FitAll();
            }
        }

        private void FitAll()
        {
            // Without bounds to frame, FitAll leaves the view unchanged; 40 is passed to FitZoom
            // along with the bounds and viewport.
            if (_visibleBounds.width <= 0f)
            {
                return;
            }
            CenterOn(_visibleBounds.center,
                WorldMapLayout.FitZoom(_visibleBounds, ViewportSize, 40f));
        }

        private void ZoomAt(Vector2 anchor, float factor)
        {
            // When clamping leaves the zoom unchanged, as at a limit, the pan is left alone too.
            float next = WorldMapLayout.ClampZoom(_zoom * factor);
            if (Mathf.Approximately(next, _zoom))
            {
                return;
            }
            // The new pan is computed from the old zoom, so it must be set before _zoom is
            // overwritten; this keeps the anchor point still on screen.
            _pan = WorldMapLayout.PanForZoomAt(_pan, _zoom, next, anchor);
            _zoom = next;
            ClampAndApply();
        }

        private void OnWheel(WheelEvent evt)
        {
            if (!_worldTab)
            {
                return;
            }
            // Scrolling with a positive vertical delta zooms out, and the other direction zooms
            // in, anchored at the cursor.
            float factor = evt.delta.y > 0f ? 0.8333333f : WorldMapLayout.ZoomFactor;
            ZoomAt(_world.WorldToLocal(evt.mousePosition), factor);
            _hud.HideTooltip();
            // Stopping propagation keeps the wheel from also reaching the window's parents.
            evt.StopPropagation();
        }

        private void OnPointerDown(PointerDownEvent evt)
        {
            // Only the primary button starts a drag, and only on the world tab.
            if (evt.button != 0 || !_worldTab)
            {
                return;
            }
            _dragging = true;
            _dragPointer = evt.pointerId;
            _lastPointer = new Vector2(evt.position.x, evt.position.y);
            // Capturing the pointer keeps move and up events coming while the cursor leaves the
            // viewport.
            _world.CapturePointer(evt.pointerId);
            _hud.HideTooltip();
        }

        private void OnPointerMove(PointerMoveEvent evt)
        {
            // Moves of any other pointer, or moves while not dragging, drive the hover tooltip
            // instead.
            if (!_dragging || evt.pointerId != _dragPointer)
            {
                UpdateHover(evt);
                return;
            }
            Vector2 now = new Vector2(evt.position.x, evt.position.y);
            // The pointer delta is added in viewport pixels, so the terrain follows the cursor one
            // to one at any zoom.
            _pan += now - _lastPointer;
            _lastPointer = now;
            ClampAndApply();
            // A pan crossing the last-known position would leave its tooltip one
            // map behind — drags are for looking, not reading.
            _hud.HideTooltip();
        }

        private void EndDrag(int pointerId)
        {
            // Only the pointer that started the drag can end it.
            if (_dragging && pointerId == _dragPointer)
            {
                _dragging = false;
                _world.ReleasePointer(pointerId);
            }
        }

        // Service glyphs sit in a row over every discovered map; the tracked
        // quest and the current position are drawn on top of them.
        private void DrawContent(MeshGenerationContext context)
        {
            WorldAtlas atlas = WorldAtlas.Shared;
            Painter2D painter = context.painter2D;

            foreach (AtlasNode node in atlas.Nodes)
            {
                // Undiscovered maps show no service glyphs.
                if (!_discovery.IsDiscovered(node.mapId))
                {
                    continue;
                }
                List<Poi> services = WorldPois.ServicesOf(node);
                Vector2 center = WorldTerrain.NodeCenter(node);
                // One offset per service, laid out as a row relative to the node centre.
                Vector2[] offsets = WorldPois.RowOffsets(services.Count, PoiSpacing, PoiRowY);
                for (int i = 0; i < services.Count; i++)
                {
                    WorldPois.Draw(painter, services[i].Kind, center + offsets[i], PoiRadius);
                }
            }

            AtlasNode questNode = WorldPois.QuestNode(_guide, atlas, out string questName);
            if (questNode != null)
            {
                // The quest marker is larger and drawn 28 pixels above the node centre, after the
                // services so it sits on top.
                WorldPois.Draw(painter, PoiKind.Quest, WorldTerrain.NodeCenter(questNode) + new Vector2(0f, -28f), 13f);
            }

            // Three stacked dots mark the current map: a black outline, a coloured disc and a
            // white centre.
            if (atlas.TryGetNode(_currentMapId, out AtlasNode current))
            {
                Vector2 at = WorldTerrain.NodeCenter(current);
                MapPaint.Dot(painter, at, 13f, Color.black);
                MapPaint.Dot(painter, at, 10f, CurrentColor);
                MapPaint.Dot(painter, at, 4f, Color.white);
            }
        }

        // Colours, grouped: the zone grid and the continent map do not have to share a palette.
        
        private static readonly Color FloorColor = new Color(0.30f, 0.36f, 0.30f);
        /// <summary>
        /// Used only by the zone grid in Draw.
        /// </summary>
        private static readonly Color ObstacleColor = new Color(0.12f, 0.13f, 0.16f);
        private static readonly Color LowColor = new Color(0.20f, 0.30f, 0.42f);
        private static readonly Color ExitColor = new Color(0.88f, 0.66f, 0.25f);
        private static readonly Color MonsterColor = new Color(0.92f, 0.28f, 0.22f);
        /// <summary>
        /// Used only by the current-map marker on the world view.
        /// </summary>
        private static readonly Color CurrentColor = new Color(1.0f, 0.84f, 0.35f);
    }
}
