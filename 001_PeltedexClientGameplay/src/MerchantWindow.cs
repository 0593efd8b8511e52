/*
 * Presents one NPC service at a time (a shop, a healer or a respec) in a single window whose body
 * Refresh rebuilds from scratch. Session events drive its life: a service-opened event of one of
 * those kinds loads the view model, resets the tab and the respec arming, shows the window and
 * renders it. Refusals and completions become toasts, and a respec outcome or a map switch closes
 * the window. Inventory and vitals changes re-render through the same Refresh, and Dispose
 * detaches all six handlers the constructor attached.
 */
using System;
using Peltedex.Client.Core;
using Peltedex.Client.UI;
using Peltedex.Client.Gameplay.ViewModels;
using MMO.Shared.Protocol;
using UnityEngine.UIElements;

namespace Peltedex.Client.Gameplay
{
    /// <summary>A service window opened by an NPC: a shop with a buy tab (the proposals, the
    /// purchase check being the server's) and a sell tab (the backpack, with the full detail in
    /// the tooltip), a healer (one button and its price), or a respec with its list of spell
    /// variant switches.
    ///
    /// Three services arrive through the same event, kind being the discriminant: the shop,
    /// the healer and the respec. The window shows the one pushed at opening.
    /// Selling sends no price: the server computes it.</summary>
    public sealed class MerchantWindow : IDisposable
    {
        readonly ZoneSessionController _session;
        readonly WorldHud _hud;
        readonly ClientState _state;
        /// <summary>
        /// Turns an NPC id into the title shown at the top of the window.
        /// </summary>
        readonly Func<string, string> _npcName;
        readonly VisualElement _window;
        readonly Label _title;
        readonly Label _flouz;
        readonly VisualElement _tabs;
        readonly Button _tabBuy;
        readonly Button _tabSell;
        readonly ScrollView _list;
        readonly VisualElement _healBox;
        readonly Label _healText;
        readonly Button _healButton;
        readonly ScrollView _variants;

        /// <summary>
        /// False shows the buy tab; every opening resets it to buying.
        /// </summary>
        bool _selling;
        /// <summary>
        /// Set by the first press of the respec button and cleared by the second press, so only the
        /// second sends the request; each opening clears it too.
        /// </summary>
        bool _respecArmed;
        /// <summary>
        /// Holds the opened service (its kind, NPC id and prices) and builds the rows and texts
        /// that the render methods read.
        /// </summary>
        readonly ShopViewModel _shop = new ShopViewModel();

        public MerchantWindow(ZoneSessionController session, WorldHud hud, ClientState state,
            Func<string, string> npcName)
        {
            _session = session ?? throw new ArgumentNullException(nameof(session));
            _hud = hud ?? throw new ArgumentNullException(nameof(hud));
            _state = state ?? throw new ArgumentNullException(nameof(state));
            // A null name function falls back to showing the raw NPC id as the title.
            _npcName = npcName ?? (id => id);

            _window = hud.Windows.Load("Merchant", "win-merchant");
            _title = _window.Require<Label>("shop-npc");
            _flouz = _window.Require<Label>("shop-flouz");
            _tabs = _window.Require<VisualElement>("shop-tabs");
            _tabBuy = _window.Require<Button>("shop-tab-buy");
            _tabSell = _window.Require<Button>("shop-tab-sell");
            _list = _window.Require<ScrollView>("shop-list");
            _healBox = _window.Require<VisualElement>("shop-heal");
            _healText = _window.Require<Label>("shop-heal-text");
            _healButton = _window.Require<Button>("shop-heal-button");
            _variants = _window.Require<ScrollView>("shop-variants");

            _window.Require<Button>("shop-close").clicked += Close;
            _tabBuy.clicked += () => SetTab(sell: false);
            _tabSell.clicked += () => SetTab(sell: true);
            // One button serves both the healer and the respec, and its meaning is picked from the
            // service kind at click time; for a shop it does nothing and sits in the hidden heal
            // box.
            _healButton.clicked += () =>
            {
                if (_shop.IsHealer)
                {
                    _session.RequestHeal(_shop.NpcId);
                }
                else if (_shop.IsRespec)
                {
                    // Double confirmation: the button becomes the irreversible action.
                    if (!_respecArmed)
                    {
                        _respecArmed = true;
                        // The first click only relabels the button through Refresh; the request
                        // goes out on the next click.
                        Refresh();
                        return;
                    }
                    _respecArmed = false;
                    _session.RequestRespec(_shop.NpcId);
                }
            };

            // Each subscription here is mirrored in Dispose; a window left undisposed stays
            // attached to the session and the state.
            session.ServiceOpenedReceived += OnOpened;
            session.ServiceRefused += OnRefused;
            session.ServiceCompleted += OnCompleted;
            session.MapSwitched += OnMapSwitched;
            state.InventoryChanged += Refresh;
            state.VitalsChanged += Refresh;
        }

