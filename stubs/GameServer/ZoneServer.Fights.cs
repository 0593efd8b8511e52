// Stand-in for the game server's zone server (fights): a plain replacement that lets the client run; not the real server.
using System;
using System.Collections.Generic;
using LiteNetLib;
using MMO.Shared.Combat;
using MMO.Shared.Protocol;
using MMO.Shared.World;

namespace Peltedex.Stubs.GameServer
{
    /// <summary>
    /// Fights against the maps' monster groups: a path that ends on a group's cell starts one; the player places,
    /// readies, moves, casts and ends turns; monsters step toward the player and hit in reach; the end pays
    /// experience and loot. Groups in a fight or beaten are told to every player on the map; a beaten group comes back.
    /// </summary>
    public sealed partial class ZoneServer
    {
        private const int MonsterTurnMs = 800; // how long a monster's turn shows before it plays
        private const int GroupBackMs = 30000; // a beaten group comes back after this
        private const int TurnWarningSeconds = 10;

        private sealed partial class Session
        {
            public Fight Fight;
        }

        private sealed class Fighter
        {
            public FightFighterInfo Info;
            public MonsterFigures Monster; // null for the player
            public int Level;
            public GridPoint Cell;
            public int Hp, Ap, Mp, Shield;
            public bool Alive = true, Ready;
        }

        private sealed class Fight
        {
            public int Id;
            public ZoneMap Map;
            public MonsterGroupInfo Group;
            public readonly List<Fighter> Fighters = new List<Fighter>(); // the player first, then the monsters: the turn order
            public GridPoint[] PlacementCells;
            public readonly Dictionary<int, FightSpellInfo> Spells = new Dictionary<int, FightSpellInfo>();
            public readonly Dictionary<int, int> CastableFromTurn = new Dictionary<int, int>(); // spell id → turn after its cooldown
            public bool Fighting;
            public long PlacementEndsMs, TurnEndsMs, ActAtMs;
            public int Active, Turn; // index of the fighter whose turn it is, turn number
            public Fighter Player => Fighters[0];
        }

        private readonly HashSet<string> _groupsFighting = new HashSet<string>(StringComparer.Ordinal);
        private readonly Dictionary<string, long> _groupsBackAt = new Dictionary<string, long>(StringComparer.Ordinal);
        private readonly Random _dice = new Random();
        private int _lastFightId;

        partial void RegisterFights()
        {
            _dispatcher
                .Register<FightPlaceRequest>(Opcode.FightPlaceRequest, (peer, request) => Act(peer, (s, f, now) => OnPlace(s, f, new GridPoint(request.TargetX, request.TargetY))))
                .Register<FightReadyRequest>(Opcode.FightReadyRequest, (peer, request) => Act(peer, OnReady))
                .Register<FightMoveRequest>(Opcode.FightMoveRequest, (peer, request) => Act(peer, (s, f, now) => OnFightMove(s, f, new GridPoint(request.TargetX, request.TargetY))))
                .Register<FightCastRequest>(Opcode.FightCastRequest, (peer, request) => Act(peer, (s, f, now) => OnCast(s, f, request.SpellId, new GridPoint(request.TargetX, request.TargetY), now)))
                .Register<FightEndTurnRequest>(Opcode.FightEndTurnRequest, (peer, request) => Act(peer, OnEndTurn))
                .Register<FightForfeitRequest>(Opcode.FightForfeitRequest, (peer, request) => Act(peer, OnForfeit));
            Arrived += OnArrivedOnGroup;
            Entered += (session, map, now) =>
            {
                foreach (MonsterGroupInfo group in map.Groups)
                    if (_groupsBackAt.ContainsKey(group.GroupId))
                        Send(session.Peer, Opcode.MonsterGroupRemoved, new MonsterGroupRemoved { GroupId = group.GroupId });
                    else if (_groupsFighting.Contains(group.GroupId))
                        Send(session.Peer, Opcode.MonsterGroupChanged, new MonsterGroupChanged { Group = GroupState(group, true) });
            };
            Leaving += session =>
            {
                if (session.Fight == null) return;
                Fight fight = session.Fight;
                session.Fight = null;
                _groupsFighting.Remove(fight.Group.GroupId);
                Broadcast(fight.Map.Id, session, Opcode.MonsterGroupChanged, new MonsterGroupChanged { Group = GroupState(fight.Group, false) });
            };
            Frame += OnFightFrame;
        }

