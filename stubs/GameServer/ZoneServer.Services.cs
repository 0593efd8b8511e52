// Stand-in for the game server's zone server (NPC services, Spiral, notebook, floor puzzle): a plain replacement that lets the client run; not the real server.
using System;
using System.Collections.Generic;
using System.Globalization;
using LiteNetLib;
using MMO.Shared.Protocol;
using MMO.Shared.World;

namespace Peltedex.Stubs.GameServer
{
    /// <summary>
    /// The NPC services (shop, healer, respec and spell variants, workshop, auction house), the Spiral, the notebook's
    /// challenges and the floor puzzle of the Salle des Échos. Every answer is computed from the request and the
    /// character's state; auction listings are held for the whole server.
    /// </summary>
    public sealed partial class ZoneServer
    {
        private const int AuctionPageSize = 8;

        private sealed partial class Session
        {
            // The Spiral.
            public int SpiralKeys = ZoneWorld.SpiralStartKeys;
            public int SpiralBest;
            public int SpiralRuns;
            public bool AtParvis;
            public bool InSpiralRun;
            public int SpiralFloor;
            public long SpiralFlouz;
            public int SpiralChests;
            public SpiralChoiceInfo[] SpiralChoices = Array.Empty<SpiralChoiceInfo>();
            public List<SpiralBoonInfo> SpiralBoons = new List<SpiralBoonInfo>();
            // The notebook: what each challenge counts, and the daily slots swapped by a reroll (slot → spare).
            public Dictionary<string, int> ChallengeCounts = new Dictionary<string, int>();
            public Dictionary<int, int> ChallengeSwaps = new Dictionary<int, int>();
            // The floor puzzle.
            public int PuzzleProgress;
            public int PuzzleLit;
            public bool PuzzleSolved;
        }

        private sealed class Listing
        {
            public long Id;
            public Character Seller;
            public InventoryItemInfo Item;
            public long Price;
            public long EndsAtMs;
            public AuctionState State;
        }

        private readonly List<Listing> _listings = new List<Listing>();
        private long _nextListingId = 1;

        partial void RegisterServices()
        {
            _dispatcher
                .Register<ServiceOpenRequest>(Opcode.ServiceOpen, OnServiceOpen)
                .Register<ShopBuyRequest>(Opcode.ShopBuy, OnShopBuy)
                .Register<ShopSellRequest>(Opcode.ShopSell, OnShopSell)
                .Register<HealRequest>(Opcode.HealRequest, OnHeal)
                .Register<RespecRequest>(Opcode.Respec, OnRespec)
                .Register<SpellVariantRequest>(Opcode.SpellVariant, OnSpellVariant)
                .Register<CraftRequest>(Opcode.CraftRequest, OnCraft)
                .Register<AuctionBrowseRequest>(Opcode.AuctionBrowse, OnAuctionBrowse)
                .Register<AuctionListRequest>(Opcode.AuctionListRequest, OnAuctionList)
                .Register<AuctionBuyRequest>(Opcode.AuctionBuyRequest, OnAuctionBuy)
                .Register<AuctionCollectRequest>(Opcode.AuctionCollectRequest, OnAuctionCollect)
                .Register<AuctionCancelRequest>(Opcode.AuctionCancelRequest, OnAuctionCancel)
                .Register<SpiralRequest>(Opcode.SpiralRequest, OnSpiral);
            Entered += OnPuzzleEntered;
            Arrived += OnPuzzleArrived;
        }

        // ---- Opening a service ----

        /// <summary>The session of the peer, when the NPC offers this service on the session's map; else the refusal is sent.</summary>
        private bool Serving(NetPeer peer, string npcId, ServiceKind kind, out Session session)
        {
            if (!_sessions.TryGetValue(peer.Id, out session))
                return false;
            (ServiceKind offered, NpcInfo npc, string _) = ZoneWorld.ServiceOf(npcId);
            if (offered == ServiceKind.None || offered != kind || npc.MapId != session.MapId)
                return Reject(session, ServiceRejectReason.UnknownNpc);
            if (session.Fight != null)
                return Reject(session, ServiceRejectReason.InFight);
            return true;
        }

        private bool Reject(Session session, ServiceRejectReason reason)
        {
            Send(session.Peer, Opcode.ServiceRejected, new ServiceRejected { Reason = reason });
            return false;
        }

