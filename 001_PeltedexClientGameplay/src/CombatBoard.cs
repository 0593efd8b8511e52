/*
 * Stages a fight on the grid as the server reports it, turning fight events into moving pieces,
 * tinted cell layers and spell effects. Begin builds one Piece per living fighter from a
 * FightView. OnEvent then queues waypoints, teleports, effects and removals, and Update advances
 * the queues each frame and snaps idle pieces back onto their server cell. The per-caster
 * dictionaries filled when a spell is cast are read by later hit, heal, status and glyph events
 * from that same caster, so events must arrive cast first. The newer effect system runs through
 * TryNewVfx, and once it throws, every effect falls back to the simpler CombatVfx calls.
 */
using System.Collections.Generic;
using Peltedex.Client.Gameplay.Art;
using MMO.Shared.Combat;
using MMO.Shared.Protocol;
using MMO.Shared.World;
using UnityEngine;

namespace Peltedex.Client.Gameplay
{
    /// Le plateau vivant : les pions pendant un combat. Le serveur dit ce qui
    /// se passe, elle le met en scène — les déplacements glissent, les
    /// dégâts font vaciller, les morts s'effacent.
    public sealed class CombatBoard : MonoBehaviour
    {
        public static readonly Color PlacementColor = new Color(0.36f, 0.74f, 0.86f);
        public static readonly Color MoveColor = new Color(0.42f, 0.80f, 0.62f);
        public static readonly Color RangeColor = new Color(0.30f, 0.52f, 0.92f);
        public static readonly Color AreaColor = new Color(0.96f, 0.78f, 0.30f);
        public static readonly Color HoverColor = new Color(1f, 0.85f, 0.47f);
        public static readonly Color BlockedColor = new Color(0.90f, 0.38f, 0.30f);
        public static readonly Color PathColor = new Color(1f, 1f, 1f);
        public static readonly Color MarkColor = new Color(0.55f, 0.10f, 0.10f);
        /// <summary>
        /// Team tints read by AddPiece: allies take AllyColor, and enemies are split into boss,
        /// summon and plain. The cell-layer colours above are for callers of ShowCells, and
        /// HoverColor also tints the active-fighter ring.
        /// </summary>
        public static readonly Color AllyColor = new Color(0.30f, 0.55f, 0.95f);
        public static readonly Color EnemyColor = new Color(0.85f, 0.25f, 0.20f);
        public static readonly Color BossColor = new Color(0.55f, 0.15f, 0.60f);
        public static readonly Color SummonColor = new Color(0.95f, 0.55f, 0.45f);

        /// <summary>
        /// Update turns this into a per-frame distance budget, shared across all of a piece's
        /// queued waypoints.
        /// </summary>
        const float MoveSpeed = 6f; // mètres par seconde

        /// <summary>
        /// One pool, one material and one entry in each of the two arrays below per BoardLayer,
        /// indexed by (int)layer, so every layer value must stay below this count.
        /// </summary>
        const int LayerCount = 9;

        // Taille et hauteur de chaque couche. Couches écartées pour ne pas clignoter.
        static readonly float[] LayerSize = { 0.82f, 0.9f, 0.94f, 0.26f, 0.5f, 0.7f, 0.7f, 0.7f, 0.58f };
        /// <summary>
        /// Heights differ per layer so that overlapping quads sit at distinct offsets above the
        /// ground; for example, the Area layer is raised above the range layer.
        /// </summary>
        static readonly float[] LayerHeight = { 0.020f, 0.030f, 0.040f, 0.050f, 0.045f, 0.012f, 0.012f, 0.012f, 0.016f };

        /// <summary>
        /// Glyph veils, one colour per style; RefreshGlyphs pairs each with the layer chosen by
        /// GlyphLayer.
        /// </summary>
        public static readonly Color GlyphDamageColor = new Color(0.95f, 0.42f, 0.25f);
        public static readonly Color GlyphControlColor = new Color(0.25f, 0.62f, 0.85f);
        public static readonly Color GlyphSupportColor = new Color(0.96f, 0.80f, 0.35f);
        public static readonly Color GlyphTrapColor = new Color(0.40f, 0.72f, 0.28f);

        /// Donne l'apparence d'un personnage de joueur à partir de son identifiant.
        public static System.Func<long, AppearanceInfo> AppearanceLookup { get; set; }

        /// <summary>
        /// Maps a glyph style to its own board layer so the four styles can be shown at once.
        /// Support and any style not listed fall to the default branch.
        /// </summary>
        public static BoardLayer GlyphLayer(FightGlyphStyle style)
        {
            switch (style)
            {
                case FightGlyphStyle.Damage:
                    return BoardLayer.GlyphDamage;
                case FightGlyphStyle.Control:
                    return BoardLayer.GlyphControl;
                case FightGlyphStyle.Trap:
                    return BoardLayer.GlyphTrap;
                default:
                    return BoardLayer.GlyphSupport;
            }
        }

        /// <summary>
        /// Scratch list reused by DrawGlyphs for each style in turn; ShowCells only reads it during
        /// the call, so reusing it is enough.
        /// </summary>
        private readonly List<GridPoint> _glyphCells = new List<GridPoint>();