        /// <summary>Runs a fight request of a session in a fight; FightRejected(NotInFight) otherwise.</summary>
        private void Act(NetPeer peer, Func<Session, Fight, long, FightRejectReason> handler)
        {
            if (!_sessions.TryGetValue(peer.Id, out Session session))
                return;
            FightRejectReason reason = session.Fight == null ? FightRejectReason.NotInFight : handler(session, session.Fight, NowMs());
            if (reason != FightRejectReason.None)
                Send(peer, Opcode.FightRejected, new FightRejected { Reason = reason });
        }

        // ---- Start ----

        private void OnArrivedOnGroup(Session session, ZoneMap map, GridPoint cell, long now)
        {
            if (session.Fight != null) return;
            MonsterGroupInfo group = Array.Find(map.Groups, g => g.CellX == cell.X && g.CellY == cell.Y
                && !_groupsFighting.Contains(g.GroupId) && !_groupsBackAt.ContainsKey(g.GroupId));
            if (group == null || !ZoneWorld.TryPlacement(group.GroupId, out var cells)) return;

            var fight = new Fight { Id = ++_lastFightId, Map = map, Group = group, PlacementCells = cells.Players, PlacementEndsMs = now + ZoneWorld.PlacementSeconds * 1000L };
            Character character = session.Character;
            lock (_state.Sync)
            {
                Add(fight, new FightFighterInfo
                {
                    FighterId = 1, Name = character.Name, Key = character.ClassId, EntityId = character.Id, SizeHundredths = 100,
                    ActionPoints = ZoneWorld.FighterActionPoints, MovementPoints = ZoneWorld.FighterMovementPoints,
                    CellX = cells.Players[0].X, CellY = cells.Players[0].Y, Hp = character.Hp, MaxHp = ZoneWorld.MaxHp(character.Level)
                }, null, character.Level);
                foreach (SpellBookEntry spell in character.Sheet.Spells)
                {
                    if (!spell.Known) continue;
                    SpellFigures figures = ZoneWorld.Spell(character.ClassId, spell.SpellId);
                    fight.Spells[spell.SpellId] = new FightSpellInfo
                    {
                        SpellId = spell.SpellId, Name = spell.Name, Element = spell.Element, Rank = spell.Rank, ApCost = spell.ApCost,
                        MinRange = spell.MinRange, MaxRange = spell.MaxRange, InLine = figures.InLine, LineOfSight = figures.LineOfSight,
                        Target = figures.Target, AreaShape = figures.AreaShape, AreaSize = figures.AreaSize, Cooldown = spell.Cooldown,
                        Description = spell.Description, Flavor = spell.Flavor, EffectLines = spell.EffectLines
                    };
                }
            }
            for (int i = 0; i < group.Members.Length && i < cells.Monsters.Length; i++)
            {
                MonsterMemberInfo member = group.Members[i];
                MonsterFigures figures = ZoneWorld.Monster(member.Key);
                int hp = figures.BaseHp + figures.HpPerLevel * member.Level;
                Add(fight, new FightFighterInfo
                {
                    FighterId = i + 2, Name = member.Name, Key = member.Key, Archetype = figures.Archetype, Team = 1, IsBoss = member.IsBoss,
                    SizeHundredths = member.SizeHundredths, ActionPoints = figures.ActionPoints, MovementPoints = figures.MovementPoints,
                    CellX = cells.Monsters[i].X, CellY = cells.Monsters[i].Y, Hp = hp, MaxHp = hp
                }, figures, member.Level);
            }

            session.Fight = fight;
            _groupsFighting.Add(group.GroupId);
            Send(session.Peer, Opcode.FightStarted, new FightStarted
            {
                FightId = fight.Id, YourFighterId = 1, Fighters = fight.Fighters.ConvertAll(f => f.Info).ToArray(),
                Spells = new List<FightSpellInfo>(fight.Spells.Values).ToArray(), PlacementCells = fight.PlacementCells,
                TurnOrder = fight.Fighters.ConvertAll(f => f.Info.FighterId).ToArray(), PlacementEndsAtMs = fight.PlacementEndsMs,
                TurnSeconds = ZoneWorld.TurnSeconds, TurnWarningSeconds = TurnWarningSeconds
            });
            Broadcast(map.Id, null, Opcode.MonsterGroupChanged, new MonsterGroupChanged { Group = GroupState(group, true) });
            Log($"{character.Name} engage le combat {fight.Id} contre {group.GroupId}");
        }

