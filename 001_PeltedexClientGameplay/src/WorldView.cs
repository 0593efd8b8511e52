/*
 * Drives the 3D view of one map on the client. It loads a map and its entities from a
 * world-entered or map-changed message, keeps one EntityView per entity id, and renders them every
 * frame at the server clock time. For the local player it predicts movement: a click is path-found
 * locally, sent through the MoveSender, and played at once. Later server path confirmations, stale
 * sequences and rejections are reconciled against the pending sequence and the last confirmed
 * path. Initialize must be called first, nothing moves until IsReady holds, and combat mode hides
 * entities and blocks movement and hover.
 */
using System;
using System.Collections.Generic;
using Peltedex.Client.Data;
using MMO.Shared.World;
using MMO.Shared.Protocol;
using UnityEngine;

namespace Peltedex.Client.Gameplay
{
    /// <summary>
    /// Orchestre la vue monde 3D d'une carte :
    /// snapshots serveur, mouvements validés, trajectoire locale immédiate,
    /// rejets de prédiction et canal monde (spawn/despawn/changement de carte).
    /// </summary>
    public sealed class WorldView : MonoBehaviour
    {
        /// <summary>
        /// Remote entities are rendered this many milliseconds behind server time (set in Spawn);
        /// the local player uses no delay.
        /// </summary>
        public const long RemoteRenderDelayMs = 100L;
        /// <summary>
        /// Minimum gap, in unscaled seconds, between two move sends. Clicks inside this gap are
        /// queued and sent later from Update.
        /// </summary>
        private const float MinSendIntervalSeconds = 0.22f;
        [SerializeField] private MapView mapView;

        /// <summary>
        /// Keyed by entity id, and includes the local player's view.
        /// </summary>
        private readonly Dictionary<long, EntityView> _views = new Dictionary<long, EntityView>();
        /// <summary>
        /// Shared scratch buffer for path finding, reused by SetHover and SendMove.
        /// </summary>
        private readonly List<GridPoint> _pathBuffer = new List<GridPoint>(64);

        private ClassCatalog _classes;
        private Func<long> _serverNow;
        private MoveSender _sender;
        private Transform _entityRoot;
        private long _selfId;
        /// <summary>
        /// Sequence number of the move request not yet confirmed or rejected; 0 means none is
        /// pending.
        /// </summary>
        private uint _pendingSequence;
        /// <summary>
        /// Latest server-confirmed path for the local player, replayed if the pending prediction is
        /// rejected while that path is still running.
        /// </summary>
        private PathPlayback _lastConfirmed;
        /// <summary>
        /// Target clicked during the rate-limit window; a newer click overwrites it.
        /// </summary>
        private GridPoint? _queuedTarget;
        /// <summary>
        /// Starts at -10 so the very first request is never throttled.
        /// </summary>
        private float _lastSendTime = -10f;
        private GridPoint? _hover;
        private bool _combatMode;

        /// <summary>Indique si le mode combat est actif.</summary>
        public bool CombatMode => _combatMode;

        /// <summary>
        /// Bascule le mode combat : la carte passe en sol de combat, les entités monde sont
        /// masquées, la cible en attente et le survol sont effacés.
        /// </summary>
        public void SetCombatMode(bool active)
        {
            // A call with the current state does nothing, so the entity sweep and hover clearing
            // run only on a real change.
            if (_combatMode == active) return;
            _combatMode = active;
            _queuedTarget = null;
            if (mapView != null) mapView.SetCombatGround(active);
            foreach (EntityView view in _views.Values)
            {
                if (view != null) view.gameObject.SetActive(!active);
            }
            if (active)
            {
                _hover = null;
                if (mapView != null && mapView.Grid != null)
                {
                    mapView.ShowHover(null);
                    mapView.ShowPreview(null);
                }
                // Listeners receive a null cell and a null destination, the same signal SetHover
                // sends when clearing.
                HoverChanged?.Invoke(null, null);
            }
        }

        /// <summary>Vue du joueur courant.</summary>
        public EntityView Self { get; private set; }

        public event Action EntitiesChanged;
        public event Action<MapLayout> MapLoaded;

        /// <summary>
        /// Le pointeur survole une case : sa position dans la grille (null pour effacer) et le nom
        /// de la destination quand c'est un changement de carte.
        /// </summary>
        public event Action<GridPoint?, string> HoverChanged;

