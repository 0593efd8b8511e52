/*
 * Checks the service view models a trader NPC opens: the auction house (tax, sale-form parsing,
 * browse requests, paging, collecting), the shop, the healer and respec offers, and the workshop's
 * recipe rows. It also checks that every refusal and outcome has a French message. Each view model
 * is filled by Open with a ServiceOpened, and later calls read that state. Opening again replaces
 * it, and Close empties it.
 */
using System;
using System.Linq;
using MMO.Shared.Protocol;
using Peltedex.Client.Gameplay.ViewModels;
using Xunit;

namespace Peltedex.Client.Tests.Gameplay
{
    public sealed class ServiceViewModelsTests
    {
        /// <summary>
        /// Opens a fresh auction view model at the given tax rate so each test starts from the same
        /// state.
        /// </summary>
        private static AuctionViewModel OpenAuction(int taxPercent = 5)
        {
            var auction = new AuctionViewModel();
            auction.Open(new ServiceOpened { Kind = ServiceKind.AuctionHouse, NpcId = "pnj_encheres", TaxPercent = taxPercent });
            return auction;
        }

        [Fact]
        public void Auction_tax_is_the_rate_rounded_down_with_one_flouz_at_least()
        {
            AuctionViewModel auction = OpenAuction(taxPercent: 5);
            // At 5 %: 1000 gives 50, and 99 gives 4.95, rounded down to 4.
            Assert.Equal(50, auction.TaxEstimate(1000));
            Assert.Equal(4, auction.TaxEstimate(99));
            // 10 gives 0.5, which rounds down to 0 and is raised to the minimum of 1.
            Assert.Equal(1, auction.TaxEstimate(10));
            // long.MaxValue gives exactly long.MaxValue / 20, so the computation cannot be a plain
            // price * 5 first, which would overflow.
            Assert.Equal(long.MaxValue / 20, auction.TaxEstimate(long.MaxValue));
            // At a 0 % rate the tax stays 0, so the one-Flouz minimum applies only to a positive
            // rate.
            Assert.Equal(0, OpenAuction(taxPercent: 0).TaxEstimate(1000));
        }

        [Fact]
        public void Auction_sale_form_reads_price_and_quantity_or_says_why_not()
        {
            AuctionViewModel auction = OpenAuction();
            // Spaces around and inside the digits are ignored, so " 1 000 " reads 1000.
            Assert.True(auction.TryParsePrice(" 1 000 ", out long price, out _));
            Assert.Equal(1000, price);
            // The errors checked here, in order: empty input, a sign or non-integer, zero, and a
            // value beyond long's range, each with its own message.
            Assert.False(auction.TryParsePrice("", out _, out string error));
            Assert.Equal("Indique un prix en Flouz.", error);
            Assert.False(auction.TryParsePrice("-5", out _, out error));
            Assert.Equal("Prix invalide : un nombre entier de Flouz, sans signe.", error);
            Assert.False(auction.TryParsePrice("0", out _, out error));
            Assert.Equal("Le prix doit être d'au moins 1 Flouz.", error);
            Assert.False(auction.TryParsePrice("99999999999999999999", out _, out error));
            Assert.Equal("Prix trop élevé.", error);

            // The quantity must lie between 1 and the owned count, here 3.
            Assert.True(AuctionViewModel.TryParseQuantity("3", 3, out int quantity, out _));
            Assert.Equal(3, quantity);
            Assert.False(AuctionViewModel.TryParseQuantity("4", 3, out _, out error));
            Assert.Equal("Tu n'en as que 3.", error);
            Assert.False(AuctionViewModel.TryParseQuantity("0", 3, out _, out error));
            Assert.Equal("La quantité doit être d'au moins 1.", error);

            // A blank level is accepted and reads 0, while a negative or non-numeric level is
            // refused.
            Assert.True(AuctionViewModel.TryParseLevel("  ", out short level));
            Assert.Equal(0, level);
            Assert.True(AuctionViewModel.TryParseLevel("12", out level));
            Assert.Equal(12, level);
            Assert.False(AuctionViewModel.TryParseLevel("-1", out _));
            Assert.False(AuctionViewModel.TryParseLevel("douze", out _));
        }