        private static void Add(Fight fight, FightFighterInfo info, MonsterFigures monster, int level) => fight.Fighters.Add(new Fighter
        {
            Info = info, Monster = monster, Level = level, Cell = new GridPoint(info.CellX, info.CellY),
            Hp = info.Hp, Ap = info.ActionPoints, Mp = info.MovementPoints
        });

        private static MonsterGroupInfo GroupState(MonsterGroupInfo group, bool inFight) => new MonsterGroupInfo
        {
            GroupId = group.GroupId, MapId = group.MapId, CellX = group.CellX, CellY = group.CellY, InFight = inFight,
            Affix = group.Affix, Heat = group.Heat, Members = group.Members
        };

        // ---- Placement ----

        private FightRejectReason OnPlace(Session session, Fight fight, GridPoint cell)
        {
            if (fight.Fighting || fight.Player.Ready) return FightRejectReason.WrongPhase;
            if (Array.IndexOf(fight.PlacementCells, cell) < 0) return FightRejectReason.InvalidPlacement;
            if (FighterAt(fight, cell) != null) return FightRejectReason.SlotOccupied;
            fight.Player.Cell = cell;
            SendEvents(session, fight, new List<FightEvent> { new FightEvent { Kind = FightEventKind.Placed, ActorId = 1, CellX = cell.X, CellY = cell.Y } });
            return FightRejectReason.None;
        }

        private FightRejectReason OnReady(Session session, Fight fight, long now)
        {
            if (fight.Fighting) return FightRejectReason.WrongPhase;
            if (fight.Player.Ready) return FightRejectReason.AlreadyReady;
            fight.Player.Ready = true;
            var events = new List<FightEvent> { new FightEvent { Kind = FightEventKind.Ready, ActorId = 1, Value = 1 } };
            Begin(fight, now, events); // the player is the only one of its side to wait for
            SendEvents(session, fight, events);
            return FightRejectReason.None;
        }

        private void Begin(Fight fight, long now, List<FightEvent> events)
        {
            fight.Fighting = true;
            events.Add(new FightEvent { Kind = FightEventKind.FightBegan });
            fight.Turn = 1;
            StartTurn(fight, 0, now, events);
        }

        // ---- Turns ----

        private void StartTurn(Fight fight, int index, long now, List<FightEvent> events)
        {
            Fighter fighter = fight.Fighters[index];
            fight.Active = index;
            fighter.Ap = fighter.Info.ActionPoints;
            fighter.Mp = fighter.Info.MovementPoints;
            fight.TurnEndsMs = now + ZoneWorld.TurnSeconds * 1000L;
            fight.ActAtMs = now + MonsterTurnMs;
            events.Add(new FightEvent { Kind = FightEventKind.TurnStarted, ActorId = fighter.Info.FighterId, Value = fighter.Ap, Value2 = fighter.Mp, Value3 = fight.Turn });
        }

        /// <summary>The next living fighter's turn; past the last one a new turn number begins.</summary>
        private void NextTurn(Fight fight, long now, List<FightEvent> events)
        {
            int index = fight.Active;
            do
            {
                index++;
                if (index == fight.Fighters.Count)
                {
                    index = 0;
                    fight.Turn++;
                }
            }
            while (!fight.Fighters[index].Alive);
            StartTurn(fight, index, now, events);
        }

        private FightRejectReason OnEndTurn(Session session, Fight fight, long now)
        {
            if (!fight.Fighting) return FightRejectReason.WrongPhase;
            if (fight.Active != 0) return FightRejectReason.NotYourTurn;
            var events = new List<FightEvent>();
            NextTurn(fight, now, events);
            SendEvents(session, fight, events);
            return FightRejectReason.None;
        }