        /// <summary>The outcome, after the changed snapshots; call under the lock.</summary>
        private void Done(Session session, ServiceRequestKind kind, bool inventory = true, bool sheet = false, bool vitals = false)
        {
            Character character = session.Character;
            // The sheet first: the windows redraw on the bag's change and read the sheet then.
            if (sheet) Send(session.Peer, Opcode.CharacterSheet, character.Sheet);
            if (inventory) Send(session.Peer, Opcode.InventorySnapshot, character.Inventory);
            if (vitals) Send(session.Peer, Opcode.EntityVitals, ZoneWorld.Vitals(character));
            Send(session.Peer, Opcode.ServiceResult, new ServiceResult { Kind = kind });
        }

        private void OnServiceOpen(NetPeer peer, ServiceOpenRequest open)
        {
            ServiceKind kind = ZoneWorld.ServiceOf(open.NpcId).Kind;
            if (!Serving(peer, open.NpcId, kind, out Session session))
                return;
            lock (_state.Sync)
                Send(peer, Opcode.ServiceOpened, Opened(session, kind, open.NpcId));
        }

        /// <summary>What the service shows at opening, from the character's state; under the lock.</summary>
        private static ServiceOpened Opened(Session session, ServiceKind kind, string npcId)
        {
            var opened = new ServiceOpened { Kind = kind, NpcId = npcId };
            switch (kind)
            {
                case ServiceKind.Shop:
                    opened.Items = Array.ConvertAll(ZoneWorld.ShopStock, id =>
                    {
                        InventoryItemInfo item = ZoneWorld.NewItem(id, 1);
                        item.Price = ZoneWorld.Templates[id].Price;
                        return item;
                    });
                    break;
                case ServiceKind.Healer:
                    opened.Price = ZoneWorld.HealPrice;
                    break;
                case ServiceKind.Respec:
                    opened.Price = ZoneWorld.RespecPrice;
                    opened.VariantCost = ZoneWorld.VariantPrice;
                    break;
                case ServiceKind.Workshop:
                    opened.Profession = Profession(session.Character);
                    opened.Recipes = Array.ConvertAll(ZoneWorld.Recipes, recipe => new RecipeInfo
                    {
                        RecipeId = recipe.Id, Name = ZoneWorld.Templates[recipe.Makes].Name, RequiredLevel = recipe.RequiredLevel,
                        Ingredients = Array.ConvertAll(recipe.Needs, need => new RecipeIngredientInfo
                        {
                            TemplateId = need.TemplateId, Name = ZoneWorld.Templates[need.TemplateId].Name, Quantity = need.Quantity,
                            Owned = Owned(session.Character, need.TemplateId)
                        })
                    });
                    break;
                case ServiceKind.AuctionHouse:
                    opened.TaxPercent = ZoneWorld.AuctionTaxPercent;
                    break;
            }
            return opened;
        }

        // ---- Shop, healer, respec, spell variants ----

        private void OnShopBuy(NetPeer peer, ShopBuyRequest buy)
        {
            if (!Serving(peer, buy.NpcId, ServiceKind.Shop, out Session session))
                return;
            if (Array.IndexOf(ZoneWorld.ShopStock, buy.TemplateId) < 0)
            {
                Reject(session, ServiceRejectReason.UnknownItem);
                return;
            }
            InventoryItemInfo template = ZoneWorld.Templates[buy.TemplateId];
            lock (_state.Sync)
            {
                Character character = session.Character;
                long cost = template.Price * buy.Quantity;
                if (buy.Quantity < 1) Reject(session, ServiceRejectReason.BadQuantity);
                else if (character.Level < template.RequiredLevel) Reject(session, ServiceRejectReason.LevelTooLow);
                else if (character.Inventory.Flouz < cost) Reject(session, ServiceRejectReason.NotEnoughFlouz);
                else if (!PutInBag(character, ZoneWorld.NewItem(buy.TemplateId, buy.Quantity))) Reject(session, ServiceRejectReason.BagFull);
                else
                {
                    character.Inventory.Flouz -= cost;
                    Count(session, "buy", 1);
                    Done(session, ServiceRequestKind.ShopBuy);
                }
            }
        }

        private void OnShopSell(NetPeer peer, ShopSellRequest sell)
        {
            if (!Serving(peer, sell.NpcId, ServiceKind.Shop, out Session session))
                return;
            lock (_state.Sync)
            {
                Character character = session.Character;
                InventoryItemInfo item = BagItem(character, sell.ItemId);
                if (item == null) Reject(session, ServiceRejectReason.UnknownItem);
                else if (sell.Quantity < 1 || sell.Quantity > item.Quantity) Reject(session, ServiceRejectReason.BadQuantity);
                else
                {
                    // The merchant pays half the shop price of a unit, 1 Flouz at least.
                    long unit = ZoneWorld.Templates.TryGetValue(item.TemplateId, out InventoryItemInfo template) ? Math.Max(1, template.Price / 2) : 1;
                    TakeFromBag(character, item, sell.Quantity);
                    character.Inventory.Flouz += unit * sell.Quantity;
                    Count(session, "sell", sell.Quantity);
                    Done(session, ServiceRequestKind.ShopSell);
                }
            }
        }

