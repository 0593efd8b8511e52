/*
 * Draws the exit thresholds of the loaded map: a glow sheet on the ground, an upright veil, moving
 * chevron steps, optional drifting motes, and a floating sign for each threshold. When the world
 * raises MapLoaded, the view clears everything it built. It then asks ExitThresholdLayout to group
 * the map's exit cells into thresholds and builds one Visual per threshold. LateUpdate animates
 * every Visual from shared state: the hovered exit cell, the quest threshold picked from the
 * current guide, the player's cell, and the barred callback. Initialize must run before a map
 * loads, because it subscribes to the events and creates the property block that Animate uses.
 */
using System;
using System.Collections.Generic;
using Peltedex.Client.Gameplay.Art;
using Peltedex.Client.UI;
using MMO.Shared.Protocol;
using MMO.Shared.World;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UIElements;

namespace Peltedex.Client.Gameplay
{
    /// <summary>
    /// Les seuils de pierre entre les zones, du rendu aux étiquettes.
    ///
    /// Une nappe de lumière posée sur la case du seuil dit ce qu'il quitte, et
    /// un voile orienté dit ce qu'il ouvre et où il mène. L'une et l'autre ne sont
    /// que la forme du visuel — la case et la cible viennent toujours du serveur.
    /// Les étiquettes reprennent les noms, les niveaux recommandés et la difficulté
    /// de la zone d'arrivée, sans en fabriquer aucun.
    /// </summary>
    public sealed class ExitThresholdsView : MonoBehaviour
    {
        // Hauteur de la nappe au-dessus du sol.
        private const float GroundLift = 0.035f;

        // Recul de la nappe vers l'intérieur de la zone.
        private const float GlowInner = 0.95f;

        // Le voile ne s'élève que du cinquième de l'arche : les structures voisines
        // de la case ne sont pas masquées par un bloc de lumière.
        public const float VeilHeight = 0.72f;
        /// <summary>
        /// Used twice: as the vertical scroll rate of the veil texture in Animate, and as the
        /// minimum speed of the mote particles.
        /// </summary>
        private const float VeilRise = 0.22f;

        // Les chevrons circulent vers la destination à vitesse constante, deux par case.
        private const float StepSpeed = 0.55f;
        /// <summary>
        /// Fraction of a cell that one chevron quad spans; AnimateSteps halves it into halfStep.
        /// </summary>
        private const float StepSize = 0.46f;
        /// <summary>
        /// Steps in the same cell are phase-shifted by 1/StepsPerCell of a cycle, so with 2 they
        /// run half a cycle apart.
        /// </summary>
        private const int StepsPerCell = 2;

        // Signe de zone : au-dessus du voile, lisible même sans couleur.
        private const float SignWidth = 240;
        /// <summary>
        /// Pixel size handed to WorldLabels.Place when positioning each sign.
        /// </summary>
        private const float SignHeight = 58;
        /// <summary>
        /// World-space height added to the sign anchor above the threshold centre.
        /// </summary>
        private const float SignLift = 0.95f;
        /// <summary>
        /// Rate, in units per second, at which Boost and SignAlpha move toward their targets; at 4,
        /// a full 0-to-1 fade takes 0.25 s.
        /// </summary>
        private const float FadeSpeed = 4;

        /// <summary>
        /// Replaces the zone tint of the chevron steps on the threshold the quest points to.
        /// </summary>
        private static readonly Color QuestColor = new Color(1f, 0.42f, 0.3f);
        /// <summary>
        /// Cached shader property ids; _MainTex_ST carries the tiling and offset that scroll the
        /// veil texture.
        /// </summary>
        private static readonly int TintId = Shader.PropertyToID("_Tint");
        private static readonly int MainTexStId = Shader.PropertyToID("_MainTex_ST");

        /// <summary>
        /// Per-threshold render and sign state. It lives from OnMapLoaded until Clear, in the same
        /// order as _thresholds.
        /// </summary>
        private sealed class Visual
        {
            /// <summary>
            /// Compared by reference with _quest in LateUpdate, so it must be the same instance the
            /// layout returned.
            /// </summary>
            public ExitThreshold Data;

            public GameObject Root;
            public Renderer Glow;
            public Renderer Veil;
            public MeshFilter StepsFilter;
            public Renderer Steps;
            /// <summary>
            /// The step mesh and its two arrays are sized once at build time (4 vertices per step)
            /// and rewritten in place every frame.
            /// </summary>
            public Mesh StepsMesh;
            public Vector3[] StepVertices;
            public Color[] StepColors;
            public ParticleSystem Motes;
            /// <summary>
            /// Zone tint taken from the atlas for the destination, shared by glow, veil, steps and
            /// motes.
            /// </summary>
            public Color Light;