        [Fact]
        public void Auction_request_carries_the_filters_and_the_mine_tab_keeps_its_fixed_order()
        {
            AuctionViewModel auction = OpenAuction();
            auction.SetCategory(AuctionCategory.Equipment);
            // The query is trimmed, and levels given as 30 then 10 come out as min 10 and max 30.
            // One NextSort moves to UnitPriceAscending.
            auction.SetQuery("  épée  ");
            auction.SetLevels(30, 10);
            auction.NextSort();

            AuctionBrowseRequest browse = auction.BuildRequest(mine: false);
            Assert.Equal("pnj_encheres", browse.NpcId);
            Assert.Equal(AuctionCategory.Equipment, browse.Category);
            Assert.Equal("épée", browse.Query);
            Assert.Equal((10, 30), (browse.MinLevel, browse.MaxLevel));
            Assert.Equal((byte)AuctionSort.UnitPriceAscending, browse.Sort);
            Assert.True(auction.HasFilters);

            AuctionBrowseRequest mine = auction.BuildRequest(mine: true);
            Assert.True(mine.Mine);
            // The mine request ignores the chosen sort and uses PriceAscending.
            Assert.Equal((byte)AuctionSort.PriceAscending, mine.Sort);

            // The sort cycles back to the first after the last.
            for (int i = 0; i < Enum.GetValues<AuctionSort>().Length - 1; i++)
            {
                // With the earlier step, the sort has moved as many times as there are values, so
                // it lands back on the first value, PriceAscending.
                auction.NextSort();
            }
            Assert.Equal(AuctionSort.PriceAscending, auction.Sort);

            // A new trader starts a clean search.
            auction.Open(new ServiceOpened { Kind = ServiceKind.AuctionHouse, NpcId = "autre" });
            Assert.False(auction.HasFilters);
        }

        [Fact]
        public void Auction_pages_follow_the_server_count_and_filters_go_back_to_page_one()
        {
            AuctionViewModel auction = OpenAuction();
            // With no listings loaded yet, turning the page fails.
            Assert.False(auction.TurnPage(1));

            // 45 listings at 20 per page make ceil(45/20) = 3 pages, starting on the first page
            // with no previous page.
            auction.SetListings(new AuctionListings { Page = 0, PageSize = 20, Total = 45, Listings = new AuctionListingInfo[20] });
            Assert.Equal("45 annonces", auction.CountText());
            Assert.Equal("Page 1 / 3", auction.PageText());
            Assert.False(auction.CanPrevious);
            Assert.True(auction.TurnPage(1));
            Assert.True(auction.TurnPage(1));
            // Two turns reach page 3, and a third turn fails at the last page.
            Assert.False(auction.TurnPage(1));
            Assert.Equal("Page 3 / 3", auction.PageText());
            // Pages in the request are 0-based, so the third page is sent as 2.
            Assert.Equal(2, auction.BuildRequest(mine: false).Page);
            Assert.False(auction.CanNext);

            auction.SetQuery("bois");
            // Changing the query returns the next request to page 0.
            Assert.Equal(0, auction.BuildRequest(mine: false).Page);

            // The server's page wins, brought within its own count.
            auction.SetListings(new AuctionListings { Page = 7, PageSize = 20, Total = 21, Listings = new AuctionListingInfo[1] });
            // Server page 7 with 21 listings at 20 per page is clamped to the last of 2 pages.
            Assert.Equal("Page 2 / 2", auction.PageText());
            auction.SetListings(new AuctionListings { Total = 1, Listings = new AuctionListingInfo[1] });
            Assert.Equal("1 annonce", auction.CountText());
            // With no page size given, a single listing still shows one page, and "annonce" stays
            // singular.
            Assert.Equal("Page 1 / 1", auction.PageText());
        }