        /// Les glyphes tracés sur la grille, un voile par couche de style dont
        /// chaque case appartient à au moins un glyphe.
        void RefreshGlyphs()
        {
            // Glyph events can arrive when no fight is shown, and DrawGlyphs reads _view.Glyphs.
            if (_view == null)
                return;
            DrawGlyphs(FightGlyphStyle.Damage, GlyphDamageColor);
            DrawGlyphs(FightGlyphStyle.Control, GlyphControlColor);
            DrawGlyphs(FightGlyphStyle.Support, GlyphSupportColor);
            DrawGlyphs(FightGlyphStyle.Trap, GlyphTrapColor);
        }

        /// <summary>
        /// Gathers the distinct cells of every glyph with this style into one list, then draws that
        /// list on the style's layer. When no glyph has the style, the list is empty and ShowCells
        /// hides the whole layer.
        /// </summary>
        void DrawGlyphs(FightGlyphStyle style, Color color)
        {
            _glyphCells.Clear();
            foreach (GlyphView glyph in _view.Glyphs)
            {
                if (glyph.Style != style)
                    continue;
                foreach (GridPoint cell in glyph.Cells)
                {
                    // Cells shared by two glyphs of the same style are drawn once, since each
                    // pooled quad maps to one list entry.
                    if (!_glyphCells.Contains(cell))
                        _glyphCells.Add(cell);
                }
            }
            ShowCells(GlyphLayer(style), _glyphCells, color);
        }
        /// <summary>
        /// Turns a piece about the vertical axis only, since the height difference is zeroed first.
        /// </summary>
        static void FaceTowards(Piece piece, Vector3 target)
        {
            Vector3 delta = target - piece.Root.transform.position;
            delta.y = 0f;
            // Skips near-zero offsets, where LookRotation would get a zero direction; the piece
            // keeps its current heading.
            if (delta.sqrMagnitude > 0.0001f)
                piece.Root.transform.rotation = Quaternion.LookRotation(delta.normalized, Vector3.up);
        }

        /// <summary>
        /// Parent of every spawned effect; Clear destroys its children between fights.
        /// </summary>
        Transform _fxRoot;

        Material _source;
        Transform _pieceRoot;
        Transform _cellRoot;
        /// <summary>
        /// Pieces by fighter id. Died removes an entry before its GameObject is destroyed, so
        /// Update and later events stop touching it.
        /// </summary>
        readonly Dictionary<int, Piece> _pieces = new Dictionary<int, Piece>();
        /// <summary>
        /// Per-layer quad pools that only grow; ShowCells hides the extra quads instead of
        /// destroying them.
        /// </summary>
        readonly List<GameObject>[] _pools = new List<GameObject>[LayerCount];
        readonly Material[] _layerMaterials = new Material[LayerCount];
        /// <summary>
        /// One material per piece, destroyed in Clear; the layer and ring materials are kept until
        /// OnDestroy.
        /// </summary>
        readonly List<Material> _pieceMaterials = new List<Material>();
        GameObject _activeRing;
        Material _ringMaterial;
        FightView _view;
        int _activeId;
        /// <summary>
        /// Caster id to the element of their latest spell, read when their damage arrives.
        /// </summary>
        readonly Dictionary<int, string> _lastElement = new Dictionary<int, string>();
        /// <summary>
        /// Caster id to the recipe of their latest spell; hit, heal, status, swap and glyph events
        /// use it to match effects to that cast.
        /// </summary>
        readonly Dictionary<int, SpellVfxRecipe> _lastRecipe =
            new Dictionary<int, SpellVfxRecipe>();
        /// <summary>
        /// Reactive statuses on a target, keyed by target id shifted left 8 bits with the status
        /// kind in the low 8 bits.
        /// </summary>
        readonly Dictionary<int, SpellVfxRecipe> _reactive =
            new Dictionary<int, SpellVfxRecipe>();

        // Arrivée de l'effet lancé (id lanceur -> instant d'arrivée).
        readonly Dictionary<int, float> _effectArrival =
            new Dictionary<int, float>();

        // Le nouveau système a levé une exception : on revient à l'ancien pour
        // cette bataille — jamais d'effet qui plante la scène.
        bool _vfxFailed;

        /// <summary>
        /// True between Begin and Clear.
        /// </summary>
        public bool IsShown => _view != null;

        /// Crée les pions des combattants vivants, aux places du combat.
        public void Begin(FightView view)
        {
            // Clear runs first so a second Begin never stacks pieces from an earlier fight.
            Clear();
            EnsureRoots();
            // Set after Clear, which nulls _view, and before AddPiece runs.
            _view = view;
            foreach (FighterView fighter in view.Fighters)
            {
                if (fighter.Alive)
                    AddPiece(fighter);
            }
        }

        /// Efface tout : avant un combat, et en quittant.
        public void Clear()
        {
            // Destroys piece objects, then empties every per-fight table so that no id from the
            // last fight keeps its recipe or arrival time.
            foreach (Piece piece in _pieces.Values)
                Destroy(piece.Root);
            _pieces.Clear();
            _lastElement.Clear();
            _lastRecipe.Clear();
            _reactive.Clear();
            _effectArrival.Clear();
            // _vfxFailed is not reset here, so a failure of the newer system carries over into
            // later fights.
            SpellVfxDirector.Reset();
            // Null until EnsureRoots has run, as on a Clear called before the first Begin.
            if (_fxRoot != null)
            {
                for (int i = _fxRoot.childCount - 1; i >= 0; i--)
                    Destroy(_fxRoot.GetChild(i).gameObject);
            }
            // Materials made in AddPiece are owned here and must be destroyed explicitly.
            foreach (Material material in _pieceMaterials)
                Destroy(material);
            _pieceMaterials.Clear();
            // HideLayer tolerates pools that do not exist yet.
            for (int layer = 0; layer < LayerCount; layer++)
                HideLayer((BoardLayer)layer);
            if (_activeRing != null)
                _activeRing.SetActive(false);
            // Clearing _view makes OnEvent, Update and RefreshGlyphs return early.
            _view = null;
            _activeId = 0;
        }