            public VisualElement Sign;
            public Label Name;
            public Label Level;
            public Label Note;
            /// <summary>
            /// Eased between 0 and 1; PlaceSign hides the sign while it is at or below 0.01.
            /// </summary>
            public float SignAlpha;

            /// <summary>
            /// Hover easing between 0 and 1; it speeds up and brightens the glow, veil and steps.
            /// </summary>
            public float Boost;
            /// <summary>
            /// Recomputed each frame in LateUpdate from the barred callback.
            /// </summary>
            public bool Barred;
        }

        private readonly List<Visual> _visuals = new List<Visual>();
        private readonly List<ExitThreshold> _thresholds = new List<ExitThreshold>();
        /// <summary>
        /// Owns every Mesh this view creates; Clear destroys them, because destroying the
        /// GameObjects does not destroy meshes made with new Mesh.
        /// </summary>
        private readonly List<Mesh> _meshes = new List<Mesh>();

        private WorldView _world;
        private WorldLabels _labels;
        /// <summary>
        /// All three callbacks may be null. A null selfCell means no player cell, a null
        /// playerLevel counts as level 1, and a null isBarred means nothing is ever barred.
        /// </summary>
        private Func<GridPoint?> _selfCell;
        private Func<int> _playerLevel;
        private Func<GridPoint, bool> _isBarred;

        private Transform _root;
        private MaterialPropertyBlock _block;
        private string _mapId = string.Empty;

        private QuestGuide _guide;
        /// <summary>
        /// Threshold chosen by QuestThreshold for the current guide, or null; LateUpdate matches it
        /// by reference.
        /// </summary>
        private ExitThreshold _quest;

        /// <summary>
        /// Set only while the hovered cell carries an exit target.
        /// </summary>
        private GridPoint? _hoverCell;
        private bool _hidden;

        public IReadOnlyList<ExitThreshold> Thresholds => _thresholds;

        /// <summary>
        /// Setting it before any map has loaded only records the value; OnMapLoaded applies it when
        /// it creates the root. While hidden, LateUpdate also stops animating and fades the signs
        /// out.
        /// </summary>
        public bool Hidden
        {
            get => _hidden;
            set
            {
                if (_hidden == value) return;
                _hidden = value;
                if (_root != null) _root.gameObject.SetActive(!value);
            }
        }

        /// <summary>
        /// Must be called before the first MapLoaded event: it creates _block, which Animate uses,
        /// and hooks the handlers that build all visuals.
        /// </summary>
        public void Initialize(WorldView world, WorldLabels labels,
            Func<GridPoint?> selfCell, Func<int> playerLevel, Func<GridPoint, bool> isBarred)
        {
            _world = world;
            _labels = labels;
            _selfCell = selfCell;
            _playerLevel = playerLevel;
            _isBarred = isBarred;
            _block = new MaterialPropertyBlock();

            if (_world != null)
            {
                _world.MapLoaded += OnMapLoaded;
                _world.HoverChanged += OnHoverChanged;
            }
        }

        /// <summary>Fixe ou retire ce que la quête demande : le seuil qu'elle désigne, ou aucun.</summary>
        public void SetGuide(QuestGuide guide)
        {
            _guide = guide;
            RefreshQuest();
        }

        /// <summary>
        /// Unsubscribes first so no map event can rebuild visuals during teardown. The static
        /// shared materials and textures are not released here.
        /// </summary>
        private void OnDestroy()
        {
            if (_world != null)
            {
                _world.MapLoaded -= OnMapLoaded;
                _world.HoverChanged -= OnHoverChanged;
            }
            Clear();
        }

        private void OnHoverChanged(GridPoint? cell, string exitTarget)
        {
            // Hovering a cell with no exit target (an empty or null target) clears the hover, so
            // no threshold gets the Boost.
            _hoverCell = cell.HasValue && !string.IsNullOrEmpty(exitTarget) ? cell : null;
        }

        private void OnMapLoaded(MapLayout layout)
        {
            // Clearing first means a null layout leaves the view with no thresholds at all.
            Clear();
            if (layout == null) return;

            _mapId = layout.MapId ?? string.Empty;

            // The layout's exits are converted to cell/target pairs, the input
            // ExitThresholdLayout.Build takes.
            var exits = new List<KeyValuePair<GridPoint, string>>();
            foreach (var e in layout.Exits)
                exits.Add(new KeyValuePair<GridPoint, string>(new GridPoint(e.CellX, e.CellY), e.TargetMapId));

            _thresholds.AddRange(ExitThresholdLayout.Build(layout.Width, layout.Height, layout.Cells, exits));

            // Every renderer hangs under this root, so a single Destroy in Clear removes them;
            // worldPositionStays false keeps coordinates local to this transform.
            _root = new GameObject("Seuils " + _mapId).transform;
            _root.SetParent(transform, false);
            _root.gameObject.SetActive(!_hidden);

            // WorldAtlas.Shared may be null; BuildSign checks for that before looking up the
            // destination node.
            var atlas = WorldAtlas.Shared;
            foreach (var threshold in _thresholds)
                _visuals.Add(BuildVisual(threshold, atlas));

            // Must run after _thresholds is filled, because QuestThreshold searches that list.
            RefreshQuest();
        }

