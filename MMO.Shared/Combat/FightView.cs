namespace MMO.Shared.Combat
{
    using System;
    using System.Collections.Generic;
    using MMO.Shared.Protocol;
    using MMO.Shared.World;

    /// <summary>
    /// Un combat vu par le joueur : l'état de départ de FightStarted, mis à jour par chaque lot de
    /// FightEvents. Le serveur reste l'arbitre ; cette vue ne fait que suivre ce qu'il annonce, sans
    /// rien décider.
    /// </summary>
    public sealed class FightView
    {
        readonly List<FighterView> _fighters = new List<FighterView>();
        readonly Dictionary<int, FighterView> _byId = new Dictionary<int, FighterView>();
        readonly List<int> _turnOrder = new List<int>();
        readonly List<FightSpellInfo> _spells = new List<FightSpellInfo>();
        readonly List<GridPoint> _placementCells = new List<GridPoint>();
        readonly List<GridPoint> _marks = new List<GridPoint>();
        readonly List<GlyphView> _glyphs = new List<GlyphView>();

        // Own spells only, mirroring the server: turns left before a recast, and casts this turn.
        readonly Dictionary<int, int> _cooldowns = new Dictionary<int, int>();
        readonly Dictionary<int, int> _castsThisTurn = new Dictionary<int, int>();

        public FightView(FightStarted started)
        {
            if (started is null)
            {
                throw new ArgumentNullException(nameof(started));
            }
            FightId = started.FightId;
            YourFighterId = started.YourFighterId;
            Phase = FightPhase.Placement;
            PlacementEndsAtMs = started.PlacementEndsAtMs;
            TurnSeconds = started.TurnSeconds;
            TurnWarningSeconds = started.TurnWarningSeconds;
            foreach (FightFighterInfo info in started.Fighters ?? Array.Empty<FightFighterInfo>())
            {
                if (info != null)
                {
                    Add(info);
                }
            }
            foreach (FightSpellInfo spell in started.Spells ?? Array.Empty<FightSpellInfo>())
            {
                if (spell != null)
                {
                    _spells.Add(spell);
                }
            }
            _placementCells.AddRange(started.PlacementCells ?? Array.Empty<GridPoint>());
            _turnOrder.AddRange(started.TurnOrder ?? Array.Empty<int>());
        }

        /// <summary>Après l'application de chaque événement d'un lot, dans l'ordre du lot.</summary>
        public event Action<FightEvent> EventApplied;

        public int FightId { get; }

        public int YourFighterId { get; }

        public FightPhase Phase { get; private set; }

        public bool Ended { get; private set; }

        /// <summary>Le combattant dont c'est le tour ; 0 avant le premier tour.</summary>
        public int ActiveFighterId { get; private set; }

        public int TurnNumber { get; private set; }

        public bool IsMyTurn =>
            !Ended && Phase == FightPhase.Fighting && ActiveFighterId != 0 && ActiveFighterId == YourFighterId;

        public FighterView Self => TryGet(YourFighterId, out FighterView self) ? self : null;

        public FighterView Active => TryGet(ActiveFighterId, out FighterView active) ? active : null;

        /// <summary>Tous les combattants, vivants ou non, dans l'ordre de FightStarted puis des invocations.</summary>
        public IReadOnlyList<FighterView> Fighters => _fighters;

        /// <summary>Ordre de jeu (identifiants), morts compris.</summary>
        public IReadOnlyList<int> TurnOrder => _turnOrder;

        /// <summary>Les sorts du joueur pour ce combat.</summary>
        public IReadOnlyList<FightSpellInfo> Spells => _spells;

        /// <summary>Cases de départ offertes au camp du joueur.</summary>
        public IReadOnlyList<GridPoint> PlacementCells => _placementCells;

        /// <summary>Cases marquées d'une bombe qui n'a pas encore explosé.</summary>
        public IReadOnlyList<GridPoint> Marks => _marks;

        public IReadOnlyList<GlyphView> Glyphs => _glyphs;

        /// <summary>Fin du placement, heure serveur (ms).</summary>
        public long PlacementEndsAtMs { get; }

        /// <summary>Fin du tour en cours, heure serveur (ms) ; 0 tant qu'aucun lot ne l'a donnée.</summary>
        public long TurnEndsAtMs { get; private set; }

        public int TurnSeconds { get; }

        public int TurnWarningSeconds { get; }

        public bool TryGet(int fighterId, out FighterView fighter) => _byId.TryGetValue(fighterId, out fighter);

        /// <summary>Le combattant vivant sur cette case ; null si elle est libre.</summary>
        public FighterView FighterAt(GridPoint cell)
        {
            foreach (FighterView fighter in _fighters)
            {
                if (fighter.Alive && fighter.Cell == cell)
                {
                    return fighter;
                }
            }
            return null;
        }

        public FightSpellInfo FindSpell(int spellId)
        {
            foreach (FightSpellInfo spell in _spells)
            {
                if (spell.SpellId == spellId)
                {
                    return spell;
                }
            }
            return null;
        }

        /// <summary>
        /// Le joueur peut lancer ce sort maintenant : c'est son tour, il a les PA, le sort n'attend
        /// pas sa relance et n'a pas atteint sa limite de lancers du tour.
        /// </summary>
        public bool CanAffordSpell(FightSpellInfo spell)
        {
            FighterView self = Self;
            if (spell is null || !IsMyTurn || self == null || !self.Alive || self.ActionPoints < spell.ApCost)
            {
                return false;
            }
            if (_cooldowns.TryGetValue(spell.SpellId, out int left) && left > 0)
            {
                return false;
            }
            return spell.MaxPerTurn <= 0
                || !_castsThisTurn.TryGetValue(spell.SpellId, out int casts)
                || casts < spell.MaxPerTurn;
        }

        /// <summary>Applique un lot de ce combat ; un lot d'un autre combat est ignoré.</summary>
        public void Apply(FightEvents batch)
        {
            if (batch is null || batch.FightId != FightId)
            {
                return;
            }
            foreach (FightEvent e in batch.Events ?? Array.Empty<FightEvent>())
            {
                if (e == null)
                {
                    continue;
                }
                ApplyEvent(e);
                EventApplied?.Invoke(e);
            }
            if (batch.TurnEndsAtMs > 0)
            {
                TurnEndsAtMs = batch.TurnEndsAtMs;
            }
        }

        public void End(FightEnded ended)
        {
            Ended = true;
        }

        void ApplyEvent(FightEvent e)
        {
            TryGet(e.ActorId, out FighterView actor);
            TryGet(e.TargetId, out FighterView target);
            var cell = new GridPoint(e.CellX, e.CellY);
            switch (e.Kind)
            {
                case FightEventKind.Placed:
                    if (actor != null)
                    {
                        actor.Cell = cell;
                    }
                    break;
                case FightEventKind.Ready:
                    if (actor != null)
                    {
                        actor.Ready = e.Value != 0;
                    }
                    break;
                case FightEventKind.FightBegan:
                    Phase = FightPhase.Fighting;
                    break;
                case FightEventKind.TurnStarted:
                    Phase = FightPhase.Fighting;
                    ActiveFighterId = e.ActorId;
                    TurnNumber = e.Value3;
                    if (actor != null)
                    {
                        actor.ActionPoints = e.Value;
                        actor.MovementPoints = e.Value2;
                    }
                    if (e.ActorId == YourFighterId)
                    {
                        StartOwnTurn();
                    }
                    break;
                case FightEventKind.Moved:
                    if (actor != null)
                    {
                        actor.Cell = e.Cells != null && e.Cells.Length > 0 ? e.Cells[e.Cells.Length - 1] : cell;
                        if (Phase == FightPhase.Fighting)
                        {
                            actor.MovementPoints = Math.Max(0, actor.MovementPoints - e.Value);
                        }
                    }
                    break;
                case FightEventKind.SpellCast:
                    if (actor != null)
                    {
                        actor.ActionPoints = Math.Max(0, actor.ActionPoints - e.Value);
                    }
                    if (e.ActorId == YourFighterId)
                    {
                        OwnCast(e.SpellId);
                    }
                    break;
                case FightEventKind.ElementalDamage:
                    if (target != null)
                    {
                        target.Hp = Math.Max(0, target.Hp - e.Value);
                        target.Shield = Math.Max(0, target.Shield - e.Value2);
                    }
                    break;
                case FightEventKind.Heal:
                    if (target != null)
                    {
                        int healed = target.Hp + e.Value;
                        target.Hp = target.MaxHp > 0 ? Math.Min(target.MaxHp, healed) : healed;
                    }
                    break;
                case FightEventKind.StatusApplied:
                    if (target != null && (FightStatusKind)(byte)e.Value == FightStatusKind.Shield)
                    {
                        target.Shield += Math.Max(0, e.Value2);
                    }
                    break;
                case FightEventKind.StatusEnd:
                    if (target != null && (FightStatusKind)(byte)(e.Value & 255) == FightStatusKind.Shield)
                    {
                        target.Shield = 0;
                    }
                    break;
                case FightEventKind.Pushed:
                case FightEventKind.Swap:
                    if (target != null)
                    {
                        target.Cell = cell;
                    }
                    break;
                case FightEventKind.Pulled:
                    if (actor != null)
                    {
                        GridPoint left = actor.Cell;
                        actor.Cell = cell;
                        if (target != null && target != actor)
                        {
                            target.Cell = left;
                        }
                    }
                    break;
                case FightEventKind.TacledMovement:
                    if (target != null)
                    {
                        target.MovementPoints = Math.Max(0, e.Value);
                    }
                    break;
                case FightEventKind.Died:
                    if (target != null)
                    {
                        target.Alive = false;
                    }
                    break;
                case FightEventKind.Forfeit:
                    if (actor != null)
                    {
                        actor.Alive = false;
                    }
                    break;
                case FightEventKind.Summoned:
                    Summon(e.Fighter, e.ActorId);
                    break;
                case FightEventKind.BombPlaced:
                    if (!_marks.Contains(cell))
                    {
                        _marks.Add(cell);
                    }
                    break;
                case FightEventKind.BombExploded:
                    _marks.Remove(cell);
                    break;
                case FightEventKind.GlyphCast:
                {
                    _glyphs.RemoveAll(g => g.Id == e.Value);
                    var cells = e.Cells != null && e.Cells.Length > 0 ? (GridPoint[])e.Cells.Clone() : new[] { cell };
                    _glyphs.Add(new GlyphView(e.Value, e.ActorId, (FightGlyphStyle)e.Value3, cells));
                    break;
                }
                case FightEventKind.GlyphExpired:
                    _glyphs.RemoveAll(g => g.Id == e.Value);
                    break;
            }
        }

        void StartOwnTurn()
        {
            _castsThisTurn.Clear();
            // A cooldown of 2 set on a cast is 1 at the next own turn and 0 (ready) at the one after.
            foreach (int spellId in new List<int>(_cooldowns.Keys))
            {
                _cooldowns[spellId] = Math.Max(0, _cooldowns[spellId] - 1);
            }
        }

        void OwnCast(int spellId)
        {
            _castsThisTurn[spellId] = _castsThisTurn.TryGetValue(spellId, out int casts) ? casts + 1 : 1;
            FightSpellInfo spell = FindSpell(spellId);
            if (spell != null && spell.Cooldown > 0)
            {
                _cooldowns[spellId] = spell.Cooldown;
            }
        }

        void Summon(FightFighterInfo info, int summonerId)
        {
            if (info is null)
            {
                return;
            }
            if (TryGet(info.FighterId, out FighterView known))
            {
                known.Reset(info);
                known.Alive = true;
                return;
            }
            Add(info);
            if (_turnOrder.Contains(info.FighterId))
            {
                return;
            }
            // An invocation plays right after its summoner.
            int summoner = _turnOrder.IndexOf(summonerId);
            if (summoner < 0)
            {
                _turnOrder.Add(info.FighterId);
            }
            else
            {
                _turnOrder.Insert(summoner + 1, info.FighterId);
            }
        }

        void Add(FightFighterInfo info)
        {
            if (_byId.ContainsKey(info.FighterId))
            {
                return;
            }
            var fighter = new FighterView(info);
            _fighters.Add(fighter);
            _byId.Add(fighter.Id, fighter);
        }
    }
}