        /// <summary>
        /// Clear destroys pieces and their materials; the shared layer and ring materials, which
        /// Clear keeps for reuse, are released only here.
        /// </summary>
        void OnDestroy()
        {
            Clear();
            for (int layer = 0; layer < LayerCount; layer++)
            {
                if (_layerMaterials[layer] != null)
                    Destroy(_layerMaterials[layer]);
            }
            if (_ringMaterial != null)
                Destroy(_ringMaterial);
        }

        /// Rejoue un fait du combat sur les pions.
        public void OnEvent(FightEvent e)
        {
            // Events between fights are dropped.
            if (_view == null || e == null)
                return;
            switch (e.Kind)
            {
                case FightEventKind.Moved:
                    // Appends rather than replaces, so consecutive moves chain into one walk;
                    // Update consumes the queue cell by cell.
                    if (_pieces.TryGetValue(e.ActorId, out Piece walker) && e.Cells != null)
                    {
                        foreach (GridPoint cell in e.Cells)
                            walker.Waypoints.Enqueue(GridMath.CellToWorld(cell.X, cell.Y));
                    }
                    break;

                // A pull moves the actor to the given cell, while a push moves the target; both go
                // through SlideTo, which drops any queued walk.
                case FightEventKind.Pulled:
                    SlideTo(e.ActorId, new GridPoint(e.CellX, e.CellY));
                    break;

                case FightEventKind.Pushed:
                    SlideTo(e.TargetId, new GridPoint(e.CellX, e.CellY));
                    break;

                case FightEventKind.Swap:
                    if (_pieces.TryGetValue(e.TargetId, out Piece swapped))
                    {
                        // When the caster's last recipe is a teleport or swap archetype and the
                        // newer system still works, that cast's effect is assumed to cover the
                        // jump, so the two fallback rings are skipped.
                        bool viaSpell = !_vfxFailed
                            && _lastRecipe.TryGetValue(e.ActorId, out SpellVfxRecipe swapRecipe)
                            && (swapRecipe.Archetype == SpellVfxArchetype.Teleport
                                || swapRecipe.Archetype == SpellVfxArchetype.Swap);
                        Vector3 standAt = GridMath.CellToWorld(e.CellX, e.CellY);
                        if (!viaSpell)
                            CombatVfx.Ring(_fxRoot, swapped.Root.transform.position, ElementPalette.LightColor);
                        // Swaps are instant: the queued walk is dropped and the piece jumps to the
                        // new cell.
                        swapped.Waypoints.Clear();
                        swapped.Root.transform.position = standAt;
                        if (!viaSpell)
                            CombatVfx.Ring(_fxRoot, standAt, ElementPalette.LightColor);
                    }
                    break;

                case FightEventKind.GlyphCast:
                case FightEventKind.GlyphExpired:
                    RefreshGlyphs();
                    break;

                // A glyph going off on a fighter uses the recipe of whoever laid it; the fire ring
                // is played only when there is no such recipe or the newer system fails.
                case FightEventKind.GlyphTriggered:
                    if (_pieces.TryGetValue(e.TargetId, out Piece trapped))
                    {
                        Vector3 standAt = trapped.Root.transform.position;
                        if (_lastRecipe.TryGetValue(e.ActorId, out SpellVfxRecipe laid)
                            && TryNewVfx(() => SpellVfxDirector.Triggered(_fxRoot, laid, standAt)))
                            break;
                        CombatVfx.Ring(_fxRoot, standAt, ElementPalette.FireColor);
                    }
                    break;

                // The fighter must already be in the view; AddPiece ignores an id that already has
                // a piece.
                case FightEventKind.Summoned:
                    if (e.Fighter != null && _view.TryGet(e.Fighter.FighterId, out FighterView newcomer)
                        && newcomer.Alive)
                        AddPiece(newcomer);
                    break;

                case FightEventKind.SpellCast:
                    if (!_pieces.TryGetValue(e.ActorId, out Piece caster))
                        break;
                    // Records the element before anything else so later damage from this caster
                    // can be coloured even if the cast effect fails.
                    SpellFxEntry fx = SpellFxCatalog.Get(e.SpellId, caster.Monster);
                    _lastElement[e.ActorId] = fx.element;
                    Vector3 origin = caster.Root.transform.position;
                    Vector3 aim = GridMath.CellToWorld(e.CellX, e.CellY);

                    // Le lanceur se tourne vers la case visée.
                    FaceTowards(caster, aim);
                    if (caster.Actor != null)
                        caster.Actor.Play(SpellFxCatalog.AnimOf(fx));

                    Color glow = ElementPalette.ColorOf(fx.element);
                    // A recipe listed for the spell wins; otherwise one is built from the element
                    // and whether the spell is ranged.
                    SpellVfxRecipe recipe = SpellVfxCatalog.Find(e.SpellId)
                        ?? SpellVfxRecipe.FromElement(fx.element, fx.ranged);
                    _lastRecipe[e.ActorId] = recipe;
                    float flightDuration = 0f;
                    // The lambda writes flightDuration through the closure, so it holds the time
                    // the cast effect needs to reach the aim.
                    if (TryNewVfx(() => flightDuration = SpellVfxDirector.Cast(
                            _fxRoot, recipe, origin, caster.Height, aim,
                            GridMath.WorldToCell(origin),
                            new GridPoint(e.CellX, e.CellY))))
                    {
                        // For example, a cast at Time.time 10.5 with a 0.4 s flight stores 10.9;
                        // the next hit from this caster waits until then.
                        _effectArrival[e.ActorId] = Time.time + flightDuration;
                        break;
                    }
                    // Fallback path: a ranged spell aimed at least 0.1 m away fires a bolt from
                    // 60% of the caster's height to 0.6 m above the cell, a spell on the caster's
                    // own spot plays a ring, and a melee spell at a distance shows nothing.
                    if (fx.ranged && (aim - origin).sqrMagnitude > 0.01f)
                    {
                        float height = caster.Height * 0.6f;
                        CombatVfx.Bolt(_fxRoot,
                            origin + new Vector3(0f, height, 0f),
                            aim + new Vector3(0f, 0.6f, 0f),
                            glow);
                    }
                    else if ((aim - origin).sqrMagnitude <= 0.01f)
                    {
                        CombatVfx.Ring(_fxRoot, origin, glow);
                    }
                    break;

                case FightEventKind.ElementalDamage:
                    if (!_pieces.TryGetValue(e.TargetId, out Piece hit))
                        break;
                    if (hit.Actor != null)
                        hit.Actor.Play(ActorAnim.Hit);
                    // Evaded and reflected hits still reach the director, which receives them as
                    // flags.
                    bool untouched = (e.Flags & FightEventFlags.Evaded) != 0;
                    bool reflected = (e.Flags & FightEventFlags.Reflected) != 0;

                    // Le coup porte aux couleurs de l'élément du sort.
                    bool reaction = (e.Flags & FightEventFlags.Reaction) != 0;
                    bool poison = (e.Flags & FightEventFlags.Poison) != 0;
                    // Poison always shows as "feu", and reactions as "neutre"; any other hit takes
                    // the caster's last element, or "neutre" when the attacker has cast nothing
                    // yet.
                    string element;
                    if (poison)
                        element = "feu";
                    else if (!reaction && _lastElement.TryGetValue(e.ActorId, out string known))
                        element = known;
                    else
                        element = "neutre";
                    Vector3 hitAt = hit.Root.transform.position
                        + new Vector3(0f, hit.Height * 0.55f, 0f);
                    bool critical = (e.Flags & FightEventFlags.Critical) != 0;
                    // Poison et réaction n'ont pas de cast propre ; un coup
                    // d'arme non plus (pas d'entrée _lastRecipe de l'auteur).
                    bool fromSpell = !poison && !reaction
                        && _lastRecipe.ContainsKey(e.ActorId);
                    // A hit counts as from a spell only when the attacker has a recorded recipe
                    // and the flags are neither poison nor reaction; otherwise a non-ranged recipe
                    // is built from the element chosen above.
                    SpellVfxRecipe struck = fromSpell
                        ? _lastRecipe[e.ActorId]
                        : SpellVfxRecipe.FromElement(element, false);
                    // L'impact attend l'arrivée physique de l'effet lancé.
                    float wait = fromSpell && _effectArrival.TryGetValue(e.ActorId, out float arrival)
                        ? Mathf.Clamp(arrival - Time.time, 0f, 0.6f)
                        : 0f;
                    // The wait above is the time left until the cast effect lands, clamped to
                    // between 0 and 0.6 s: with arrival at 10.9 and now 10.5 it is 0.4, with
                    // arrival at 11.5 it is 0.6, and an arrival already passed gives 0.
                    _pieces.TryGetValue(e.ActorId, out Piece strikerPiece);
                    ActorAnimator strikerActor = strikerPiece != null ? strikerPiece.Actor : null;
                    // If scheduling the delayed hit fails, an immediate burst in the element
                    // colour replaces it.
                    if (!TryNewVfx(() => VfxRunner.After(wait, () =>
                    {
                        // Unity's overloaded equality makes a destroyed GameObject compare equal
                        // to null, so a piece removed by Died during the wait is skipped.
                        if (hit.Root == null) // le pion a disparu entre-temps
                            return;
                        SpellVfxDirector.Hit(_fxRoot, struck, hitAt, critical,
                            untouched, reflected, hit.Root.transform);
                        // Poison et réaction sont des dégâts qu'on n'a pas
                        // portés : ils n'appuient pas le coup du lanceur.
                        if (fromSpell && !untouched)
                        {
                            // Hit-stop and shake are scaled by the recipe's weight and the
                            // critical flag; evaded hits, poison and reactions get neither.
                            GameFeel.HitStop(hit.Actor, strikerActor,
                                GameFeel.HitStopSeconds(struck.weight, critical));
                            // Zone and ultimate archetypes still get hit-stop but no camera shake.
                            if (struck.Archetype != SpellVfxArchetype.Zone
                                && struck.Archetype != SpellVfxArchetype.Ultimate)
                            {
                                GameFeel.Shake(
                                    GameFeel.ShakeAmplitude(struck.weight, critical), 0.25f);
                            }
                        }
                    })))
                        CombatVfx.Burst(_fxRoot, hitAt, ElementPalette.ColorOf(element));

                    // Les réponses posées sur le subi attendent leur coup ;
                    // un coup esquivé n'en a pas.
                    if (!untouched && (e.Value > 0 || e.Value2 > 0))
                        PlayReactions(e.TargetId, hit, e.ActorId, wait);
                    break;

                case FightEventKind.Heal:
                    if (_pieces.TryGetValue(e.TargetId, out Piece healed))
                    {
                        // Heals use the healer's last cast recipe, or a recipe built from the
                        // "soin" element; CombatVfx.Rise is the fallback.
                        SpellVfxRecipe healing = _lastRecipe.TryGetValue(e.ActorId, out SpellVfxRecipe castRecipe)
                            ? castRecipe : SpellVfxRecipe.FromElement("soin", false);
                        Vector3 healAt = healed.Root.transform.position;
                        float healHeight = healed.Height;
                        // Position and height are copied before the lambda so the fallback uses
                        // the same values.
                        if (!TryNewVfx(() => SpellVfxDirector.Healed(_fxRoot, healing, healAt,
                                healHeight, healed.Root.transform)))
                            CombatVfx.Rise(_fxRoot, healAt, healHeight, ElementPalette.HealColor);
                    }
                    break;

                case FightEventKind.StatusApplied:
                    if (_pieces.TryGetValue(e.TargetId, out Piece affected))
                    {
                        // The status kind travels in e.Value. A source recipe with a reaction is
                        // stored under a packed key: target 5 with kind 3 gives (5 << 8) | 3 =
                        // 1283, and shifting right by 8 gives back 5.
                        FightStatusKind kind = (FightStatusKind)e.Value;
                        Vector3 statusAt = affected.Root.transform.position;
                        float statusHeight = affected.Height;

                        // La posée : son type s'entretient jusqu'à la dissipation,
                        // pour que le coup qui la traverse y reconnaisse la sienne.
                        if (_lastRecipe.TryGetValue(e.ActorId, out SpellVfxRecipe statusSource)
                            && SpellVfxDirector.HasReaction(statusSource))
                            _reactive[e.TargetId << 8 | ((int)kind & 255)] = statusSource;

                        // The shield rise plays only for protection statuses, and only when the
                        // caster has no recipe or the newer system fails; other statuses get no
                        // fallback.
                        if (!(_lastRecipe.TryGetValue(e.ActorId, out SpellVfxRecipe source)
                                && TryNewVfx(() => SpellVfxDirector.Status(_fxRoot, source,
                                    statusAt, statusHeight, kind, affected.Root.transform)))
                            && IsProtection(kind))
                            CombatVfx.Rise(_fxRoot, statusAt, statusHeight, ElementPalette.ShieldColor);
                    }
                    break;

                case FightEventKind.StatusEnd:
                    // Rebuilds the key the same way StatusApplied does, with the kind taken from
                    // e.Value masked to 8 bits.
                    _reactive.Remove(e.TargetId << 8 | (e.Value & 255));
                    break;

                case FightEventKind.ZoneCreate:
                    // New zones always show a fire-coloured ring at their cell, whichever system
                    // is active.
                    CombatVfx.Ring(_fxRoot, GridMath.CellToWorld(e.CellX, e.CellY),
                        ElementPalette.FireColor);
                    break;

                case FightEventKind.Died:
                    if (_pieces.TryGetValue(e.TargetId, out Piece gone))
                    {
                        // The id is removed first so that Update, the active ring and later events
                        // no longer find the dying piece.
                        _pieces.Remove(e.TargetId);
                        ClearReactions(e.TargetId);
                        if (gone.Actor != null)
                        {
                            gone.Actor.Play(ActorAnim.Die);
                            // The root is kept for 0.9 s so the death animation can play; a piece
                            // without an animator vanishes at once.
                            Destroy(gone.Root, 0.9f);
                        }
                        else
                        {
                            Destroy(gone.Root);
                        }
                    }
                    break;
            }
        }