        private void RefreshQuest()
        {
            // With no guide there is no quest threshold, so no sign or step takes the quest look.
            _quest = _guide != null
                ? ExitThresholdLayout.QuestThreshold(_thresholds, _mapId,
                    _guide.MapId, _guide.TargetMapId, _guide.GoalX, _guide.GoalY)
                : null;
        }

        /// <summary>
        /// Signs are removed explicitly because they live in the labels layer, not under _root.
        /// Destroying the root then removes all renderers and particle systems, and the owned
        /// meshes go last.
        /// </summary>
        private void Clear()
        {
            foreach (var visual in _visuals)
            {
                if (visual.Sign != null) visual.Sign.RemoveFromHierarchy();
            }
            _visuals.Clear();
            _thresholds.Clear();
            _quest = null;
            _hoverCell = null;

            if (_root != null)
            {
                Destroy(_root.gameObject);
                _root = null;
            }

            foreach (var mesh in _meshes)
            {
                if (mesh != null) Destroy(mesh);
            }
            _meshes.Clear();
        }

        private Visual BuildVisual(ExitThreshold threshold, WorldAtlas atlas)
        {
            var visual = new Visual
            {
                Data = threshold,
                // La teinte est portée par la case d'arrivée : même code que la gemme de sortie.
                Light = ExitThresholdLayout.LightOf(atlas, threshold.Target)
            };
            visual.Root = new GameObject("Seuil vers " + threshold.Target);
            visual.Root.transform.SetParent(_root, false);

            // For OutX=1, OutY=0, outward is (CellSize, 0, 0) and side is (0, 0, CellSize): side
            // is outward turned a quarter turn on the ground plane.
            var outward = new Vector3(threshold.OutX, 0f, threshold.OutY) * GridMath.CellSize;
            var side = new Vector3(-threshold.OutY, 0f, threshold.OutX) * GridMath.CellSize;

            visual.Glow = MakeRenderer(visual.Root.transform, "Nappe",
                BuildGlowMesh(threshold, outward, side, visual.Light), GlowMaterial());
            visual.Veil = MakeRenderer(visual.Root.transform, "Voile",
                BuildVeilMesh(threshold, outward, side, visual.Light), VeilMaterial());

            // Les pas circulent, un maillage à emprise fixe modifie chaque pas de la case.
            var stepCount = threshold.Cells.Count * StepsPerCell;
            visual.StepsMesh = new Mesh { name = "Pas de lumière" };
            // Marked dynamic because AnimateSteps rewrites vertices and colors every frame.
            visual.StepsMesh.MarkDynamic();
            // The arrays start zeroed, so every quad is collapsed and transparent until the first
            // AnimateSteps call.
            visual.StepVertices = new Vector3[stepCount * 4];
            visual.StepColors = new Color[stepCount * 4];
            var uvs = new Vector2[stepCount * 4];
            var triangles = new int[stepCount * 6];
            for (int i = 0; i < stepCount; i++)
            {
                uvs[i * 4] = new Vector2(0, 0);
                uvs[i * 4 + 1] = new Vector2(0, 1);
                uvs[i * 4 + 2] = new Vector2(1, 1);
                uvs[i * 4 + 3] = new Vector2(1, 0);
                Quad(triangles, i * 6, i * 4);
            }
            // Vertices are assigned before triangles so the indices set next already fall within
            // the vertex count.
            visual.StepsMesh.vertices = visual.StepVertices;
            visual.StepsMesh.colors = visual.StepColors;
            visual.StepsMesh.uv = uvs;
            visual.StepsMesh.triangles = triangles;
            _meshes.Add(visual.StepsMesh);

            visual.Steps = MakeRenderer(visual.Root.transform, "Pas",
                visual.StepsMesh, VfxParticles.MaterialOf(VfxTex.Chevron, true, 1.7f));
            // The filter is kept so AnimateSteps can put the step mesh back if the filter ends up
            // pointing elsewhere.
            visual.StepsFilter = visual.Steps.GetComponent<MeshFilter>();

            // At Minimal effects quality no motes are made, and Motes stays null; Animate checks
            // for that.
            if (EffectsQuality.Level != EffectsLevel.Minimal)
            {
                // Les lucioles flottent au seuil, le long du voile.
                var moteOrigin = GridMath.CellToWorld(threshold.CenterX, threshold.CenterY)
                                 - outward * StepSpeed + new Vector3(0f, 0.32f, 0f);
                var motes = new PartSpec
                {
                    Tex = VfxTex.Soft,
                    Rate = Mathf.Min(10f, 1.6f * threshold.Cells.Count),
                    Count = 12,
                    Life0 = 1.6f, Life1 = 2.4f,
                    Speed0 = VeilRise, Speed1 = 0.42f,
                    Size0 = 0.05f, Size1 = 0.11f,
                    From = new Color(visual.Light.r, visual.Light.g, visual.Light.b, 0.9f),
                    To = new Color(1f, 1f, 1f, 0f),
                    Gravity = -0.015f,
                    Shape = VfxShape.Cone, Radius = Mathf.Min(0.3f, 0.12f * threshold.Cells.Count), Angle = 32f,
                    Noise = 0.12f, Shrink = true, Loop = true, Duration = 2f, Intensity = 1.5f
                };
                // The cone is turned to face outward, so motes drift toward the destination.
                visual.Motes = VfxParticles.Make(visual.Root.transform, "Lucioles",
                    moteOrigin, Quaternion.LookRotation(outward.normalized, Vector3.up), motes);
            }

            // Without a labels object no sign is built; Sign stays null and PlaceSign returns at
            // once.
            if (_labels != null) BuildSign(visual, atlas);
            return visual;
        }