        [Fact]
        public void Auction_collect_sums_sales_net_of_tax_and_the_expired_lots()
        {
            AuctionViewModel auction = OpenAuction(taxPercent: 5);
            auction.SetListings(new AuctionListings
            {
                Mine = true,
                Listings = new[]
                {
                    new AuctionListingInfo { Price = 1000, Quantity = 1, State = AuctionState.Sold },
                    new AuctionListingInfo { Price = 10, Quantity = 1, State = AuctionState.Sold },
                    new AuctionListingInfo { Price = 500, Quantity = 3, State = AuctionState.Expired },
                    new AuctionListingInfo { Price = 70, Quantity = 1, State = AuctionState.Active },
                },
            });
            Assert.True(auction.HasCollectable());
            // Sold 1000 pays 1000 - 50 = 950, and sold 10 pays 10 - 1 = 9, since the minimum tax
            // applies, for 959 in total. The expired lot returns its 3 objects, and the active lot
            // adds nothing.
            Assert.Equal("Encaisser " + ItemText.Flouz(959) + " et reprendre 3 objets", auction.CollectText());

            auction.SetListings(new AuctionListings
            {
                Mine = true,
                Listings = new[] { new AuctionListingInfo { Price = 70, State = AuctionState.Active } },
            });
            // A page of only active lots leaves nothing to collect.
            Assert.False(auction.HasCollectable());
        }

        [Fact]
        public void Auction_lots_show_their_unit_price_and_durations_cycle()
        {
            // 100 for 4 is exactly 25 each.
            Assert.Equal(ItemText.Flouz(25) + " l'unité", AuctionViewModel.UnitPriceText(new AuctionListingInfo { Price = 100, Quantity = 4 }));
            // 100 for 3 is 33.33, shown rounded down to 33 with "≈" to mark it as inexact, and a
            // single item shows no unit price.
            Assert.Equal("≈ " + ItemText.Flouz(33) + " l'unité", AuctionViewModel.UnitPriceText(new AuctionListingInfo { Price = 100, Quantity = 3 }));
            Assert.Equal(string.Empty, AuctionViewModel.UnitPriceText(new AuctionListingInfo { Price = 100, Quantity = 1 }));

            var auction = new AuctionViewModel();
            int first = auction.DefaultDuration;
            int duration = first;
            int steps = 0;
            do
            {
                // NextDuration cycles back to the default after 3 steps, so there are three
                // durations. The cap of 10 steps stops the loop if the cycle never closes.
                duration = auction.NextDuration(duration);
                steps++;
            }
            while (duration != first && steps < 10);
            Assert.Equal(3, steps);
            // 24 hours reads as one day, and other counts read in hours.
            Assert.Equal("1 jour", AuctionViewModel.DurationLabel(24));
            Assert.Equal("12 h", AuctionViewModel.DurationLabel(12));
        }

        [Fact]
        public void Shop_offers_need_the_level_and_the_price_and_say_what_is_missing()
        {
            var shop = new ShopViewModel();
            shop.Open(new ServiceOpened
            {
                Kind = ServiceKind.Shop,
                NpcId = "marchand",
                Items = new[]
                {
                    new InventoryItemInfo { TemplateId = 1, Name = "Pain", Price = 10 },
                    new InventoryItemInfo { TemplateId = 2, Name = "Dague", Price = 80, RequiredLevel = 5 },
                    new InventoryItemInfo { TemplateId = 3, Name = "Cape", Price = 200 },
                },
            });

            // With 100 Flouz at level 3: Pain is affordable, Dague's 80 is affordable but it needs
            // level 5, and Cape is 100 Flouz short.
            var rows = shop.BuyRows(flouz: 100, level: 3);
            Assert.Equal(new[] { true, false, false }, rows.Select(r => r.CanBuy));
            Assert.Equal("Pain — " + ItemText.Flouz(10), rows[0].Text);
            Assert.Equal("Dague — " + ItemText.Flouz(80) + " · niveau 5 requis", rows[1].Text);
            Assert.Equal("Cape — " + ItemText.Flouz(200) + " · il te manque " + ItemText.Flouz(100), rows[2].Text);

            shop.Close();
            // After Close, no rows come back whatever the Flouz and level.
            Assert.Empty(shop.BuyRows(1000, 50));
        }

        [Fact]
        public void Healer_and_respec_are_offered_only_when_needed_and_paid()
        {
            var shop = new ShopViewModel();
            shop.Open(new ServiceOpened { Kind = ServiceKind.Healer, Price = 30 });
            // The arguments here are Flouz, current HP and max HP. Exactly the price is enough and
            // one less is refused, and at full HP healing is refused however much Flouz there is.
            Assert.True(shop.CanHeal(30, 40, 100));
            Assert.False(shop.CanHeal(29, 40, 100));
            Assert.False(shop.CanHeal(500, 100, 100));
            Assert.Equal("40 / 100 PV. Soin complet : " + ItemText.Flouz(30) + ".", shop.HealText(40, 100));

            shop.Open(new ServiceOpened { Kind = ServiceKind.Respec, Price = 500 });
            // Reopening as a respec service stops offering healing. The respec needs the full 500,
            // and the text states the 100 that is missing at 400.
            Assert.False(shop.CanHeal(500, 40, 100));
            Assert.False(shop.CanRespec(499));
            Assert.True(shop.CanRespec(500));
            Assert.EndsWith("Il te manque " + ItemText.Flouz(100) + ".", shop.RespecText(400));
        }