        /// Victoire : les combattants du joueur célèbrent le dénouement.
        public void Celebrate()
        {
            // Only pieces not flagged Monster celebrate, which means player characters and not
            // ally summons; SetMoving(false) stops the walk cycle first.
            foreach (Piece piece in _pieces.Values)
            {
                if (!piece.Monster && piece.Actor != null)
                {
                    piece.Actor.SetMoving(false);
                    piece.Actor.Play(ActorAnim.Victory);
                }
            }
        }

        /// Retire les réponses d'un combattant qui quitte la lutte.
        void ClearReactions(int fighterId)
        {
            // Keys are collected first because a Dictionary cannot be changed while its keys are
            // being enumerated.
            var stale = new List<int>();
            foreach (int key in _reactive.Keys)
            {
                if (key >> 8 == fighterId)
                    stale.Add(key);
            }
            foreach (int key in stale)
                _reactive.Remove(key);
        }

        /// Les réponses posées sur le subi jouent vers l'attaquant, après l'arrivée.
        void PlayReactions(int fighterId, Piece holder, int attackerId, float wait)
        {
            // Skipped quickly when no reactive status exists anywhere on the board.
            if (_reactive.Count == 0)
                return;
            // The attacker's position is read now, at hit time; if the attacker has no piece, the
            // reaction aims at the holder's own feet.
            Vector3 attackerFeet = _pieces.TryGetValue(attackerId, out Piece attacker)
                && attacker.Root != null
                    ? attacker.Root.transform.position
                    : holder.Root.transform.position;
            foreach (KeyValuePair<int, SpellVfxRecipe> posted in _reactive)
            {
                // Only entries whose upper bits match this fighter belong to the holder.
                if (posted.Key >> 8 != fighterId)
                    continue;
                SpellVfxRecipe recipe = posted.Value;
                // Each matching status schedules its own React call after the same wait as the
                // hit; the holder's position is read when the call runs.
                TryNewVfx(() => VfxRunner.After(wait, () =>
                {
                    if (holder.Root != null)
                        SpellVfxDirector.React(_fxRoot, recipe,
                            holder.Root.transform.position, holder.Height, attackerFeet);
                }));
            }
        }