        private void OnFightFrame(long now)
        {
            foreach (Session session in new List<Session>(_sessions.Values))
            {
                Fight fight = session.Fight;
                if (fight == null) continue;
                var events = new List<FightEvent>();
                if (!fight.Fighting && now >= fight.PlacementEndsMs)
                    Begin(fight, now, events);
                else if (fight.Fighting && fight.Active == 0 && now >= fight.TurnEndsMs)
                    NextTurn(fight, now, events);
                else if (fight.Fighting && fight.Active != 0 && now >= fight.ActAtMs)
                {
                    MonsterTurn(fight, fight.Fighters[fight.Active], events);
                    if (!fight.Player.Alive)
                    {
                        SendEvents(session, fight, events);
                        End(session, fight, false, now);
                        continue;
                    }
                    NextTurn(fight, now, events);
                }
                if (events.Count > 0)
                    SendEvents(session, fight, events);
            }
            foreach ((string groupId, long backAt) in new List<KeyValuePair<string, long>>(_groupsBackAt))
            {
                if (now < backAt) continue;
                _groupsBackAt.Remove(groupId);
                foreach (ZoneMap map in _maps.Values)
                    foreach (MonsterGroupInfo group in map.Groups)
                        if (group.GroupId == groupId)
                            Broadcast(map.Id, null, Opcode.MonsterGroupChanged, new MonsterGroupChanged { Group = GroupState(group, false) });
            }
        }

        /// <summary>A monster steps toward the player as far as its movement points go, then hits if it stands in reach.</summary>
        private void MonsterTurn(Fight fight, Fighter monster, List<FightEvent> events)
        {
            Fighter player = fight.Player;
            var path = new List<GridPoint>();
            MapGrid grid = fight.Map.Grid;
            if (FightGeometry.TryFindPath(grid, monster.Cell, player.Cell, cell => cell != player.Cell && FighterAt(fight, cell) != null,
                grid.Width * grid.Height, path))
            {
                int steps = Math.Min(monster.Mp, path.Count - 1);
                if (steps > 0)
                {
                    path.RemoveRange(steps, path.Count - steps);
                    monster.Cell = path[^1];
                    monster.Mp -= steps;
                    events.Add(new FightEvent { Kind = FightEventKind.Moved, ActorId = monster.Info.FighterId, Cells = path.ToArray(), Value = steps, CellX = monster.Cell.X, CellY = monster.Cell.Y });
                }
            }
            MonsterFigures figures = monster.Monster;
            if (FightGeometry.Distance(monster.Cell, player.Cell) > 1 || monster.Ap < figures.AttackAp) return;
            monster.Ap -= figures.AttackAp;
            events.Add(new FightEvent { Kind = FightEventKind.SpellCast, ActorId = monster.Info.FighterId, SpellId = figures.AttackSpellId, CellX = player.Cell.X, CellY = player.Cell.Y, Value = figures.AttackAp });
            Hit(monster, player, figures.AttackSpellId, _dice.Next(figures.AttackMin, figures.AttackMax + 1), events);
        }

        // ---- The player's turn ----

        private FightRejectReason OnFightMove(Session session, Fight fight, GridPoint target)
        {
            if (!fight.Fighting) return FightRejectReason.WrongPhase;
            if (fight.Active != 0) return FightRejectReason.NotYourTurn;
            Fighter player = fight.Player;
            MapGrid grid = fight.Map.Grid;
            var path = new List<GridPoint>();
            if (!grid.IsWalkable(target)) return FightRejectReason.InvalidCell;
            if (!FightGeometry.TryFindPath(grid, player.Cell, target, cell => FighterAt(fight, cell) != null, grid.Width * grid.Height, path))
                return FightRejectReason.NoPath;
            if (path.Count > player.Mp) return FightRejectReason.NotEnoughMp;
            player.Cell = target;
            player.Mp -= path.Count;
            SendEvents(session, fight, new List<FightEvent>
            {
                new FightEvent { Kind = FightEventKind.Moved, ActorId = 1, Cells = path.ToArray(), Value = path.Count, CellX = target.X, CellY = target.Y }
            });
            return FightRejectReason.None;
        }