        private void OnHeal(NetPeer peer, HealRequest heal)
        {
            if (!Serving(peer, heal.NpcId, ServiceKind.Healer, out Session session))
                return;
            lock (_state.Sync)
            {
                Character character = session.Character;
                int max = ZoneWorld.MaxHp(character.Level);
                if (character.Hp < max && character.Inventory.Flouz < ZoneWorld.HealPrice)
                {
                    Reject(session, ServiceRejectReason.NotEnoughFlouz);
                    return;
                }
                // A full heal is paid only when there is something to heal.
                if (character.Hp < max)
                    character.Inventory.Flouz -= ZoneWorld.HealPrice;
                character.Hp = max;
                Count(session, "heal", 1);
                Done(session, ServiceRequestKind.Heal, vitals: true);
            }
        }

        private void OnRespec(NetPeer peer, RespecRequest respec)
        {
            if (!Serving(peer, respec.NpcId, ServiceKind.Respec, out Session session))
                return;
            lock (_state.Sync)
            {
                Character character = session.Character;
                if (character.Inventory.Flouz < ZoneWorld.RespecPrice)
                {
                    Reject(session, ServiceRejectReason.NotEnoughFlouz);
                    return;
                }
                // Every characteristic goes back to a new character's value with the gear worn, each point back to the
                // capital at the price it was bought.
                CharacterSheet sheet = character.Sheet;
                for (int i = 0; i < ZoneWorld.SheetStats.Length; i++)
                {
                    int stat = ZoneWorld.SheetStats[i];
                    int floor = ZoneWorld.StartFigure(stat) + (Array.Find(sheet.GearBonuses, gear => gear.Stat == stat)?.Value ?? 0);
                    for (int value = ZoneWorld.Figure(sheet, stat) - 1; value >= floor; value--)
                    {
                        sheet.CapitalPoints += ZoneWorld.PointCost(i, value);
                        ZoneWorld.AddToFigure(sheet, stat, -1);
                    }
                }
                ZoneWorld.UpdateCosts(sheet);
                character.Inventory.Flouz -= ZoneWorld.RespecPrice;
                Done(session, ServiceRequestKind.Respec, sheet: true);
            }
        }

        /// <summary>
        /// A variant of a reached tier: the first choice is free from the spell book (no NPC); changing it is paid at the
        /// respec master.
        /// </summary>
        private void OnSpellVariant(NetPeer peer, SpellVariantRequest request)
        {
            bool atMaster = !string.IsNullOrEmpty(request.NpcId);
            Session session;
            if (atMaster ? !Serving(peer, request.NpcId, ServiceKind.Respec, out session) : !_sessions.TryGetValue(peer.Id, out session))
                return;
            lock (_state.Sync)
            {
                Character character = session.Character;
                SpellBookEntry spell = Array.Find(character.Sheet.Spells, entry => entry.SpellId == request.SpellId && entry.Known);
                SpellVariantTierInfo tier = spell != null && request.Tier < spell.Variants.Length ? spell.Variants[request.Tier] : null;
                if (tier == null) Reject(session, ServiceRejectReason.UnknownItem);
                else if (!tier.Reached) Reject(session, ServiceRejectReason.LevelTooLow);
                else if (request.Option < 1 || request.Option > tier.Options.Length || request.Option == tier.Chosen) Reject(session, ServiceRejectReason.BadQuantity);
                else if (!atMaster && tier.Chosen != 0) Reject(session, ServiceRejectReason.UnknownNpc);
                else if (atMaster && character.Inventory.Flouz < ZoneWorld.VariantPrice) Reject(session, ServiceRejectReason.NotEnoughFlouz);
                else
                {
                    if (atMaster) character.Inventory.Flouz -= ZoneWorld.VariantPrice;
                    tier.Chosen = request.Option;
                    Done(session, ServiceRequestKind.SpellVariant, inventory: atMaster, sheet: true);
                }
            }
        }

        // ---- Workshop ----

        private static ProfessionInfo Profession(Character character) =>
            Array.Find(character.Sheet.Professions, profession => profession.Key == ZoneWorld.WorkshopProfession);