        private void BuildSign(Visual visual, WorldAtlas atlas)
        {
            // Every sign element ignores picking, so the overlay never takes pointer events meant
            // for the world below.
            var root = new VisualElement { pickingMode = PickingMode.Ignore };
            root.AddToClassList("exit-sign");

            visual.Name = new Label { pickingMode = PickingMode.Ignore };
            // Rich text is off, so the names and levels coming from the atlas show literally.
            visual.Name.enableRichText = false;
            visual.Name.AddToClassList("exit-sign__name");

            var rule = new VisualElement { pickingMode = PickingMode.Ignore };
            rule.AddToClassList("exit-sign__rule");

            visual.Level = new Label { pickingMode = PickingMode.Ignore };
            visual.Level.enableRichText = false;
            visual.Level.AddToClassList("exit-sign__level");

            visual.Note = new Label { pickingMode = PickingMode.Ignore };
            visual.Note.enableRichText = false;
            visual.Note.AddToClassList("exit-sign__note");

            root.Add(visual.Name);
            root.Add(rule);
            root.Add(visual.Level);
            root.Add(visual.Note);
            // Signs start collapsed and fully transparent; PlaceSign shows them once SignAlpha
            // rises.
            root.style.display = DisplayStyle.None;
            root.style.opacity = 0f;

            visual.Name.text = ExitThresholdLayout.DestinationName(atlas, visual.Data.Target);

            AtlasNode destination = null;
            // destination stays null when there is no atlas or no node for the target; LevelText
            // and DifficultyOf are then given null.
            if (atlas != null) atlas.TryGetNode(visual.Data.Target, out destination);

            visual.Level.text = ExitThresholdLayout.LevelText(destination);
            // The level line is hidden whenever LevelText yields an empty string.
            UiHelpers.SetVisible(visual.Level, !string.IsNullOrEmpty(visual.Level.text));

            // The player level is read once here, so the difficulty class stays fixed until the
            // next map load.
            var level = _playerLevel != null ? _playerLevel() : 1;
            var difficulty = WorldMapLayout.DifficultyClass(WorldMapLayout.DifficultyOf(destination, level));
            // Adds a modifier class built from the difficulty string, of the form
            // exit-sign__level--<difficulty>.
            if (!string.IsNullOrEmpty(difficulty)) visual.Level.AddToClassList("exit-sign__level--" + difficulty);

            // Signs are added to the shared labels layer, outside _root, which is why Clear
            // removes them one by one.
            _labels.Layer.Add(root);
            visual.Sign = root;
        }

        // ------------------------------------------------------------------
        // Géométrie
        // ------------------------------------------------------------------