        private FightRejectReason OnCast(Session session, Fight fight, int spellId, GridPoint target, long now)
        {
            if (!fight.Fighting) return FightRejectReason.WrongPhase;
            if (fight.Active != 0) return FightRejectReason.NotYourTurn;
            if (!fight.Spells.TryGetValue(spellId, out FightSpellInfo spell)) return FightRejectReason.UnknownSpell;
            Fighter player = fight.Player;
            if (player.Ap < spell.ApCost) return FightRejectReason.NotEnoughAp;
            if (fight.CastableFromTurn.TryGetValue(spellId, out int turn) && fight.Turn < turn) return FightRejectReason.OnCooldown;
            int distance = FightGeometry.Distance(player.Cell, target);
            if (distance < spell.MinRange || distance > spell.MaxRange || (spell.InLine && !FightGeometry.InLine(player.Cell, target)))
                return FightRejectReason.OutOfRange;
            MapGrid grid = fight.Map.Grid;
            if (spell.LineOfSight && distance > 0 && !FightGeometry.HasLineOfSight(grid, player.Cell, target))
                return FightRejectReason.NoLineOfSight;
            Fighter aimed = FighterAt(fight, target);
            if (spell.Target == FightTargetKind.Enemy && (aimed == null || aimed.Info.Team == 0)
                || spell.Target == FightTargetKind.Ally && (aimed == null || aimed.Info.Team != 0)
                || spell.Target == FightTargetKind.Cell && !grid.IsWalkable(target))
                return FightRejectReason.InvalidTarget;

            player.Ap -= spell.ApCost;
            if (spell.Cooldown > 0) fight.CastableFromTurn[spellId] = fight.Turn + spell.Cooldown;
            var events = new List<FightEvent> { new FightEvent { Kind = FightEventKind.SpellCast, ActorId = 1, SpellId = spellId, CellX = target.X, CellY = target.Y, Value = spell.ApCost } };
            SpellFigures figures = ZoneWorld.Spell(session.Character.ClassId, spellId);
            var area = new List<GridPoint>();
            FightGeometry.AreaCells(grid, spell.AreaShape, spell.AreaSize, target, player.Cell, area);
            foreach (GridPoint cell in area)
            {
                Fighter hit = FighterAt(fight, cell);
                if (hit == null || (hit.Info.Team == player.Info.Team) != (spell.Target == FightTargetKind.Ally)) continue;
                if (figures.DamageMax > 0)
                    Hit(player, hit, spellId, _dice.Next(figures.DamageMin, figures.DamageMax + 1), events);
                if (figures.HealMax > 0)
                {
                    int healed = Math.Min(_dice.Next(figures.HealMin, figures.HealMax + 1), hit.Info.MaxHp - hit.Hp);
                    hit.Hp += healed;
                    events.Add(new FightEvent { Kind = FightEventKind.Heal, ActorId = 1, TargetId = hit.Info.FighterId, SpellId = spellId, Value = healed });
                }
                if (figures.Status is FightStatusKind status && hit.Alive)
                {
                    if (status == FightStatusKind.Shield) hit.Shield += figures.StatusValue;
                    events.Add(new FightEvent { Kind = FightEventKind.StatusApplied, ActorId = 1, TargetId = hit.Info.FighterId, SpellId = spellId, Value = (int)status, Value2 = figures.StatusValue });
                }
            }
            SendEvents(session, fight, events);
            if (!fight.Fighters.Exists(f => f.Info.Team != 0 && f.Alive))
                End(session, fight, true, now);
            return FightRejectReason.None;
        }

        private FightRejectReason OnForfeit(Session session, Fight fight, long now)
        {
            fight.Player.Alive = false;
            SendEvents(session, fight, new List<FightEvent> { new FightEvent { Kind = FightEventKind.Forfeit, ActorId = 1 } });
            End(session, fight, false, now);
            return FightRejectReason.None;
        }

        private static void Hit(Fighter actor, Fighter target, int spellId, int damage, List<FightEvent> events)
        {
            int absorbed = Math.Min(damage, target.Shield);
            target.Shield -= absorbed;
            int lost = Math.Min(damage - absorbed, target.Hp);
            target.Hp -= lost;
            events.Add(new FightEvent { Kind = FightEventKind.ElementalDamage, ActorId = actor.Info.FighterId, TargetId = target.Info.FighterId, SpellId = spellId, Value = lost, Value2 = absorbed });
            if (target.Hp > 0) return;
            target.Alive = false;
            events.Add(new FightEvent { Kind = FightEventKind.Died, ActorId = actor.Info.FighterId, TargetId = target.Info.FighterId });
        }

        private static Fighter FighterAt(Fight fight, GridPoint cell) => fight.Fighters.Find(f => f.Alive && f.Cell == cell);

