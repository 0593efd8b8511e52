using System;
using System.Collections.Generic;
using Peltedex.Client.Gameplay.Art;
using MMO.Shared.Protocol;
using MMO.Shared.World;
using UnityEngine;
using UnityEngine.Rendering;

namespace Peltedex.Client.Gameplay
{
    /// <summary>
    /// Construction de la carte 3D à partir du layout reçu : un quad de sol par case, des blocs
    /// de repli pour les obstacles sans décor, puis le sol texturé, l'île et les bâtiments.
    /// Palette de base voulue chaude et sobre en attendant les visuels.
    /// </summary>
    public sealed class MapView : MonoBehaviour
    {
        private static readonly Color FloorLight = new(0.47f, 0.60f, 0.42f);
        private static readonly Color FloorDark = new(0.44f, 0.57f, 0.40f);
        private static readonly Color ObstacleColor = new(0.40f, 0.32f, 0.25f);
        private static readonly Color LowObstacleColor = new(0.32f, 0.46f, 0.62f);
        private static readonly Color HoverOk = new(1f, 0.95f, 0.55f);
        private static readonly Color HoverBad = new(0.9f, 0.3f, 0.3f);
        private static readonly Color PreviewColor = new(1f, 1f, 1f);
        private static readonly Color DefaultBackground = new(0.08f, 0.10f, 0.16f);

        /// <summary>Opacité du voile de quadrillage en combat.</summary>
        public const float CombatGridAlpha = 0.2f;

        private readonly Dictionary<GridPoint, string> _exits = new();
        private readonly List<GameObject> _previewDots = new();

        private Transform _tiles;
        private GameObject _hover;
        private Material _floorLight;
        private Material _floorDark;
        private Material _obstacle;
        private Material _lowObstacle;
        private Material _hoverOk;
        private Material _hoverBad;
        private Material _preview;

        /// <summary>
        /// Matériaux des <b>trois</b> teintes de case, choisies par hachage des coordonnées
        /// (<see cref="ShadeIndex"/>, teintes de <see cref="Peltedex.Client.Gameplay.Art.GroundStyles.CellColor"/>).
        /// Clonés du matériau de sol de base, jamais les partagés.
        /// </summary>
        private Material[] _floorShades = Array.Empty<Material>();

        /// <summary>Style de rendu de la map courante : couleurs, joint, texture (<c>Resources/Art/ground.json</c>).</summary>
        private Art.GroundStyle _style = Art.GroundStyles.Default;

        /// <summary>
        /// Matériaux des mêmes trois teintes <b>texturées</b>, clonés eux aussi. Un lot par teinte,
        /// sur les trois listes <see cref="_groundCells"/>. Vide quand la map n'a pas de texture.
        /// </summary>
        private Material[] _groundShades = Array.Empty<Material>();

        /// <summary>
        /// Cellules de sol, rangées par teinte — un lot de rendu chacune. Une seule liste aurait
        /// redonné un seul lot, donc le motif régulier qu'on cherche justement à éviter.
        /// </summary>
        private readonly List<GridPoint>[] _groundCells = { new(), new(), new() };

        private readonly List<Mesh> _groundMeshes = new();
        private Material _joint;
        private Transform _flat;    // le sol en quads plats, un par case
        private Transform _textured; // le sol texturé en maillages fusionnés

        // Taille d'un quad de case : 1 moins le joint du style.
        private float _tileSize = 0.94f;

        /// <summary>Mode combat : quadrillage voilé par-dessus le sol texturé.</summary>
        private bool _combatGround;

        /// <summary>Faut-il afficher le sol texturé ?</summary>
        private bool _hasTexture;

        /// <summary>
        /// Les <b>sites</b> de la map courante (<c>Resources/Art/sites.json</c>) — sol changé et
        /// artefacts posés sur des cases. Null quand la map n'en a pas.
        /// </summary>
        private SiteMap _sites;

        /// <summary>Matériau du sol cuit de la map courante, null sans sol cuit.</summary>
        private Material _bakedMaterial;

        /// <summary>Touches d'artefact par cellule, tirées de <see cref="_sites"/>.</summary>
        private readonly Dictionary<GridPoint, string> _siteKeys = new();

        /// <summary>Composition posée par obstacle, indexée par case d'obstacle.</summary>
        private Dictionary<GridPoint, CompositionProp> _composedObstacles = new();

        /// <summary>Composition posée sur les cases libres, indexée par case.</summary>
        private Dictionary<GridPoint, List<CompositionProp>> _composedScatter = new();

        /// <summary>Matériaux des sols de site, du sol cuit et de l'île (à libérer au démontage de la map).</summary>
        private readonly List<Material> _siteMaterials = new();

        private readonly Dictionary<Renderer, Material> _gridOriginals = new();
        private readonly Dictionary<Material, Material> _gridGhosts = new();
        private readonly List<Renderer> _gridHidden = new();

        public MMO.Shared.Protocol.MapLayout Layout { get; private set; }
        public MapGrid Grid { get; private set; }
        public PathFinder PathFinder { get; private set; }

        public string MapId => Layout == null ? string.Empty : Layout.MapId;