        /// <summary>
        /// Nappe de lumière : rectangles allongés sur le sol, un par case, avec une
        /// rampe de transparence. Les UV portent la diffusion au fond et la rampe de
        /// part et d'autre.
        /// </summary>
        private Mesh BuildGlowMesh(ExitThreshold threshold, Vector3 outward, Vector3 side, Color light)
        {
            // Each cell gets one quad, one side wide, running from 0.95 × outward inside the cell
            // centre to 0.5 × outward beyond it: 1.45 outward lengths in all.
            var cellCount = threshold.Cells.Count;
            var vertices = new Vector3[cellCount * 4];
            var uvs = new Vector2[cellCount * 4];
            var colors = new Color[cellCount * 4];
            var triangles = new int[cellCount * 6];

            var floor = new Vector3(0f, GroundLift, 0f);
            for (int i = 0; i < cellCount; i++)
            {
                var cell = threshold.Cells[i];
                var center = GridMath.CellToWorld(cell.X, cell.Y) + floor;

                var from = center - outward * GlowInner;
                var to = center + outward * 0.5f;

                vertices[i * 4] = from - side * 0.5f;
                vertices[i * 4 + 1] = from + side * 0.5f;
                vertices[i * 4 + 2] = to + side * 0.5f;
                vertices[i * 4 + 3] = to - side * 0.5f;

                // U runs from the inner end (0) to the outer end (1); GlowAlpha depends only on U,
                // so the inner end is transparent.
                uvs[i * 4] = new Vector2(0, 0);
                uvs[i * 4 + 1] = new Vector2(0, 1);
                uvs[i * 4 + 2] = new Vector2(1, 1);
                uvs[i * 4 + 3] = new Vector2(1, 0);

                // Vertex alpha caps the sheet at 0.75 before the texture and the _Tint from
                // Animate are applied.
                var color = new Color(light.r, light.g, light.b, 0.75f);
                for (int v = 0; v < 4; v++) colors[i * 4 + v] = color;

                Quad(triangles, i * 6, i * 4);
            }

            return NewMesh("Nappe de lumière", vertices, uvs, colors, triangles);
        }

        /// <summary>
        /// Voile orienté : une surface par case qui monte debout au bord du seuil,
        /// plus claire en bas, transparente en haut. Les U suivent la position
        /// latérale — le faisceau se prolonge d'une case à l'autre au lieu d'étirer
        /// la texture.
        /// </summary>
        private Mesh BuildVeilMesh(ExitThreshold threshold, Vector3 outward, Vector3 side, Color light)
        {
            var cellCount = threshold.Cells.Count;
            var vertices = new Vector3[cellCount * 4];
            var uvs = new Vector2[cellCount * 4];
            var colors = new Color[cellCount * 4];
            var triangles = new int[cellCount * 6];

            // The rise is in world units and is not scaled by CellSize, unlike the other offsets.
            var rise = new Vector3(0f, ExitThresholdsView.VeilHeight, 0f);
            var bottom = new Color(light.r, light.g, light.b, 0.62f);
            var top = new Color(light.r, light.g, light.b, 0f);

            for (int i = 0; i < cellCount; i++)
            {
                var cell = threshold.Cells[i];
                // The base centre is offset from the cell centre by outward times CellSize × 0.5,
                // then lifted by GroundLift.
                var center = GridMath.CellToWorld(cell.X, cell.Y) + outward * (GridMath.CellSize * 0.5f)
                             + new Vector3(0f, GroundLift, 0f);
                // Thresholds facing along X run across Y, so Y is the lateral coordinate;
                // otherwise X is. With a CellSize of 1, cell Y=4 gives 2.
                var lateral = (threshold.OutX != 0 ? cell.Y : cell.X) * GridMath.CellSize * 0.5f;

                var low = center - side * (GridMath.CellSize * 0.5f);
                var high = center + side * (GridMath.CellSize * 0.5f);

                vertices[i * 4] = low;
                vertices[i * 4 + 1] = low + rise;
                vertices[i * 4 + 2] = high + rise;
                vertices[i * 4 + 3] = high;

                // U = latéral, V = hauteur du voile.
                var u = threshold.OutX != 0 ? lateral * Math.Sign(threshold.OutX) : -lateral * Math.Sign(threshold.OutY);
                uvs[i * 4] = new Vector2(u, 0);
                uvs[i * 4 + 1] = new Vector2(u, 1);
                uvs[i * 4 + 2] = new Vector2(u + 0.5f, 1);
                uvs[i * 4 + 3] = new Vector2(u + 0.5f, 0);

                // Bottom vertices carry alpha 0.62 and top vertices alpha 0, so the veil fades out
                // upward.
                colors[i * 4] = bottom;
                colors[i * 4 + 1] = top;
                colors[i * 4 + 2] = top;
                colors[i * 4 + 3] = bottom;

                Quad(triangles, i * 6, i * 4);
            }

            return NewMesh("Voile de lumière", vertices, uvs, colors, triangles);
        }

        /// <summary>
        /// Registers every mesh in _meshes for Clear; bounds are recalculated so culling sees the
        /// right extent.
        /// </summary>
        private Mesh NewMesh(string name, Vector3[] vertices, Vector2[] uvs, Color[] colors, int[] triangles)
        {
            var mesh = new Mesh { name = name };
            mesh.vertices = vertices;
            mesh.uv = uvs;
            mesh.colors = colors;
            mesh.triangles = triangles;
            mesh.RecalculateBounds();
            _meshes.Add(mesh);
            return mesh;
        }

        /// <summary>
        /// Splits the four vertices starting at v into triangles (v, v+1, v+2) and (v, v+2, v+3);
        /// for t=6 and v=4 it writes 4, 5, 6, 4, 6, 7.
        /// </summary>
        private static void Quad(int[] triangles, int t, int v)
        {
            triangles[t] = v;
            triangles[t + 1] = v + 1;
            triangles[t + 2] = v + 2;
            triangles[t + 3] = v;
            triangles[t + 4] = v + 2;
            triangles[t + 5] = v + 3;
        }