        private void SendEvents(Session session, Fight fight, List<FightEvent> events) =>
            Send(session.Peer, Opcode.FightEvents, new FightEvents { FightId = fight.Id, Events = events.ToArray(), TurnEndsAtMs = fight.Fighting ? fight.TurnEndsMs : 0 });

        // ---- The end ----

        /// <summary>
        /// Pays a victory (experience per monster level, levels passed, loot in the bag) or sends a defeat back to the
        /// start map; then tells the map what became of the group.
        /// </summary>
        private void End(Session session, Fight fight, bool victory, long now)
        {
            session.Fight = null;
            Character character = session.Character;
            long gained = 0;
            long flouz = 0;
            var loot = new List<LootItemInfo>();
            if (victory)
                foreach (Fighter monster in fight.Fighters)
                {
                    if (monster.Monster == null) continue;
                    gained += ZoneWorld.ExperiencePerMonsterLevel * monster.Level;
                    flouz += 5L * monster.Level;
                    LootItemInfo same = loot.Find(l => l.TemplateId == monster.Monster.LootTemplateId);
                    if (same != null)
                        same.Quantity++;
                    else if (monster.Monster.LootTemplateId != 0)
                        loot.Add(new LootItemInfo { TemplateId = monster.Monster.LootTemplateId, Name = monster.Monster.LootName, Quantity = 1 });
                }
            lock (_state.Sync)
            {
                character.Hp = Math.Max(1, fight.Player.Hp);
                CharacterSheet sheet = character.Sheet;
                bool leveledUp = ZoneWorld.AddExperience(character, gained);
                Send(session.Peer, Opcode.FightEnded, new FightEnded
                {
                    Victory = victory, Experience = sheet.Experience, ExperienceGained = gained, Hp = character.Hp,
                    MaxHp = ZoneWorld.MaxHp(character.Level), Level = character.Level, LeveledUp = leveledUp,
                    RespawnMapId = victory ? string.Empty : GameState.StartMapId
                });
                Send(session.Peer, Opcode.EntityVitals, ZoneWorld.Vitals(character));
                Send(session.Peer, Opcode.CharacterSheet, sheet);
                if (victory)
                {
                    Stow(character, loot);
                    character.Inventory.Flouz += flouz;
                    Send(session.Peer, Opcode.LootReceived, new LootReceived { Flouz = flouz, Items = loot.ToArray() });
                    Send(session.Peer, Opcode.InventorySnapshot, character.Inventory);
                }
            }
            _groupsFighting.Remove(fight.Group.GroupId);
            if (victory)
            {
                _groupsBackAt[fight.Group.GroupId] = now + GroupBackMs;
                Broadcast(fight.Map.Id, null, Opcode.MonsterGroupRemoved, new MonsterGroupRemoved { GroupId = fight.Group.GroupId });
            }
            else
            {
                Broadcast(fight.Map.Id, null, Opcode.MonsterGroupChanged, new MonsterGroupChanged { Group = GroupState(fight.Group, false) });
                ChangeMap(session, fight.Map, _maps[GameState.StartMapId], now);
            }
            Log($"{character.Name} : combat {fight.Id} {(victory ? "gagné" : "perdu")} (+{gained} XP, niveau {character.Level})");
        }

        /// <summary>Adds the loot to the bag, on a stack of the same item or in the first free slot.</summary>
        private static void Stow(Character character, List<LootItemInfo> loot)
        {
            var items = new List<InventoryItemInfo>(character.Inventory.Items);
            foreach (LootItemInfo drop in loot)
            {
                InventoryItemInfo stack = items.Find(i => i.TemplateId == drop.TemplateId && i.Container == (int)ItemContainerKind.Bag);
                if (stack != null)
                {
                    stack.Quantity += drop.Quantity;
                    continue;
                }
                int slot = 0;
                while (items.Exists(i => i.Container == (int)ItemContainerKind.Bag && i.Slot == slot)) slot++;
                items.Add(new InventoryItemInfo
                {
                    ItemId = character.NextItemId++, TemplateId = drop.TemplateId, Name = drop.Name, Quantity = drop.Quantity,
                    Kind = (int)ItemKind.Material, Container = (int)ItemContainerKind.Bag, Slot = slot, RequiredLevel = 1
                });
            }
            character.Inventory.Items = items.ToArray();
        }
    }
}