        public void Build(MMO.Shared.Protocol.MapLayout layout)
        {
            EnsureMaterials();
            Clear();

            Layout = layout;
            Grid = new MapGrid(layout.Width, layout.Height, layout.Cells);
            PathFinder = new PathFinder(Grid);

            // A fingerprint mismatch is only logged; the map is still built from the cells as
            // received.
            if (Grid.ComputeHash() != layout.Hash)
            {
                Debug.LogWarning($"[Arkös] Empreinte de la carte {layout.MapId} incohérente : grille reçue altérée ?");
            }

            foreach (var exit in layout.Exits)
            {
                // If two exits share a cell, the later one in the layout wins.
                _exits[new GridPoint(exit.CellX, exit.CellY)] = exit.TargetMapId;
            }

            // Style and sites must load before the cell loop: BuildCell reads _tileSize,
            // _floorShades, _siteKeys and the compositions set up by these two calls.
            ApplyGroundStyle(layout.MapId);
            LoadSites(layout.MapId);

            _tiles = new GameObject($"Cases {layout.MapId}").transform;
            _tiles.SetParent(transform, false);

            _flat = new GameObject("Cases plates").transform;
            _flat.SetParent(_tiles, false);

            _textured = new GameObject("Sol texturé").transform;
            _textured.SetParent(_tiles, false);

            // The shade lists are filled again by BuildCell and then read by BuildTexturedGround,
            // so they must start empty on every build.
            foreach (var cellList in _groundCells) cellList.Clear();

            for (var y = 0; y < Grid.Height; y++)
            {
                for (var x = 0; x < Grid.Width; x++)
                {
                    BuildCell(x, y, Grid.GetCell(x, y));
                }
            }

            // This runs after the cell loop because it reads _groundCells, and before BuildIsland
            // because the island lip uses _bakedMaterial, which TryBuildBakedGround sets.
            BuildTexturedGround();
            BuildIsland();
            PlaceBuildings(layout.MapId);
            // This runs last, once _flat and _textured exist, so that the visible set matches the
            // texture and combat state.
            ApplyGroundMode();
        }

        /// <summary>
        /// Charge le style de sol de la map (<c>Resources/Art/ground.json</c>) : couleur de pierre,
        /// joint, couleur d'obstacle et texture, puis prépare les trois teintes de case, unies et
        /// texturées. Sans texture trouvée, le sol reste en couleur unie.
        /// </summary>
        /// <param name="mapId">Identifiant de la map en construction.</param>
        private void ApplyGroundStyle(string mapId)
        {
            _style = Art.GroundStyles.ForMap(mapId);
            var stone = Art.GroundStyles.ParseColor(_style.color, FloorLight);
            var joint = Art.GroundStyles.JointColor(_style, stone);

            // Le joint du style réduit d'autant le quad de chaque case.
            _tileSize = Mathf.Clamp01(1f - Mathf.Clamp(_style.joint, 0f, 0.4f));

            Texture groundTexture = null;
            if (!string.IsNullOrWhiteSpace(_style.texture))
            {
                groundTexture = Art.GroundStyles.LoadTexture(_style.texture);
                if (groundTexture == null)
                {
                    Debug.LogWarning($"[Art] ground.json : texture « {_style.texture} » introuvable sous Resources (sol en couleur unie).");
                }
            }

            // Once a baked ground is found, TryBuildBakedGround can turn this to true even when
            // the style has no texture.
            _hasTexture = groundTexture != null;

            // Trois teintes écartées de la couleur de pierre selon `variation`.
            foreach (var material in _floorShades) DestroyMaterial(material);
            foreach (var material in _groundShades) DestroyMaterial(material);

            _floorShades = new Material[3];
            for (var i = 0; i < 3; i++)
            {
                var color = Art.GroundStyles.CellColor(stone, _style.variation, i, 0);
                _floorShades[i] = Tinted(_floorLight, color);
            }

            // With no texture this array stays empty. BuildTexturedGround then returns before
            // indexing it, because _hasTexture is false.
            _groundShades = groundTexture != null ? new Material[3] : Array.Empty<Material>();
            // A missing or unreadable tint falls back to white, which leaves the texture colours
            // unchanged.
            var tint = Art.GroundStyles.ParseColor(_style.textureTint, Color.white);

            for (var i = 0; i < _groundShades.Length; i++)
            {
                var material = Tinted(_floorLight, Art.GroundStyles.CellColor(tint, _style.variation, i, 0));
                material.mainTexture = groundTexture;
                _groundShades[i] = material;
            }

            // _joint is shared by the seam sheet and the lip, so it is recoloured here rather than
            // cloned for each map.
            _joint.color = joint;
            _obstacle.color = Art.GroundStyles.ParseColor(_style.obstacleColor, ObstacleColor);
        }

        /// <summary>
        /// Indice de teinte (0..2) d'une case : <b>hachage des coordonnées</b> (
        /// <see cref="Art.MapDecor.CellHash"/>), pas indice <c>(x+y) % 3</c>. Le modulo de la somme
        /// donnait une <b>diagonale</b> régulière (bande d'une même teinte sur chaque diagonale).
        /// </summary>
        /// <param name="x">Colonne.</param>
        /// <param name="y">Ligne.</param>
        /// <returns>Une des trois teintes, 0, 1 ou 2.</returns>
        private static int ShadeIndex(int x, int y) => Art.MapDecor.CellHash(x, y) % 3;