        /// <summary>
        /// Uses sharedMaterial so all thresholds share one static material; per-threshold tint goes
        /// through the property block instead.
        /// </summary>
        private static Renderer MakeRenderer(Transform parent, string name, Mesh mesh, Material material)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return renderer;
        }

        // ------------------------------------------------------------------
        // Animation
        // ------------------------------------------------------------------
        private void LateUpdate()
        {
            if (_visuals.Count == 0) return;

            var now = Time.time;
            var dt = Time.deltaTime;
            // Read once per frame and shared by every threshold's sign range test.
            var self = _selfCell != null ? _selfCell() : null;

            foreach (var visual in _visuals)
            {
                var hovered = _hoverCell.HasValue && visual.Data.Contains(_hoverCell.Value);
                var quest = ReferenceEquals(visual.Data, _quest);
                visual.Barred = _isBarred != null && AnyBarred(visual.Data);

                // Boost moves toward 1 while hovered and back to 0 otherwise, at FadeSpeed per
                // second.
                visual.Boost = Mathf.MoveTowards(visual.Boost, hovered ? 1f : 0f, dt * FadeSpeed);

                // While hidden, animation is skipped, but Boost and SignAlpha keep easing so the
                // signs finish fading out.
                if (!_hidden)
                {
                    Animate(visual, now, quest);
                }

                var near = self.HasValue && visual.Data.DistanceTo(self.Value) <= ExitThresholdLayout.SignRange;
                // The sign aims for full opacity when hovered, within SignRange of the player, or
                // on the quest threshold, unless the view is hidden.
                visual.SignAlpha = Mathf.MoveTowards(visual.SignAlpha,
                    (!_hidden && (hovered || near || quest)) ? 1f : 0f, dt * FadeSpeed);
                PlaceSign(visual, quest);
            }
        }

        /// <summary>
        /// True as soon as any cell of the threshold is barred; a threshold with no cells is never
        /// barred. The caller ensures _isBarred is set.
        /// </summary>
        private bool AnyBarred(ExitThreshold threshold)
        {
            foreach (var cell in threshold.Cells)
            {
                if (_isBarred(cell)) return true;
            }
            return false;
        }

        private void Animate(Visual visual, float t, bool quest)
        {
            // Chaque seuil bat à son rythme, décalé selon sa position.
            var beat = 0.82f + 0.18f * Mathf.Sin(t * 1.3f + (float)(visual.Data.CenterX * 0.37 + visual.Data.CenterY * 0.61));
            var lit = visual.Barred ? 0.3f : 1f;
            // For example, beat 1 with full hover gives 1.55; a barred threshold is scaled by 0.3,
            // giving 0.465.
            var glow = (beat + StepSpeed * visual.Boost) * lit;

            // One block is shared by every renderer, so it is cleared before each use; otherwise
            // the glow would carry the veil's texture offset.
            _block.Clear();
            _block.SetColor(TintId, new Color(1f, 1f, 1f, glow));
            visual.Glow.SetPropertyBlock(_block);

            _block.Clear();
            _block.SetColor(TintId, new Color(1f, 1f, 1f, glow));
            // Tiling stays 1:1 while the V offset scrolls with time at VeilRise, twice as fast at
            // full hover.
            _block.SetVector(MainTexStId, new Vector4(1f, 1f, 0f, -t * VeilRise * (1f + visual.Boost)));
            visual.Veil.SetPropertyBlock(_block);

            if (visual.Motes != null)
            {
                var emission = visual.Motes.emission;
                // Only emission stops when barred; particles already alive run out their lifetime.
                emission.enabled = !visual.Barred;
            }

            AnimateSteps(visual, t, quest);
        }

