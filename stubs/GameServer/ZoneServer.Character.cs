// Stand-in for the game server's zone server (character field): a plain replacement that lets the client run; not the real server.
using System;
using System.Collections.Generic;
using LiteNetLib;
using MMO.Shared.Protocol;
using MMO.Shared.World;

namespace Peltedex.Stubs.GameServer
{
    /// <summary>
    /// The character's own requests: bag and equipment, mount, characteristic points, quest tracking and renown.
    /// Each answer is the changed snapshot of the character's state, kept on <see cref="Character"/>.
    /// </summary>
    public sealed partial class ZoneServer
    {
        private const int MountSlot = 7;

        partial void RegisterCharacter()
        {
            _dispatcher
                .Register<ItemMoveRequest>(Opcode.ItemMoveRequest, OnItemMove)
                .Register<ItemUseRequest>(Opcode.ItemUseRequest, OnItemUse)
                .Register<ItemDestroyRequest>(Opcode.ItemDestroyRequest, OnItemDestroy)
                .Register<MountRequest>(Opcode.MountRequest, OnMountRequest)
                .Register<StatAllocateRequest>(Opcode.StatAllocate, OnStatAllocate)
                .Register<QuestTrackRequest>(Opcode.QuestTrackRequest, OnQuestTrack)
                .Register<RenownRequest>(Opcode.RenownRequest, (peer, _) => SendRenown(peer))
                .Register<RenownWearRequest>(Opcode.RenownWear, OnRenownWear);
            Entered += (session, map, now) => SendGuide(session);
        }

        // ---- Bag and equipment ----

        private void OnItemMove(NetPeer peer, ItemMoveRequest move)
        {
            if (!_sessions.TryGetValue(peer.Id, out Session session))
                return;
            Character character = session.Character;
            bool dismounted = false;
            lock (_state.Sync)
            {
                InventoryItemInfo item = Item(character, move.ItemId);
                InventoryRejectReason reason = session.Fight != null ? InventoryRejectReason.InFight
                    : item == null ? InventoryRejectReason.UnknownItem
                    : move.ToContainer == ItemContainerKind.Equipment ? Equip(character, item, move.Slot)
                    : Unequip(character, item, move.Slot, out dismounted);
                if (reason != InventoryRejectReason.None)
                {
                    Send(peer, Opcode.InventoryRejected, new InventoryRejected { Reason = reason });
                    return;
                }
                character.Sheet.GearBonuses = ZoneWorld.GearBonuses(character.Inventory);
                ZoneWorld.UpdateCosts(character.Sheet);
                Send(peer, Opcode.InventorySnapshot, character.Inventory);
                Send(peer, Opcode.CharacterSheet, character.Sheet);
            }
            if (dismounted)
                ShowEntity(session);
        }

        private static InventoryRejectReason Equip(Character character, InventoryItemInfo item, short slot)
        {
            if (item.Kind != (int)ItemKind.Equipment || (slot >= 0 && slot != item.EquipSlot))
                return InventoryRejectReason.WrongSlot;
            if (item.RequiredLevel > character.Level)
                return InventoryRejectReason.LevelTooLow;
            if (item.Container == (int)ItemContainerKind.Equipment)
                return InventoryRejectReason.None;
            // The piece worn in that slot goes to the bag cell the new one leaves.
            InventoryItemInfo worn = Array.Find(character.Inventory.Items,
                other => other.Container == (int)ItemContainerKind.Equipment && other.Slot == item.EquipSlot);
            if (worn != null)
            {
                ZoneWorld.Wear(character.Sheet, worn, -1);
                worn.Container = (int)ItemContainerKind.Bag;
                worn.Slot = item.Slot;
            }
            item.Container = (int)ItemContainerKind.Equipment;
            item.Slot = item.EquipSlot;
            ZoneWorld.Wear(character.Sheet, item, 1);
            return InventoryRejectReason.None;
        }