        /// true si l'effet a bien tourné ; au premier échec, l'ancien
        /// système prend le relais pour le reste de la session.
        bool TryNewVfx(System.Action play)
        {
            // Once set, the flag makes every later call report failure without running the action,
            // so callers go straight to their fallback.
            if (_vfxFailed)
                return false;
            try
            {
                play();
                return true;
            }
            catch (System.Exception error)
            {
                // The first exception is logged, and the flag is never cleared in this class.
                _vfxFailed = true;
                Debug.LogError("[Effets] Le nouveau système d'effets a échoué, "
                    + "retour à l'ancien pour cette session : " + error);
                return false;
            }
        }

        /// <summary>
        /// The last clause relies on every status from AetheralVeil through SacredWard counting as
        /// protection in the enum's order.
        /// </summary>
        public static bool IsProtection(FightStatusKind status) =>
            status == FightStatusKind.SpellShield
            || status == FightStatusKind.WeaponShield
            || status == FightStatusKind.Invulnerable
            || status == FightStatusKind.AetheralWard
            || (status >= FightStatusKind.AetheralVeil && status <= FightStatusKind.SacredWard);

        /// Désigne la place active du combat.
        public void SetActiveFighter(int fighterId)
        {
            // Zero means no fighter; Update then hides the ring.
            _activeId = fighterId;
        }