        /// <summary>Vues des entités connues.</summary>
        public IEnumerable<EntityView> Views => _views.Values;

        public bool TryGetView(long entityId, out EntityView view)
        {
            return _views.TryGetValue(entityId, out view);
        }

        public MapView Map => mapView;

        /// <summary>
        /// Update, path handling, rejection handling and move requests all wait for this. Self
        /// stays null until a map has been loaded.
        /// </summary>
        public bool IsReady => _serverNow != null && mapView != null && mapView.Grid != null && Self != null;

        public IEnumerable<EntityInfo> Entities
        {
            get
            {
                foreach (EntityView view in _views.Values)
                {
                    yield return view.Info;
                }
            }
        }

        public void Initialize(ClassCatalog classes, Func<long> serverNowMs, MoveSender sender)
        {
            _classes = classes;
            // Both callbacks are required and throw on null. _classes may be null, in which case
            // Spawn tints entities gray.
            _serverNow = serverNowMs ?? throw new ArgumentNullException(nameof(serverNowMs));
            _sender = sender ?? throw new ArgumentNullException(nameof(sender));
            // The entity root is created once and reused if Initialize is called again.
            if (_entityRoot == null)
            {
                _entityRoot = new GameObject("Entités").transform;
                _entityRoot.SetParent(transform, false);
            }
            // When no MapView was assigned in the inspector, one is added to this GameObject.
            if (mapView == null)
            {
                mapView = gameObject.AddComponent<MapView>();
            }
        }

        public void ApplyWorldEntered(WorldEntered entered)
        {
            LoadMap(entered.Map, entered.Self, entered.Others, entered.Paths);
        }

        public void ApplyMapChanged(MapChanged changed)
        {
            LoadMap(changed.Map, changed.Self, changed.Others, changed.Paths);
        }

        public void OnEntitySpawned(EntityInfo info)
        {
            // Spawns for another map, or arriving before any grid exists, are ignored. A known id
            // only has its info updated by Spawn.
            if (mapView.Grid == null || !string.Equals(info.MapId, mapView.MapId, StringComparison.Ordinal))
            {
                return;
            }
            Spawn(info);
            EntitiesChanged?.Invoke();
        }

        public void OnEntityDespawned(long entityId)
        {
            // Unknown ids are ignored without raising EntitiesChanged.
            if (_views.TryGetValue(entityId, out EntityView view))
            {
                _views.Remove(entityId);
                Destroy(view.gameObject);
                EntitiesChanged?.Invoke();
            }
        }

        public void OnPathStarted(EntityPathStarted path)
        {
            // Paths for another map or for an entity with no view are dropped.
            if (!IsReady || !string.Equals(path.MapId, mapView.MapId, StringComparison.Ordinal))
            {
                return;
            }
            if (!_views.TryGetValue(path.EntityId, out EntityView view))
            {
                return;
            }

            long now = _serverNow();
            var playback = new PathPlayback(path.Start, path.Steps, path.StartTimeMs, path.Speed);
            // Other entities simply play the server path; only the local player goes through
            // prediction reconciliation.
            if (path.EntityId != _selfId)
            {
                view.PlayPath(playback, now);
                return;
            }

            // Parcours plus ancien que la demande en attente : mémorisé comme dernier parcours
            // confirmé, sans interrompre la prédiction locale.
            if (path.Sequence != 0 && _pendingSequence != 0 && IsOlder(path.Sequence, _pendingSequence))
            {
                // For example, with 7 pending, a confirmation for 5 only replaces the fallback
                // path.
                _lastConfirmed = playback;
                return;
            }

            // Le parcours confirmé reste disponible si la prédiction est ensuite rejetée ; il n'est
            // rejoué que si sa route diffère de l'animation locale.
            _lastConfirmed = playback;
            // Only a matching sequence clears the pending request. A path with sequence 0, or with
            // a sequence not older than the pending one, still becomes the fallback but leaves the
            // request pending.
            if (path.Sequence == _pendingSequence)
            {
                _pendingSequence = 0;
            }
            PathPlayback currentPlayback = view.Visual;
            // Replaying only on a different route avoids restarting the local animation when the
            // server agrees with the prediction.
            if (currentPlayback == null || !currentPlayback.SameRouteAs(path.Start, path.Steps))
            {
                view.PlayPath(playback, now);
            }
        }