        /// <summary>To the bag cell asked, or the first free one when it is taken or not given.</summary>
        private static InventoryRejectReason Unequip(Character character, InventoryItemInfo item, short slot, out bool dismounted)
        {
            dismounted = false;
            InventorySnapshot bag = character.Inventory;
            if (slot >= bag.BagSize)
                return InventoryRejectReason.WrongSlot;
            int cell = slot >= 0 && BagItemAt(bag, slot) == null ? slot : -1;
            for (int i = 0; cell < 0 && i < bag.BagSize; i++)
                if (BagItemAt(bag, i) == null) cell = i;
            if (cell < 0)
                return InventoryRejectReason.BagFull;
            if (item.Container == (int)ItemContainerKind.Equipment)
            {
                ZoneWorld.Wear(character.Sheet, item, -1);
                // Taking the saddle off puts the rider on foot.
                if (item.EquipSlot == MountSlot && character.Mount.Length > 0)
                {
                    character.Mount = string.Empty;
                    dismounted = true;
                }
            }
            item.Container = (int)ItemContainerKind.Bag;
            item.Slot = cell;
            return InventoryRejectReason.None;
        }

        private void OnItemUse(NetPeer peer, ItemUseRequest use)
        {
            if (!_sessions.TryGetValue(peer.Id, out Session session))
                return;
            Character character = session.Character;
            lock (_state.Sync)
            {
                InventoryItemInfo item = Item(character, use.ItemId);
                InventoryRejectReason reason = session.Fight != null ? InventoryRejectReason.InFight
                    : item == null ? InventoryRejectReason.UnknownItem
                    : item.Kind != (int)ItemKind.Consumable || item.Container != (int)ItemContainerKind.Bag ? InventoryRejectReason.NotUsable
                    : InventoryRejectReason.None;
                if (reason != InventoryRejectReason.None)
                {
                    Send(peer, Opcode.InventoryRejected, new InventoryRejected { Reason = reason });
                    return;
                }
                character.Hp = Math.Min(ZoneWorld.MaxHp(character.Level), character.Hp + item.HealHp);
                TakeFromBag(character, item, 1);
                Send(peer, Opcode.InventorySnapshot, character.Inventory);
                Send(peer, Opcode.EntityVitals, ZoneWorld.Vitals(character));
            }
        }

        private void OnItemDestroy(NetPeer peer, ItemDestroyRequest destroy)
        {
            if (!_sessions.TryGetValue(peer.Id, out Session session))
                return;
            Character character = session.Character;
            lock (_state.Sync)
            {
                InventoryItemInfo item = Item(character, destroy.ItemId);
                InventoryRejectReason reason = session.Fight != null ? InventoryRejectReason.InFight
                    : item == null ? InventoryRejectReason.UnknownItem
                    : item.Kind == (int)ItemKind.Quest ? InventoryRejectReason.QuestItem
                    : item.Container != (int)ItemContainerKind.Bag ? InventoryRejectReason.WrongSlot
                    : destroy.Quantity <= 0 || destroy.Quantity > item.Quantity ? InventoryRejectReason.BadQuantity
                    : InventoryRejectReason.None;
                if (reason != InventoryRejectReason.None)
                {
                    Send(peer, Opcode.InventoryRejected, new InventoryRejected { Reason = reason });
                    return;
                }
                TakeFromBag(character, item, destroy.Quantity);
                Send(peer, Opcode.InventorySnapshot, character.Inventory);
            }
            Log($"{character.Name} détruit {destroy.Quantity} × objet #{destroy.ItemId}");
        }

        private static InventoryItemInfo Item(Character character, long itemId) =>
            Array.Find(character.Inventory.Items, item => item.ItemId == itemId);

        private static InventoryItemInfo BagItemAt(InventorySnapshot bag, int slot) =>
            Array.Find(bag.Items, item => item.Container == (int)ItemContainerKind.Bag && item.Slot == slot);

        // ---- Mount ----

