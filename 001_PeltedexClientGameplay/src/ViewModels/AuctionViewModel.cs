using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using MMO.Shared.Protocol;

namespace Peltedex.Client.Gameplay.ViewModels
{
    /// <summary>Order of the search results, sent to the server as a byte (AuctionBrowseRequest.Sort).</summary>
    public enum AuctionSort : byte
    {
        PriceAscending = 0,
        UnitPriceAscending = 1,
        PriceDescending = 2,
        LevelAscending = 3,
        LevelDescending = 4,
    }

    /// <summary>
    /// State of the auction house window, kept apart from the UI: the trader opened, the filters
    /// and page of the search (the server filters, sorts and pages; the request carries them all),
    /// the last page received, and the rules of a listing (price and quantity checks, tax).
    /// </summary>
    public sealed class AuctionViewModel
    {
        /// <summary>Listing durations offered, in hours, in the order the duration button cycles.</summary>
        private static readonly int[] Durations = { 12, 24, 48 };

        private static readonly AuctionSort[] SortOrder =
        {
            AuctionSort.PriceAscending,
            AuctionSort.UnitPriceAscending,
            AuctionSort.PriceDescending,
            AuctionSort.LevelAscending,
            AuctionSort.LevelDescending,
        };

        /// <summary>Page shown, from 0.</summary>
        private int _page;

        /// <summary>The category buttons, in display order.</summary>
        public static IReadOnlyList<AuctionCategory> Categories { get; } = Array.AsReadOnly(new[]
        {
            AuctionCategory.All,
            AuctionCategory.Equipment,
            AuctionCategory.Consumable,
            AuctionCategory.Material,
        });

        /// <summary>The auction house service pushed at opening; null while closed.</summary>
        public ServiceOpened Service { get; private set; }

        public bool IsOpen => Service != null;
        public string NpcId => Service?.NpcId ?? string.Empty;

        /// <summary>Duration, in hours, a new listing starts with.</summary>
        public int DefaultDuration => 24;

        public AuctionCategory Category { get; private set; }

        /// <summary>Search words as applied (trimmed); empty: no text filter.</summary>
        public string Query { get; private set; } = string.Empty;

        /// <summary>Level bounds as applied; 0: no bound.</summary>
        public short MinLevel { get; private set; }
        public short MaxLevel { get; private set; }

        /// <summary>Sort of the Browse tab; kept from one opening to the next.</summary>
        public AuctionSort Sort { get; private set; }

        /// <summary>The last reply shown; null before it arrives (or while a new one is awaited).</summary>
        public AuctionListings Listings { get; private set; }

        /// <summary>The listings of the page received, in the server's order.</summary>
        public IReadOnlyList<AuctionListingInfo> Rows =>
            Listings?.Listings ?? (IReadOnlyList<AuctionListingInfo>)Array.Empty<AuctionListingInfo>();

        /// <summary>A category, words or a level bound narrow the search.</summary>
        public bool HasFilters =>
            Category != AuctionCategory.All || Query.Length > 0 || MinLevel > 0 || MaxLevel > 0;

        public bool CanPrevious => _page > 0;
        public bool CanNext => Listings != null && _page + 1 < PageCount;

        /// <summary>Listings matching the search, every page included.</summary>
        private int TotalCount => Listings == null ? 0 : Math.Max(Listings.Total, Rows.Count);

        /// <summary>Pages of the last reply; a reply without a page size holds everything in one page.</summary>
        private int PageCount
        {
            get
            {
                if (Listings == null || Listings.PageSize <= 0)
                {
                    return 1;
                }
                return (int)Math.Max(1L, (TotalCount + (long)Listings.PageSize - 1) / Listings.PageSize);
            }
        }

        public static string CategoryLabel(AuctionCategory category)
        {
            switch (category)
            {
                case AuctionCategory.All: return "Tout";
                case AuctionCategory.Equipment: return "Équipement";
                case AuctionCategory.Consumable: return "Consommables";
                case AuctionCategory.Material: return "Matériaux";
                default: return "?";
            }
        }

        public static string SortLabel(AuctionSort sort)
        {
            switch (sort)
            {
                case AuctionSort.PriceAscending: return "Tri : prix croissant";
                case AuctionSort.UnitPriceAscending: return "Tri : prix unitaire croissant";
                case AuctionSort.PriceDescending: return "Tri : prix décroissant";
                case AuctionSort.LevelAscending: return "Tri : niveau croissant";
                case AuctionSort.LevelDescending: return "Tri : niveau décroissant";
                default: return "Tri";
            }
        }

        /// <summary>"12 h", "1 jour", "2 jours".</summary>
        public static string DurationLabel(int hours)
        {
            if (hours > 0 && hours % 24 == 0)
            {
                int days = hours / 24;
                return days.ToString(CultureInfo.InvariantCulture) + (days > 1 ? " jours" : " jour");
            }
            return hours.ToString(CultureInfo.InvariantCulture) + " h";
        }