        public void SetCombatGround(bool combat)
        {
            // A repeated call with the same mode does nothing, so callers can set it every frame.
            if (_combatGround == combat)
            {
                return;
            }

            _combatGround = combat;
            ApplyGroundMode();
        }

        private void ApplyGroundMode()
        {
            // Textured mode needs both the transform and a texture. Without a texture, combat
            // changes nothing and the flat quads stay visible.
            var textured = _textured != null && _hasTexture;
            var veiledGrid = textured && _combatGround;
            if (_textured != null)
            {
                _textured.gameObject.SetActive(textured);
            }

            if (_flat != null)
            {
                // The flat quads show when there is no texture, or in combat, where they sit as
                // the veil over the textured ground.
                _flat.gameObject.SetActive(!textured || _combatGround);
                SetGridLook(veiledGrid);
            }
        }

        /// <summary>
        /// Voile du quadrillage de combat : les quads de sol passent sur un matériau fantôme
        /// translucide, les autres renderers plats sont masqués. Sans voile, les matériaux
        /// d'origine et les renderers masqués sont rétablis.
        /// </summary>
        /// <param name="on">Vrai pendant un combat texturé.</param>
        private void SetGridLook(bool on)
        {
            // After Clear the flat transform is gone, and there is nothing to veil or restore.
            if (_flat == null) return;

            // Décolle le voile juste au-dessus du sol texturé : évite le z-fighting de la nappe.
            _flat.localPosition = on ? new Vector3(0f, 0.012f, 0f) : Vector3.zero;

            // Restoring sets back every swapped material and re-enables every hidden renderer,
            // then forgets them, so the next veil starts again from the current children.
            if (!on)
            {
                foreach (var pair in _gridOriginals)
                {
                    if (pair.Key != null) pair.Key.sharedMaterial = pair.Value;
                }

                _gridOriginals.Clear();
                foreach (var renderer in _gridHidden)
                {
                    if (renderer != null) renderer.enabled = true;
                }

                _gridHidden.Clear();
                return;
            }

            var shader = Resources.Load<Shader>("Shaders/PeltedexDecorGhost");
            // If the ghost shader is missing or unsupported, the flat layer is still lifted and
            // active but keeps its opaque materials.
            if (shader == null || !shader.isSupported) return;

            foreach (var renderer in _flat.GetComponentsInChildren<Renderer>(true))
            {
                // Renderers already handled are skipped, so calling this again while the veil is
                // on changes nothing.
                if (_gridOriginals.ContainsKey(renderer) || _gridHidden.Contains(renderer)) continue;

                // Seul le sol appartient à la grille de combat ; le reste est masqué.
                if (!renderer.gameObject.name.StartsWith("Sol", StringComparison.Ordinal))
                {
                    renderer.enabled = false;
                    _gridHidden.Add(renderer);
                    continue;
                }

                var original = renderer.sharedMaterial;
                // There is one ghost per original material, shared by every renderer that used it,
                // so three shades give three ghosts rather than one per cell. The ghosts live
                // until OnDestroy.
                if (!_gridGhosts.TryGetValue(original, out var ghost))
                {
                    ghost = new Material(shader) { color = CombatGridLook.Veil(original.color) };
                    ghost.SetFloat("_Alpha", CombatGridAlpha);
                    // LessEqual lets the veil draw at equal depth over the ground beneath it.
                    ghost.SetFloat("_ZTest", (float)CompareFunction.LessEqual);
                    _gridGhosts[original] = ghost;
                }

                _gridOriginals[renderer] = original;
                renderer.sharedMaterial = ghost;
            }
        }

        /// <summary>
        /// Sol texturé : le sol cuit de la map s'il existe ; sinon, avec une texture de style,
        /// les sols de site puis un maillage par teinte, texture répétée selon le tiling du style.
        /// </summary>
        private void BuildTexturedGround()
        {
            // Libère les maillages d'un sol précédent.
            foreach (var mesh in _groundMeshes)
            {
                // Mesh objects are not freed along with their GameObjects, so they are destroyed
                // explicitly.
                if (mesh != null)
                {
                    Destroy(mesh);
                }
            }

            _groundMeshes.Clear();

            // The baked ground takes priority. When it is built, the tiled shade meshes and the
            // site grounds are skipped.
            if (TryBuildBakedGround())
            {
                return;
            }

            if (!_hasTexture) return;

            // A zero or negative tiling falls back to 0.25.
            var tiling = _style.tiling > 0f ? _style.tiling : 0.25f;
            // Site ground runs first because it removes its cells from the shade lists, so no cell
            // is drawn twice.
            BuildSiteGround();

            // Un maillage par teinte : un appel de dessin chacun.
            for (var i = 0; i < _groundCells.Length; i++)
            {
                if (_groundCells[i].Count == 0)
                {
                    continue;
                }

                // tileSize 1 makes the textured cells meet edge to edge, without the joint gap of
                // the flat quads.
                var mesh = GroundMesh.Build(_groundCells[i], size: 1f, tiling: tiling);
                _groundMeshes.Add(mesh);
                var groundObject = new GameObject($"Sol {i}");
                groundObject.transform.SetParent(_textured, false);
                groundObject.AddComponent<MeshFilter>().sharedMesh = mesh;
                var meshRenderer = groundObject.AddComponent<MeshRenderer>();
                meshRenderer.sharedMaterial = _groundShades[i];
                meshRenderer.shadowCastingMode = ShadowCastingMode.Off;
            }
        }

