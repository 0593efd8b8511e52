using System;
using System.Collections.Generic;
using Peltedex.Client.Core;
using Peltedex.Client.Gameplay.Art;
using Peltedex.Client.Gameplay.ViewModels;
using MMO.Shared.Protocol;
using MMO.Shared.World;
using UnityEngine;
using UnityEngine.UIElements;

namespace Peltedex.Client.Gameplay
{
    /// <summary>
    /// Points de récolte 3D regroupés sous un root repositionné à la connexion et
    /// à chaque changement de zone. Cliquer une ressource hors de portée demande un
    /// déplacement vers elle ; la récolte est tentée à l'arrivée.
    /// </summary>
    public sealed class NodesView : MonoBehaviour
    {
        /// <summary>Hauteur du nom au-dessus du socle, en unités monde.</summary>
        private const float LabelHeightUnits = 1.2f;

        /// <summary>Largeur d'un libellé flottant, en pixels UI (aligné sur les PNJ et unités).</summary>
        private const float LabelWidth = 240f;

        /// <summary>Hauteur d'une ligne de texte dans un libellé flottant, en pixels UI.</summary>
        private const float LineHeight = 18f;

        /// <summary>
        /// Durée maximale d'un déplacement demandé sur clic de ressource. Au-delà, la
        /// demande est abandonnée.
        /// </summary>
        private const float PendingTimeoutSeconds = 15f;

        /// <summary>Distance d'un point de récolte qui autorise la tentative.</summary>
        private const int GatherDistance = 1;

        /// <summary>Couleur du rocher de minerai.</summary>
        private static readonly Color MineColor = new(0.55f, 0.6f, 0.7f);

        /// <summary>Couleur d'une fleur d'herbe.</summary>
        private static readonly Color HerbColor = new(0.35f, 0.75f, 0.3f);

        /// <summary>Couleur d'une ressource vidée (en attente de réapparition).</summary>
        private static readonly Color SpentColor = new(0.4f, 0.4f, 0.4f);

        /// <summary>
        /// Keyed by NodeId, so a later entry with the same id in one snapshot replaces the earlier
        /// one in the dictionary while the earlier GameObject stays under the root.
        /// </summary>
        private readonly Dictionary<int, NodeVisual> _nodes = new();
        /// <summary>
        /// Replaced as a whole on each character sheet; holds the same entry objects that OnGather
        /// later updates in place.
        /// </summary>
        private readonly Dictionary<string, ProfessionInfo> _professions =
            new(StringComparer.Ordinal);
        private ZoneSessionController _session;
        private Transform _root;
        private LabelPool _names;
        private WorldLabels _labels;
        private Func<GridPoint?> _selfCell;
        private Func<bool> _selfMoving;
        private Action<string> _toast;

        // Déplacement demandé pour une récolte : la ressource est atteinte alors on collecte.
        private int _pendingNode;
        /// <summary>
        /// Unscaled time, so the timeout still runs while the game time scale is changed or paused.
        /// </summary>
        private float _pendingSince;
        private bool _hidden;

        /// <summary>Nombre de points de récolte de la zone courante.</summary>
        public int Count => _nodes.Count;

        /// <summary>Masque les points de récolte (release : monde étanche).</summary>
        public bool Hidden
        {
            get => _hidden;
            set
            {
                // Setting Hidden before Initialize only stores the flag; Initialize applies it to
                // the root it creates.
                _hidden = value;
                if (_root != null)
                    _root.gameObject.SetActive(!value);
            }
        }

        /// <summary>Branche la vue à la session et aux retours de gameplay.</summary>
        /// <param name="selfCell">Tuile courante du joueur, null si inconnue.</param>
        /// <param name="selfMoving">True quand le joueur suit déjà un chemin.</param>
        /// <param name="toast">Retour joueur court (résultat d'une récolte).</param>
        public void Initialize(
            ZoneSessionController session,
            WorldLabels labels,
            Func<GridPoint?> selfCell,
            Func<bool> selfMoving,
            Action<string> toast)
        {
            // selfCell, selfMoving and toast may be null: IsNear then reports not near, and toasts
            // are skipped.
            _session = session ?? throw new ArgumentNullException(nameof(session));
            _labels = labels ?? throw new ArgumentNullException(nameof(labels));
            _selfCell = selfCell;
            _selfMoving = selfMoving;
            _toast = toast;
            _names = new LabelPool(labels);
            _root = new GameObject("Points de récolte").transform;
            _root.SetParent(transform, false);
            _root.gameObject.SetActive(!_hidden);
            session.WorldJoined += OnWorldJoined;
            session.MapSwitched += OnMapSwitched;
            session.GatherCompleted += OnGather;
            session.CharacterSheetReceived += OnSheet;
        }