        /// La position d'un combattant, juste au-dessus de sa tête : c'est là
        /// que s'accroche le panneau qui montre son état.
        public bool TryGetHead(int fighterId, out Vector3 world)
        {
            if (_pieces.TryGetValue(fighterId, out Piece piece))
            {
                // Hangs 0.25 m above the piece's full height; the method returns false for
                // fighters with no piece, including dead ones.
                world = piece.Root.transform.position + new Vector3(0f, piece.Height + 0.25f, 0f);
                return true;
            }
            world = default;
            return false;
        }

        /// Montre les cases d'une couche, dans sa couleur, en semi-transparent.
        public void ShowCells(BoardLayer layer, IReadOnlyList<GridPoint> cells, Color color)
        {
            // Lets layers be shown before any fight has begun.
            EnsureRoots();
            int index = (int)layer;
            List<GameObject> pool = _pools[index];
            Material material = _layerMaterials[index];
            material.color = color;
            // Null or empty cells show nothing and hide every quad already in the pool.
            int used = cells != null ? cells.Count : 0;

            // New quads are named after the layer and their pool index and share the layer's one
            // material, so the colour set above applies to all of them.
            while (pool.Count < used)
                pool.Add(CreateFlat(layer + " " + pool.Count, LayerSize[index], material));

            // La couche de zone règle la largeur de ses cases sur leur nombre.
            float zoneFill = layer == BoardLayer.Area
                ? CombatGridLook.ZoneFill(used) : 1f;
            // Only the Area layer scales its quads by a factor from CombatGridLook.ZoneFill on the
            // cell count; every other layer keeps its base size.
            float filledSize = LayerSize[index] * zoneFill;
            // Quad i shows cells[i] and the rest are switched off, so a shorter list never leaves
            // stale cells visible.
            for (int i = 0; i < pool.Count; i++)
            {
                bool show = i < used;
                pool[i].SetActive(show);
                if (!show)
                    continue;
                pool[i].transform.localScale = new Vector3(filledSize, filledSize, 1f);
                GridPoint cell = cells[i];
                // Each quad sits over the cell centre, lifted by its layer's height.
                pool[i].transform.position = GridMath.CellToWorld(cell.X, cell.Y)
                    + new Vector3(0f, LayerHeight[index], 0f);
            }
        }

        /// Retire les cases d'une couche.
        public void HideLayer(BoardLayer layer)
        {
            // The pool is null before EnsureRoots, as when Clear runs for the first time.
            List<GameObject> pool = _pools[(int)layer];
            if (pool == null)
                return;
            foreach (GameObject cell in pool)
                cell.SetActive(false);
        }