        /// <summary>
        /// Sol cuit d'un seul tenant : une image par map couvrant toute la grille. Sans image, ou
        /// aux mauvaises proportions, le sol répété reste en place.
        /// </summary>
        /// <returns>Vrai si le sol cuit a été construit.</returns>
        private bool TryBuildBakedGround()
        {
            // The per-map baked image is optional; without it the repeated ground is used.
            var texture = GroundBake.Load(Layout.MapId);
            if (texture == null)
            {
                return false;
            }

            if (!GroundBake.Covers(texture.width, texture.height, Grid.Width, Grid.Height))
            {
                Debug.LogWarning(
                    $"[Art] Sol cuit de {Layout.MapId} : image {texture.width}×{texture.height} " +
                    $"aux mauvaises proportions pour {Grid.Width}×{Grid.Height} cases ; " +
                    "sol répété conservé (relancer bake_sols.py --ecrire).");
                return false;
            }

            var cells = new List<GridPoint>();
            // The baked mesh covers the cells of all three shade lists, including obstacle cells
            // that received a decor slab.
            foreach (var cellList in _groundCells) cells.AddRange(cellList);
            if (cells.Count == 0)
            {
                // With no cells, this still reports success, so no repeated ground is built
                // either.
                return true;
            }

            // Forcing this on makes ApplyGroundMode show the textured layer even when the style
            // itself has no texture.
            _hasTexture = true;
            // Blanc : l'image cuite porte ses propres couleurs.
            var material = Tinted(_floorLight, Color.white);
            material.mainTexture = texture;
            // The material is stored in _siteMaterials so that it is released with the other
            // per-map materials.
            _siteMaterials.Add(material);
            _bakedMaterial = material;

            var mesh = GroundMesh.BuildBaked(cells, Grid.Width, Grid.Height);
            _groundMeshes.Add(mesh);
            var groundObject = new GameObject("Sol cuit");
            groundObject.transform.SetParent(_textured, false);
            groundObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = groundObject.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            return true;
        }

        // ---- Sites (<c>Resources/Art/sites.json</c>) : sol changé + artefacts posés sur des cases, et compositions de la map ---- //

        private void LoadSites(string mapId)
        {
            _siteKeys.Clear();
            // Materials of the previous map are released here, at the start of the next load, and
            // not in Clear.
            foreach (var material in _siteMaterials) DestroyMaterial(material);
            _siteMaterials.Clear();
            _bakedMaterial = null;

            var composition = MapComposition.ForMap(mapId);
            _composedObstacles = MapComposition.Obstacles(composition);
            _composedScatter = MapComposition.Scatter(composition);

            _sites = MapSites.ForMap(mapId);
            // A map with no sites or no props leaves _siteKeys empty. The compositions above are
            // still loaded.
            if (_sites?.props == null)
            {
                return;
            }

            foreach (var site in _sites.props)
            {
                if (site == null || string.IsNullOrWhiteSpace(site.key))
                {
                    continue;
                }

                // For duplicate coordinates, the last prop wins. Props with no key are ignored.
                _siteKeys[new GridPoint(site.x, site.y)] = site.key;
            }
        }

        /// <summary>Pose la touche de site et la composition de la case, s'il y en a — artefacts sur case <i>ouverte</i>.</summary>
        /// <param name="x">Colonne.</param>
        /// <param name="y">Ligne.</param>
        /// <param name="center">Centre monde de la case.</param>
        private void PlaceSiteScatter(int x, int y, Vector3 center)
        {
            if (_siteKeys.TryGetValue(new GridPoint(x, y), out var key))
            {
                MapDecor.PlaceKey(_tiles, key, x, y, center, low: true);
            }

            if (_composedScatter.TryGetValue(new GridPoint(x, y), out var composition))
            {
                foreach (var prop in composition)
                {
                    MapDecor.PlaceComposed(_tiles, prop, center, low: true);
                }
            }
        }