        /// <summary>A new trader: the search starts over (all categories, no words, no level, page 1).</summary>
        public void Open(ServiceOpened service)
        {
            Service = service ?? throw new ArgumentNullException(nameof(service));
            Category = AuctionCategory.All;
            Query = string.Empty;
            MinLevel = 0;
            MaxLevel = 0;
            _page = 0;
            Listings = null;
        }

        public void Close()
        {
            Service = null;
            Listings = null;
            _page = 0;
        }

        /// <summary>
        /// Takes a reply (null drops the rows shown). The page is the one the server answered,
        /// brought within the pages it counts.
        /// </summary>
        public void SetListings(AuctionListings listings)
        {
            Listings = listings;
            if (listings == null)
            {
                return;
            }
            _page = listings.PageSize <= 0 ? 0 : Math.Max(0, Math.Min(listings.Page, PageCount - 1));
        }

        /// <summary>Every filter change goes back to the first page.</summary>
        public void SetCategory(AuctionCategory category)
        {
            Category = category;
            _page = 0;
        }

        public void SetQuery(string query)
        {
            Query = (query ?? string.Empty).Trim();
            _page = 0;
        }

        /// <summary>Bounds as typed (0: none); an inverted pair is put back in order in the request.</summary>
        public void SetLevels(short min, short max)
        {
            MinLevel = Math.Max((short)0, min);
            MaxLevel = Math.Max((short)0, max);
            _page = 0;
        }

        /// <summary>The next sort, after the last the first again; back to page 1.</summary>
        public void NextSort()
        {
            int index = Array.IndexOf(SortOrder, Sort);
            Sort = SortOrder[(index + 1) % SortOrder.Length];
            _page = 0;
        }

        public void ResetPage()
        {
            _page = 0;
        }

        /// <summary>
        /// Moves the page by delta when the target page exists; false (page unchanged) otherwise.
        /// Forward needs a reply that counts more pages.
        /// </summary>
        public bool TurnPage(int delta)
        {
            int target = _page + delta;
            if (delta == 0 || target < 0 || (delta > 0 && (Listings == null || target >= PageCount)))
            {
                return false;
            }
            _page = target;
            return true;
        }

        /// <summary>
        /// The browse request for the current filters and page. The Mine tab has a fixed order,
        /// so it sends the default sort.
        /// </summary>
        public AuctionBrowseRequest BuildRequest(bool mine)
        {
            short min = MinLevel;
            short max = MaxLevel;
            if (min > 0 && max > 0 && min > max)
            {
                (min, max) = (max, min);
            }
            return new AuctionBrowseRequest
            {
                NpcId = NpcId,
                Mine = mine,
                Category = Category,
                Query = Query,
                MinLevel = min,
                MaxLevel = max,
                Sort = (byte)(mine ? AuctionSort.PriceAscending : Sort),
                Page = _page,
            };
        }

        /// <summary>"1 annonce", "42 annonces", "Aucune annonce"; while a reply is awaited, "Recherche…".</summary>
        public string CountText()
        {
            if (Listings == null)
            {
                return "Recherche…";
            }
            int total = TotalCount;
            if (total == 0)
            {
                return "Aucune annonce";
            }
            return Number(total) + (total > 1 ? " annonces" : " annonce");
        }