        private void OnCraft(NetPeer peer, CraftRequest craft)
        {
            if (!Serving(peer, craft.NpcId, ServiceKind.Workshop, out Session session))
                return;
            Recipe recipe = Array.Find(ZoneWorld.Recipes, r => r.Id == craft.RecipeId);
            lock (_state.Sync)
            {
                Character character = session.Character;
                ProfessionInfo profession = Profession(character);
                if (recipe == null) Reject(session, ServiceRejectReason.UnknownItem);
                else if (craft.Quantity < 1) Reject(session, ServiceRejectReason.BadQuantity);
                else if (profession.Level < recipe.RequiredLevel) Reject(session, ServiceRejectReason.LevelTooLow);
                else if (Array.Exists(recipe.Needs, need => Owned(character, need.TemplateId) < need.Quantity * craft.Quantity))
                    Reject(session, ServiceRejectReason.MissingIngredients);
                else if (!PutInBag(character, ZoneWorld.NewItem(recipe.Makes, craft.Quantity)))
                    Reject(session, ServiceRejectReason.BagFull);
                else
                {
                    foreach ((int templateId, int quantity) in recipe.Needs)
                        TakeTemplate(character, templateId, quantity * craft.Quantity);
                    ZoneWorld.AddProfessionExperience(profession, 10L * craft.Quantity);
                    Count(session, "craft", craft.Quantity);
                    Done(session, ServiceRequestKind.Craft, sheet: true);
                    // The window reads what the bag holds from the opening: it is sent again.
                    Send(peer, Opcode.ServiceOpened, Opened(session, ServiceKind.Workshop, craft.NpcId));
                }
            }
        }

        // ---- Auction house ----

        private static long AuctionTax(long price)
        {
            long tax = price / 100 * ZoneWorld.AuctionTaxPercent + price % 100 * ZoneWorld.AuctionTaxPercent / 100;
            return Math.Max(1L, tax);
        }

        private void OnAuctionBrowse(NetPeer peer, AuctionBrowseRequest browse)
        {
            if (Serving(peer, browse.NpcId, ServiceKind.AuctionHouse, out Session session))
                SendListings(session, browse);
        }

        /// <summary>The page of the listings that answer the request: the seller's own ones (Mine), or those on sale that match.</summary>
        private void SendListings(Session session, AuctionBrowseRequest browse)
        {
            long now = NowMs();
            var found = new List<Listing>();
            foreach (Listing listing in _listings)
            {
                if (listing.State == AuctionState.Active && now >= listing.EndsAtMs)
                    listing.State = AuctionState.Expired;
                if (browse.Mine ? listing.Seller == session.Character : listing.State == AuctionState.Active && Matches(listing.Item, browse))
                    found.Add(listing);
            }
            if (!browse.Mine)
            {
                Comparison<Listing> order = browse.Sort switch
                {
                    1 => (a, b) => ((decimal)a.Price / a.Item.Quantity).CompareTo((decimal)b.Price / b.Item.Quantity),
                    2 => (a, b) => b.Price.CompareTo(a.Price),
                    3 => (a, b) => a.Item.RequiredLevel.CompareTo(b.Item.RequiredLevel),
                    4 => (a, b) => b.Item.RequiredLevel.CompareTo(a.Item.RequiredLevel),
                    _ => (a, b) => a.Price.CompareTo(b.Price),
                };
                found.Sort((a, b) => order(a, b) is int c && c != 0 ? c : a.Id.CompareTo(b.Id));
            }
            int page = Math.Clamp(browse.Page, 0, Math.Max(0, (found.Count - 1) / AuctionPageSize));
            var rows = new List<AuctionListingInfo>();
            for (int i = page * AuctionPageSize; i < Math.Min(found.Count, (page + 1) * AuctionPageSize); i++)
            {
                Listing listing = found[i];
                InventoryItemInfo item = listing.Item;
                rows.Add(new AuctionListingInfo
                {
                    ListingId = listing.Id, TemplateId = item.TemplateId, Name = item.Name, Quantity = item.Quantity, Rarity = item.Rarity,
                    RequiredLevel = item.RequiredLevel, Stats = item.Stats, Price = listing.Price,
                    Mine = listing.Seller == session.Character, State = listing.State
                });
            }
            Send(session.Peer, Opcode.AuctionListings, new AuctionListings
            {
                NpcId = browse.NpcId, Mine = browse.Mine, Listings = rows.ToArray(), Page = page, PageSize = AuctionPageSize, Total = found.Count
            });
        }