        /// <summary>
        /// Sol de site : les cases dont le plan du site donne un sol connu quittent les lots de
        /// teinte pour un maillage propre à ce sol, avec sa texture et sa teinte. Texture absente =
        /// couleur unie.
        /// </summary>
        private void BuildSiteGround()
        {
            // Site ground needs both the plan and its legend. Without either, every cell keeps its
            // shade mesh.
            if (_sites?.ground == null || _sites.legend == null)
            {
                return;
            }

            var patches = new Dictionary<char, List<GridPoint>>();
            foreach (var cellList in _groundCells)
            {
                cellList.RemoveAll(cell =>
                {
                    var key = MapSites.GroundAt(_sites, cell.X, cell.Y);
                    // '.' and keys that have no ground in the legend leave the cell in its shade
                    // list.
                    if (key == '.' || MapSites.GroundOf(_sites, key) == null)
                    {
                        return false;
                    }

                    if (!patches.TryGetValue(key, out var list))
                    {
                        list = new List<GridPoint>();
                        patches[key] = list;
                    }

                    list.Add(cell);
                    return true;
                });
            }

            foreach (var pair in patches)
            {
                var ground = MapSites.GroundOf(_sites, pair.Key);
                // A missing texture is only logged; the material keeps the ground's tint as a
                // plain colour.
                var texture = GroundStyles.LoadTexture(ground.texture);
                if (texture == null)
                {
                    Debug.LogWarning($"[Art] sites.json : texture « {ground.texture} » introuvable sous Resources (sol de site en couleur unie).");
                }

                var material = Tinted(_floorLight, GroundStyles.ParseColor(ground.tint, Color.white));
                material.mainTexture = texture;
                _siteMaterials.Add(material);

                // As with the style, a zero or negative tiling falls back to 0.25.
                var mesh = GroundMesh.Build(pair.Value, size: 1f, tiling: ground.tiling > 0f ? ground.tiling : 0.25f);
                _groundMeshes.Add(mesh);
                var groundObject = new GameObject($"Sol de site {pair.Key}");
                groundObject.transform.SetParent(_textured, false);
                groundObject.AddComponent<MeshFilter>().sharedMesh = mesh;
                var meshRenderer = groundObject.AddComponent<MeshRenderer>();
                meshRenderer.sharedMaterial = material;
                meshRenderer.shadowCastingMode = ShadowCastingMode.Off;
            }
        }

        /// <summary>
        /// Matériau de sol de la case : la <b>teinte mélangée</b> de la map, ou le matériau clair
        /// de base tant que les teintes ne sont pas prêtes.
        /// </summary>
        private Material ShadeFor(int x, int y)
        {
            // Before ApplyGroundStyle has run, cells fall back to the base light material.
            if (_floorShades.Length == 0)
            {
                return _floorLight;
            }

            return _floorShades[ShadeIndex(x, y)];
        }

        // ---- Île fermée : nappe, lisière et falaise ---- //

        /// <summary>
        /// Entoure la map d'une nappe, d'une lisière et d'une falaise tirées du fichier de bords
        /// d'île de la map. Sans ce fichier, la nappe carrée de repli tient lieu d'île.
        /// </summary>
        private void BuildIsland()
        {
            var file = IslandMesh.Load(Layout.MapId);
            if (file == null)
            {
                BuildGroundBase();
                return;
            }

            // Void cells stay out of the sheet so that it follows the island's actual outline.
            var allCells = new List<GridPoint>();
            for (var y = 0; y < Grid.Height; y++)
            {
                for (var x = 0; x < Grid.Width; x++)
                {
                    if (Grid.GetCell(x, y) != CellType.Void) allCells.Add(new GridPoint(x, y));
                }
            }

            var sheet = GroundMesh.Build(allCells, size: 1f, tiling: 1f);
            // The sheet sits 0.01 below the ground and shows through the joints between the flat
            // quads.
            AddIslandPart("Nappe", sheet, _flat, _joint, -0.01f);

            var lip = IslandMesh.BuildLip(file, Grid.Width, Grid.Height);
            var lipMaterial = new Material(_joint);
            // The lip is visible from both faces.
            lipMaterial.SetFloat("_Cull", (float)CullMode.Off); // lisière visible des deux faces
            _siteMaterials.Add(lipMaterial);
            // Avec sol cuit, la lisière prend le matériau cuit hors combat et celui de la nappe
            // en combat ; sinon, celui de la nappe dans les deux modes.
            if (_bakedMaterial != null)
            {
                var surfaceMaterial = new Material(_bakedMaterial);
                surfaceMaterial.SetFloat("_Cull", (float)CullMode.Off);
                _siteMaterials.Add(surfaceMaterial);
                // The same lip mesh is put under both the textured and the flat parents, so
                // exactly one copy is active in either mode.
                AddIslandPart("Lisière", lip, _textured, surfaceMaterial, 0f);
                AddIslandPart("Lisière (combat)", lip, _flat, lipMaterial, 0f);
            }
            else
            {
                AddIslandPart("Lisière", lip, _tiles, lipMaterial, 0f);
            }
            // The cliff sits under _tiles, so it stays visible in both ground modes.
            AddIslandPart("Falaise", IslandMesh.BuildCliff(file), _tiles, CliffMaterial(file.biome), 0f);
        }

        /// <summary>Ajoute un des maillages d'île sous un parent, propriété du sol.</summary>
        /// <param name="name">Nom diagnostique.</param>
        /// <param name="mesh">Maillage non partagé.</param>
        /// <param name="parent">Transform du mode actif.</param>
        /// <param name="material">Matériau déjà possédé.</param>
        /// <param name="height">Surélévation de la surface.</param>
        private void AddIslandPart(string name, Mesh mesh, Transform parent, Material material, float height)
        {
            // The Contains check stops a mesh used by two parts, such as the lip, from being
            // listed and destroyed twice.
            if (!_groundMeshes.Contains(mesh)) _groundMeshes.Add(mesh);
            var part = new GameObject(name);
            part.transform.SetParent(parent, false);
            part.transform.localPosition = new Vector3(0f, height, 0f);
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            var meshRenderer = part.AddComponent<MeshRenderer>();
            meshRenderer.sharedMaterial = material;
            meshRenderer.shadowCastingMode = ShadowCastingMode.Off;
        }