        private void AnimateSteps(Visual visual, float t, bool quest)
        {
            var threshold = visual.Data;
            var outward = new Vector3(threshold.OutX, 0f, threshold.OutY) * GridMath.CellSize;
            var side = new Vector3(-threshold.OutY, 0f, threshold.OutX) * GridMath.CellSize;
            // Set 0.045 high, above the glow sheet's GroundLift of 0.035, so the steps sit over
            // the glow.
            var floor = new Vector3(0f, 0.045f, 0f);
            var tint = quest ? QuestColor : visual.Light;
            // 0.55 cycles per second at rest, up to 0.935 at full hover.
            var speed = StepSpeed * (1f + 0.7f * visual.Boost);
            // Une porte barrée reste lisible, mais ses pas ne circulent plus.
            var flow = visual.Barred ? 0f : 0.85f + 0.5f * visual.Boost;

            var halfStep = GridMath.CellSize * StepSize * 0.5f;
            // Must follow the same cell-by-step order used to size the arrays, or the writes would
            // overrun them.
            var index = 0;

            foreach (var cell in threshold.Cells)
            {
                var center = GridMath.CellToWorld(cell.X, cell.Y) + floor;
                for (int i = 0; i < StepsPerCell; i++)
                {
                    // Chaque pas apparaît puis s'efface en glissant vers le fond.
                    var offset = i / (float)StepsPerCell;
                    // For example, at t=1 with speed 0.55, the second step (offset 0.5) gives
                    // 1.05, which wraps to 0.05.
                    var travel = Mathf.Repeat(t * speed + offset, 1f);
                    // sin(π·travel)^1.3 is 0 at both ends of a cycle and 1 halfway, so each step
                    // fades in and out; a flow of 0 makes barred steps invisible.
                    var env = Mathf.Pow(Mathf.Sin(travel * Mathf.PI), 1.3f) * flow;

                    // Each step slides from 0.8 × outward behind the cell centre to 0.42 × outward
                    // beyond it.
                    var anchor = center + outward * Mathf.Lerp(-0.8f, 0.42f, travel);
                    var vi = index * 4;
                    // The quad's edges follow outward and side, so the chevron texture always
                    // points toward the destination.
                    visual.StepVertices[vi] = anchor - outward * halfStep - side * halfStep;
                    visual.StepVertices[vi + 1] = anchor - outward * halfStep + side * halfStep;
                    visual.StepVertices[vi + 2] = anchor + outward * halfStep + side * halfStep;
                    visual.StepVertices[vi + 3] = anchor + outward * halfStep - side * halfStep;

                    var c = new Color(tint.r, tint.g, tint.b, env);
                    visual.StepColors[vi] = c;
                    visual.StepColors[vi + 1] = c;
                    visual.StepColors[vi + 2] = c;
                    visual.StepColors[vi + 3] = c;

                    index++;
                }
            }

            // The arrays are assigned back each frame and the bounds recomputed, because the quads
            // move.
            visual.StepsMesh.vertices = visual.StepVertices;
            visual.StepsMesh.colors = visual.StepColors;
            visual.StepsMesh.RecalculateBounds();
            if (visual.StepsFilter != null && visual.StepsFilter.sharedMesh != visual.StepsMesh)
            {
                visual.StepsFilter.sharedMesh = visual.StepsMesh;
            }
        }

        private void PlaceSign(Visual visual, bool quest)
        {
            var sign = visual.Sign;
            if (sign == null) return;

            // Skips all projection and text work while the sign is effectively invisible.
            if (visual.SignAlpha <= 0.01f || _labels == null)
            {
                sign.style.display = DisplayStyle.None;
                return;
            }

            var outward = new Vector3(visual.Data.OutX, 0f, visual.Data.OutY) * GridMath.CellSize;
            // The anchor sits past the threshold centre by outward times CellSize × 0.2, lifted by
            // SignLift.
            var anchor = GridMath.CellToWorld(visual.Data.CenterX, visual.Data.CenterY)
                         + outward * (GridMath.CellSize * 0.5f * 0.4f)
                         + new Vector3(0f, SignLift, 0f);

            // When the anchor cannot be projected to the screen, the sign is collapsed rather than
            // left at a stale position.
            if (!_labels.TryProject(anchor, out var screen))
            {
                sign.style.display = DisplayStyle.None;
                return;
            }

            // A barred passage takes precedence over the quest note; otherwise the note is empty
            // and hidden.
            var note = visual.Barred ? "Passage fermé"
                : quest ? "Ta quête passe par ici"
                : string.Empty;
            // The text is written only when it changes, since PlaceSign runs every frame.
            if (visual.Note.text != note) visual.Note.text = note;
            UiHelpers.SetVisible(visual.Note, note.Length > 0);

            // Quest styling is applied only when the passage is open.
            visual.Note.EnableInClassList("exit-sign__note--quest", quest && !visual.Barred);
            sign.EnableInClassList("exit-sign--quest", quest && !visual.Barred);

            sign.style.display = DisplayStyle.Flex;
            sign.style.opacity = visual.SignAlpha;
            WorldLabels.Place(sign, screen, SignWidth, SignHeight, 0f);
        }

        // ------------------------------------------------------------------
        // Textures procédurales, partagées par tous les seuils.
        // ------------------------------------------------------------------

        private static Material _glowMaterial;
        /// <summary>
        /// Static and HideAndDontSave: shared by every instance and left alone by Clear.
        /// </summary>
        private static Material _veilMaterial;
        private static Texture2D _glowTexture;
        private static Texture2D _veilTexture;

        private static Material GlowMaterial()
        {
            // Built on first use and reused by every threshold and every later map.
            if (_glowMaterial == null) _glowMaterial = MakeMaterial("Peltedex seuil nappe", GlowTexture(), 1.25f);
            return _glowMaterial;
        }