        [Fact]
        public void Workshop_counts_crafts_from_the_scarcest_ingredient_and_filters_on_them()
        {
            var workshop = new WorkshopViewModel();
            workshop.Open(new ServiceOpened
            {
                Kind = ServiceKind.Workshop,
                NpcId = "forgeron",
                Profession = new ProfessionInfo { Name = "Forgeron", Level = 3, Experience = 35, Next = 100 },
                Recipes = new[]
                {
                    new RecipeInfo
                    {
                        RecipeId = 1, Name = "Clou",
                        Ingredients = new[]
                        {
                            new RecipeIngredientInfo { Name = "Fer", Quantity = 2, Owned = 7 },
                            new RecipeIngredientInfo { Name = "Charbon", Quantity = 1, Owned = 5 },
                        },
                    },
                    new RecipeInfo
                    {
                        RecipeId = 2, Name = "Épée", RequiredLevel = 5,
                        Ingredients = new[] { new RecipeIngredientInfo { Name = "Fer", Quantity = 3, Owned = 9 } },
                    },
                    new RecipeInfo
                    {
                        RecipeId = 3, Name = "Bouclier",
                        Ingredients = new[] { new RecipeIngredientInfo { Name = "Fer", Quantity = 8, Owned = 7 } },
                    },
                },
            });

            var rows = workshop.Rows();
            // Batches use the scarcest ingredient. Clou is min(7/2, 5/1) = 3, Épée is 9/3 = 3 but
            // needs level 5 against level 3, and Bouclier is 7/8 = 0.
            Assert.Equal(new[] { 3, 3, 0 }, rows.Select(r => r.MaxBatches));
            Assert.Equal(new[] { true, false, false }, rows.Select(r => r.CanCraft));
            Assert.Equal("Épée (niveau 5 requis)", rows[1].Title);
            // 35 of 100 XP gives 0.35.
            Assert.Equal(0.35f, workshop.ProfessionProgress());
            Assert.Equal("Forgeron · niveau 3 — 35 / 100 XP", workshop.ProfessionText());

            workshop.OnlyCraftable = true;
            // OnlyCraftable keeps only recipe 1, the one that can be crafted now.
            Assert.Equal(new[] { 1 }, workshop.Rows().Select(r => r.Recipe.RecipeId));
        }

        [Fact]
        public void Every_refusal_and_every_service_outcome_has_a_french_text()
        {
            // Every non-None reason of the three reject enums, and every service request kind,
            // must map to a message. None maps to an empty string.
            foreach (ServiceRejectReason reason in Enum.GetValues<ServiceRejectReason>().Where(r => r != ServiceRejectReason.None))
            {
                Assert.NotEqual(string.Empty, ServiceMessages.Describe(reason));
            }
            foreach (InventoryRejectReason reason in Enum.GetValues<InventoryRejectReason>().Where(r => r != InventoryRejectReason.None))
            {
                Assert.NotEqual(string.Empty, ServiceMessages.Describe(reason));
            }
            foreach (CharacterRejectReason reason in Enum.GetValues<CharacterRejectReason>().Where(r => r != CharacterRejectReason.None))
            {
                Assert.NotEqual(string.Empty, ServiceMessages.Describe(reason));
            }
            foreach (ServiceRequestKind kind in Enum.GetValues<ServiceRequestKind>())
            {
                Assert.NotEqual(string.Empty, ServiceMessages.Describe(new ServiceResult { Kind = kind }));
            }
            Assert.Equal(string.Empty, ServiceMessages.Describe(ServiceRejectReason.None));
            Assert.Equal("Tu n'as pas assez de Flouz.", ServiceMessages.Describe(ServiceRejectReason.NotEnoughFlouz));
        }
    }
}