        /// <summary>Rides the mount of the saddle worn, or leaves it; the others on the map see the entity change.</summary>
        private void OnMountRequest(NetPeer peer, MountRequest request)
        {
            if (!_sessions.TryGetValue(peer.Id, out Session session))
                return;
            Character character = session.Character;
            lock (_state.Sync)
            {
                InventoryItemInfo saddle = Array.Find(character.Inventory.Items,
                    item => item.Container == (int)ItemContainerKind.Equipment && item.Slot == MountSlot);
                string model = request.Mount && saddle != null ? saddle.MountModel : string.Empty;
                if ((request.Mount && model.Length == 0) || session.Fight != null)
                {
                    Send(peer, Opcode.InventoryRejected, new InventoryRejected
                    {
                        Reason = session.Fight != null ? InventoryRejectReason.InFight : InventoryRejectReason.UnknownItem
                    });
                    return;
                }
                character.Mount = model;
            }
            ShowEntity(session);
            Log($"{character.Name} " + (character.Mount.Length > 0 ? $"monte {character.Mount}" : "met pied à terre"));
        }

        /// <summary>The session's entity as it now is, to itself and to the others on its map.</summary>
        private void ShowEntity(Session session)
        {
            EntityInfo entity;
            GridPoint cell = CellAt(session, NowMs());
            lock (_state.Sync) entity = ZoneWorld.Entity(session.Character, cell);
            var spawned = new EntitySpawned { Entity = entity };
            Send(session.Peer, Opcode.EntitySpawned, spawned);
            Broadcast(session.MapId, session, Opcode.EntitySpawned, spawned);
        }

        // ---- Characteristics ----

        /// <summary>Spends capital points one point at a time, each at the price of its figure then.</summary>
        private void OnStatAllocate(NetPeer peer, StatAllocateRequest request)
        {
            if (!_sessions.TryGetValue(peer.Id, out Session session))
                return;
            CharacterSheet sheet = session.Character.Sheet;
            lock (_state.Sync)
            {
                int index = Array.IndexOf(ZoneWorld.SheetStats, (int)request.Stat);
                int cost = 0;
                for (int i = 0; index >= 0 && i < request.Points && cost <= sheet.CapitalPoints; i++)
                    cost += ZoneWorld.PointCost(index, ZoneWorld.Figure(sheet, request.Stat) + i);
                CharacterRejectReason reason = session.Fight != null ? CharacterRejectReason.InFight
                    : index < 0 || request.Points <= 0 ? CharacterRejectReason.UnknownStat
                    : cost > sheet.CapitalPoints ? CharacterRejectReason.NotEnoughPoints
                    : CharacterRejectReason.None;
                if (reason != CharacterRejectReason.None)
                {
                    Send(peer, Opcode.CharacterRejected, new CharacterRejected { Reason = reason });
                    return;
                }
                sheet.CapitalPoints -= cost;
                ZoneWorld.AddToFigure(sheet, request.Stat, request.Points);
                ZoneWorld.UpdateCosts(sheet);
                Send(peer, Opcode.CharacterSheet, sheet);
            }
        }

        // ---- Quests ----

        private void OnQuestTrack(NetPeer peer, QuestTrackRequest request)
        {
            if (!_sessions.TryGetValue(peer.Id, out Session session))
                return;
            lock (_state.Sync)
            {
                QuestInfo quest = Array.Find(session.Character.Quests.Quests, q => q.QuestId == request.QuestId);
                if (quest == null)
                {
                    Log($"suivi d'une quête inconnue : {request.QuestId}");
                    return;
                }
                quest.Tracked = request.Tracked;
                if (request.Tracked) session.Character.GuidedQuest = quest.QuestId;
                Send(peer, Opcode.QuestSnapshot, session.Character.Quests);
            }
            SendGuide(session);
        }