        private static bool Matches(InventoryItemInfo item, AuctionBrowseRequest browse)
        {
            ItemKind kind = (ItemKind)item.Kind;
            if (browse.Category == AuctionCategory.Equipment && kind != ItemKind.Equipment
                || browse.Category == AuctionCategory.Consumable && kind != ItemKind.Consumable
                || browse.Category == AuctionCategory.Material && kind != ItemKind.Material)
                return false;
            if (browse.MinLevel > 0 && item.RequiredLevel < browse.MinLevel || browse.MaxLevel > 0 && item.RequiredLevel > browse.MaxLevel)
                return false;
            // Every word of the search, in the name, with neither case nor accents counting.
            foreach (string word in (browse.Query ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries))
                if (CultureInfo.InvariantCulture.CompareInfo.IndexOf(item.Name, word, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) < 0)
                    return false;
            return true;
        }

        private void OnAuctionList(NetPeer peer, AuctionListRequest list)
        {
            if (!Serving(peer, list.NpcId, ServiceKind.AuctionHouse, out Session session))
                return;
            lock (_state.Sync)
            {
                Character character = session.Character;
                InventoryItemInfo item = BagItem(character, list.ItemId);
                if (item == null) Reject(session, ServiceRejectReason.UnknownItem);
                else if (list.Quantity < 1 || list.Quantity > item.Quantity || list.Price < 1 || list.DurationHours < 1)
                    Reject(session, ServiceRejectReason.BadQuantity);
                else
                {
                    InventoryItemInfo lot = Copy(item);
                    lot.Quantity = list.Quantity;
                    TakeFromBag(character, item, list.Quantity);
                    _listings.Add(new Listing
                    {
                        Id = _nextListingId++, Seller = character, Item = lot, Price = list.Price,
                        EndsAtMs = NowMs() + list.DurationHours * 3_600_000L, State = AuctionState.Active
                    });
                    Done(session, ServiceRequestKind.AuctionList);
                }
            }
        }

        private void OnAuctionBuy(NetPeer peer, AuctionBuyRequest buy)
        {
            if (!Serving(peer, buy.NpcId, ServiceKind.AuctionHouse, out Session session))
                return;
            Listing listing = _listings.Find(l => l.Id == buy.ListingId);
            lock (_state.Sync)
            {
                Character character = session.Character;
                if (listing == null || listing.State != AuctionState.Active || NowMs() >= listing.EndsAtMs)
                    Reject(session, ServiceRejectReason.ListingGone);
                else if (character.Inventory.Flouz < listing.Price) Reject(session, ServiceRejectReason.NotEnoughFlouz);
                else if (!PutInBag(character, Copy(listing.Item))) Reject(session, ServiceRejectReason.BagFull);
                else
                {
                    character.Inventory.Flouz -= listing.Price;
                    listing.State = AuctionState.Sold;
                    Done(session, ServiceRequestKind.AuctionBuy);
                }
            }
        }

        /// <summary>The seller takes the Flouz of the sold lots (net of tax) and the expired lots back.</summary>
        private void OnAuctionCollect(NetPeer peer, AuctionCollectRequest collect)
        {
            if (!Serving(peer, collect.NpcId, ServiceKind.AuctionHouse, out Session session))
                return;
            lock (_state.Sync)
            {
                Character character = session.Character;
                foreach (Listing listing in _listings.FindAll(l => l.Seller == character && l.State != AuctionState.Active))
                {
                    if (listing.State == AuctionState.Sold)
                        character.Inventory.Flouz += listing.Price - AuctionTax(listing.Price);
                    else if (!PutInBag(character, Copy(listing.Item)))
                        continue;
                    _listings.Remove(listing);
                }
                Done(session, ServiceRequestKind.AuctionCollect);
            }
            SendListings(session, new AuctionBrowseRequest { NpcId = collect.NpcId, Mine = true });
        }

        /// <summary>The seller withdraws a listing still on sale: its lot goes back to the bag.</summary>
        private void OnAuctionCancel(NetPeer peer, AuctionCancelRequest cancel)
        {
            if (!Serving(peer, cancel.NpcId, ServiceKind.AuctionHouse, out Session session))
                return;
            lock (_state.Sync)
            {
                Listing listing = _listings.Find(l => l.Id == cancel.ListingId && l.Seller == session.Character);
                if (listing == null || listing.State != AuctionState.Active || NowMs() >= listing.EndsAtMs)
                    Reject(session, ServiceRejectReason.ListingGone);
                else if (!PutInBag(session.Character, Copy(listing.Item))) Reject(session, ServiceRejectReason.BagFull);
                else
                {
                    _listings.Remove(listing);
                    Done(session, ServiceRequestKind.AuctionCancel);
                }
            }
        }

        // ---- The bag ----

        private static InventoryItemInfo BagItem(Character character, long itemId) =>
            Array.Find(character.Inventory.Items, item => item.ItemId == itemId && item.Container == (int)ItemContainerKind.Bag && item.Kind != (int)ItemKind.Quest);