        /// <summary>"Page 2 / 5"; only "Page 1" while the page count is not known.</summary>
        public string PageText()
        {
            string page = "Page " + (_page + 1).ToString(CultureInfo.InvariantCulture);
            return Listings == null ? page : page + " / " + PageCount.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Tax withheld on a sale at this price: TaxPercent of it rounded down, at least 1 Flouz;
        /// none without a tax rate.
        /// </summary>
        public long TaxEstimate(long price)
        {
            int percent = Math.Min(100, Service?.TaxPercent ?? 0);
            if (price <= 0 || percent <= 0)
            {
                return 0;
            }
            // Split in hundreds so a price near long.MaxValue cannot overflow.
            long tax = price / 100 * percent + price % 100 * percent / 100;
            return Math.Max(1L, tax);
        }

        /// <summary>The seller's own listings that ended: sold ones to cash in, expired ones to take back.</summary>
        public bool HasCollectable()
        {
            if (Listings == null || !Listings.Mine)
            {
                return false;
            }
            foreach (AuctionListingInfo row in Rows)
            {
                if (row != null && row.State != AuctionState.Active)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The collect button: the Flouz of the sales net of tax, and the items of the expired
        /// listings. "Encaisser 950 Flouz et reprendre 3 objets".
        /// </summary>
        public string CollectText()
        {
            long flouz = 0;
            int sold = 0;
            int items = 0;
            if (Listings != null && Listings.Mine)
            {
                foreach (AuctionListingInfo row in Rows)
                {
                    if (row == null)
                    {
                        continue;
                    }
                    if (row.State == AuctionState.Sold)
                    {
                        sold++;
                        flouz += Math.Max(0L, row.Price - TaxEstimate(row.Price));
                    }
                    else if (row.State == AuctionState.Expired)
                    {
                        items += Math.Max(1, row.Quantity);
                    }
                }
            }
            string back = items.ToString(CultureInfo.InvariantCulture) + (items > 1 ? " objets" : " objet");
            if (sold > 0)
            {
                return "Encaisser " + ItemText.Flouz(flouz) + (items > 0 ? " et reprendre " + back : string.Empty);
            }
            return items > 0 ? "Reprendre " + back : "Encaisser";
        }

        /// <summary>Item name, with the lot size when more than one.</summary>
        public static string NameText(AuctionListingInfo row)
        {
            string name = string.IsNullOrEmpty(row.Name) ? "Objet" : row.Name;
            return row.Quantity > 1 ? name + " ×" + row.Quantity.ToString(CultureInfo.InvariantCulture) : name;
        }

        /// <summary>
        /// Second line of a row: the lot on a search, and on the Mine tab where the listing stands
        /// (on sale, sold and to cash in, expired and to take back).
        /// </summary>
        public static string MetaText(AuctionListingInfo row, bool mineTab)
        {
            string lot = row.Quantity > 1 ? "lot de " + row.Quantity.ToString(CultureInfo.InvariantCulture) : "à l'unité";
            if (!mineTab)
            {
                return char.ToUpperInvariant(lot[0]) + lot.Substring(1);
            }
            switch (row.State)
            {
                case AuctionState.Sold: return "Vendue · à encaisser";
                case AuctionState.Expired: return "Expirée · à reprendre";
                default: return "En vente · " + lot;
            }
        }

        /// <summary>
        /// Price of one unit of a lot, "25 Flouz l'unité" ("≈" when the division is not exact);
        /// empty for a single item, whose price already is the unit price.
        /// </summary>
        public static string UnitPriceText(AuctionListingInfo row)
        {
            if (row.Quantity <= 1)
            {
                return string.Empty;
            }
            long unit = (long)Math.Round((decimal)row.Price / row.Quantity, MidpointRounding.AwayFromZero);
            return (row.Price % row.Quantity == 0 ? string.Empty : "≈ ") + ItemText.Flouz(unit) + " l'unité";
        }

        /// <summary>The duration after this one, wrapping; an unknown duration gives the default.</summary>
        public int NextDuration(int current)
        {
            int index = Array.IndexOf(Durations, current);
            return index < 0 ? DefaultDuration : Durations[(index + 1) % Durations.Length];
        }

        /// <summary>
        /// A level bound as typed: empty is no bound (0), otherwise a whole number without sign.
        /// False for anything else, the level then being 0.
        /// </summary>
        public static bool TryParseLevel(string text, out short level)
        {
            string trimmed = (text ?? string.Empty).Trim();
            if (trimmed.Length == 0)
            {
                level = 0;
                return true;
            }
            if (short.TryParse(trimmed, NumberStyles.None, CultureInfo.InvariantCulture, out level))
            {
                return true;
            }
            level = 0;
            return false;
        }

        /// <summary>How many of the stack to list: at least 1, at most the stack held.</summary>
        public static bool TryParseQuantity(string text, int held, out int quantity, out string error)
        {
            string trimmed = (text ?? string.Empty).Trim();
            quantity = 0;
            if (trimmed.Length == 0)
            {
                error = "Indique une quantité.";
                return false;
            }
            if (!int.TryParse(trimmed, NumberStyles.None, CultureInfo.InvariantCulture, out int value))
            {
                error = "Quantité invalide : un nombre entier, sans signe.";
                return false;
            }
            if (value < 1)
            {
                error = "La quantité doit être d'au moins 1.";
                return false;
            }
            if (value > held)
            {
                error = held <= 1
                    ? "Tu n'en as qu'un."
                    : "Tu n'en as que " + held.ToString(CultureInfo.InvariantCulture) + ".";
                return false;
            }
            quantity = value;
            error = string.Empty;
            return true;
        }

        /// <summary>
        /// The asking price of the whole lot in Flouz, a whole number of at least 1; spaces between
        /// digit groups ("1 000") are allowed.
        /// </summary>
        public bool TryParsePrice(string text, out long price, out string error)
        {
            var digits = new StringBuilder();
            foreach (char c in text ?? string.Empty)
            {
                if (!char.IsWhiteSpace(c))
                {
                    digits.Append(c);
                }
            }
            price = 0;
            if (digits.Length == 0)
            {
                error = "Indique un prix en Flouz.";
                return false;
            }
            foreach (char c in digits.ToString())
            {
                if (c < '0' || c > '9')
                {
                    error = "Prix invalide : un nombre entier de Flouz, sans signe.";
                    return false;
                }
            }
            if (!long.TryParse(digits.ToString(), NumberStyles.None, CultureInfo.InvariantCulture, out long value))
            {
                error = "Prix trop élevé.";
                return false;
            }
            if (value < 1)
            {
                error = "Le prix doit être d'au moins 1 Flouz.";
                return false;
            }
            price = value;
            error = string.Empty;
            return true;
        }

        private static string Number(int value)
        {
            // Same thin-space grouping as the Flouz amounts.
            return value.ToString("N0", CultureInfo.InvariantCulture).Replace(',', '\u2009');
        }
    }
}
