/*
 * Drives the client side of a grid fight inside the zone. It listens to the session's fight
 * messages, keeps a FightView in step with the server's event batches, highlights the cells the
 * player may act on, and sends placement, move, cast, ready, end-turn and forfeit requests back
 * through the session. Every applied event sets _dirty, so Update rebuilds the highlighted zone
 * before it reads the pointer, and LateUpdate then refreshes the panels (banner, timer, turn
 * order, journal, bottom bar, name tags and floating numbers). The view, the selected spell and
 * the current Mode are shared state that CloseBoard resets together. A finished fight stays on the
 * board for a short delay, and only after that delay does the result panel appear.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Peltedex.Client.Core;
using Peltedex.Client.Gameplay.Art;
using Peltedex.Client.Gameplay.ViewModels;
using Peltedex.Client.UI;
using MMO.Shared.Combat;
using MMO.Shared.Protocol;
using MMO.Shared.World;
using UnityEngine;
using UnityEngine.UIElements;

namespace Peltedex.Client.Gameplay
{
    /// <summary>
    /// Pilote complet du combat dans la zone : placement, tours, déplacement, sorts, événements.
    /// Le serveur est toujours l'arbitre : ici on interroge ses propres calculs (FightGeometry)
    /// pour *montrer* ce qui est permis, et on envoie les ordres (FightRequestKind).
    /// </summary>
    public sealed class CombatHud : MonoBehaviour
    {
        /// <summary>
        /// Seconds between the end of the fight and the CloseBoard call in Update. During this
        /// delay the board stays up with its highlights removed, and the result panel waits,
        /// because LateUpdate only shows it once _view is null.
        /// </summary>
        private const float CloseDelaySeconds = 1.2f;
        /// <summary>
        /// Lifetime of a damage or heal number. RefreshFloaters drops a floater once its age passes
        /// this value, and fades it out over the last 0.35 s before that.
        /// </summary>
        private const float FloaterSeconds = 1.3f;

        /// <summary>Deuxième clic sur « Abandonner » dans ce délai pour confirmer (pas de dialogue).</summary>
        private const float ForfeitConfirmSeconds = 3f;
        /// <summary>
        /// Journal cap: Log drops the oldest line as soon as an 81st is added, so the list never
        /// holds more than 80 entries.
        /// </summary>
        private const int MaxLogLines = 80;
        /// <summary>
        /// Upper bound on the AP and MP pips drawn in each row. Higher values still appear in the
        /// text labels beside the pips.
        /// </summary>
        private const int MaxPips = 12;
        private const float SpellIconSize = 38f;

        /// <summary>Durée d'affichage de la bannière d'annonce (« à toi », mécaniques).</summary>
        private const float CalloutSeconds = 1.6f;

        /// <summary>L'ordre d'initiative ne montre que les dix premiers combattants.</summary>
        private const int MaxOrderShown = 10;

        /// <summary>
        /// Bit masks tested against FightEvent.Flags for ElementalDamage events. Several can be set
        /// at once, but the journal suffix keeps only one of them, checked in the order burn,
        /// reflected, critical, invulnerable.
        /// </summary>
        private const int CriticalFlag = 1;
        private const int InvulnerableFlag = 2;
        private const int ReflectedFlag = 8;
        private const int BurnFlag = 16;

        /// <summary>
        /// Journal text. RefreshLog redraws the whole list, and only when _logDirty is set.
        /// </summary>
        private readonly List<string> _log = new List<string>();
        /// <summary>
        /// Cells allowed in the current Mode. _zoneSet holds the same cells so hover and click can
        /// look them up quickly, and RebuildZone always refills both lists together.
        /// </summary>
        private readonly List<GridPoint> _zone = new List<GridPoint>();
        private readonly HashSet<GridPoint> _zoneSet = new HashSet<GridPoint>();
        /// <summary>
        /// Reused scratch lists, so hover refreshes don't allocate. _path receives the found route,
        /// _area the spell's area, and _single the one hovered cell handed to ShowCells.
        /// </summary>
        private readonly List<GridPoint> _path = new List<GridPoint>();
        private readonly List<GridPoint> _area = new List<GridPoint>();
        private readonly List<GridPoint> _single = new List<GridPoint>(1);
        /// <summary>
        /// Floating numbers waiting to be drawn. Each one is anchored to the world point where it
        /// was created.
        /// </summary>
        private readonly List<Floater> _floaters = new List<Floater>();
        /// <summary>
        /// Pool of name-tag widgets. TagAt grows it on demand, and this class only hides surplus
        /// entries; it never removes them.
        /// </summary>
        private readonly List<FighterTag> _tags = new List<FighterTag>();
        /// <summary>
        /// Cooldowns tracked locally from the player's own casts and own turn starts.
        /// </summary>
        private readonly SpellCooldowns _cooldowns = new SpellCooldowns();

        private string _hoverInfo = string.Empty;
        /// <summary>
        /// Last toast text. It stays visible until _toastUntil passes.
        /// </summary>
        private string _toast = string.Empty;

        private ZoneSessionController _session;
        private WorldView _worldView;
        private MonsterGroupsView _monsters;
        private WorldHud _hud;
        private Func<long> _serverNowMs;
        private CombatBoard _board;
        private Camera _camera;

        private FightView _view;
        private FightEnded _result;
        private FightSpellInfo _selected;
        /// <summary>
        /// Decides how hover and click read a cell. RebuildZone sets it, and CloseBoard resets it
        /// to None.
        /// </summary>
        private Mode _mode;
        /// <summary>
        /// Raised by applied events and by Select. While the fight runs, Update answers it with
        /// RebuildZone; once the fight has ended, it only clears the highlights.
        /// </summary>
        private bool _dirty;
        private GridPoint? _hover;
        /// <summary>
        /// Forces RefreshHover to run even when the pointer stays on the same cell, because after a
        /// zone rebuild the same cell may have a different verdict.
        /// </summary>
        private bool _hoverDirty;
        private float _closeAt;
        /// <summary>
        /// Unscaled time until which a second click on the forfeit button confirms it. Zero means
        /// the button is not armed.
        /// </summary>
        private float _forfeitArmedUntil;
        private float _toastUntil;
        private bool _logDirty;
        /// <summary>
        /// Pip counts for the bottom bar. They start from the fighter's info, are reset at each own
        /// TurnStarted, and can only grow in RefreshBottom between two own turns.
        /// </summary>
        private int _apMax;
        private int _mpMax;
        /// <summary>
        /// Full length of the placement phase, used as the timer's denominator. OnStarted keeps it
        /// at 1000 ms or more.
        /// </summary>
        private long _placementTotalMs;
        /// <summary>
        /// Time at which the callout banner hides. Zero means no banner is pending.
        /// </summary>
        private float _calloutUntil;
        /// <summary>
        /// Static, so the controls reminder is logged only in the first fight handled while the
        /// type is loaded, not once per component.
        /// </summary>
        private static bool _controlsLogged;

        public bool IsActive => _view != null;
        /// <summary>
        /// Stays true after the board closes, as long as a result is waiting to be dismissed.
        /// </summary>
        public bool IsVisible => _view != null || _result != null;
        public bool IsPlacing => _view != null && _view.Phase == FightPhase.Placement;
        public bool IsMyTurn => _view != null && _view.IsMyTurn;

        /// <summary>
        /// Must run before the first frame uses the UI. hud is not null-checked here, but BindUi
        /// reads _hud.Root, so it has to be supplied; worldView and monsters may be null and are
        /// checked wherever they are used.
        /// </summary>
        public void Initialize(ZoneSessionController session, WorldView worldView, MonsterGroupsView monsters,
            WorldHud hud, Func<long> serverNowMs)
        {
            _session = session ?? throw new ArgumentNullException(nameof(session));
            _worldView = worldView;
            _monsters = monsters;
            _hud = hud;
            _serverNowMs = serverNowMs ?? throw new ArgumentNullException(nameof(serverNowMs));
            // The board is added as a component on this same GameObject, and it draws every cell
            // layer and fighter head this HUD asks for.
            _board = gameObject.AddComponent<CombatBoard>();
            BindUi();

            // These six handlers are removed again in OnDestroy.
            session.FightStarted += OnStarted;
            session.FightEventsReceived += OnEvents;
            session.FightRefused += OnRefused;
            session.FightFinished += OnEnded;
            session.WorldJoined += OnWorldJoined;
            session.MapSwitched += OnMapSwitched;
        }

        private void OnDestroy()
        {
            // Abonnement statique (SpellBarOrder.Changed) : il doit se retirer avec ce
            // composant, sinon chaque instance détruite laisse un receveur de plus. Retirer un
            // abonnement absent ne fait rien.
            SpellBarOrder.Changed -= OnSpellOrderChanged;

            // Initialize never ran, so there are no session handlers to remove.
            if (_session == null)
            {
                return;
            }
            _session.FightStarted -= OnStarted;
            _session.FightEventsReceived -= OnEvents;
            _session.FightRefused -= OnRefused;
            _session.FightFinished -= OnEnded;
            _session.WorldJoined -= OnWorldJoined;
            _session.MapSwitched -= OnMapSwitched;
        }

        // ------------------------------------------------------------------ réseau

        private void OnStarted(FightStarted started)
        {
            // CloseBoard first detaches the previous view's EventApplied handler, so late events
            // from an earlier fight cannot reach the new one.
            CloseBoard();
            _view = new FightView(started);
            _view.EventApplied += OnEventApplied;
            _result = null;
            _selected = null;
            _forfeitArmedUntil = 0f;
            _hud.Windows.CloseAll();
            _hud.HideTooltip();
            _log.Clear();
            _floaters.Clear();
            _cooldowns.Clear();
            var self = _view.Self;
            // Without a player fighter, both pip counts start at zero.
            _apMax = self != null ? self.Info.ActionPoints : 0;
            _mpMax = self != null ? self.Info.MovementPoints : 0;
            // Example: placement ends 30 000 ms after the server's current time, so the total is
            // 30 000. If the deadline has already passed, the 1000 ms floor keeps RefreshTimer
            // from dividing by zero or by a negative number.
            _placementTotalMs = Math.Max(1000L, _view.PlacementEndsAtMs - _serverNowMs());
            _calloutUntil = 0f;
            Log("Combat engagé. Choisis ta case de départ (cases bleues), puis « Prêt ».");
            // Logs the challenge introduction right after the opening journal line, and before the
            // monster notes.
            ShowChallenges(started.Challenges);
            LogMonsterNotes(started.Fighters);
            if (!_controlsLogged)
            {
                _controlsLogged = true;
                Log("Rappel : case verte = se déplacer (1 PM par case, pas de diagonale).");
                Log("Sort : touche 1 à 0 (Maj pour la 2e rangée) ou bouton, puis une case bleue. Clic droit ou Échap : annuler. Espace : fin de tour.");
            }
            _board.Begin(_view);
            if (_worldView != null)
            {
                // Combat mode on the world view and hidden monster groups are both undone in
                // CloseBoard.
                _worldView.SetCombatMode(true);
            }
            if (_monsters != null)
            {
                _monsters.Hidden = true;
            }
            _dirty = true;
        }

        private void OnEvents(FightEvents batch)
        {
            // Batches for another fight id, or batches arriving when no fight is shown, are
            // dropped.
            if (_view != null && batch.FightId == _view.FightId)
            {
                _view.Apply(batch);
            }
        }

        private void OnEnded(FightEnded ended)
        {
            // The result is kept even when no view exists, so LateUpdate can still show the result
            // panel.
            _result = ended;
            _selected = null;
            if (_view == null)
            {
                return;
            }
            _view.End(ended);
            if (ended.Victory && _board != null)
            {
                _board.Celebrate();
            }
            Log(ended.Victory ? "Victoire !" : "Défaite…");
            ResolveChallenges(ended.Challenges);
            // Starts the countdown that Update checks once the view reports Ended.
            _closeAt = Time.unscaledTime + CloseDelaySeconds;
            _dirty = true;
        }

        private void OnRefused(FightRejected rejected)
        {
            // A refusal only produces a toast; the selection and the zone are left as they are.
            Toast("Refusé : " + CombatText.Describe(rejected.Reason) + ".");
        }

        private void OnWorldJoined(WorldEntered entered)
        {
            // Joining a world or switching maps tears the board down straight away, without the
            // end-of-fight delay.
            CloseBoard();
        }

        private void OnMapSwitched(MapChanged changed)
        {
            CloseBoard();
        }

        private void OnEventApplied(FightEvent e)
        {
            // Resolves a fighter id to its name, or to "?" when the view doesn't know that id.
            string Name(int id)
            {
                return _view.TryGet(id, out var fighter) ? fighter.Name : "?";
            }

            // Every applied event, including the purely cosmetic ones, marks the zone dirty, so
            // RebuildZone runs on the next Update.
            _dirty = true;
            _board.OnEvent(e);
            switch (e.Kind)
            {
                case FightEventKind.FightBegan:
                    Log("Le combat commence !");
                    break;
                case FightEventKind.TurnStarted:
                    // For TurnStarted events, Value is the AP, Value2 the MP and Value3 the turn
                    // number.
                    Log(e.ActorId == _view.YourFighterId
                        ? $"— Tour {e.Value3} : à toi ({e.Value} PA, {e.Value2} PM)."
                        : $"— Tour {e.Value3} : {Name(e.ActorId)}.");
                    if (e.ActorId == _view.YourFighterId)
                    {
                        // Cooldowns count down only when the player's own turn starts.
                        _cooldowns.OnOwnTurnStarted();
                        _apMax = e.Value;
                        _mpMax = e.Value2;
                        // Bannière bien visible : une ligne de journal se perd parmi les
                        // autres annonces.
                        ShowCallout("À toi de jouer !");
                    }
                    break;
                case FightEventKind.Moved:
                    Log($"{Name(e.ActorId)} se déplace de {e.Value} case{(e.Value > 1 ? "s" : string.Empty)}.");
                    break;
                case FightEventKind.SpellCast:
                {
                    // The spell is resolved only for the player's own casts. For anyone else it
                    // stays null: the journal says "attaque" and OnCast receives null.
                    var spell = e.ActorId == _view.YourFighterId ? _view.FindSpell(e.SpellId) : null;
                    _cooldowns.OnCast(spell);
                    Log(spell != null ? "Tu lances " + spell.Name + "." : Name(e.ActorId) + " attaque.");
                    break;
                }
                case FightEventKind.ElementalDamage:
                {
                    // Burn takes priority in the suffix. The floater is handled separately: with
                    // Flags holding both BurnFlag and CriticalFlag, the journal line ends in "
                    // (Chaleur)" while the floater reads "Brûlure −N !" in the critical style.
                    bool burn = ((int)e.Flags & BurnFlag) != 0;
                    string suffix = burn ? " (Chaleur)"
                        : ((int)e.Flags & ReflectedFlag) != 0 ? " (renvoyés)"
                        : ((int)e.Flags & CriticalFlag) != 0 ? " (critique)"
                        : ((int)e.Flags & InvulnerableFlag) != 0 ? " (invulnérable)" : string.Empty;
                    // Value2 is the absorbed amount, and it is shown only when it is positive.
                    Log($"{Name(e.TargetId)} perd {e.Value} PV{(e.Value2 > 0 ? $" ({e.Value2} absorbés)" : string.Empty)}{suffix}.");
                    bool crit = ((int)e.Flags & CriticalFlag) != 0;
                    Float(e.TargetId, (burn ? "Brûlure −" : "−") + e.Value.ToString(CultureInfo.InvariantCulture) + (crit ? " !" : string.Empty),
                        crit ? FloaterKind.Critical : FloaterKind.Damage);
                    break;
                }
                case FightEventKind.Heal:
                    Log($"{Name(e.TargetId)} récupère {e.Value} PV.");
                    Float(e.TargetId, "+" + e.Value.ToString(CultureInfo.InvariantCulture), FloaterKind.Heal);
                    break;
                case FightEventKind.StatusApplied:
                    // Value is narrowed to a byte before it is read as a FightStatusKind. Value2
                    // goes to the description unchanged.
                    Log(Name(e.TargetId) + " : " + CombatText.DescribeStatus((FightStatusKind)(byte)e.Value, e.Value2) + ".");
                    break;
                case FightEventKind.Pushed:
                    Log($"{Name(e.TargetId)} est déplacé de {e.Value} case{(e.Value > 1 ? "s" : string.Empty)}.");
                    break;
                case FightEventKind.TacledMovement:
                    Log($"{Name(e.TargetId)} a maintenant {e.Value} PM.");
                    break;
                case FightEventKind.Died:
                    Log(Name(e.TargetId) + " est vaincu.");
                    break;
                case FightEventKind.SpellModified:
                    Log(Name(e.TargetId) + " change de phase !");
                    break;
                case FightEventKind.Summoned:
                    Log(Name(e.ActorId) + " invoque " + (e.Fighter != null ? e.Fighter.Name : "?") + ".");
                    break;
                case FightEventKind.BombPlaced:
                    Log($"Une bombe est posée (explosion dans {e.Value} tour{(e.Value > 1 ? "s" : string.Empty)}).");
                    break;
                case FightEventKind.BombExploded:
                    Log("Une bombe explose !");
                    break;
                case FightEventKind.Forfeit:
                    Log(Name(e.ActorId) + " abandonne.");
                    break;
                case FightEventKind.GlyphCast:
                    Log($"{Name(e.ActorId)} grave un sceau ({CombatText.Turns(e.Value2)}).");
                    break;
                case FightEventKind.GlyphTriggered:
                    Log("Le sceau de " + Name(e.ActorId) + " agit sur " + Name(e.TargetId) + ".");
                    break;
                case FightEventKind.GlyphExpired:
                    Log("Un sceau s'efface.");
                    break;
                case FightEventKind.ChallengeFailed:
                    // Value is the challenge's index; MarkChallengeFailed checks that it is in
                    // range.
                    MarkChallengeFailed(e.Value);
                    break;
                case FightEventKind.MechanicTriggered:
                {
                    // La bannière nomme la mécanique qui vient de se déclencher.
                    var mechanics = _view.TryGet(e.ActorId, out var actor) ? actor.Info.Mechanics : null;
                    var mechanic = mechanics != null && e.Value >= 0 && e.Value < mechanics.Length
                        ? mechanics[e.Value] : null;
                    Log(CombatText.MechanicTriggered(Name(e.ActorId), mechanic));
                    ShowCallout(mechanic != null ? mechanic.Name + " !" : "Mécanique !");
                    break;
                }
                case FightEventKind.Pulled:
                    // The same id as actor and target means a teleport; otherwise the two fighters
                    // swap places.
                    Log(e.TargetId == e.ActorId ? Name(e.ActorId) + " se téléporte." : Name(e.TargetId) + " change de place avec " + Name(e.ActorId) + ".");
                    break;
            }
        }

        /// <summary>
        /// Présente au journal, à l'entrée en combat, l'archétype et les mécaniques de chaque
        /// adversaire.
        /// </summary>
        private void LogMonsterNotes(FightFighterInfo[] fighters)
        {
            // Nothing is logged without a fighter list.
            if (fighters == null)
            {
                return;
            }
            // Each archetype note appears once per fight, even when several fighters share it.
            // Mechanic notes, however, are logged for every fighter that carries them.
            var introduced = new HashSet<string>();
            foreach (var fighter in fighters)
            {
                if (fighter == null || fighter.Team == 0)
                {
                    // Team 0 is treated as the player's side here, as it is in the turn order and
                    // the name tags.
                    continue; // l'équipe du joueur ne se présente pas
                }
                if (!string.IsNullOrEmpty(fighter.Archetype) && introduced.Add(fighter.Archetype))
                {
                    var note = CombatText.ArchetypeNote(fighter.Name, fighter.Archetype);
                    if (!string.IsNullOrEmpty(note))
                    {
                        Log(note);
                    }
                }
                if (fighter.Mechanics != null)
                {
                    foreach (var mechanic in fighter.Mechanics)
                    {
                        Log(CombatText.MechanicNote(fighter.Name, mechanic));
                    }
                }
            }
        }

        // ------------------------------------------------------------- défis

        private FightChallengeInfo[] _challenges = Array.Empty<FightChallengeInfo>();
        /// <summary>
        /// Kept parallel to _challenges by index; MarkChallengeFailed and ResolveChallenges both
        /// rely on the two lists matching position for position.
        /// </summary>
        private readonly List<Label> _challengeLines = new List<Label>();

        private void ShowChallenges(FightChallengeInfo[] challenges)
        {
            // A null list becomes empty, so index checks elsewhere never meet null.
            _challenges = challenges ?? Array.Empty<FightChallengeInfo>();
            _challengesList.Clear();
            _challengeLines.Clear();
            foreach (var challenge in _challenges)
            {
                var line = new Label(CombatText.ChallengeLine(challenge));
                line.AddToClassList("challenge-line");
                // Challenges that the start message already marks as failed are drawn failed from
                // the outset.
                line.EnableInClassList("challenge-line--failed", challenge.Failed);
                line.pickingMode = PickingMode.Ignore;
                _challengesList.Add(line);
                _challengeLines.Add(line);
            }
            UiHelpers.SetVisible(_challengesBox, _challenges.Length > 0);
            if (_challenges.Length > 0)
            {
                Log(CombatText.ChallengeIntro(_challenges));
            }
        }

        private void MarkChallengeFailed(int index)
        {
            if (index < 0 || index >= _challenges.Length)
            {
                return;
            }
            // Marks the challenge failed in the array received with FightStarted, so ChallengeLine
            // redraws the line as failed.
            _challenges[index].Failed = true;
            _challengeLines[index].text = CombatText.ChallengeLine(_challenges[index]);
            _challengeLines[index].AddToClassList("challenge-line--failed");
            Log("Défi perdu : " + _challenges[index].Name + ".");
            Toast("Défi perdu : " + _challenges[index].Name);
        }

        /// <summary>Verdict affiché : les défis réussis se montrent tels qu'ils ont payé.</summary>
        private void ResolveChallenges(FightChallengeResult[] results)
        {
            if (results == null)
            {
                return;
            }
            // Results are matched to lines by position, and the loop stops at the shorter of the
            // two lists. Failed challenges keep their current text and only change style.
            for (var i = 0; i < results.Length && i < _challengeLines.Count; i++)
            {
                _challengeLines[i].EnableInClassList("challenge-line--done", results[i].Success);
                _challengeLines[i].EnableInClassList("challenge-line--failed", !results[i].Success);
                if (results[i].Success)
                {
                    _challengeLines[i].text = results[i].Name + " : réussi (+"
                        + results[i].XpBonusPercent.ToString(CultureInfo.InvariantCulture) + " % XP)";
                    Log("Défi réussi : " + results[i].Name + ".");
                }
            }
        }

        private void CloseBoard()
        {
            // Detaching before the view is dropped stops its EventApplied from reaching this
            // component afterwards.
            if (_view != null)
            {
                _view.EventApplied -= OnEventApplied;
                _view = null;
            }
            _selected = null;
            _mode = Mode.None;
            _hover = null;
            _hoverInfo = string.Empty;
            _floaters.Clear();
            // The cursor can be left as Attack or Move by RefreshHover, so it is reset here.
            GameCursor.Set(CursorKind.Default);
            if (_board != null)
            {
                _board.Clear();
            }
            if (_worldView != null)
            {
                _worldView.SetCombatMode(false);
            }
            if (_monsters != null)
            {
                _monsters.Hidden = false;
            }
        }

        // -------------------------------------------------------------- tour par tour

        private void Update()
        {
            if (_view == null)
            {
                return;
            }
            // While the ended view stays on screen, its highlights are hidden once, and then the
            // board waits for _closeAt.
            if (_view.Ended)
            {
                if (_dirty) // combat fini : on retire les cases et curseurs
                {
                    _dirty = false;
                    HideHighlights();
                }
                if (Time.unscaledTime >= _closeAt)
                {
                    CloseBoard();
                }
                return;
            }

            // The active fighter is pushed to the board on every frame, not only on TurnStarted.
            _board.SetActiveFighter(_view.ActiveFighterId);
            // Hotkeys run before the zone rebuild, so a spell chosen by key is highlighted in the
            // same frame.
            HandleHotkeys();
            if (_dirty)
            {
                _dirty = false;
                RebuildZone();
            }
            // Without pointer data the hovered cell becomes null, which clears the hover.
            var hasPointer = PointerInput.TryRead(out var screenPos, out var click, out var cancel);
            GridPoint? cell = hasPointer ? CellUnder(screenPos) : null;
            // Nullable.Equals treats two nulls as equal and compares the cell values otherwise.
            if (_hoverDirty || !Nullable.Equals(cell, _hover))
            {
                _hover = cell;
                _hoverDirty = false;
                RefreshHover();
            }
            // A right-click or cancel with a spell selected only deselects it; any click in the
            // same frame is ignored.
            if (cancel && _selected != null)
            {
                Select(null);
                return;
            }
            if (click && _hover != null)
            {
                ClickCell(_hover.Value);
            }
        }

        /// <summary>
        /// Raccourcis clavier, résolus sur les slots courants de la barre de sorts.
        /// </summary>
        private void HandleHotkeys()
        {
            FighterView self = _view.Self;
            if (self == null)
            {
                return;
            }
            // The cancel key always clears the selection, even when no spell is selected.
            if (PointerInput.CancelPressed())
            {
                Select(null);
            }
            // Confirm means Ready during placement, but only while the player is not yet ready;
            // otherwise it ends the turn, and only on the player's own turn.
            if (PointerInput.ConfirmPressed())
            {
                if (_view.Phase == FightPhase.Placement && !self.Ready)
                {
                    _session.RequestFight(FightRequestKind.Ready);
                }
                else if (_view.IsMyTurn)
                {
                    EndTurn();
                }
            }
            // Slot indices follow _slots, which RebuildSpellButtons fills in the bar's displayed
            // order, so a key always picks the button that shows its key label. Keys do nothing
            // outside the player's own turn.
            var slot = PointerInput.SpellSlotPressed();
            if (slot >= 0 && slot < _slots.Count && _view.IsMyTurn)
            {
                PickSpell(_slots[slot].Spell);
            }
        }

        private GridPoint? CellUnder(Vector2 screen)
        {
            var grid = Grid;
            var camera = WorldCamera;
            // A pointer over a UI panel picks no cell, so a click on a button never also acts on
            // the board.
            if (grid == null || camera == null || (_hud != null && _hud.IsPointerOverUi(screen)))
            {
                return null;
            }
            // The ray is cast against the horizontal plane at height zero, and the hit point is
            // converted to a grid cell.
            var ray = camera.ScreenPointToRay(screen);
            if (!new Plane(Vector3.up, Vector3.zero).Raycast(ray, out var distance))
            {
                return null;
            }
            var point = GridMath.WorldToCell(ray.GetPoint(distance));
            // Void cells count as no cell at all: they get no hover and take no click.
            return grid.GetCell(point.X, point.Y) == CellType.Void ? (GridPoint?)null : point;
        }

        private MapGrid Grid =>
            _worldView != null && _worldView.Map != null ? _worldView.Map.Grid : null;

        /// <summary>
        /// Caches the main camera, or else the first camera found. Unity's null check makes a
        /// destroyed camera count as null, so it is looked up again.
        /// </summary>
        private Camera WorldCamera
        {
            get
            {
                if (_camera == null)
                {
                    _camera = Camera.main != null ? Camera.main : Camera.allCamerasCount > 0 ? Camera.allCameras[0] : null;
                }
                return _camera;
            }
        }

        /// <summary>Une case occupée par un autre combattant ne se traverse pas à pied.</summary>
        private bool BlockedForSelf(GridPoint cell)
        {
            // The player's own cell never blocks them, whatever else may be recorded there.
            var occupant = _view.FighterAt(cell);
            return occupant != null && occupant.Id != _view.YourFighterId;
        }

        /// <summary>
        /// Calcule la zone d'action avec les mêmes calculs que le serveur (FightGeometry) :
        /// le serveur tranche, on ne fait que montrer ce qui est permis.
        /// </summary>
        private void RebuildZone()
        {
            // Mode falls back to None, and stays None in every branch that doesn't set it, which
            // disables cell clicks.
            _zone.Clear();
            _zoneSet.Clear();
            _mode = Mode.None;
            // The zone changes here, so the hover verdict has to be recomputed even if the pointer
            // didn't move.
            _hoverDirty = true;
            var grid = Grid;
            var self = _view.Self;
            // With no grid, or a missing or dead player fighter, all highlights are hidden and no
            // mode is active.
            if (grid == null || self == null || !self.Alive)
            {
                HideHighlights();
                return;
            }
            var moveColor = CombatBoard.MoveColor;
            if (_view.Phase == FightPhase.Placement)
            {
                // Après « Prêt », on reste sur sa case : un second choix ne se fait pas.
                if (!self.Ready)
                {
                    _mode = Mode.Placement;
                    moveColor = CombatBoard.PlacementColor;
                    // Placement offers the server's start cells, minus cells held by other
                    // fighters and minus the cell the player already stands on.
                    foreach (var cell in _view.PlacementCells)
                    {
                        if (!BlockedForSelf(cell) && cell != self.Cell)
                        {
                            _zone.Add(cell);
                        }
                    }
                }
            }
            else if (_view.IsMyTurn)
            {
                // A selected spell that can no longer be afforded is dropped, for example after
                // the AP it needs have been spent, and the zone falls back to movement.
                if (_selected != null && !_view.CanAffordSpell(_selected))
                {
                    _selected = null;
                }
                if (_selected != null)
                {
                    _mode = Mode.Spell;
                    moveColor = CombatBoard.RangeColor;
                    AddRangeCells(grid, self.Cell, _selected);
                }
                else
                {
                    _mode = Mode.Move;
                    if (self.MovementPoints > 0)
                    {
                        // The distances come back as a flat array over the whole grid. Only
                        // positive entries are kept, which excludes the start cell at distance 0.
                        var distances = FightGeometry.ReachableDistances(
                            grid, self.Cell, self.MovementPoints, BlockedForSelf);
                        for (var i = 0; i < distances.Length; i++)
                        {
                            if (distances[i] > 0)
                            {
                                // Index ligne par ligne : x = i % largeur, y = i / largeur.
                                _zone.Add(new GridPoint(i % grid.Width, i / grid.Width));
                            }
                        }
                    }
                }
            }
            else
            {
                // Outside the player's own turn, any selection is cleared and Mode stays None.
                _selected = null; // ce n'est pas notre tour
            }
            foreach (var cell in _zone)
            {
                _zoneSet.Add(cell);
            }
            // The Mark layer is redrawn on every rebuild, next to the zone.
            _board.ShowCells(BoardLayer.Zone, _zone, moveColor);
            _board.ShowCells(BoardLayer.Mark, _view.Marks, CombatBoard.MarkColor);
        }

        /// <summary>
        /// Scans the square of side 2 × MaxRange + 1 around the caster and keeps the cells that
        /// pass every test below. Example: with MinRange 1 and MaxRange 3 it checks 49 candidates,
        /// and the distance test already drops the caster's own cell.
        /// </summary>
        private void AddRangeCells(MapGrid grid, GridPoint origin, FightSpellInfo spell)
        {
            for (var dy = -spell.MaxRange; dy <= spell.MaxRange; dy++)
            {
                for (var dx = -spell.MaxRange; dx <= spell.MaxRange; dx++)
                {
                    var candidate = new GridPoint(origin.X + dx, origin.Y + dy);
                    // Out-of-bounds and Void cells are skipped before any distance or
                    // line-of-sight check.
                    if (!grid.InBounds(candidate.X, candidate.Y) || grid.GetCell(candidate.X, candidate.Y) == CellType.Void)
                    {
                        continue;
                    }
                    int distance = FightGeometry.Distance(origin, candidate);
                    if (distance < spell.MinRange || distance > spell.MaxRange)
                    {
                        continue;
                    }
                    // The distance > 0 guard lets the caster's own cell pass the line and sight
                    // tests when MinRange is 0.
                    if (spell.InLine && distance > 0 && !FightGeometry.InLine(origin, candidate))
                    {
                        continue;
                    }
                    if (spell.LineOfSight && distance > 0 && !FightGeometry.HasLineOfSight(grid, origin, candidate))
                    {
                        continue;
                    }
                    // Cell-targeted spells also need a walkable cell.
                    if (spell.Target == FightTargetKind.Cell && !grid.IsWalkable(candidate))
                    {
                        continue;
                    }
                    _zone.Add(candidate);
                }
            }
        }

        private void HideHighlights()
        {
            _board.HideLayer(BoardLayer.Zone);
            _board.HideLayer(BoardLayer.Area);
            _board.HideLayer(BoardLayer.Hover);
            _board.HideLayer(BoardLayer.Path);
            // Clears the hover text as well, so the stats label disappears in the next LateUpdate.
            _hoverInfo = string.Empty;
        }

        private void RefreshHover()
        {
            _hoverInfo = string.Empty;
            // The path and area layers are cleared on each refresh and redrawn only for an allowed
            // cell in the matching mode.
            _board.HideLayer(BoardLayer.Path);
            _board.HideLayer(BoardLayer.Area);
            var grid = Grid;
            var self = _view.Self;
            if (_hover == null || _mode == Mode.None || grid == null || self == null)
            {
                _board.HideLayer(BoardLayer.Hover);
                GameCursor.Set(CursorKind.Default);
                return;
            }
            var cell = _hover.Value;
            // A cell outside the zone still gets a hover square, drawn in the blocked colour, and
            // then stops here with no path or area.
            bool allowed = _zoneSet.Contains(cell);
            _single.Clear();
            _single.Add(cell);
            _board.ShowCells(BoardLayer.Hover, _single, allowed ? CombatBoard.HoverColor : CombatBoard.BlockedColor);
            GameCursor.Set(CursorFor(cell, allowed, self));
            if (!allowed)
            {
                return;
            }
            if (_mode == Mode.Move)
            {
                // Trajet réel : il fixe le coût en PM et les cases traversées.
                if (FightGeometry.TryFindPath(grid, self.Cell, cell, BlockedForSelf, self.MovementPoints, _path))
                {
                    _board.ShowCells(BoardLayer.Path, _path, CombatBoard.PathColor);
                    _hoverInfo = $"Déplacement : {_path.Count} PM sur {self.MovementPoints}.";
                }
            }
            else if (_mode == Mode.Spell && _selected != null)
            {
                var scratch = _area;
                // The area is computed around the hovered cell, and the caster's cell is passed in
                // as well.
                FightGeometry.AreaCells(grid, _selected.AreaShape, _selected.AreaSize, cell, self.Cell, scratch);
                _board.ShowCells(BoardLayer.Area, scratch, CombatBoard.AreaColor);
                var target = _view.FighterAt(cell);
                _hoverInfo = target != null
                    ? $"Cible : {target.Name} ({target.Hp}/{target.MaxHp} PV)."
                    : "Cible : case vide.";
            }
        }

        /// <summary>
        /// Picks the cursor shown over the hovered cell. In spell mode, an attack cursor appears
        /// only over a fighter from another team.
        /// </summary>
        private CursorKind CursorFor(GridPoint cell, bool allowed, FighterView self)
        {
            if (_mode == Mode.Spell)
            {
                if (!allowed)
                {
                    return CursorKind.Forbidden;
                }
                var target = _view.FighterAt(cell);
                return target != null && target.Team != self.Team ? CursorKind.Attack : CursorKind.Default;
            }
            if (_mode == Mode.Move || _mode == Mode.Placement)
            {
                // The player's own cell shows the default cursor rather than the forbidden one.
                return allowed ? CursorKind.Move : (cell == self.Cell ? CursorKind.Default : CursorKind.Forbidden);
            }
            return CursorKind.Default;
        }

        /// <summary>
        /// These client checks only explain a refusal up front; any request sent is still judged by
        /// the server.
        /// </summary>
        private void ClickCell(GridPoint cell)
        {
            var self = _view.Self;
            if (self == null)
            {
                return;
            }
            bool allowed = _zoneSet.Contains(cell);
            switch (_mode)
            {
                case Mode.Placement:
                    if (allowed)
                    {
                        _session.RequestFight(FightRequestKind.Placement, cell.X, cell.Y);
                    }
                    else if (cell != self.Cell)
                    {
                        // Clicking one's own cell during placement does nothing and shows no
                        // toast.
                        Toast("Choisis une case bleue pour te placer.");
                    }
                    break;
                case Mode.Spell:
                    if (_selected == null)
                    {
                        break;
                    }
                    var occupant = _view.FighterAt(cell);
                    if (!allowed)
                    {
                        Toast("Hors de portée : vise une case bleue (clic droit pour annuler).");
                    }
                    else if (_selected.Target == FightTargetKind.Enemy && (occupant == null || occupant.Team == self.Team))
                    {
                        Toast("Ce sort vise un ennemi.");
                    }
                    else if (_selected.Target == FightTargetKind.Ally && (occupant == null || occupant.Team != self.Team))
                    {
                        Toast("Ce sort vise un allié.");
                    }
                    else
                    {
                        // After a cast the spell is deselected; Select raises _dirty, so the zone
                        // returns to movement on the next Update.
                        _session.RequestFight(FightRequestKind.Cast, cell.X, cell.Y, _selected.SpellId);
                        Select(null);
                    }
                    break;
                case Mode.Move:
                    if (allowed)
                    {
                        _session.RequestFight(FightRequestKind.Move, cell.X, cell.Y);
                    }
                    else if (cell != self.Cell)
                    {
                        // A refused move explains itself in this order: cell occupied, then no MP
                        // left, then out of reach.
                        if (_view.FighterAt(cell) != null)
                        {
                            Toast("Case occupée. Pour attaquer, choisis d'abord un sort.");
                        }
                        else if (self.MovementPoints <= 0)
                        {
                            Toast("Tu n'as plus de PM ce tour.");
                        }
                        else
                        {
                            Toast($"Trop loin : il te reste {self.MovementPoints} PM (cases vertes).");
                        }
                    }
                    break;
                // Mode None, for example outside the player's turn or after Ready.
                default:
                    if (_view.Phase == FightPhase.Fighting && !_view.IsMyTurn)
                    {
                        Toast("Ce n'est pas ton tour.");
                    }
                    break;
            }
        }

        private void PickSpell(FightSpellInfo spell)
        {
            var self = _view != null ? _view.Self : null;
            // The refusal text depends on whose turn it is, not on the actual reason for the
            // refusal.
            if (self == null || !_view.CanAffordSpell(spell))
            {
                Toast(_view != null && _view.IsMyTurn
                    ? "Sort indisponible (PA, relance ou limite par tour)."
                    : "Ce n'est pas ton tour.");
                return;
            }
            // Sort sur soi-même : pas de ciblage à faire.
            if (spell.Target == FightTargetKind.Self)
            {
                // Self-targeted spells are cast at once on the player's own cell, without passing
                // through selection.
                _session.RequestFight(FightRequestKind.Cast, self.Cell.X, self.Cell.Y, spell.SpellId);
                Select(null);
                return;
            }
            // Picking the spell that is already selected deselects it.
            Select(_selected != null && _selected.SpellId == spell.SpellId ? null : spell);
        }

        private void Select(FightSpellInfo spell)
        {
            _selected = spell;
            // Any selection change triggers a zone rebuild on the next Update.
            _dirty = true;
        }

        private void EndTurn()
        {
            // The spell is deselected before the request is sent, so no range zone is left over
            // into the opponent's turn.
            Select(null);
            _session.RequestFight(FightRequestKind.EndTurn);
        }

        private void Log(string line)
        {
            _log.Add(line);
            if (_log.Count > MaxLogLines)
            {
                _log.RemoveAt(0);
            }
            _logDirty = true;
        }

        private void Toast(string text)
        {
            _toast = text;
            // A new toast replaces the previous one and restarts the 2.5 s display.
            _toastUntil = Time.unscaledTime + 2.5f;
        }

        private void Float(int fighterId, string text, FloaterKind kind)
        {
            // The head position is read once, at event time. A fighter without a head on the board
            // gets no floater, and a floater doesn't follow its fighter if the fighter moves.
            if (_board.TryGetHead(fighterId, out var head))
            {
                _floaters.Add(new Floater { World = head, Text = text, Kind = kind, Start = Time.unscaledTime });
            }
        }

        /// <summary>
        /// Bannière brève ; LateUpdate l'éteint une fois le délai passé, un Schedule retire la
        /// classe d'animation d'entrée.
        /// </summary>
        private void ShowCallout(string text)
        {
            // The end time is set before the null check, so LateUpdate still clears it even if the
            // label was never bound.
            _calloutUntil = Time.unscaledTime + CalloutSeconds;
            if (_callout == null)
            {
                return;
            }
            _callout.text = text;
            UiHelpers.SetVisible(_callout, true);
            _callout.AddToClassList("combat-callout--in");
            // The class is removed 16 ms after it was added.
            _callout.schedule.Execute(() => _callout.RemoveFromClassList("combat-callout--in")).StartingIn(16);
        }

        // ----------------------------------------------------------------- interface

        private VisualElement _uiRoot;
        private VisualElement _zoneBanner;
        private VisualElement _bottom;
        private VisualElement _order;
        private VisualElement _resultBox;
        private VisualElement _challengesBox;
        private VisualElement _challengesList;
        private VisualElement _timer;
        private VisualElement _timerFill;
        private VisualElement _hpFill;
        private VisualElement _apPips;
        private VisualElement _mpPips;
        private ScrollView _logView;
        private Label _banner;
        private Label _help;
        private Label _stats;
        private Label _toastLabel;
        private Label _resultTitle;
        private Label _resultText;
        private Label _hpText;
        private Label _apText;
        private Label _mpText;
        private Label _callout;
        private Button _ready;
        private Button _forfeit;
        private LabelPool _floaterPool;

        /// <summary>
        /// Buttons of the spell bar in displayed order; the hotkeys index into this list.
        /// </summary>
        private readonly List<SpellSlot> _slots = new List<SpellSlot>();
        /// <summary>
        /// Key of the bar last built by RefreshBottom; the bar is rebuilt whenever this key
        /// changes.
        /// </summary>
        private SpellsKey _spellsKey;
        /// <summary>
        /// Signature of the turn order last drawn, used to skip rebuilding the order when nothing
        /// has changed.
        /// </summary>
        private int _orderHash;
        /// <summary>
        /// The result object last drawn in the result panel; it is compared by reference in
        /// LateUpdate.
        /// </summary>
        private FightEnded _shownResult;

        /// <summary>
        /// Version de l'ordre des sorts (<see cref="SpellBarOrder.Changed"/>) : entre dans la
        /// clé des slots, pour reconstruire la barre de combat quand le joueur réarrange ses
        /// sorts.
        /// </summary>
        private static int _orderVersion;

        /// <summary>
        /// Bumps the shared version counter, so the next RefreshBottom of every instance sees a new
        /// key and rebuilds its bar.
        /// </summary>
        private static void OnSpellOrderChanged()
        {
            _orderVersion++;
        }

        /// <summary>
        /// Returns 0 when no app, player or selected character exists.
        /// </summary>
        private static long CurrentCharacterId()
        {
            var app = GameApp.Instance;
            return app != null && app.Player != null && app.Player.SelectedCharacter != null
                ? app.Player.SelectedCharacter.Id
                : 0L;
        }

        private void BindUi()
        {
            var root = _hud.Root;
            _uiRoot = root.Require<VisualElement>("combat-root");
            // The zone banner is fetched with Q, so it may be missing; LateUpdate checks it for
            // null before use. Every other element is fetched with Require.
            _zoneBanner = root.Q<VisualElement>("hud-zone");
            _banner = root.Require<Label>("combat-banner");
            _timer = root.Require<VisualElement>("combat-timer");
            _timerFill = root.Require<VisualElement>("combat-timer-fill");
            _order = root.Require<VisualElement>("combat-order");
            _logView = root.Require<ScrollView>("combat-log");
            _help = root.Require<Label>("combat-help");
            UiHelpers.SetVisible(_help, false); // visible seulement quand un sort est choisi
            _stats = root.Require<Label>("combat-stats");
            _toastLabel = root.Require<Label>("combat-toast");
            _callout = root.Require<Label>("combat-callout");
            UiHelpers.SetVisible(_callout, false);
            _ready = root.Require<Button>("combat-ready");
            _forfeit = root.Require<Button>("combat-forfeit");
            _hpFill = root.Require<VisualElement>("combat-hp-fill");
            _hpText = root.Require<Label>("combat-hp-text");
            _apPips = root.Require<VisualElement>("combat-ap");
            _mpPips = root.Require<VisualElement>("combat-mp");
            _apText = root.Require<Label>("combat-ap-text");
            _mpText = root.Require<Label>("combat-mp-text");
            _resultBox = root.Require<VisualElement>("combat-result");
            _challengesBox = root.Require<VisualElement>("combat-challenges");
            _challengesList = root.Require<VisualElement>("combat-challenges-list");
            _resultTitle = root.Require<Label>("combat-result-title");
            _resultText = root.Require<Label>("combat-result-text");
            _bottom = root.Require<VisualElement>("combat-dock-area");
            // Floater labels come from a pool on the HUD's label layer, with the "floater" class.
            _floaterPool = new LabelPool(_hud.Labels, "floater");
            UiWindows.Decorate(_resultBox);
            _ready.clicked += OnReadyClicked;
            _forfeit.clicked += OnForfeitClicked;
            // Dismissing the result clears _result, and the panel hides on the next LateUpdate.
            root.Require<Button>("combat-result-close").clicked += () => _result = null;
            // The combat root and the result box start hidden; LateUpdate decides their visibility
            // on every frame from then on.
            UiHelpers.SetVisible(_uiRoot, false);
            UiHelpers.SetVisible(_resultBox, false);

            // Retiré puis remis : jamais deux abonnements pour le même composant.
            SpellBarOrder.Changed -= OnSpellOrderChanged;
            SpellBarOrder.Changed += OnSpellOrderChanged;
        }

        /// <summary>
        /// Same behaviour as the confirm key: Ready during placement, end of turn on the player's
        /// own turn.
        /// </summary>
        private void OnReadyClicked()
        {
            var self = _view != null ? _view.Self : null;
            if (self == null)
            {
                return;
            }
            if (_view.Phase == FightPhase.Placement)
            {
                if (!self.Ready)
                {
                    _session.RequestFight(FightRequestKind.Ready);
                }
            }
            else if (_view.IsMyTurn)
            {
                EndTurn();
            }
        }

        /// <summary>
        /// Two-step forfeit. Example: a first click at t = 10 s arms the button until 13 s; a
        /// second click at 12 s sends Forfeit, while a second click at 14 s only arms it again.
        /// </summary>
        private void OnForfeitClicked()
        {
            if (_view == null)
            {
                return;
            }
            if (_forfeitArmedUntil > Time.unscaledTime)
            {
                _forfeitArmedUntil = 0f;
                _session.RequestFight(FightRequestKind.Forfeit);
                return;
            }
            _forfeitArmedUntil = Time.unscaledTime + ForfeitConfirmSeconds;
        }

        private void LateUpdate()
        {
            if (_uiRoot == null)
            {
                return;
            }
            // The combat UI shows only while a view exists, and the zone banner shows only when
            // none does.
            bool inFight = _view != null;
            UiHelpers.SetVisible(_uiRoot, inFight);
            if (_zoneBanner != null)
            {
                UiHelpers.SetVisible(_zoneBanner, !inFight);
            }

            // The result panel appears only after the board has closed. The reference check makes
            // ShowResult run once for each result object.
            bool showResult = !inFight && _result != null;
            UiHelpers.SetVisible(_resultBox, showResult);
            if (showResult && !ReferenceEquals(_shownResult, _result))
            {
                _shownResult = _result;
                ShowResult(_result);
            }
            if (!inFight)
            {
                // Outside a fight, tags and floaters are hidden, but the floater list itself is
                // left as it is.
                HideTagsAndFloaters();
                return;
            }

            var active = _view.Active;
            // The banner text is rebuilt on every frame; RefreshTimer then appends the seconds
            // left, so it must run after this line.
            _banner.text = CombatText.Banner(_view.Ended, _view.Phase == FightPhase.Placement,
                _view.TurnNumber, _view.IsMyTurn, active != null ? active.Name : null);
            RefreshTimer();
            RefreshOrder();
            RefreshLog();
            bool ended = _view.Ended;
            // Once the fight has ended, the bottom dock is hidden and no longer refreshed.
            UiHelpers.SetVisible(_bottom, !ended);
            if (!ended)
            {
                RefreshBottom();
            }

            bool toastOn = _toastUntil > Time.unscaledTime;
            UiHelpers.SetVisible(_toastLabel, toastOn);
            if (toastOn)
            {
                _toastLabel.text = _toast;
            }
            // The callout hides once its time has passed; a zero end time means nothing is
            // scheduled.
            if (_calloutUntil > 0f && Time.unscaledTime >= _calloutUntil)
            {
                _calloutUntil = 0f;
                UiHelpers.SetVisible(_callout, false);
            }
            RefreshTags();
            RefreshFloaters();
        }

        /// <summary>
        /// Splits the result text at its first newline into title and body. Example: "A\nB\nC"
        /// gives the title "A" and the body "B\nC". Text with no newline, or with one at index 0,
        /// becomes the title alone.
        /// </summary>
        private void ShowResult(FightEnded result)
        {
            var text = CombatText.Result(result);
            var split = text.IndexOf('\n');
            _resultTitle.text = split > 0 ? text.Substring(0, split) : text;
            _resultText.text = split > 0 ? text.Substring(split).Trim('\n') : string.Empty;
            _resultBox.EnableInClassList("combat-result--victory", result.Victory);
            _resultBox.EnableInClassList("combat-result--defeat", !result.Victory);
        }

        /// <summary>Chrono du placement ou du tour, en alerte sous le seuil d'avertissement du tour.</summary>
        private void RefreshTimer()
        {
            if (_view.Ended)
            {
                UiHelpers.SetVisible(_timer, false);
                return;
            }
            bool placement = _view.Phase == FightPhase.Placement;
            long endsAt = placement ? _view.PlacementEndsAtMs : _view.TurnEndsAtMs;
            // The turn's total length is TurnSeconds × 1000, with a floor of 1000 ms.
            long total = placement ? _placementTotalMs : Math.Max(1000L, (long)_view.TurnSeconds * 1000L);
            long left = Math.Max(0L, endsAt - _serverNowMs());
            // A deadline of zero means there is no timer, so the bar is hidden.
            UiHelpers.SetVisible(_timer, endsAt > 0);
            // Example: 7 500 ms left out of 30 000 gives a 25 % fill; the ratio is clamped to the
            // range 0–1.
            float width = Mathf.Clamp01((float)left / total) * 100f;
            _timerFill.style.width = new Length(width, LengthUnit.Percent);
            // The warning applies only to turns. Example: with a 5 s warning threshold it turns on
            // once 5 000 ms or less remain.
            bool warn = !placement && _view.TurnWarningSeconds > 0 && left <= _view.TurnWarningSeconds * 1000L;
            _timer.EnableInClassList("combat-timer--warn", warn);
            _banner.text += " · " + SecondsUntil(endsAt) + " s";
        }

        private string SecondsUntil(long serverTimeMs)
        {
            // Rounds up: 4 200 ms left gives "5", and a deadline already passed gives "0".
            return Math.Ceiling(Math.Max(0d, (serverTimeMs - _serverNowMs()) / 1000d))
                .ToString("0", CultureInfo.InvariantCulture);
        }

        /// <summary>Qui joue et dans quel ordre ceux qui attendent jouent.</summary>
        private void RefreshOrder()
        {
            // During placement the order follows the fighter list; during the fight it follows
            // TurnOrder. Dead fighters are left out in both cases.
            var ordered = new List<FighterView>();
            if (_view.Phase == FightPhase.Placement)
            {
                foreach (var fighter in _view.Fighters)
                {
                    if (fighter.Alive)
                    {
                        ordered.Add(fighter);
                    }
                }
            }
            else
            {
                foreach (var id in _view.TurnOrder)
                {
                    if (_view.TryGet(id, out var fighter) && fighter.Alive)
                    {
                        ordered.Add(fighter);
                    }
                }
            }
            int count = Mathf.Min(ordered.Count, MaxOrderShown);
            // The hash mixes the count with each shown fighter's id, HP and active flag, so the
            // rebuild below happens only when one of these changes. The childCount check catches a
            // container that was emptied elsewhere.
            int hash = count;
            for (var i = 0; i < count; i++)
            {
                var fighter = ordered[i];
                hash = unchecked(hash * 31 + fighter.Id);
                hash = unchecked(hash * 31 + fighter.Hp); // les PV changent la barre
                hash = unchecked(hash * 31 + (fighter.Id == _view.ActiveFighterId ? 1 : 0));
            }
            if (hash == _orderHash && _order.childCount == count)
            {
                return;
            }
            _orderHash = hash;
            _order.Clear();
            // Index of the entry marked as playing next, worked out from the shown entries only.
            int next = TurnOrderMarks.NextIndex(ordered, count, _view.ActiveFighterId);
            for (var i = 0; i < count; i++)
            {
                var fighter = ordered[i];
                var entry = new VisualElement { pickingMode = PickingMode.Ignore };
                entry.AddToClassList("turn-entry");
                var medal = new VisualElement { pickingMode = PickingMode.Ignore };
                medal.AddToClassList("turn-medal");
                medal.AddToClassList(fighter.Team == 0 ? "turn-medal--ally" : "turn-medal--enemy");
                medal.EnableInClassList("turn-medal--self", fighter.Id == _view.YourFighterId);
                medal.EnableInClassList("turn-medal--boss", fighter.Info.IsBoss);
                bool active = fighter.Id == _view.ActiveFighterId;
                entry.EnableInClassList("turn-entry--active", active);
                entry.EnableInClassList("turn-entry--next", i == next);
                // A portrait is optional, but the initial is always added, on top of the portrait
                // when there is one.
                var portrait = Portraits.ForFighter(fighter.Info, CombatBoard.AppearanceLookup);
                if (portrait != null)
                {
                    var face = new VisualElement { pickingMode = PickingMode.Ignore };
                    face.AddToClassList("turn-portrait");
                    face.style.backgroundImage = new StyleBackground(Background.FromRenderTexture(portrait));
                    medal.Add(face);
                    medal.AddToClassList("turn-medal--portrait");
                }
                medal.Add(UiBuild.MakeLabel(WorldHud.Initial(fighter.Name), "turn-initial"));
                entry.Add(medal);
                var bar = new VisualElement { pickingMode = PickingMode.Ignore };
                bar.AddToClassList("turn-hp");
                var fill = new VisualElement { pickingMode = PickingMode.Ignore };
                fill.AddToClassList("turn-hp-fill");
                fill.AddToClassList(fighter.Team == 0 ? "turn-hp-fill--ally" : "turn-hp-fill--enemy");
                fill.style.width = new Length(CharacterViewModel.HpRatio(fighter.Hp, fighter.MaxHp) * 100f, LengthUnit.Percent);
                bar.Add(fill);
                entry.Add(bar);
                entry.Add(UiBuild.MakeLabel(UiBuild.Short(fighter.Name, TurnOrderMarks.NameLength), "turn-name"));
                // Children ignore the pointer, so the order strip never captures a click.
                foreach (var child in entry.Children())
                {
                    child.pickingMode = PickingMode.Ignore;
                }
                _order.Add(entry);
            }
        }

        private void RefreshLog()
        {
            if (!_logDirty)
            {
                return;
            }
            _logDirty = false;
            _logView.Clear();
            Label last = null;
            foreach (var line in _log)
            {
                // Every line is rebuilt, and its style class comes from CombatLogKind.Of applied
                // to the line text.
                last = UiBuild.MakeLabel(line, "combat-line", "combat-line--" + CombatLogKind.Of(line));
                _logView.Add(last);
            }
            if (last != null)
            {
                // Scrolling is scheduled rather than done immediately, so it runs on the next
                // scheduler update after the new labels were added.
                _logView.schedule.Execute(() => _logView.ScrollTo(last));
            }
        }

        private void RefreshBottom()
        {
            var self = _view.Self;
            if (self == null)
            {
                return;
            }
            _hpText.text = self.Shield > 0
                ? $"PV {self.Hp} / {self.MaxHp}  +{self.Shield}"
                : $"PV {self.Hp} / {self.MaxHp}";
            float hp = CharacterViewModel.HpRatio(self.Hp, self.MaxHp);
            _hpFill.style.width = new Length(hp * 100f, LengthUnit.Percent);
            // The bar's parent gets the low style under 25 % of max HP.
            _hpFill.parent.EnableInClassList("bar--low", hp < 0.25f);

            // Les pastilles se comptent sur le maximum vu pendant le combat.
            _apMax = Math.Max(_apMax, self.ActionPoints);
            _mpMax = Math.Max(_mpMax, self.MovementPoints);
            SetPips(_apPips, self.ActionPoints, _apMax, "pip--ap");
            SetPips(_mpPips, self.MovementPoints, _mpMax, "pip--mp");
            _apText.text = self.ActionPoints.ToString(CultureInfo.InvariantCulture);
            _mpText.text = self.MovementPoints.ToString(CultureInfo.InvariantCulture);

            // La barre repart de zéro quand le lot de sorts change.
            int shown = _view.Phase == FightPhase.Fighting
                ? Mathf.Min(_view.Spells.Count, PointerInput.SpellSlots)
                : 0;
            var key = new SpellsKey { FightId = _view.FightId, Count = shown, OrderVersion = _orderVersion };
            // The bar is rebuilt for a new fight, a new count or a new bar order, or when the slot
            // list doesn't match the count. Otherwise only styles and cooldowns are updated below.
            if (key.FightId != _spellsKey.FightId || key.Count != _spellsKey.Count
                || key.OrderVersion != _spellsKey.OrderVersion || _slots.Count != shown)
            {
                RebuildSpellButtons(shown);
                _spellsKey = key;
            }
            for (var i = 0; i < shown; i++)
            {
                var slot = _slots[i];
                var spell = slot.Spell;
                // Unusable covers every reason CanAffordSpell refuses; expensive only flags a lack
                // of AP.
                int left = _cooldowns.Left(spell.SpellId);
                bool allowed = _view.CanAffordSpell(spell);
                slot.Button.EnableInClassList("spell-slot--unusable", !allowed);
                slot.Button.EnableInClassList("spell-slot--chosen",
                    _selected != null && _selected.SpellId == spell.SpellId);
                slot.Button.EnableInClassList("spell-slot--expensive", self.ActionPoints < spell.ApCost);
                UiHelpers.SetVisible(slot.Cooldown, left > 0);
                if (left > 0)
                {
                    slot.CooldownText.text = left.ToString(CultureInfo.InvariantCulture);
                }
            }
            _help.text = _selected != null
                ? _selected.Name + " · choisis une cible (clic droit : annuler)"
                : string.Empty;
            UiHelpers.SetVisible(_help, _selected != null);
            _stats.text = _hoverInfo;
            UiHelpers.SetVisible(_stats, !string.IsNullOrEmpty(_hoverInfo));

            if (_view.Phase == FightPhase.Placement)
            {
                // After Ready the button shows a check mark and is disabled; during the fight it
                // ends the turn, and is enabled only on the player's own turn.
                _ready.text = self.Ready ? "Prêt ✓" : "Prêt";
                _ready.SetEnabled(!self.Ready);
            }
            else
            {
                _ready.text = "Fin de tour";
                _ready.SetEnabled(_view.IsMyTurn);
            }
            bool armed = _forfeitArmedUntil > Time.unscaledTime;
            _forfeit.text = armed ? "Confirmer l'abandon ?" : "Abandonner";
            _forfeit.EnableInClassList("combat-forfeit--armed", armed);
        }

        /// <summary>
        /// Grows or trims the row to the maximum, clamped to 0–12, then lights the first value
        /// pips. Example: max 15 and value 14 give 12 pips, all lit; a negative max gives an empty
        /// row.
        /// </summary>
        private static void SetPips(VisualElement row, int value, int max, string kindClass)
        {
            var target = Mathf.Clamp(max, 0, MaxPips);
            while (row.childCount < target)
            {
                var pip = new VisualElement { pickingMode = PickingMode.Ignore };
                pip.AddToClassList("pip");
                pip.AddToClassList(kindClass);
                row.Add(pip);
            }
            while (row.childCount > target)
            {
                row.RemoveAt(row.childCount - 1);
            }
            for (var i = 0; i < row.childCount; i++)
            {
                row[i].EnableInClassList("pip--on", i < value);
            }
        }

        private void RebuildSpellButtons(int count)
        {
            // Clears the old buttons and their slot list before rebuilding.
            var bar = _uiRoot.Q<VisualElement>("combat-spells");
            bar.Clear();
            _slots.Clear();
            // Même ordre que le panneau Sorts (SpellBarOrder).
            var ordered = SpellBarOrder.Read(CurrentCharacterId()).Arrange(_view.Spells, s => s.SpellId);
            for (var i = 0; i < count; i++)
            {
                var spell = ordered[i];
                // Each button's closure captures the spell from its own iteration, not the loop
                // index.
                var button = new Button(() => PickSpell(spell)) { text = string.Empty };
                button.AddToClassList("spell-slot");
                if (!string.IsNullOrEmpty(spell.Element))
                {
                    button.AddToClassList("spell-slot--" + spell.Element);
                }
                UiIcons.ApplySpell(button, spell.SpellId, spell.Name, SpellIconSize);
                var keyLabel = UiBuild.MakeLabel(PointerInput.SlotKeyLabel(i), "spell-key");
                keyLabel.pickingMode = PickingMode.Ignore;
                button.Add(keyLabel);
                var costLabel = UiBuild.MakeLabel(spell.ApCost.ToString(CultureInfo.InvariantCulture), "spell-cost");
                costLabel.pickingMode = PickingMode.Ignore;
                button.Add(costLabel);
                var overlay = new VisualElement { pickingMode = PickingMode.Ignore };
                overlay.AddToClassList("spell-cooldown");
                var cooldownText = UiBuild.MakeLabel(string.Empty, "spell-cooldown-text");
                cooldownText.pickingMode = PickingMode.Ignore;
                overlay.Add(cooldownText);
                UiHelpers.SetVisible(overlay, false);
                button.Add(overlay);
                // The tooltip is built when it is shown, so the cooldown it lists is the current
                // one.
                _hud.AttachTooltip(button, () => SpellTooltip(spell));
                bar.Add(button);
                _slots.Add(new SpellSlot { Button = button, Spell = spell, Cooldown = overlay, CooldownText = cooldownText });
            }
        }

        private TooltipModel SpellTooltip(FightSpellInfo spell)
        {
            return new TooltipModel(CombatText.SpellTitle(spell), "rarity-0",
                CombatText.SpellLines(spell, _cooldowns.Left(spell.SpellId)))
            {
                IconKey = IconCatalog.SpellKey(spell.SpellId),
            };
        }

        /// <summary>
        /// Tags are handed out only to living fighters whose head projects onto the screen. The
        /// tags left over after the loop are hidden.
        /// </summary>
        private void RefreshTags()
        {
            int index = 0;
            foreach (var fighter in _view.Fighters)
            {
                if (!fighter.Alive || !_board.TryGetHead(fighter.Id, out var head))
                {
                    continue;
                }
                if (!_hud.Labels.TryProject(head, out var screen))
                {
                    continue;
                }
                var tag = TagAt(index++);
                UiHelpers.SetVisible(tag.Root, true);
                tag.Name.text = fighter.Name;
                tag.Root.EnableInClassList("fighter-tag--active", fighter.Id == _view.ActiveFighterId);
                tag.Fill.style.width = new Length(CharacterViewModel.HpRatio(fighter.Hp, fighter.MaxHp) * 100f, LengthUnit.Percent);
                tag.Fill.EnableInClassList("fighter-tag-fill--ally", fighter.Team == 0);
                tag.Fill.EnableInClassList("fighter-tag-fill--enemy", fighter.Team != 0);
                tag.Hp.text = fighter.Shield > 0
                    ? $"{fighter.Hp}/{fighter.MaxHp} +{fighter.Shield}"
                    : $"{fighter.Hp}/{fighter.MaxHp}";
                // Places the tag centred over the projected head, using a 120 × 44 box and an 8 px
                // offset.
                WorldLabels.Place(tag.Root, screen, 120f, 44f, 8f);
            }
            for (var i = index; i < _tags.Count; i++)
            {
                UiHelpers.SetVisible(_tags[i].Root, false);
            }
        }

        /// <summary>
        /// Creates tags lazily up to the requested index and adds each new one to the HUD's label
        /// layer.
        /// </summary>
        private FighterTag TagAt(int index)
        {
            while (_tags.Count <= index)
            {
                var root = new VisualElement { pickingMode = PickingMode.Ignore };
                root.AddToClassList("fighter-tag");
                var name = new Label { pickingMode = PickingMode.Ignore };
                name.AddToClassList("fighter-tag-name");
                var bar = new VisualElement { pickingMode = PickingMode.Ignore };
                bar.AddToClassList("fighter-tag-bar");
                var fill = new VisualElement { pickingMode = PickingMode.Ignore };
                fill.AddToClassList("fighter-tag-fill");
                bar.Add(fill);
                var hp = new Label { pickingMode = PickingMode.Ignore };
                hp.AddToClassList("fighter-tag-hp");
                root.Add(name);
                root.Add(bar);
                root.Add(hp);
                _hud.Labels.Layer.Add(root);
                _tags.Add(new FighterTag { Root = root, Name = name, Fill = fill, Hp = hp });
            }
            return _tags[index];
        }

        /// <summary>
        /// Walks the list backwards so expired entries can be removed during the loop. Floaters
        /// off-screen stay in the list but take no label.
        /// </summary>
        private void RefreshFloaters()
        {
            float now = Time.unscaledTime;
            _floaterPool.Begin();
            for (var i = _floaters.Count - 1; i >= 0; i--)
            {
                var floater = _floaters[i];
                float age = now - floater.Start;
                if (age > FloaterSeconds)
                {
                    _floaters.RemoveAt(i);
                    continue;
                }
                if (!_hud.Labels.TryProject(floater.World, out var screen))
                {
                    continue;
                }
                var label = _floaterPool.Next();
                label.text = floater.Text;
                label.EnableInClassList("floater--crit", floater.Kind == FloaterKind.Critical);
                label.EnableInClassList("floater--heal", floater.Kind == FloaterKind.Heal);
                // Frappe qui bondit : échelle forte au surgissement, retour net en un instant.
                float scale = floater.Kind == FloaterKind.Critical ? 1.8f : 1.5f;
                // A short pop: at age 0.06 s a critical number is drawn at Lerp(1.8, 1, 0.5) = 1.4
                // times its size, and from 0.12 s on it is at full size.
                float punch = age < 0.12f ? Mathf.Lerp(scale, 1f, age / 0.12f) : 1f;
                label.style.scale = new Scale(new Vector3(punch, punch, 1f));
                // Fully opaque until 0.95 s. Example: at 1.13 s the opacity is (1.3 − 1.13) / 0.35
                // ≈ 0.49.
                label.style.opacity = Mathf.Clamp01((FloaterSeconds - age) / 0.35f);
                // The number rises 36 px per second from a −30 px start.
                WorldLabels.Place(label, screen, 160f, 34f, -30f - age * 36f);
            }
            _floaterPool.End();
        }

        private void HideTagsAndFloaters()
        {
            foreach (var tag in _tags)
            {
                UiHelpers.SetVisible(tag.Root, false);
            }
            // Begin followed by End, with no Next in between, takes no label from the pool this
            // frame.
            _floaterPool.Begin();
            _floaterPool.End();
        }

        /// <summary>
        /// None leaves clicks on cells without effect, except the "not your turn" toast during the
        /// fight.
        /// </summary>
        private enum Mode
        {
            None,
            Placement,
            Move,
            Spell
        }

        private enum FloaterKind
        {
            Damage,
            Critical,
            Heal
        }

        /// <summary>
        /// World point and start time captured when the event arrived; RefreshFloaters derives the
        /// age, scale, fade and rise from Start.
        /// </summary>
        private struct Floater
        {
            public Vector3 World;
            public string Text;
            public FloaterKind Kind;
            public float Start;
        }

        /// <summary>Clé des slots du combat : reconstruits par lot de sorts, pas par image.</summary>
        private struct SpellsKey
        {
            public int FightId;
            public int Count;
            public int OrderVersion;
        }

        /// <summary>
        /// One spell button with its cooldown overlay and text, tied to the spell it casts.
        /// </summary>
        private sealed class SpellSlot
        {
            public Button Button;
            public FightSpellInfo Spell;
            public VisualElement Cooldown;
            public Label CooldownText;
        }

        /// <summary>
        /// Widgets of one on-screen fighter tag, reused from frame to frame.
        /// </summary>
        private sealed class FighterTag
        {
            public VisualElement Root;
            public Label Name;
            public VisualElement Fill;
            public Label Hp;
        }
    }
}