        public void OnMoveRejected(MoveRejected rejected)
        {
            if (!IsReady)
            {
                return;
            }
            // Seul le rejet de la demande en attente est pris en compte.
            if (rejected.Sequence != _pendingSequence)
            {
                return;
            }
            _pendingSequence = 0;
            long now = _serverNow();
            // If the last confirmed path is still running, the player rejoins it. Otherwise that
            // path is dropped and the player stops on the cell the server reported.
            if (_lastConfirmed != null && now < _lastConfirmed.EndTimeMs)
            {
                Self.PlayPath(_lastConfirmed, now);
                return;
            }
            _lastConfirmed = null;
            Self.Stop(new GridPoint(rejected.CellX, rejected.CellY));
        }

        /// <summary>
        /// Déplacement immédiat du joueur courant. Rate-limit doux : si le client envoie trop vite,
        /// la cible est retenue (le dernier clic gagne) et l'envoi se fait au prochain créneau.
        /// </summary>
        public bool RequestMoveTo(GridPoint target)
        {
            // Combat blocks movement, as do a missing grid, clock or self view, and a cell that is
            // not walkable.
            if (_combatMode) return false;
            if (!IsReady || !mapView.Grid.IsWalkable(target))
            {
                return false;
            }
            // Inside the interval the target is queued and true is returned although nothing is
            // sent yet. A click 0.1 s after a send waits until Update sees 0.22 s elapsed.
            if (Time.unscaledTime - _lastSendTime < MinSendIntervalSeconds)
            {
                _queuedTarget = target;
                return true;
            }
            // Returns false when no path is found, when the sender refuses, or when the click is
            // on the current cell while standing still.
            return SendMove(target);
        }

        /// <summary>
        /// Survol de la souris : halo + trajet prédit, non bloquant.
        /// Null efface. Le serveur reste l'autorité : le clic fait foi.
        /// </summary>
        public void SetHover(GridPoint? cell)
        {
            if (_combatMode) return;
            // A repeated event for the same cell, or a repeated null, does nothing.
            if (Nullable.Equals(cell, _hover)) return;
            _hover = cell;
            // _hover is updated even without a grid, so the comparison above stays in step.
            if (mapView == null || mapView.Grid == null) return;
            mapView.ShowHover(cell);
            IReadOnlyList<GridPoint> path = null;
            // A path preview is computed only for a walkable cell once the view is ready. It
            // starts from the origin the current playback reports, not from the last rest cell.
            if (cell.HasValue && IsReady && mapView.Grid.IsWalkable(cell.Value))
            {
                ResolveSelfOrigin(_serverNow(), out GridPoint origin, out _, out _);
                if (mapView.PathFinder.TryFindPath(origin, cell.Value, _pathBuffer, sameCellReachable: true, maxSteps: 96))
                {
                    path = _pathBuffer;
                }
            }
            // When the search failed or the cell was not eligible, path is null and the preview is
            // cleared.
            mapView.ShowPreview(path);
            // La HUD affiche la destination de l'accès survolé.
            HoverChanged?.Invoke(cell, cell.HasValue ? mapView.ExitTarget(cell.Value) : null);
        }

        private bool SendMove(GridPoint target)
        {
            long now = _serverNow();
            // The route starts from the origin and start time reported through NextOrigin. When
            // nothing is playing, it starts from the rest cell at now.
            ResolveSelfOrigin(now, out GridPoint origin, out long effectiveStart, out bool moving);
            GridPoint[] route;
            if (origin == target)
            {
                // Clic sur la case courante pendant un mouvement : seul l'arrêt est pertinent.
                if (!moving)
                {
                    return false;
                }
                // While moving, an empty route is played and the current cell is sent as the
                // target.
                route = Array.Empty<GridPoint>();
            }
            else
            {
                if (!mapView.PathFinder.TryFindPath(origin, target, _pathBuffer, sameCellReachable: true, maxSteps: 96))
                {
                    return false;
                }
                // Copied because the next hover or send overwrites _pathBuffer.
                route = _pathBuffer.ToArray();
            }
            // The path is searched before sending, so an unreachable target is never sent. If the
            // sender fails, nothing is played and the rate-limit clock is left unchanged.
            if (_sender == null || !_sender.Invoke(target.X, target.Y, out uint sequence))
            {
                return false;
            }
            // Stored so OnPathStarted and OnMoveRejected can match the server's answer to this
            // request.
            _pendingSequence = sequence;
            _lastSendTime = Time.unscaledTime;
            // The prediction plays immediately at the player's own speed factor, and the hover
            // preview is cleared.
            Self.PlayPath(new PathPlayback(origin, route, effectiveStart, Self.SpeedFactor), now);
            mapView.ShowPreview(null);
            return true;
        }