        private static int Owned(Character character, int templateId)
        {
            int owned = 0;
            foreach (InventoryItemInfo item in character.Inventory.Items)
                if (item.TemplateId == templateId && item.Container == (int)ItemContainerKind.Bag) owned += item.Quantity;
            return owned;
        }

        /// <summary>A new bag item like this one (same template, figures and quantity).</summary>
        private static InventoryItemInfo Copy(InventoryItemInfo item) => new InventoryItemInfo
        {
            TemplateId = item.TemplateId, Name = item.Name, Quantity = item.Quantity, Rarity = item.Rarity, RarityName = item.RarityName,
            Kind = item.Kind, EquipSlot = item.EquipSlot, RequiredLevel = item.RequiredLevel, Stats = item.Stats, Set = item.Set,
            HealHp = item.HealHp, MountModel = item.MountModel, Container = (int)ItemContainerKind.Bag
        };

        /// <summary>
        /// Puts the item in the bag: on a stack of its template, equipment one to a slot; false, the bag unchanged, when
        /// the free slots are too few.
        /// </summary>
        private static bool PutInBag(Character character, InventoryItemInfo item)
        {
            InventorySnapshot bag = character.Inventory;
            bool stacks = item.Kind != (int)ItemKind.Equipment;
            InventoryItemInfo stack = stacks
                ? Array.Find(bag.Items, held => held.TemplateId == item.TemplateId && held.Container == (int)ItemContainerKind.Bag)
                : null;
            if (stack != null)
            {
                stack.Quantity += item.Quantity;
                return true;
            }
            var used = new HashSet<int>();
            foreach (InventoryItemInfo held in bag.Items)
                if (held.Container == (int)ItemContainerKind.Bag) used.Add(held.Slot);
            int pieces = stacks ? 1 : item.Quantity;
            if (bag.BagSize - used.Count < pieces)
                return false;
            var items = new List<InventoryItemInfo>(bag.Items);
            for (int piece = 0, slot = 0; piece < pieces; piece++, slot++)
            {
                while (used.Contains(slot)) slot++;
                InventoryItemInfo added = piece == 0 ? item : Copy(item);
                added.ItemId = character.NextItemId++;
                added.Container = (int)ItemContainerKind.Bag;
                added.Slot = slot;
                added.Quantity = stacks ? item.Quantity : 1;
                items.Add(added);
            }
            bag.Items = items.ToArray();
            return true;
        }

        /// <summary>Takes quantity off the stack; an emptied stack leaves the bag.</summary>
        private static void TakeFromBag(Character character, InventoryItemInfo item, int quantity)
        {
            item.Quantity -= quantity;
            if (item.Quantity <= 0)
                character.Inventory.Items = Array.FindAll(character.Inventory.Items, held => held != item);
        }

        private static void TakeTemplate(Character character, int templateId, int quantity)
        {
            foreach (InventoryItemInfo item in character.Inventory.Items)
            {
                if (quantity == 0) return;
                if (item.TemplateId != templateId || item.Container != (int)ItemContainerKind.Bag) continue;
                int taken = Math.Min(quantity, item.Quantity);
                TakeFromBag(character, item, taken);
                quantity -= taken;
            }
        }

        // ---- The Spiral and the notebook ----

        private void OnSpiral(NetPeer peer, SpiralRequest request)
        {
            if (!_sessions.TryGetValue(peer.Id, out Session session))
                return;
            lock (_state.Sync)
            {
                bool unlocked = session.Character.Level >= ZoneWorld.SpiralMinLevel;
                switch (request.Kind)
                {
                    case SpiralRequestKind.Refresh:
                        Send(peer, Opcode.RhythmState, Rhythm(session));
                        break;
                    case SpiralRequestKind.Reroll:
                        Reroll(session, request.Value);
                        return;
                    case SpiralRequestKind.GoToParvis when unlocked && !session.InSpiralRun:
                        session.AtParvis = true;
                        break;
                    case SpiralRequestKind.Enter when session.AtParvis && !session.InSpiralRun && session.SpiralKeys > 0:
                        session.SpiralKeys--;
                        session.InSpiralRun = true;
                        session.SpiralFloor = 1;
                        session.SpiralFlouz = 0;
                        session.SpiralChests = 0;
                        session.SpiralBoons.Clear();
                        ClearFloor(session);
                        break;
                    case SpiralRequestKind.Pick when request.Value >= 0 && request.Value < session.SpiralChoices.Length:
                        SpiralChoiceInfo pick = session.SpiralChoices[request.Value];
                        SpiralBoonInfo boon = session.SpiralBoons.Find(b => b.Name == pick.Name);
                        if (boon != null) boon.Count++;
                        else session.SpiralBoons.Add(new SpiralBoonInfo { Name = pick.Name, Description = pick.Description, Count = 1 });
                        ClearFloor(session);
                        break;
                    case SpiralRequestKind.Leave when session.InSpiralRun:
                        // Back on the parvis with what the run earned.
                        session.InSpiralRun = false;
                        session.SpiralRuns++;
                        session.SpiralBest = Math.Max(session.SpiralBest, session.SpiralFloor - 1);
                        session.Character.Inventory.Flouz += session.SpiralFlouz;
                        session.SpiralChoices = Array.Empty<SpiralChoiceInfo>();
                        session.SpiralBoons.Clear();
                        Send(peer, Opcode.InventorySnapshot, session.Character.Inventory);
                        break;
                    case SpiralRequestKind.Leave:
                        session.AtParvis = false;
                        break;
                }
                Send(peer, Opcode.SpiralState, Spiral(session, unlocked));
            }
        }