        /// <summary>
        /// Matériau instancié de la falaise du biome : texture
        /// <c>Resources/Art/Ground/Cliffs/&lt;biome&gt;.png</c> (<c>terre</c> sans biome), portée
        /// par le shader de falaise s'il est pris en charge, sinon par un matériau teinté de base.
        /// Texture absente = couleur unie.
        /// </summary>
        /// <param name="biome">Biome de la carte.</param>
        /// <returns>Matériau unique, libéré au démontage de la map.</returns>
        private Material CliffMaterial(string biome)
        {
            // A null or empty biome loads "terre".
            var texture = Resources.Load<Texture2D>("Art/Ground/Cliffs/" + (string.IsNullOrEmpty(biome) ? "terre" : biome));
            if (texture == null)
            {
                Debug.LogWarning($"[Art] Falaise « {biome} » introuvable sous Resources/Art/Ground/Cliffs/ : falaise en couleur unie.");
            }
            else
            {
                // La texture se répète le long de la falaise.
                texture.wrapMode = TextureWrapMode.Repeat;
            }

            Material material;
            var shader = Resources.Load<Shader>("Shaders/PeltedexFalaise");
            if (shader != null && shader.isSupported)
            {
                material = new Material(shader) { mainTexture = texture };
                // Without a main camera, the fog colour falls back to the default background.
                material.SetColor("_FogColor", Camera.main != null ? WorldBackdrop.FogColor : DefaultBackground);
                material.SetColor("_Tint", CliffLook.TintFor(biome));
                material.SetFloat("_Moss", CliffLook.MossFor(biome));
                material.SetFloat("_Strata", CliffLook.StrataFor(biome));
            }
            else
            {
                // Without the cliff shader, a plain tinted material carries the texture, or a
                // plain colour if the texture is missing.
                material = Tinted(_floorLight, Color.white);
                material.mainTexture = texture;
            }

            _siteMaterials.Add(material);
            return material;
        }

        /// <summary>Nappe carrée de repli quand la map n'a pas de bords d'île.</summary>
        private void BuildGroundBase()
        {
            var seam = CreateFlat("Nappe", _tiles, tileSize: 1f, height: -0.01f, material: _joint);
            // The sheet is centred on the grid and made two cells larger in each direction. For
            // example, a 10×8 grid gives a 12×10 sheet.
            seam.transform.position = new Vector3(Grid.Width / 2f, -0.01f, Grid.Height / 2f);
            seam.transform.localScale = new Vector3(Grid.Width + 2f, Grid.Height + 2f, 1f);
        }

        /// <summary>
        /// Pose les bâtiments de la map (<c>Resources/Art/buildings.json</c>) depuis le catalogue :
        /// centre de la case, hauteur du prefab, et cap du prefab augmenté du yaw donné. Chaque
        /// bâtiment posé devient un occulteur. Les bâtiments sans position sont signalés une fois
        /// par session.
        /// </summary>
        private void PlaceBuildings(string mapId)
        {
            foreach (var building in MapBuildings.ForMap(mapId))
            {
                if (building == null || string.IsNullOrEmpty(building.key))
                {
                    continue;
                }

                // A negative coordinate marks a building that has not been placed yet.
                if (building.x < 0 || building.y < 0)
                {
                    // Non posé : signalé une fois par session, à remplir dans Resources/Art/buildings.json.
                    if (_unplacedReported.Add(mapId + "/" + building.key))
                    {
                        Debug.Log($"[Art] {mapId} : bâtiment « {building.key} » sans position, à remplir dans Resources/Art/buildings.json.");
                    }

                    continue;
                }

                if (!ArtCatalog.TryAttachProp(_tiles, building.key, out var attached))
                {
                    Debug.LogWarning($"[Art] {mapId} : bâtiment « {building.key} » absent du catalogue.");
                    continue;
                }

                attached.name = $"{building.key} {building.x},{building.y}";
                // The prefab's own vertical offset is kept above the cell centre.
                var height = attached.transform.localPosition.y;
                attached.transform.position = GridMath.CellToWorld(building.x, building.y) + new Vector3(0f, height, 0f);
                // The building's yaw is added to the prefab's own heading. Any pitch or roll on
                // the prefab is dropped.
                attached.transform.rotation = Quaternion.Euler(0f, attached.transform.localEulerAngles.y + building.yaw, 0f);
                DecorFade.RegisterOccluder(attached);
            }
        }

        public bool IsExit(GridPoint cell) => _exits.ContainsKey(cell);

        public string ExitTarget(GridPoint cell) => _exits.TryGetValue(cell, out var target) ? target : null;

        /// <summary>
        /// Centres monde de toutes les cases non vides de la map.
        /// Utilisé pour positionner la caméra cinématique d'entrée de map.
        /// </summary>
        public List<Vector3> WalkableCenters()
        {
            var centers = new List<Vector3>();
            // Before a build or after Clear, this returns an empty list.
            if (Grid == null)
            {
                return centers;
            }

            for (var y = 0; y < Grid.Height; y++)
            {
                for (var x = 0; x < Grid.Width; x++)
                {
                    if (Grid.GetCell(x, y) != CellType.Void)
                    {
                        centers.Add(GridMath.CellToWorld(x, y));
                    }
                }
            }

            return centers;
        }

