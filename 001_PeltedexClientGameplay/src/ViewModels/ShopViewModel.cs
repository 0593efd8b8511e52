using System;
using System.Collections.Generic;
using System.Globalization;
using MMO.Shared.Protocol;

namespace Peltedex.Client.Gameplay.ViewModels
{
    /// <summary>One offer of the buy tab: the item, its line of text and whether it can be bought now.</summary>
    public readonly struct ShopRow
    {
        public ShopRow(InventoryItemInfo item, string text, bool canBuy)
        {
            Item = item;
            Text = text;
            CanBuy = canBuy;
        }

        public InventoryItemInfo Item { get; }
        public string Text { get; }
        public bool CanBuy { get; }
    }

    /// <summary>
    /// The service an NPC opened for the merchant window: a shop, a healer or a respec, told apart
    /// by <see cref="ServiceOpened.Kind"/>. Prices come from the server with the opening; the
    /// buttons only mirror what the server will check again.
    /// </summary>
    public sealed class ShopViewModel
    {
        /// <summary>The service pushed at opening; null while closed.</summary>
        public ServiceOpened Service { get; private set; }

        public string NpcId => Service?.NpcId ?? string.Empty;
        public bool IsShop => Service != null && Service.Kind == ServiceKind.Shop;
        public bool IsHealer => Service != null && Service.Kind == ServiceKind.Healer;
        public bool IsRespec => Service != null && Service.Kind == ServiceKind.Respec;

        /// <summary>Heal or respec price; a negative price from the server reads as free.</summary>
        private long Price => Math.Max(0L, Service?.Price ?? 0L);

        /// <summary>Takes the service just opened; a later opening replaces the former one.</summary>
        public void Open(ServiceOpened service)
        {
            Service = service ?? throw new ArgumentNullException(nameof(service));
        }

        public void Close()
        {
            Service = null;
        }

        /// <summary>
        /// The shop's offers in the merchant's order. An offer can be bought when the level
        /// reaches its requirement and the purse covers one unit; otherwise the line says what is
        /// missing (the level first).
        /// </summary>
        public IReadOnlyList<ShopRow> BuyRows(long flouz, int level)
        {
            var rows = new List<ShopRow>();
            if (!IsShop || Service.Items == null)
            {
                return rows;
            }
            foreach (InventoryItemInfo item in Service.Items)
            {
                if (item == null)
                {
                    continue;
                }
                long price = Math.Max(0L, item.Price);
                bool levelOk = level >= item.RequiredLevel;
                bool affordable = flouz >= price;
                string text = item.Name
                    + (string.IsNullOrEmpty(item.RarityName) ? string.Empty : " [" + item.RarityName + "]")
                    + " — " + ItemText.Flouz(price);
                if (!levelOk)
                {
                    text += " · niveau " + item.RequiredLevel.ToString(CultureInfo.InvariantCulture) + " requis";
                }
                else if (!affordable)
                {
                    text += " · il te manque " + ItemText.Flouz(price - Math.Max(0L, flouz));
                }
                rows.Add(new ShopRow(item, text, levelOk && affordable));
            }
            return rows;
        }

        /// <summary>The healer's line: the life points and the price of a full heal, or that none is needed.</summary>
        public string HealText(int hp, int maxHp)
        {
            if (maxHp <= 0)
            {
                return "Tes points de vie ne sont pas encore connus.";
            }
            string life = Math.Max(0, hp).ToString(CultureInfo.InvariantCulture) + " / "
                + maxHp.ToString(CultureInfo.InvariantCulture) + " PV";
            if (hp >= maxHp)
            {
                return "Tu es en pleine forme (" + life + ") : rien à soigner.";
            }
            return life + ". Soin complet : " + PriceText() + ".";
        }

        /// <summary>A heal is offered only by a healer, to a wounded character who can pay it.</summary>
        public bool CanHeal(long flouz, int hp, int maxHp)
        {
            return IsHealer && maxHp > 0 && hp < maxHp && flouz >= Price;
        }

        /// <summary>The respec explanation with its price, and how much is missing when the purse is short.</summary>
        public string RespecText(long flouz)
        {
            string text = "Tous tes points de caractéristiques te sont rendus, à répartir de nouveau. Prix : "
                + PriceText() + ".";
            if (flouz < Price)
            {
                text += " Il te manque " + ItemText.Flouz(Price - Math.Max(0L, flouz)) + ".";
            }
            return text;
        }

        public bool CanRespec(long flouz)
        {
            return IsRespec && flouz >= Price;
        }

        private string PriceText()
        {
            return Price == 0 ? "gratuit" : ItemText.Flouz(Price);
        }
    }
}