        public VisualElement Window => _window;

        public void Dispose()
        {
            _session.ServiceOpenedReceived -= OnOpened;
            _session.ServiceRefused -= OnRefused;
            _session.ServiceCompleted -= OnCompleted;
            _session.MapSwitched -= OnMapSwitched;
            _state.InventoryChanged -= Refresh;
            _state.VitalsChanged -= Refresh;
        }

        /// <summary>
        /// Resets the view model, then hides the window and any tooltip a sell row may have left on
        /// screen.
        /// </summary>
        void Close()
        {
            _shop.Close();
            _hud.Windows.Hide(_window);
            _hud.HideTooltip();
        }

        // Leaving a map ends the exchange.
        void OnMapSwitched(MapChanged _)
        {
            // Map switches happen whether or not the window is shown, so only an open window is
            // closed.
            if (_hud.Windows.IsOpen(_window))
            {
                Close();
            }
        }

        void OnOpened(ServiceOpened service)
        {
            // Other service kinds arrive through the same event and are ignored, leaving whatever
            // is on screen untouched.
            if (service.Kind != ServiceKind.Shop && service.Kind != ServiceKind.Healer
                && service.Kind != ServiceKind.Respec)
            {
                return;
            }
            // The view model must be loaded before Refresh reads it, and the tab and arming reset
            // so a new NPC never opens on the sell tab or with an armed respec.
            _shop.Open(service);
            _selling = false;
            _respecArmed = false;
            _title.text = _npcName(service.NpcId);
            _hud.Windows.Show(_window);
            Refresh();
        }

        void OnRefused(ServiceRejected rejected) =>
            _hud.ShowToast(ServiceMessages.Describe(rejected.Reason), 4);

        /// <summary>
        /// Describe can yield nothing for an outcome that needs no message, and then no toast is
        /// shown.
        /// </summary>
        void OnCompleted(ServiceResult result)
        {
            var message = ServiceMessages.Describe(result);
            if (!string.IsNullOrEmpty(message))
            {
                _hud.ShowToast(message, 4);
            }
            // A respec ends the exchange: the window closes on its outcome.
            if (result.Kind == ServiceRequestKind.Respec && _hud.Windows.IsOpen(_window))
            {
                Close();
            }
        }

        void SetTab(bool sell)
        {
            _selling = sell;
            Refresh();
        }

        void Refresh()
        {
            // Inventory and vitals events also fire while no service is loaded; with nothing to
            // draw they stop here.
            if (!_shop.IsShop && !_shop.IsHealer && !_shop.IsRespec)
            {
                return;
            }
            // The rows that carry tooltips are about to be rebuilt, so a visible tooltip would
            // outlive its row.
            _hud.HideTooltip();
            _flouz.text = ItemText.Flouz(_state.Inventory.Flouz);

            // One service, one body: the tabs belong to the shop only.
            var shop = _shop.IsShop;
            // Shop: tabs and list. Healer: the heal box alone. Respec: the heal box plus the
            // variant list.
            _tabs.SetVisible(shop);
            _list.SetVisible(shop);
            _healBox.SetVisible(!shop);
            _variants.SetVisible(_shop.IsRespec);

            UiBuild.SetActive(_tabBuy, !_selling);
            UiBuild.SetActive(_tabSell, _selling);
            if (_shop.IsRespec)
            {
                // The respec reuses the heal box's text and button, with its own label and price
                // check.
                _healText.text = _shop.RespecText(_state.Inventory.Flouz);
                _healButton.text = _respecArmed ? "Confirmer la réinitialisation" : "Réinitialiser";
                // Affordability is checked against the current flouz, so the button re-enables or
                // greys out whenever the inventory changes.
                _healButton.SetEnabled(_shop.CanRespec(_state.Inventory.Flouz));
                FillVariantList();
                return;
            }
            if (!shop)
            {
                // The heal text and check depend on current HP, which is why VitalsChanged also
                // triggers Refresh.
                _healText.text = _shop.HealText(_state.Hp, _state.MaxHp);
                _healButton.text = "Me soigner";
                _healButton.SetEnabled(_shop.CanHeal(_state.Inventory.Flouz, _state.Hp, _state.MaxHp));
                return;
            }

            // Only the shop list is cleared here; the variant list clears itself in
            // FillVariantList.
            _list.Clear();
            if (_selling)
            {
                FillSellList();
                return;
            }
            FillBuyList();
        }