        /// <summary>Masque le survol, ou l'affiche sur une case non vide du layout (teinte selon qu'elle est marchable).</summary>
        public void ShowHover(GridPoint? cell)
        {
            EnsureMaterials();

            if (_hover == null)
            {
                _hover = CreateFlat("Survol", transform, tileSize: 0.90f, height: 0.03f, material: _hoverOk);
            }

            // Void cells and a null cell hide the hover. Obstacles still show it, in the "bad"
            // colour.
            var show = cell != null && Grid != null && Grid.GetCell(cell.Value.X, cell.Value.Y) != CellType.Void;
            _hover.SetActive(show);

            if (show)
            {
                _hover.transform.position = GridMath.CellToWorld(cell.Value.X, cell.Value.Y) + new Vector3(0f, 0.03f, 0f);
                _hover.GetComponent<Renderer>().sharedMaterial = Grid.IsWalkable(cell.Value) ? _hoverOk : _hoverBad;
            }
        }

        /// <summary>Affiche l'itinéraire pressenti (placeholder : petites marques, à remplacer par le projecteur).</summary>
        public void ShowPreview(IReadOnlyList<GridPoint> path)
        {
            EnsureMaterials();

            // A null path counts as empty and hides every mark.
            var count = path?.Count ?? 0;

            // Croissance à la demande, jamais de réduction : les marques inutilisées se cachent,
            // comme le survol.
            while (_previewDots.Count < count)
            {
                _previewDots.Add(CreateFlat("Aperçu", transform, tileSize: 0.28f, height: 0.04f, material: _preview));
            }

            for (var i = 0; i < _previewDots.Count; i++)
            {
                var used = i < count;
                _previewDots[i].SetActive(used);

                if (used)
                {
                    var cell = path[i];
                    _previewDots[i].transform.position = GridMath.CellToWorld(cell.X, cell.Y) + new Vector3(0f, 0.04f, 0f);
                }
            }
        }

        /// <summary>Retire la carte : les changements de map et la sortie de jeu.</summary>
        public void Clear()
        {
            // Occluders registered by PlaceBuildings are dropped here, before their objects are
            // destroyed.
            DecorFade.ClearOccluders();
            _exits.Clear();
            ShowPreview(null);
            if (_hover != null) _hover.SetActive(false);

            if (_tiles != null)
            {
                // Destroy takes effect at the end of the frame. The references are nulled now, so
                // ApplyGroundMode and SetGridLook skip the old objects.
                Destroy(_tiles.gameObject);
                _tiles = null;
                _flat = null;
                _textured = null;
            }

            foreach (var mesh in _groundMeshes)
            {
                if (mesh != null)
                {
                    Destroy(mesh);
                }
            }

            _groundMeshes.Clear();

            // Exit queries and ShowHover treat a null Grid as "no map".
            Layout = null;
            Grid = null;
            PathFinder = null;
        }

        private void OnDestroy()
        {
            DestroyMaterial(_floorLight);
            DestroyMaterial(_floorDark);
            DestroyMaterial(_obstacle);
            DestroyMaterial(_lowObstacle);
            DestroyMaterial(_hoverOk);
            DestroyMaterial(_hoverBad);
            DestroyMaterial(_preview);
            foreach (var ghost in _gridGhosts.Values) DestroyMaterial(ghost);
            _gridGhosts.Clear();
            _gridOriginals.Clear();
            _gridHidden.Clear();
            DestroyMaterial(_joint);
            foreach (var material in _floorShades) DestroyMaterial(material);
            foreach (var material in _groundShades) DestroyMaterial(material);
            foreach (var material in _siteMaterials) DestroyMaterial(material);
        }

        private void BuildCell(int x, int y, CellType type)
        {
            var center = GridMath.CellToWorld(x, y);

            switch (type)
            {
                case CellType.Void:
                    // Case vide : rien à poser.
                    return;

                case CellType.Walkable:
                    {
                        // Site scatter is kept off exit cells so the passage stays clear.
                        var sortie = _exits.ContainsKey(new GridPoint(x, y));
                        var floor = CreateFlat($"Sol {x},{y}", _flat, _tileSize, 0f, ShadeFor(x, y));
                        floor.transform.position = center;
                        // Walkable cells also go into their shade's list for the textured ground.
                        _groundCells[ShadeIndex(x, y)].Add(new GridPoint(x, y));

                        // Artefacts de site sur la case, sauf sur une sortie : le passage reste libre.
                        if (!sortie)
                        {
                            PlaceSiteScatter(x, y, center);
                        }
                        break;
                    }

                case CellType.Obstacle:
                    // Décor posé, sinon bloc de repli.
                    if (!TryBuildDecor(x, y, type, center))
                    {
                        // Fallback blocks do not get a ground slab or a place in the shade lists,
                        // so the textured ground has a hole under them.
                        CreateBlock($"Obstacle {x},{y}", center, height: 1.2f, material: _obstacle);
                        return;
                    }

                    break;

                case CellType.LowObstacle:
                    if (!TryBuildDecor(x, y, type, center))
                    {
                        CreateBlock($"Obstacle bas {x},{y}", center, height: 0.25f, material: _lowObstacle);
                    }

                    break;
            }
        }