        private static Material VeilMaterial()
        {
            if (_veilMaterial == null) _veilMaterial = MakeMaterial("Peltedex seuil voile", VeilTexture(), 1.5f);
            return _veilMaterial;
        }

        private static Material MakeMaterial(string name, Texture texture, float intensity)
        {
            // Falls back to Sprites/Default when the custom shader is not found in Resources.
            var shader = Resources.Load<Shader>("Shaders/PeltedexParticle");
            if (shader == null) shader = Shader.Find("Sprites/Default");
            var material = new Material(shader)
            {
                name = name, hideFlags = HideFlags.HideAndDontSave, mainTexture = texture
            };
            // Only shaders that expose _SrcBlend are switched to additive blending (SrcAlpha,
            // One).
            if (material.HasProperty("_SrcBlend"))
            {
                material.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha);
                material.SetFloat("_DstBlend", (float)BlendMode.One);
            }
            if (material.HasProperty("_Intensity")) material.SetFloat("_Intensity", intensity);
            return material;
        }

        /// <summary>Nappe : nulle au bord intérieur, de plus en plus dense vers le fond.</summary>
        private static Texture2D GlowTexture()
        {
            if (_glowTexture == null)
            {
                // 64×16 and clamped, since the glow varies only along U from 0 to 1.
                _glowTexture = MakeTexture("Peltedex seuil nappe", 64, 16, TextureWrapMode.Clamp, (u, v) =>
                    ExitThresholdArt.GlowAlpha(u, v));
            }
            return _glowTexture;
        }

        /// <summary>Voile : faisceaux verticaux déchirés plutôt qu'un rectangle plein.</summary>
        private static Texture2D VeilTexture()
        {
            if (_veilTexture == null)
            {
                // Repeat wrap lets the veil's U go past 1 across cells and lets its V offset
                // scroll without bound.
                _veilTexture = MakeTexture("Peltedex seuil voile", 64, 64, TextureWrapMode.Repeat, ExitThresholdArt.VeilAlpha);
            }
            return _veilTexture;
        }

        private static Texture2D MakeTexture(string name, int width, int height,
            TextureWrapMode wrap, Func<float, float, float> alpha)
        {
            // No mipmaps; these small textures are used only at close range on thresholds.
            var texture = new Texture2D(width, height, TextureFormat.RGBA32, false)
            {
                name = name, wrapMode = wrap, filterMode = FilterMode.Bilinear,
                hideFlags = HideFlags.HideAndDontSave
            };
            var pixels = new Color32[width * height];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    // Sampled at pixel centres; for a width of 64, x=0 gives u ≈ 0.0078.
                    var a = Mathf.Clamp01(alpha((x + 0.5f) / width, (y + 0.5f) / height));
                    // The pixels are white with the curve in alpha; color comes from the vertex
                    // colors and the _Tint property.
                    pixels[y * width + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(a * 255f));
                }
            }
            texture.SetPixels32(pixels);
            // Uploads without generating mipmaps and marks the texture non-readable, which frees
            // its CPU-side copy.
            texture.Apply(false, true);
            return texture;
        }
    }

    /// <summary>
    /// Courbes du seuil. <c>u</c> court le long de la texture de 0 à 1,
    /// <c>v</c> en travers, de 0 à 1.
    /// </summary>
    public static class ExitThresholdArt
    {
        /// <summary>
        /// Nappe de lumière : nulle au bord intérieur, elle monte en douceur
        /// jusqu'à sa pleine densité au fond.
        /// </summary>
        public static float GlowAlpha(float u, float v)
        {
            // V is ignored. u=0.5 gives a smoothstep of 0.5, squared to 0.25; u=1 gives 1.
            var a = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(u));
            return a * a;
        }

        /// <summary>
        /// Voile : des faisceaux verticaux déchirés, pas un rectangle plein. Trois
        /// sinus à fréquences et déphasages distincts feuillettent la surface.
        /// </summary>
        public static float VeilAlpha(float u, float v)
        {
            // The three terms keep raw between roughly -0.17 and 1.17, so the clamp that follows
            // is needed.
            var raw = 0.5f + 0.3f * Mathf.Sin(2f * Mathf.PI * (5f * u + 0.35f * Mathf.Sin(2f * Mathf.PI * v)))
                          + 0.25f * Mathf.Sin(2f * Mathf.PI * (3f * u - v + 0.2f))
                          + 0.12f * Mathf.Sin(2f * Mathf.PI * (9f * u + 2f * v));
            var beam = Mathf.Clamp01(raw);
            // Un fond minimal reste toujours visible ; les faisceaux n'en modulent que la densité.
            return 0.18f + 0.82f * Mathf.Pow(beam, 1.6f);
        }
    }
}