        // The spell variant switches offered alongside a respec, each with its price.
        void FillVariantList()
        {
            _variants.Clear();
            var npcId = _shop.NpcId;
            // With no service loaded the variant cost is taken as 0.
            var cost = _shop.Service != null ? _shop.Service.VariantCost : 0L;
            // Each row already knows whether the current flouz covers its price.
            var rows = _state.Character.VariantSwitchRows(cost, _state.Inventory.Flouz);
            _variants.Add(UiBuild.MakeLabel(rows.Count == 0
                ? "Aucune variante de sort à changer pour l'instant."
                : "Changer une variante de sort :", "hint"));
            foreach (var row in rows)
            {
                var box = new VisualElement();
                box.AddToClassList("shop-row");
                box.Add(UiBuild.MakeLabel(row.Text, "shop-row-text"));
                // Each button captures its own row, so a click requests that row's spell, tier and
                // option at the NPC open when the list was built.
                var button = UiBuild.MakeButton("→ " + row.ButtonText,
                    () => _session.RequestSpellVariant(
                        row.SpellId, row.Tier, row.Option, npcId),
                    "button--small");
                button.SetEnabled(row.CanAfford);
                box.Add(button);
                _variants.Add(box);
            }
        }

        void FillBuyList()
        {
            var npcId = _shop.NpcId;
            // Rows are judged against current flouz and level; an unaffordable or locked row is
            // greyed and its button disabled, while the server still checks the purchase.
            var rows = _shop.BuyRows(_state.Inventory.Flouz, _state.Level);
            foreach (var row in rows)
            {
                var box = new VisualElement();
                box.AddToClassList("shop-row");
                box.Add(UiBuild.MakeLabel(row.Text, "shop-row-text", row.CanBuy ? string.Empty : "slot--empty"));
                var button = UiBuild.MakeButton("Acheter",
                    () => _session.RequestShopBuy(npcId, row.Item.TemplateId, 1),
                    "button--small");
                button.SetEnabled(row.CanBuy);
                box.Add(button);
                _list.Add(box);
            }
        }

        void FillSellList()
        {
            var npcId = _shop.NpcId;
            var sellable = _state.Inventory.Sellable();
            // An empty sellable list shows a single hint line instead of rows.
            if (sellable.Length == 0)
            {
                _list.Add(UiBuild.MakeLabel(
                    "Rien à vendre : les objets équipés et les objets de quête ne se vendent pas.", "hint"));
                return;
            }

            foreach (var item in sellable)
            {
                var box = new VisualElement();
                box.AddToClassList("shop-row");
                box.Add(UiBuild.MakeLabel(ItemText.Label(item), "shop-row-text", ItemText.RarityClass(item.Rarity)));
                box.Add(UiBuild.MakeButton("Vendre 1",
                    () => _session.RequestShopSell(npcId, item.ItemId, 1), "button--small"));
                // The "Tout" button appears only for stacks above one and sells the quantity seen
                // when the row was built; any inventory change rebuilds the row.
                if (item.Quantity > 1)
                {
                    box.Add(UiBuild.MakeButton("Tout",
                        () => _session.RequestShopSell(npcId, item.ItemId, item.Quantity),
                        "button--small"));
                }
                // The full detail is in the tooltip, where the line is a summary.
                _hud.AttachTooltip(box, () => ItemText.Tooltip(item, _state.Inventory));
                _list.Add(box);
            }
        }
    }
}