        private void ResolveSelfOrigin(long now, out GridPoint origin, out long startTimeMs, out bool moving)
        {
            PathPlayback visual = Self.Visual;
            // With no playback the player is at rest, so the move starts at the rest cell, at now,
            // without motion.
            if (visual == null)
            {
                origin = Self.RestCell;
                startTimeMs = now;
                moving = false;
                return;
            }
            visual.NextOrigin(now, out origin, out startTimeMs, out moving);
        }

        private void Update()
        {
            if (!IsReady)
            {
                return;
            }

            // A queued target is cleared before sending, so a failed send is not retried.
            if (_queuedTarget.HasValue && Time.unscaledTime - _lastSendTime >= MinSendIntervalSeconds)
            {
                GridPoint queued = _queuedTarget.Value;
                _queuedTarget = null;
                SendMove(queued);
            }

            // Every view gets the same server time and applies its own RenderDelayMs.
            long now = _serverNow();
            foreach (EntityView view in _views.Values)
            {
                view.Render(now);
            }
        }

        private void LoadMap(MapLayout layout, EntityInfo self, EntityInfo[] others, EntityPathStarted[] paths)
        {
            // Old views are destroyed before the new map is built. All prediction state is reset
            // so sequences from the previous map cannot match.
            ClearEntities();
            mapView.Build(layout);
            _selfId = self.EntityId;
            _pendingSequence = 0;
            _lastConfirmed = null;
            _queuedTarget = null;
            _hover = null;

            Spawn(self);
            foreach (EntityInfo other in others)
            {
                Spawn(other);
            }
            // Self is looked up only after every entity has been spawned.
            Self = _views.TryGetValue(_selfId, out EntityView selfView) ? selfView : null;

            // The clock falls back to 0 when LoadMap runs before Initialize has supplied it.
            long now = _serverNow != null ? _serverNow() : 0L;
            foreach (var path in paths)
            {
                if (_views.TryGetValue(path.EntityId, out EntityView view))
                {
                    var playback = new PathPlayback(path.Start, path.Steps, path.StartTimeMs, path.Speed);
                    view.PlayPath(playback, now);
                    if (path.EntityId == _selfId)
                    {
                        // A self path already running in the load message becomes the fallback, so
                        // a rejection soon after loading can rejoin it.
                        _lastConfirmed = playback;
                    }
                }
            }

            // MapLoaded fires before EntitiesChanged, so listeners see the new layout before the
            // entity list.
            MapLoaded?.Invoke(layout);
            EntitiesChanged?.Invoke();
        }

        private void Spawn(EntityInfo info)
        {
            // For a known id only the info changes; its tint, self flag and render delay are kept.
            if (_views.TryGetValue(info.EntityId, out EntityView existing))
            {
                existing.SetInfo(info);
                return;
            }
            // The tint comes from the class catalog, or gray when no catalog was given.
            Color tint = _classes != null ? _classes.GetOrFallback(info.ClassId).tint : Color.gray;
            EntityView view = EntityView.Create(_entityRoot, info, tint, info.EntityId == _selfId);
            view.RenderDelayMs = info.EntityId == _selfId ? 0L : RemoteRenderDelayMs;
            // Un joueur qui rejoint pendant un combat reste masqué tant que ce combat dure —
            // <see cref="SetCombatMode"/> ne rebalaie que les entités présentes au moment du basculement.
            view.gameObject.SetActive(!_combatMode);
            _views[info.EntityId] = view;
        }

        private void ClearEntities()
        {
            foreach (EntityView view in _views.Values)
            {
                if (view != null)
                {
                    Destroy(view.gameObject);
                }
            }
            _views.Clear();
            Self = null;
        }

        private static bool IsOlder(uint a, uint b)
        {
            // Sequence comparison that survives wrap-around: the difference is read as a signed
            // 32-bit value. For a = 4294967295 and b = 2, a - b = 4294967293, which as int is -3,
            // so a is older. For a = 5 and b = 7 the result is -2, also older.
            return unchecked((int)(a - b)) < 0;
        }
    }
}