        private void OnDestroy()
        {
            if (_session != null)
            {
                _session.WorldJoined -= OnWorldJoined;
                _session.MapSwitched -= OnMapSwitched;
                _session.GatherCompleted -= OnGather;
                _session.CharacterSheetReceived -= OnSheet;
            }
        }

        /// <summary>Vrai si la tuile porte un point de récolte. Pur et sans état de jeu.</summary>
        public bool TryGetNodeAt(int cellX, int cellY, out int nodeId)
        {
            nodeId = 0;
            if (_hidden)
                return false;
            // Linear scan of every node; with duplicate cells the first match in dictionary order
            // wins.
            foreach (var visual in _nodes.Values)
            {
                if (visual.Info.CellX == cellX && visual.Info.CellY == cellY)
                {
                    nodeId = visual.Info.NodeId;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Traite un clic sur une ressource. À portée, la récolte est tentée ; sinon un
        /// déplacement vers la ressource est demandé et la récolte suivra à l'arrivée.
        /// </summary>
        /// <param name="sequence">Séquence du mouvement engagé le cas échéant.</param>
        /// <returns>
        /// True si une intention a été émise. False si la ressource est inconnue ou si
        /// la demande a échoué. La tentative peut toujours échouer côté serveur
        /// (cooldown, métier absent).
        /// </returns>
        public bool Request(int nodeId, out uint sequence)
        {
            sequence = 0;
            if (!_nodes.TryGetValue(nodeId, out var visual))
                return false;
            // Near means within one tile (diagonals count) and not already moving, e.g. player at
            // (4,5) and node at (5,6) gives a max offset of 1.
            if (IsNear(visual.Info))
            {
                // A direct gather cancels any earlier walk-to-gather so it does not fire a second
                // time on arrival.
                _pendingNode = 0;
                return _session.RequestGather(nodeId);
            }
            // Remembered even if RequestMove then fails; Update still retries for up to 15 seconds
            // if the player comes close.
            _pendingNode = nodeId;
            _pendingSince = Time.unscaledTime;
            return _session.RequestMove(visual.Info.CellX, visual.Info.CellY, out sequence);
        }

        /// <summary>Phrase de proximité d'une tuile, incluant la ressource éventuelle. Pur.</summary>
        public string DescribeAt(GridPoint cell)
        {
            if (!TryGetNodeAt(cell.X, cell.Y, out var nodeId))
                return null;
            // Safe lookup: TryGetNodeAt only returns ids taken from this dictionary.
            var visual = _nodes[nodeId];
            return GatherMessages.Tooltip(
                visual.Info.Name,
                ProfessionName(visual.Info.Profession),
                visual.Info.RequiredLevel,
                SecondsLeft(visual),
                LevelOk(visual.Info));
        }

        private void OnWorldJoined(WorldEntered entered)
        {
            Replace(entered.Nodes);
        }

        private void OnMapSwitched(MapChanged changed)
        {
            Replace(changed.Nodes);
        }

        private void OnSheet(CharacterSheet sheet)
        {
            // Cleared first so a sheet without professions leaves no stale levels behind.
            _professions.Clear();
            if (sheet?.Professions == null)
                return;
            foreach (var entry in sheet.Professions)
                _professions[entry.Key] = entry;
        }

        private void OnGather(GatherResult result)
        {
            // The respawn timer is set even for rejected attempts, so a cooldown reply also greys
            // the node.
            if (_nodes.TryGetValue(result.NodeId, out var visual) &&
                result.ReadyInSeconds > 0)
            {
                visual.ReadyAt = Time.unscaledTime + result.ReadyInSeconds;
            }
            if (result.Reason != GatherRejectReason.None)
            {
                _toast?.Invoke(GatherMessages.Describe(result.Reason, result.ReadyInSeconds));
                return;
            }
            var profession = ProfessionName(result.ProfessionKey);
            _toast?.Invoke(GatherMessages.Gain(result, profession));
            if (result.LeveledUp)
                _toast?.Invoke(GatherMessages.LevelUp(profession, result.ProfessionLevel));
            // Miroir léger de la progression.
            if (_professions.TryGetValue(result.ProfessionKey ?? string.Empty, out var entry))
            {
                entry.Level = result.ProfessionLevel;
                entry.Experience += result.ProfessionXp;
            }
        }

        private void Replace(ResourceNodeInfo[] nodes)
        {
            // Old visuals are destroyed and the pending gather dropped, because node ids from the
            // previous zone no longer apply.
            foreach (var visual in _nodes.Values)
                Destroy(visual.Root);
            _nodes.Clear();
            _pendingNode = 0;
            if (nodes == null)
                return;

            foreach (var info in nodes)
            {
                if (info == null)
                    continue;
                var go = new GameObject($"Récolte {info.NodeId}");
                go.transform.SetParent(_root, false);
                go.transform.position = GridMath.CellToWorld(info.CellX, info.CellY);

                var socket = new GameObject("ModelSocket");
                socket.transform.SetParent(go.transform, false);
                bool styled = ResourceStyles.TryGet(info.Resource, out var style);
                // A catalog model wins; primitives are built only when no model exists for "res_"
                // plus the resource.
                if (!ArtCatalog.TryAttachModel(socket.transform, "res_" + info.Resource, out _))
                {
                    // Pas de modèle pour cette ressource : silhouette propre en primitives.
                    if (styled)
                    {
                        Art.NodeShapes.Build(go.transform, style);
                    }
                    else // repli : ressource non typée par le serveur
                    {
                        // Any profession other than this exact, case-sensitive key falls back to
                        // the rock shape.
                        bool herb = string.Equals(info.Profession, "herboriste",
                            StringComparison.Ordinal);
                        var color = herb ? HerbColor : MineColor;
                        if (herb)
                        {
                            CreatePart(PrimitiveType.Sphere, "Touffe", go.transform,
                                new Vector3(0f, 0.3f, 0f), new Vector3(0.7f, 0.5f, 0.7f), color);
                            CreatePart(PrimitiveType.Sphere, "Touffe2", go.transform,
                                new Vector3(0.22f, 0.2f, 0.1f), new Vector3(0.4f, 0.35f, 0.4f), color * 0.85f);
                        }
                        else
                        {
                            CreatePart(PrimitiveType.Cube, "Rocher", go.transform,
                                new Vector3(0f, 0.25f, 0f), new Vector3(0.65f, 0.5f, 0.55f), color);
                            CreatePart(PrimitiveType.Cube, "Rocher2", go.transform,
                                new Vector3(0.2f, 0.15f, 0.15f), new Vector3(0.35f, 0.3f, 0.35f), color * 0.8f);
                        }
                    }
                }

                var visual = new NodeVisual
                {
                    Info = info,
                    Root = go,
                    Renderers = go.GetComponentsInChildren<Renderer>(),
                    ReadyAt = Time.unscaledTime + info.ReadyInSeconds,
                    LabelColor = styled ? LabelTint(style) : (Color?)null,
                };
                _nodes[info.NodeId] = visual;
                ApplyState(visual, SecondsLeft(visual) > 0);
            }
        }

        private static void CreatePart(PrimitiveType type, string name, Transform parent,
            Vector3 localPosition, Vector3 localScale, Color color)
        {
            var part = GameObject.CreatePrimitive(type);
            part.name = name;
            part.transform.SetParent(parent, false);
            part.transform.localPosition = localPosition;
            part.transform.localScale = localScale;
            // Primitive colliders are removed so the node parts do not block clicks or movement.
            var collider = part.GetComponent<Collider>();
            if (collider != null)
                Destroy(collider);
            var renderer = part.GetComponent<Renderer>();
            if (renderer != null)
                ToonMaterials.Apply(renderer, color);
        }

        /// <summary>Teinte de libellé dérivée du dessin de la ressource. Pur.</summary>
        private static Color LabelTint(ResourceStyle style)
        {
            // Lightens the main colour by 45% toward white and forces full opacity, e.g. main
            // (0.2,0.4,0.6) gives about (0.56,0.67,0.78,1).
            var mainTint = Color.Lerp(style.Main, Color.white, 0.45f);
            return new Color(mainTint.r, mainTint.g, mainTint.b, 1f);
        }

        /// <summary>Secondes avant réapparition, arrondies à l'unité haute.</summary>
        private static int SecondsLeft(NodeVisual visual)
        {
            // Rounded up so a label never shows 0 while the node is still spent; e.g. 2.1 seconds
            // left shows 3.
            return Mathf.Max(0, Mathf.CeilToInt(visual.ReadyAt - Time.unscaledTime));
        }

        /// <summary>Niveau de métier suffisant, d'après la fiche connue (défaut : 1).</summary>
        private bool LevelOk(ResourceNodeInfo info)
        {
            // Without a known sheet entry only level-1 requirements count as met.
            return _professions.TryGetValue(info.Profession ?? string.Empty, out var entry)
                ? entry.Level >= info.RequiredLevel
                : info.RequiredLevel <= 1;
        }

        /// <summary>Nom affichable d'un métier, avec repli sur la clé.</summary>
        private string ProfessionName(string key)
        {
            if (!_professions.TryGetValue(key ?? string.Empty, out var entry))
                return string.IsNullOrEmpty(key)
                    ? string.Empty
                    : char.ToUpperInvariant(key[0]) + key[1..];
            return entry.Name;
        }

        /// <summary>Vrai si la tuile du joueur est adjacente à la ressource et est immobile.</summary>
        private bool IsNear(ResourceNodeInfo info)
        {
            var cell = _selfCell?.Invoke();
            return cell != null
                && Math.Max(Math.Abs(cell.Value.X - info.CellX),
                    Math.Abs(cell.Value.Y - info.CellY)) <= GatherDistance
                && !(_selfMoving?.Invoke() ?? false);
        }

        /// <summary>Réduit la ressource tant qu'elle est vidée, la remet à sa taille au réveil.</summary>
        private static void ApplyState(NodeVisual visual, bool spent)
        {
            // This spent scale must match the target in Update, otherwise ApplyState would run
            // every frame.
            visual.Root.transform.localScale =
                spent ? new Vector3(0.6f, 0.45f, 0.6f) : Vector3.one;
            // Un point de récolte reste lisible même vidé ; on ne le masque pas.
            foreach (var renderer in visual.Renderers)
            {
                if (renderer != null)
                    renderer.enabled = true;
            }
        }

        private void Update()
        {
            foreach (var visual in _nodes.Values)
            {
                // Re-evaluated each frame so nodes regrow on their own once the respawn time
                // passes, with no server message.
                bool spent = SecondsLeft(visual) > 0;
                var target = spent ? new Vector3(0.6f, 0.45f, 0.6f) : Vector3.one;
                if (visual.Root.transform.localScale != target)
                    ApplyState(visual, spent);
            }

            if (_pendingNode == 0)
                return;
            // The pending gather is dropped after 15 seconds or when its node left the current
            // zone.
            if (Time.unscaledTime - _pendingSince > PendingTimeoutSeconds
                || !_nodes.TryGetValue(_pendingNode, out var pending))
            {
                _pendingNode = 0;
                return;
            }
            if (IsNear(pending.Info))
            {
                // Cleared before the request so one arrival sends exactly one gather, even if it
                // fails.
                int nodeId = _pendingNode;
                _pendingNode = 0;
                _session.RequestGather(nodeId);
            }
        }

        private void LateUpdate()
        {
            if (_labels == null)
                return;
            // Begin/End bracket each frame so labels not reused this frame are released by the
            // pool.
            _names.Begin();
            if (!_hidden)
            {
                foreach (var visual in _nodes.Values)
                {
                    // Nodes that fail to project, e.g. behind the camera, get no label this frame.
                    if (!_labels.TryProject(
                            visual.Root.transform.position + new Vector3(0f, LabelHeightUnits, 0f),
                            out var point))
                        continue;
                    int left = SecondsLeft(visual);
                    var label = _names.Next();
                    label.text = left > 0
                        ? $"{visual.Info.Name} · {GatherMessages.Delay(left)}"
                        : visual.Info.Name;
                    // Vidé : style par défaut. Prêt : teinte du dessin.
                    label.style.color = visual.LabelColor.HasValue && left <= 0
                        ? new StyleColor(visual.LabelColor.Value)
                        : new StyleColor(StyleKeyword.Null);
                    WorldLabels.Place(label, point, LabelWidth, LineHeight, -2f);
                }
            }
            _names.End();
        }

        /// <summary>Point de récolte affiché, conservé pour le repositionnement global.</summary>
        private sealed class NodeVisual
        {
            public ResourceNodeInfo Info;
            public GameObject Root;
            public Renderer[] Renderers;
            public float ReadyAt;
            public Color? LabelColor;
        }
    }
}