        // ---- Décor des obstacles : composition de la map, sinon repli de MapDecor ---- //

        /// <summary>
        /// Pose le décor de l'obstacle : la composition de la case (la touche de site, s'il y en a
        /// une, remplace sa clé), sinon <c>MapDecor.TryPlace</c> avec la touche de site. Quand un
        /// décor est posé, une dalle de sol est posée dessous.
        /// </summary>
        /// <returns>Vrai si un décor est posé ; faux si la case prend le bloc de repli.</returns>
        private bool TryBuildDecor(int x, int y, CellType type, Vector3 center)
        {
            // siteKey stays null when the cell has no site key.
            _siteKeys.TryGetValue(new GridPoint(x, y), out var siteKey);

            bool positionnee;
            if (_composedObstacles.TryGetValue(new GridPoint(x, y), out var composedProp))
            {
                // Overriding the key on a copy leaves the composition stored in _composedObstacles
                // untouched.
                if (!string.IsNullOrWhiteSpace(siteKey) && composedProp.key != siteKey)
                {
                    composedProp = new CompositionProp
                    {
                        x = composedProp.x,
                        y = composedProp.y,
                        key = siteKey,
                        dx = composedProp.dx,
                        dy = composedProp.dy,
                        yaw = composedProp.yaw,
                        scale = composedProp.scale
                    };
                }

                positionnee = MapDecor.PlaceComposed(
                    _tiles,
                    composedProp,
                    center,
                    type == CellType.LowObstacle);
            }
            else
            {
                positionnee = MapDecor.TryPlace(_tiles, Layout.MapId, x, y, type, center, siteKey);
            }

            if (!positionnee)
            {
                return false;
            }

            // Dalle de sol par-dessous le décor.
            var dessous = CreateFlat($"Sol décor {x},{y}", _flat, _tileSize, 0f, ShadeFor(x, y));
            dessous.transform.position = center;
            // An obstacle with decor is added to the textured ground like a walkable cell.
            _groundCells[ShadeIndex(x, y)].Add(new GridPoint(x, y));
            return true;
        }

        private void CreateBlock(string name, Vector3 center, float height, Material material)
        {
            var block = GameObject.CreatePrimitive(PrimitiveType.Cube);
            block.name = name;
            block.transform.SetParent(_tiles, false);
            block.transform.position = center + new Vector3(0f, height / 2f, 0f);
            // The 0.92 footprint leaves a thin gap between neighbouring blocks.
            block.transform.localScale = new Vector3(0.92f, height, 0.92f);
            RemoveCollider(block);
            block.GetComponent<Renderer>().sharedMaterial = material;
        }

        private static GameObject CreateFlat(string name, Transform parent, float tileSize, float height, Material material)
        {
            var quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
            quad.name = name;
            quad.transform.SetParent(parent, false);
            // A 90° turn about X lays the quad flat, facing up.
            quad.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
            quad.transform.localScale = new Vector3(tileSize, tileSize, 1f);
            // Callers that place a tile move it again afterwards; this default leaves the quad at
            // the origin at the given height.
            quad.transform.position = new Vector3(0f, height, 0f);
            // Collider-free primitives keep physics queries off the map geometry.
            RemoveCollider(quad);
            quad.GetComponent<Renderer>().sharedMaterial = material;
            return quad;
        }

        private static void RemoveCollider(GameObject target)
        {
            var collider = target.GetComponent<Collider>();
            if (collider != null)
            {
                Destroy(collider);
            }
        }

        /// <summary>
        /// Matériaux des couleurs de base, <b>instanciés une fois</b> par session depuis un quad
        /// que l'on détruit aussitôt : jamais le matériau partagé du primitif (le changer l'aurait
        /// teinté pour toute la session).
        /// </summary>
        private void EnsureMaterials()
        {
            // _floorLight is the marker for "already created": all the base materials are made
            // together.
            if (_floorLight != null)
            {
                return;
            }

            var reference = GameObject.CreatePrimitive(PrimitiveType.Quad);
            // Each base material is cloned from the primitive's shared material, never recoloured
            // in place.
            var source = reference.GetComponent<Renderer>().sharedMaterial;

            _floorLight = Tinted(source, FloorLight);
            _floorDark = Tinted(source, FloorDark);
            _obstacle = Tinted(source, ObstacleColor);
            _lowObstacle = Tinted(source, LowObstacleColor);
            _hoverOk = Tinted(source, HoverOk);
            _hoverBad = Tinted(source, HoverBad);
            _preview = Tinted(source, PreviewColor);
            _joint = Tinted(source, FloorDark);

            // The reference quad is only needed to reach the default material.
            Destroy(reference);
        }

        private static Material Tinted(Material source, Color color)
        {
            // Every call creates a new material, which must be freed through DestroyMaterial.
            return new Material(source) { color = color };
        }

        private static void DestroyMaterial(Material material)
        {
            if (material != null)
            {
                Destroy(material);
            }
        }

        // Bâtiments sans position déjà signalés, une fois par map et par session.
        private static readonly HashSet<string> _unplacedReported = new();
    }
}