        /// <summary>
        /// Toward the quest tracked last (or else the first tracked) that is active, seen from the session's map: its goal cell there, or the exit to the
        /// goal's map; no goal (-1) when nothing is tracked.
        /// </summary>
        private void SendGuide(Session session)
        {
            var guide = new QuestGuide { MapId = session.MapId, GoalX = -1, GoalY = -1 };
            lock (_state.Sync)
            {
                Predicate<QuestInfo> guided = q => q.Tracked && q.State == QuestStatus.Active && ZoneWorld.QuestGoals.ContainsKey(q.QuestId);
                QuestInfo quest = Array.Find(session.Character.Quests.Quests, q => guided(q) && q.QuestId == session.Character.GuidedQuest)
                    ?? Array.Find(session.Character.Quests.Quests, guided);
                if (quest != null)
                {
                    (string mapId, int x, int y, string label) = ZoneWorld.QuestGoals[quest.QuestId];
                    guide.QuestId = quest.QuestId;
                    guide.Label = label;
                    MapExitInfo exit = mapId == session.MapId ? null
                        : Array.Find(_maps[session.MapId].Exits, e => e.TargetMapId == mapId);
                    if (mapId == session.MapId)
                        (guide.GoalX, guide.GoalY) = (x, y);
                    else if (exit != null)
                        (guide.GoalX, guide.GoalY, guide.TargetMapId) = (exit.CellX, exit.CellY, mapId);
                }
            }
            Send(session.Peer, Opcode.QuestGuide, guide);
        }

        // ---- Renown ----

        /// <summary>The character's domains ranked among the players now connected; the best at TenantMinLevel or more holds it.</summary>
        private void SendRenown(NetPeer peer)
        {
            if (!_sessions.TryGetValue(peer.Id, out Session session))
                return;
            var sheet = new RenownSheet { Worn = session.Character.RenownWorn, TenantMinLevel = ZoneWorld.TenantMinLevel };
            var entries = new List<RenownEntry>();
            lock (_state.Sync)
            {
                foreach (RenownEntry own in session.Character.Renown)
                {
                    var entry = new RenownEntry
                    {
                        Domain = own.Domain, Label = own.Label, Kind = own.Kind, Element = own.Element, Level = own.Level, Permille = own.Permille
                    };
                    long points = ZoneWorld.RenownPoints(own);
                    RenownEntry best = null;
                    string bestName = string.Empty;
                    foreach (Session other in _sessions.Values)
                    {
                        RenownEntry theirs = Array.Find(other.Character.Renown ?? Array.Empty<RenownEntry>(), e => e.Domain == own.Domain);
                        if (theirs == null) continue;
                        entry.Ranked++;
                        if (ZoneWorld.RenownPoints(theirs) > points) entry.Rank++;
                        if (theirs.Level >= ZoneWorld.TenantMinLevel && (best == null || ZoneWorld.RenownPoints(theirs) > ZoneWorld.RenownPoints(best)))
                            (best, bestName) = (theirs, other.Character.Name);
                    }
                    entry.Rank++;
                    entry.IsTenant = best == own;
                    if (best != null && !entry.IsTenant)
                        (entry.Tenant, entry.TenantLevel, entry.Gap) = (bestName, best.Level, ZoneWorld.RenownPoints(best) - points + 1);
                    entries.Add(entry);
                }
            }
            sheet.Entries = entries.ToArray();
            Send(peer, Opcode.RenownSheet, sheet);
        }

        /// <summary>Wears a domain's glow (empty: none); a glow that shows gets its banner and is seen by the others.</summary>
        private void OnRenownWear(NetPeer peer, RenownWearRequest request)
        {
            if (!_sessions.TryGetValue(peer.Id, out Session session))
                return;
            RenownEntry worn;
            lock (_state.Sync)
            {
                worn = Array.Find(session.Character.Renown, e => e.Domain == request.Domain);
                if (worn == null && request.Domain.Length > 0)
                {
                    Send(peer, Opcode.CharacterRejected, new CharacterRejected { Reason = CharacterRejectReason.UnknownDomain });
                    return;
                }
                session.Character.RenownWorn = request.Domain;
            }
            SendRenown(peer);
            int tier = worn == null ? 0 : RenownTiers.TierOf(worn.Level);
            if (tier > 0)
                Send(peer, Opcode.RenownBanner, new RenownBanner
                {
                    Kind = RenownBannerKind.Mastery, Heading = "Lueur arborée", Title = worn.Label,
                    Text = $"Palier {tier} : tous voient ta lueur."
                });
            ShowEntity(session);
        }
    }
}