        /// <summary>
        /// The floor's fight, stood in by what it costs and brings (life, Flouz, a chest every 5 floors); then the
        /// next floor, with three favours to choose from.
        /// </summary>
        private void ClearFloor(Session session)
        {
            Character character = session.Character;
            character.Hp = Math.Max(1, character.Hp - 6 * session.SpiralFloor);
            session.SpiralFlouz += 10L * session.SpiralFloor;
            if (session.SpiralFloor % 5 == 0) session.SpiralChests++;
            Count(session, "floor", 1);
            session.SpiralFloor++;
            SpiralChoiceInfo[] favours = ZoneWorld.SpiralFavours;
            session.SpiralChoices = Array.ConvertAll(new[] { 0, 1, 2 }, i => favours[(session.SpiralFloor + i) % favours.Length]);
            Send(session.Peer, Opcode.EntityVitals, ZoneWorld.Vitals(character));
        }

        private static SpiralState Spiral(Session session, bool unlocked) => new SpiralState
        {
            Enabled = true, Unlocked = unlocked, MinLevel = ZoneWorld.SpiralMinLevel, Keys = session.SpiralKeys,
            BestFloor = session.SpiralBest, Runs = session.SpiralRuns, ModifierName = "Vent contraire",
            ModifierText = "Les monstres de la Spirale ont 10 % de points de vie en plus.", AtParvis = session.AtParvis,
            InRun = session.InSpiralRun, Floor = session.SpiralFloor, FlouzEarned = session.SpiralFlouz, Chests = session.SpiralChests,
            Choices = session.SpiralChoices, Active = session.SpiralBoons.ToArray()
        };

        private static void Count(Session session, string counter, int amount) =>
            session.ChallengeCounts[counter] = session.ChallengeCounts.GetValueOrDefault(counter) + amount;

        /// <summary>A daily challenge not done yet is swapped for a spare one, for a price.</summary>
        private void Reroll(Session session, int slot)
        {
            RhythmChallengeInfo challenge = Array.Find(Rhythm(session).Challenges, c => c.Slot == slot);
            if (challenge == null || !challenge.CanReroll)
                Reject(session, ServiceRejectReason.UnknownItem);
            else if (session.Character.Inventory.Flouz < ZoneWorld.RerollPrice)
                Reject(session, ServiceRejectReason.NotEnoughFlouz);
            else
            {
                session.Character.Inventory.Flouz -= ZoneWorld.RerollPrice;
                session.ChallengeSwaps[slot] = session.ChallengeSwaps.Count;
                Send(session.Peer, Opcode.InventorySnapshot, session.Character.Inventory);
                Send(session.Peer, Opcode.RhythmState, Rhythm(session));
            }
        }