        void Update()
        {
            // Without a fight, pieces are not moved.
            if (_view == null)
                return;

            // Les combattants avancent case par case — chacun dans le sens où
            // iel bouge. Une à une : pas en diagonale au milieu d'une case.
            float step = MoveSpeed * Time.deltaTime;
            // With dt = 0.05 s the budget is 0.3 m: a waypoint 0.2 m away is reached and dequeued,
            // and the remaining 0.1 m goes toward the next one, so a fast frame can cross several
            // cells.
            foreach (Piece piece in _pieces.Values)
            {
                Transform body = piece.Root.transform;
                float remaining = step;
                while (piece.Waypoints.Count > 0 && remaining > 0f)
                {
                    Vector3 next = piece.Waypoints.Peek();
                    FaceTowards(piece, next);
                    float left = Vector3.Distance(body.position, next);
                    // Reaching or passing a waypoint snaps exactly onto it before its budget is
                    // spent further.
                    if (left <= remaining)
                    {
                        body.position = next;
                        remaining -= left;
                        piece.Waypoints.Dequeue();
                    }
                    else
                    {
                        body.position = Vector3.MoveTowards(body.position, next, remaining);
                        remaining = 0f;
                    }
                }

                // The walk animation runs exactly while waypoints remain.
                if (piece.Actor != null)
                    piece.Actor.SetMoving(piece.Waypoints.Count > 0);

                // Arrivé : on recolle sur la vraie case — le train d'ordres
                // (échanges, poussées) a pu finir dans le désordre.
                if (piece.Waypoints.Count == 0
                    && _view.TryGet(piece.FighterId, out FighterView fighter))
                {
                    // An idle piece more than 1 cm from its fighter's server cell is moved onto it
                    // directly.
                    Vector3 target =
                        GridMath.CellToWorld(fighter.Cell.X, fighter.Cell.Y);
                    if ((body.position - target).sqrMagnitude > 0.0001f)
                        body.position = target;
                }
            }

            // L'anneau du combattant dont c'est le tour revient toujours.
            if (_activeRing != null)
            {
                // The ring hides when no fighter is active or the active fighter has no piece, and
                // otherwise follows that piece just above the ground.
                bool show = _activeId != 0 && _pieces.TryGetValue(_activeId, out Piece active);
                _activeRing.SetActive(show);
                if (show)
                    _activeRing.transform.position = _pieces[_activeId].Root.transform.position
                        + new Vector3(0f, 0.012f, 0f);
            }
        }

        void SlideTo(int fighterId, GridPoint cell)
        {
            if (_pieces.TryGetValue(fighterId, out Piece piece))
            {
                // Discards any walk in progress, so a push or pull always ends on its own cell.
                piece.Waypoints.Clear();
                piece.Waypoints.Enqueue(GridMath.CellToWorld(cell.X, cell.Y));
            }
        }