        private static RhythmState Rhythm(Session session)
        {
            var challenges = new List<RhythmChallengeInfo>();
            bool dailyDone = true, weeklyDone = true;
            for (int slot = 0; slot < ZoneWorld.Challenges.Length; slot++)
            {
                (byte scope, string counter, string text, int target, long flouz, long xp) = ZoneWorld.Challenges[slot];
                bool swapped = session.ChallengeSwaps.TryGetValue(slot, out int spare);
                if (swapped) (counter, text, target, flouz, xp) = ZoneWorld.SpareChallenges[spare];
                int progress = Math.Min(target, session.ChallengeCounts.GetValueOrDefault(counter));
                bool done = progress >= target;
                if (scope == 0) dailyDone &= done; else weeklyDone &= done;
                challenges.Add(new RhythmChallengeInfo
                {
                    Scope = scope, Slot = slot, Text = text, Progress = progress, Target = target, Done = done, RewardFlouz = flouz, RewardXp = xp,
                    CanReroll = scope == 0 && !done && !swapped && session.ChallengeSwaps.Count < ZoneWorld.SpareChallenges.Length
                });
            }
            DateTime today = DateTime.UtcNow.Date;
            DateTime monday = today.AddDays(7 - ((int)today.DayOfWeek + 6) % 7);
            return new RhythmState
            {
                NextGoalDays = 3, NextGoalText = "une Clé Spirale de plus", DayEffectTitle = "Jour de l'artisan",
                DayEffectText = "Les fabrications à l'atelier rapportent deux fois plus d'expérience de métier.",
                Challenges = challenges.ToArray(), DailyBonusText = "une Clé Spirale", DailyBonusDone = dailyDone,
                DailyResetUnixMs = new DateTimeOffset(today.AddDays(1)).ToUnixTimeMilliseconds(),
                WeeklyBonusText = "trois Clés Spirale", WeeklyBonusDone = weeklyDone,
                WeeklyResetUnixMs = new DateTimeOffset(monday).ToUnixTimeMilliseconds(), RerollCost = ZoneWorld.RerollPrice,
                FeaturedDungeon = "Salle des Échos"
            };
        }

        // ---- The floor puzzle of the Salle des Échos ----

        private PuzzleState Puzzle(Session session, string message, bool demo) => new PuzzleState
        {
            MapId = ZoneWorld.PuzzleMapId, Kind = PuzzleKind.Echo, Title = "L'écho des dalles", Message = message,
            Plates = ZoneWorld.EchoPlates, LitMask = session.PuzzleLit, Progress = session.PuzzleProgress,
            Total = ZoneWorld.EchoOrder.Length, Solved = session.PuzzleSolved, PassageOpen = session.PuzzleSolved,
            GateCells = new int[] { ZoneWorld.EchoGate.X, ZoneWorld.EchoGate.Y }, Demo = demo ? ZoneWorld.EchoOrder : Array.Empty<int>()
        };

        private void OnPuzzleEntered(Session session, ZoneMap map, long now)
        {
            if (map.Id != ZoneWorld.PuzzleMapId)
                return;
            session.PuzzleProgress = 0;
            session.PuzzleLit = 0;
            Send(session.Peer, Opcode.PuzzleState, session.PuzzleSolved
                ? Puzzle(session, string.Empty, false)
                : Puzzle(session, "Écoute l'écho, puis rejoue-le en t'arrêtant sur les dalles.", true));
        }

        /// <summary>A stop on a plate: the next one of the echo lights, a wrong one or the bell puts them all out.</summary>
        private void OnPuzzleArrived(Session session, ZoneMap map, GridPoint cell, long now)
        {
            if (map.Id != ZoneWorld.PuzzleMapId || session.PuzzleSolved)
                return;
            if (cell.Equals(ZoneWorld.EchoGate))
            {
                Send(session.Peer, Opcode.PuzzleState, Puzzle(session, "La herse est baissée : rejoue l'écho pour l'ouvrir.", false));
                return;
            }
            int plate = Array.FindIndex(ZoneWorld.EchoPlates, p => p.X == cell.X && p.Y == cell.Y);
            if (plate < 0)
                return;
            int[] order = ZoneWorld.EchoOrder;
            string message;
            bool demo = false;
            if (ZoneWorld.EchoPlates[plate].Role == PuzzlePlateRole.Plate && order[session.PuzzleProgress] == plate)
            {
                session.PuzzleLit |= 1 << plate;
                session.PuzzleProgress++;
                session.PuzzleSolved = session.PuzzleProgress == order.Length;
                message = session.PuzzleSolved ? "La herse se lève : le passage est ouvert !"
                    : FormattableString.Invariant($"{ZoneWorld.EchoPlates[plate].Name} sonne juste ({session.PuzzleProgress}/{order.Length}).");
                if (session.PuzzleSolved) Count(session, "puzzle", 1);
            }
            else
            {
                session.PuzzleProgress = 0;
                session.PuzzleLit = 0;
                demo = true;
                message = ZoneWorld.EchoPlates[plate].Role == PuzzlePlateRole.Valve
                    ? "La cloche rejoue l'écho ; les dalles s'éteignent."
                    : "Fausse note : les dalles s'éteignent.";
            }
            Send(session.Peer, Opcode.PuzzleState, Puzzle(session, message, demo));
        }

        /// <summary>The gate of the Salle des Échos holds its exit shut until the echo is played back.</summary>
        private partial bool ExitBarred(Session session, GridPoint cell) =>
            session.MapId == ZoneWorld.PuzzleMapId && cell.Equals(ZoneWorld.EchoGate) && !session.PuzzleSolved;
    }
}