        void AddPiece(FighterView fighter)
        {
            // Duplicate ids are ignored, so a Summoned event for an existing fighter adds nothing.
            if (_pieces.ContainsKey(fighter.Id))
                return;

            FightFighterInfo info = fighter.Info;
            // SizeHundredths 150 gives 1.5; 20 is raised to 0.5 and 400 is capped at 3.
            float size = Mathf.Clamp(info.SizeHundredths / 100f, 0.5f, 3f);

            // Allies are always blue, while enemies are coloured boss first, then summon, then
            // plain.
            Color color = fighter.Team == 0 ? AllyColor
                : info.IsBoss ? BossColor
                : info.IsSummon ? SummonColor
                : EnemyColor;
            // An ally summon is blue moved 40% toward white, about (0.58, 0.73, 0.97).
            if (fighter.Team == 0 && info.IsSummon)
                color = Color.Lerp(AllyColor, Color.white, 0.4f);

            var root = new GameObject("Combattant " + fighter.Id + " — " + fighter.Name);
            root.transform.SetParent(_pieceRoot, false);
            root.transform.position = GridMath.CellToWorld(fighter.Cell.X, fighter.Cell.Y);

            // Un buste sur un socle, à l'échelle du combattant.
            float bodyHeight = 0.7f * size;
            // Each piece gets its own material so its colour does not leak into other pieces.
            var material = new Material(_source) { color = color };
            _pieceMaterials.Add(material);
            // Unity's capsule is 2 units tall, so a Y scale of bodyHeight centred at bodyHeight
            // puts its base on the ground and its top at twice bodyHeight, which is why Height is
            // bodyHeight * 2.
            CreatePart(PrimitiveType.Capsule, "Corps", root.transform,
                new Vector3(0f, bodyHeight, 0f),
                new Vector3(0.6f * size, bodyHeight, 0.6f * size),
                material);

            // Le même socle que le jeu : l'ombre au pied, la couleur de
            // l'équipe au sol.
            float shadowRadius = Mathf.Clamp(ContactShadow.RadiusFor(info.SizeHundredths), 0.45f, 0.6f);
            // The shadow radius is kept between 0.45 and 0.6 whatever the size, and the team ring
            // is 5% wider than the shadow.
            ContactShadow.Shadow(root.transform, shadowRadius);
            ContactShadow.Ring(root.transform, shadowRadius * 1.05f,
                new Color(color.r, color.g, color.b, 0.85f));

            // Looked up by the "Corps" name given in CreatePart; the toon material is applied only
            // when it is available.
            Transform bodyRender = root.transform.Find("Corps");
            if (bodyRender != null && ToonMaterials.Available)
                ToonMaterials.Apply(bodyRender.GetComponent<Renderer>(), color);

            // Allié du joueur : ses vrais atours sur la même silhouette que
            // dans les lieux ; un monstre s'habille de son modèle.
            var socketHost = new GameObject("ModelSocket");
            socketHost.transform.SetParent(root.transform, false);
            ActorAnimator socketActor = null;
            bool attached;
            // Only allied fighters that are not summons and have a non-zero EntityId use the
            // character path with appearance; every other fighter uses the monster model for its
            // key.
            if (fighter.Team == 0 && !info.IsSummon && info.EntityId != 0)
            {
                // With no lookup installed, a default AppearanceInfo is passed.
                AppearanceInfo appearance = AppearanceLookup == null
                    ? new AppearanceInfo()
                    : AppearanceLookup(info.EntityId);
                attached = ArtCatalog.TryAttachCharacter(socketHost.transform,
                    ArtCatalog.ClassKey(info.Key), appearance, out socketActor);
            }
            else
            {
                attached = ArtCatalog.TryAttachModel(socketHost.transform,
                    ArtCatalog.MonsterKey(info.Key), out socketActor);
            }
            // If no model attaches, the capsule stays as the body and socketActor may be null, so
            // every Actor use elsewhere is null-checked.
            if (attached && bodyRender != null)
                bodyRender.gameObject.SetActive(false); // le modèle remplace le buste

            // Le camp adverse fait face à celui du joueur.
            if (fighter.Team != 0)
                root.transform.rotation = Quaternion.Euler(0f, 225f, 0f);

            // Registers the root with DecorFade.
            DecorFade.RegisterTarget(root.transform);

            // Monster is the exact negation of the character-path test above, so ally summons and
            // allies without an EntityId count as monsters.
            _pieces[fighter.Id] = new Piece
            {
                FighterId = fighter.Id,
                Root = root,
                Height = bodyHeight * 2f,
                Actor = socketActor,
                Monster = !(fighter.Team == 0 && !info.IsSummon && info.EntityId != 0)
            };
        }
        void EnsureRoots()
        {
            // A non-null _source marks that roots, pools and materials already exist; everything
            // below is created once per board.
            if (_source != null)
                return;
            // A temporary quad supplies Unity's default material, which every piece and layer
            // material copies.
            GameObject probe = GameObject.CreatePrimitive(PrimitiveType.Quad);
            _source = probe.GetComponent<Renderer>().sharedMaterial;
            Destroy(probe);

            _pieceRoot = new GameObject("Combat — pions").transform;
            _pieceRoot.SetParent(transform, false);
            _cellRoot = new GameObject("Combat — cases").transform;
            _cellRoot.SetParent(transform, false);
            _fxRoot = new GameObject("Combat — effets").transform;
            _fxRoot.SetParent(transform, false);

            // Every layer gets an empty pool and its own white material; ShowCells recolours the
            // material on each call.
            for (int layer = 0; layer < LayerCount; layer++)
            {
                _pools[layer] = new List<GameObject>();
                _layerMaterials[layer] = new Material(_source) { color = Color.white };
            }
            _ringMaterial = new Material(_source) { color = HoverColor };

            // A flattened cylinder, 0.98 wide and 0.008 tall, used as the active-fighter ring.
            _activeRing = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            _activeRing.name = "Combattant actif";
            _activeRing.transform.SetParent(_pieceRoot, false);
            _activeRing.transform.localScale = new Vector3(0.98f, 0.008f, 0.98f);
            RemoveCollider(_activeRing);
            _activeRing.GetComponent<Renderer>().sharedMaterial = _ringMaterial;
            _activeRing.SetActive(false);
        }

        GameObject CreateFlat(string name, float size, Material material)
        {
            GameObject cell = GameObject.CreatePrimitive(PrimitiveType.Quad);
            cell.name = name;
            cell.transform.SetParent(_cellRoot, false);
            // A 90 degree turn about X lays the quad flat with its face pointing up.
            cell.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
            cell.transform.localScale = new Vector3(size, size, 1f);
            RemoveCollider(cell);
            cell.GetComponent<Renderer>().sharedMaterial = material;
            return cell;
        }
        static void CreatePart(PrimitiveType type, string name, Transform parent,
            Vector3 localPosition, Vector3 localScale, Material material)
        {
            GameObject part = GameObject.CreatePrimitive(type);
            part.name = name;
            part.transform.SetParent(parent, false);
            part.transform.localPosition = localPosition;
            part.transform.localScale = localScale;
            RemoveCollider(part);
            part.GetComponent<Renderer>().sharedMaterial = material;
        }

        static void RemoveCollider(GameObject target)
        {
            // Only the renderer is needed on these visuals; Destroy removes the collider at the
            // end of the frame.
            Collider collider = target.GetComponent<Collider>();
            if (collider != null)
                Destroy(collider);
        }
        /// <summary>
        /// Per-fighter render state; Height is the full body height used to place effects and the
        /// head anchor.
        /// </summary>
        sealed class Piece
        {
            public int FighterId;
            public GameObject Root;
            public float Height;
            public ActorAnimator Actor;
            public bool Monster;
            /// <summary>
            /// World-space cell centres still to walk, consumed front first by Update.
            /// </summary>
            public readonly Queue<Vector3> Waypoints = new Queue<Vector3>();
        }
    }
}
