/*
 * Runs the auction-house window. The constructor looks up the UI elements by name and wires the
 * buttons, the fields, the session events and the inventory event. The window does nothing until a
 * ServiceOpened of kind AuctionHouse opens the AuctionViewModel. User actions (category, sort,
 * query, levels, page) update the view model, then Send builds a browse request for the current
 * tab. An AuctionListings reply is kept only if it matches the open NPC and the tab kind, and
 * Refresh then rebuilds the whole list from the view model. The Sell tab sends no browse request:
 * it lists sellable inventory items and a form that sends a listing request.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Peltedex.Client.Core;
using Peltedex.Client.Gameplay.ViewModels;
using Peltedex.Client.UI;
using MMO.Shared.Protocol;
using UnityEngine;
using UnityEngine.UIElements;

namespace Peltedex.Client.Gameplay
{
    /// <summary>
    /// Fenêtre de l'hôtel des ventes : Acheter (parcourir les annonces, acheter), Mes annonces
    /// (encaisser, reprendre, annuler), Vendre (pochette d'objet, prix, durée avec taxe
    /// affichée). La fenêtre s'ouvre quand le serveur envoie
    /// ServiceOpened (Kind = AuctionHouse).
    /// </summary>
    public sealed class AuctionWindow : IDisposable
    {
        private readonly ZoneSessionController _session;
        private readonly WorldHud _hud;
        private readonly ClientState _state;
        private readonly VisualElement _window;
        private readonly Label _flouz;
        private readonly Button _tabBrowse;
        private readonly Button _tabMine;
        private readonly Button _tabSell;
        private readonly VisualElement _cats;
        private readonly VisualElement _filters;
        private readonly TextField _search;
        private readonly TextField _levelMin;
        private readonly TextField _levelMax;
        private readonly Button _myLevel;
        private readonly Button _sort;
        private readonly VisualElement _columns;
        private readonly Label _colPrice;
        private readonly ScrollView _list;
        private readonly VisualElement _pager;
        private readonly Label _count;
        private readonly Label _page;
        private readonly Button _prev;
        private readonly Button _next;
        private readonly Button _collect;
        private readonly VisualElement _form;
        private readonly Label _formItem;
        private readonly TextField _formQty;
        private readonly TextField _formPrice;
        private readonly Button _formDuration;
        private readonly Label _formTax;
        private readonly Label _formError;
        private readonly Button _formSubmit;
        /// <summary>
        /// One button per category, filled by BuildCategories; Refresh uses this map to put the
        /// active class on the button whose key equals _auction.Category.
        /// </summary>
        private readonly Dictionary<AuctionCategory, Button> _catButtons = new Dictionary<AuctionCategory, Button>();
        private readonly AuctionViewModel _auction = new AuctionViewModel();
        /// <summary>
        /// The debounced ApplyFilters call from ScheduleSearch, kept so that a newer keystroke,
        /// Enter, Request, Close or Dispose can pause it before it fires.
        /// </summary>
        private IVisualElementScheduledItem _pendingSearch;
        // Anti-rebond des achats et des mises en vente : le bouton est relâché après BuyRetryMs.
        private const long SearchDelayMs = 350;
        /// <summary>
        /// Both the Buy buttons and the sell submit button are disabled on click and turned back on
        /// after this delay, not on a server reply.
        /// </summary>
        private const long BuyRetryMs = 2000;
        /// <summary>
        /// Decides whether Send asks for the player's own listings, which replies OnListings
        /// accepts, and what Refresh puts in the list; it starts as Browse, the first enum member.
        /// </summary>
        private Tab _tab;
        /// <summary>
        /// Inventory id of the item picked on the Sell tab; 0 means nothing is picked, and
        /// RefreshForm sets it back to 0 once the item can no longer be found in the inventory.
        /// </summary>
        private long _sellItemId;
        /// <summary>
        /// Listing duration sent by OnSubmit; OnOpened sets it to the view model's default and each
        /// click on the duration button steps it through NextDuration.
        /// </summary>
        private int _duration;
        private bool _filling; // remplissage programmatique d'un champ (ne pas déclencher les filtres)

        public AuctionWindow(ZoneSessionController session, WorldHud hud, ClientState state)
        {
            _session = session ?? throw new ArgumentNullException(nameof(session));
            _hud = hud ?? throw new ArgumentNullException(nameof(hud));
            _state = state ?? throw new ArgumentNullException(nameof(state));
            _window = hud.Windows.Load("Auction", "win-auction");
            _flouz = _window.Require<Label>("ah-flouz");
            _tabBrowse = _window.Require<Button>("ah-tab-browse");
            _tabMine = _window.Require<Button>("ah-tab-mine");
            _tabSell = _window.Require<Button>("ah-tab-sell");
            _cats = _window.Require<VisualElement>("ah-cats");
            _filters = _window.Require<VisualElement>("ah-filters");
            _search = _window.Require<TextField>("ah-search");
            _levelMin = _window.Require<TextField>("ah-level-min");
            _levelMax = _window.Require<TextField>("ah-level-max");
            _myLevel = _window.Require<Button>("ah-my-level");
            _sort = _window.Require<Button>("ah-sort");
            _columns = _window.Require<VisualElement>("ah-columns");
            _colPrice = _window.Require<Label>("ah-col-price");
            _list = _window.Require<ScrollView>("ah-list");
            _pager = _window.Require<VisualElement>("ah-pager");
            _count = _window.Require<Label>("ah-count");
            _page = _window.Require<Label>("ah-page");
            _prev = _window.Require<Button>("ah-prev");
            _next = _window.Require<Button>("ah-next");
            _collect = _window.Require<Button>("ah-collect");
            _form = _window.Require<VisualElement>("ah-form");
            _formItem = _window.Require<Label>("ah-form-item");
            _formQty = _window.Require<TextField>("ah-form-qty");
            _formPrice = _window.Require<TextField>("ah-form-price");
            _formDuration = _window.Require<Button>("ah-form-duration");
            _formTax = _window.Require<Label>("ah-form-tax");
            _formError = _window.Require<Label>("ah-form-error");
            _formSubmit = _window.Require<Button>("ah-form-submit");
            _window.Require<Button>("ah-close").clicked += Close;

            // Fills _catButtons before any Refresh can read it.
            BuildCategories();
            _tabBrowse.clicked += () => SetTab(Tab.Browse);
            _tabMine.clicked += () => SetTab(Tab.Mine);
            _tabSell.clicked += () => SetTab(Tab.Sell);
            // Collect goes straight to the session with the open NPC id and changes no local
            // state.
            _collect.clicked += () => _session.RequestAuctionCollect(_auction.NpcId);
            // All three filter fields share one debounce timer, so typing in any of them restarts
            // it.
            _search.RegisterValueChangedCallback(_ => ScheduleSearch());
            // Enter skips the debounce (see OnSearchKey).
            _search.RegisterCallback<KeyDownEvent>(OnSearchKey, TrickleDown.NoTrickleDown);
            _levelMin.RegisterValueChangedCallback(_ => ScheduleSearch());
            _levelMax.RegisterValueChangedCallback(_ => ScheduleSearch());
            _myLevel.clicked += OnMyLevel;
            // Sort moves the view model to its next sort and requests at once, without the
            // debounce.
            _sort.clicked += () => { _auction.NextSort(); Request(); };
            _prev.clicked += () => Turn(-1);
            _next.clicked += () => Turn(1);
            _formDuration.clicked += () =>
            {
                _duration = _auction.NextDuration(_duration);
                RefreshForm();
            };
            // A price edit only recomputes the tax line; a quantity edit is checked only at
            // submit.
            _formPrice.RegisterValueChangedCallback(_ => RefreshForm());
            _formSubmit.clicked += OnSubmit;
            _formError.ShowMessage(string.Empty);

            // The window outlives each opening, so these handlers stay attached until Dispose
            // removes the same five.
            session.ServiceOpenedReceived += OnOpened;
            session.AuctionListingsReceived += OnListings;
            session.ServiceCompleted += OnCompleted;
            session.MapSwitched += OnMapSwitched;
            state.InventoryChanged += OnInventory;
        }

        public VisualElement Window => _window;

        public void Dispose()
        {
            // Pausing stops a queued ApplyFilters from sending a request after the handlers are
            // gone.
            _pendingSearch?.Pause();
            _session.ServiceOpenedReceived -= OnOpened;
            _session.AuctionListingsReceived -= OnListings;
            _session.ServiceCompleted -= OnCompleted;
            _session.MapSwitched -= OnMapSwitched;
            _state.InventoryChanged -= OnInventory;
        }

        private void BuildCategories()
        {
            // Each iteration gets its own c, so each button's lambda sets its own category and
            // requests at once.
            foreach (AuctionCategory c in AuctionViewModel.Categories)
            {
                Button b = UiBuild.MakeButton(AuctionViewModel.CategoryLabel(c), () =>
                {
                    _auction.SetCategory(c);
                    Request();
                }, "ah-cat");
                b.RemoveFromClassList("button");
                _cats.Add(b);
                _catButtons[c] = b;
            }
        }

        private void Close()
        {
            // The pending search is paused first so that a debounced ApplyFilters cannot send a
            // browse request after the view model has been closed.
            _pendingSearch?.Pause();
            _auction.Close();
            _hud.Windows.Hide(_window);
            _hud.HideTooltip();
        }

        private void OnMapSwitched(MapChanged changed)
        {
            // Close runs only when the window is shown, so a map change with the window hidden
            // does nothing.
            if (_hud.Windows.IsOpen(_window))
            {
                Close();
            }
        }

        private void OnOpened(ServiceOpened service)
        {
            if (service.Kind != ServiceKind.AuctionHouse)
            {
                return;
            }
            // Opens the view model for this NPC, then resets the sell state; the NPC id from here
            // is used by every later request.
            _auction.Open(service);
            _duration = _auction.DefaultDuration;
            _sellItemId = 0;
            // These two fields are not wrapped in _filling because they never start a search; a
            // price change does run RefreshForm, which with _sellItemId at 0 hides the form.
            _formQty.value = "1";
            _formPrice.value = string.Empty;
            // Filtres vidés à l'ouverture sans déclencher de recherche.
            _filling = true;
            _search.value = string.Empty;
            _levelMin.value = string.Empty;
            _levelMax.value = string.Empty;
            _filling = false;
            _hud.Windows.Show(_window);
            // Runs after Open and Show so that Send's IsOpen check passes; SetTab resets the page
            // and sends the first browse request.
            SetTab(Tab.Browse);
        }

        private void OnListings(AuctionListings listings)
        {
            // A reply is dropped if the window is closed, if it is for another NPC, or if its Mine
            // flag does not match the Mine tab. For example, a late browse reply that arrives
            // after switching to Mine is ignored. A browse reply that arrives on the Sell tab
            // passes, because both sides are false.
            if (!_auction.IsOpen || listings.NpcId != _auction.NpcId || listings.Mine != (_tab == Tab.Mine))
            {
                return;
            }
            _auction.SetListings(listings);
            // On the Sell tab the list shows inventory, so the listings are stored but not drawn;
            // scrolling goes back to the top only when the list is rebuilt.
            if (_tab != Tab.Sell)
            {
                Refresh();
                _list.scrollOffset = Vector2.zero;
            }
        }

        private void OnCompleted(ServiceResult result)
        {
            if (!_auction.IsOpen)
            {
                return;
            }
            switch (result.Kind)
            {
                // A new listing clears the pick and the price, then jumps to Mine; SetTab sends a
                // Mine browse so the new listing appears.
                case ServiceRequestKind.AuctionList:
                    _sellItemId = 0;
                    _formPrice.value = string.Empty;
                    SetTab(Tab.Mine); // voir l'annonce qui vient d'être créée
                    break;
                // A buy or cancel resends the current tab's request with the same filters and
                // page; other result kinds are ignored.
                case ServiceRequestKind.AuctionBuy:
                case ServiceRequestKind.AuctionCancel:
                    Send(); // rafraîchir l'onglet courant
                    break;
            }
        }

        /// <summary>
        /// Inventory changes redraw everything, so the Flouz label, the Buy buttons' enabled state,
        /// the sell picker and the form follow the new contents.
        /// </summary>
        private void OnInventory()
        {
            if (_auction.IsOpen)
            {
                Refresh();
            }
        }

        private void SetTab(Tab tab)
        {
            // The page is reset on every tab switch, including a switch back to the same tab.
            _tab = tab;
            _auction.ResetPage();
            if (_auction.IsOpen && tab != Tab.Sell)
            {
                // Clearing the listings before Send makes FillListings draw nothing, not the
                // empty-result hint, until the reply arrives; the Sell tab keeps the stored
                // listings and sends nothing.
                _auction.SetListings(null);
                Send();
            }
            Refresh();
        }

        private void Request()
        {
            // Cancels any debounced search so that one action sends one request; text typed but
            // not yet applied waits for the next edit or Enter.
            _pendingSearch?.Pause();
            Send();
            Refresh();
        }

        private void Send()
        {
            if (!_auction.IsOpen || _tab == Tab.Sell)
            {
                return;
            }
            // The argument is true only on the Mine tab; the request is built from the view
            // model's current category, sort, query, levels and page.
            _session.RequestAuctionBrowse(_auction.BuildRequest(_tab == Tab.Mine));
        }

        private void Turn(int delta)
        {
            // When TurnPage returns false (for example, going back from the first page), nothing
            // is sent; otherwise only the pager is updated now, and the rows follow when
            // OnListings gets the reply.
            if (!_auction.TurnPage(delta))
            {
                return;
            }
            Send();
            RefreshPager();
        }

        /// <summary>Recherche en direct : anti-rebond 350 ms, jamais de requête si les niveaux
        /// saisis sont invalides.</summary>
        private void ScheduleSearch()
        {
            if (_filling || !_auction.IsOpen)
            {
                return;
            }
            // Each call replaces the earlier schedule, so typing "arc" quickly sends one request,
            // 350 ms after the last key.
            _pendingSearch?.Pause();
            _pendingSearch = _window.schedule.Execute(ApplyFilters).StartingIn(SearchDelayMs);
        }

        private void OnSearchKey(KeyDownEvent evt)
        {
            // Entrée = recherche immédiate.
            if (evt.keyCode == KeyCode.Return || evt.keyCode == KeyCode.KeypadEnter)
            {
                _pendingSearch?.Pause();
                ApplyFilters();
            }
        }

        private void ApplyFilters()
        {
            // Both levels are parsed before the early return, so each invalid field gets its error
            // class on its own and no request goes out while either one fails.
            bool okMin = AuctionViewModel.TryParseLevel(_levelMin.value, out short min);
            bool okMax = AuctionViewModel.TryParseLevel(_levelMax.value, out short max);
            _levelMin.EnableInClassList("ah-input--error", !okMin);
            _levelMax.EnableInClassList("ah-input--error", !okMax);
            if (!okMin || !okMax)
            {
                return;
            }
            string query = _search.value ?? string.Empty;
            // Compares the trimmed text with the stored query and levels, so pressing Enter again
            // with unchanged filters sends nothing.
            if (string.Equals(query.Trim(), _auction.Query, StringComparison.Ordinal)
                && min == _auction.MinLevel && max == _auction.MaxLevel)
            {
                return;
            }
            _auction.SetQuery(query);
            _auction.SetLevels(min, max);
            Request();
        }

        /// <summary>« Mon niveau » : niveau maximal = le mien. Recliquer vide les filtres de
        /// niveau.</summary>
        private void OnMyLevel()
        {
            // Works as a toggle. At level 12 with the fields "" and "12", both are cleared; in any
            // other state the minimum is cleared and the maximum becomes "12". _filling stops the
            // two value callbacks from scheduling a search, so ApplyFilters runs once, right away.
            string mine = _state.Level.ToString(CultureInfo.InvariantCulture);
            bool active = string.IsNullOrEmpty(_levelMin.value) && _levelMax.value == mine;
            _filling = true;
            _levelMin.value = string.Empty;
            _levelMax.value = active ? string.Empty : mine;
            _filling = false;
            ApplyFilters(); // l'état du bouton est remis à jour en fin de Refresh
        }

        private void Refresh()
        {
            if (!_auction.IsOpen)
            {
                return;
            }
            // The rows are about to be rebuilt, so any tooltip attached to an old row is hidden
            // first.
            _hud.HideTooltip();
            _flouz.text = ItemText.Flouz(_state.Inventory.Flouz);
            UiBuild.SetActive(_tabBrowse, _tab == Tab.Browse);
            UiBuild.SetActive(_tabMine, _tab == Tab.Mine);
            UiBuild.SetActive(_tabSell, _tab == Tab.Sell);
            bool showListings = _tab != Tab.Sell;
            _cats.SetVisible(showListings);
            _filters.SetVisible(showListings);
            _columns.SetVisible(showListings);
            _pager.SetVisible(showListings);
            foreach (KeyValuePair<AuctionCategory, Button> entry in _catButtons)
            {
                entry.Value.EnableInClassList("ah-cat--active", entry.Key == _auction.Category);
            }
            _sort.text = AuctionViewModel.SortLabel(_auction.Sort);
            _sort.SetEnabled(_tab == Tab.Browse); // tri fixe hors « Acheter »
            _myLevel.EnableInClassList("tab--active",
                string.IsNullOrEmpty(_levelMin.value)
                && _levelMax.value == _state.Level.ToString(CultureInfo.InvariantCulture));
            _colPrice.text = _tab == Tab.Mine ? "Prix demandé" : "Prix";
            // The list is cleared and filled from scratch on every Refresh, for both the listings
            // tabs and the sell picker.
            _list.Clear();
            if (_tab == Tab.Sell)
            {
                FillSellPicker();
            }
            else
            {
                FillListings(_tab == Tab.Mine);
            }
            // RefreshForm runs last, and it can hide the form shown just above if the picked item
            // has left the inventory.
            RefreshPager();
            _collect.text = _auction.CollectText();
            _collect.SetVisible(_tab == Tab.Mine && _auction.HasCollectable());
            _form.SetVisible(_tab == Tab.Sell && _sellItemId != 0);
            RefreshForm();
        }

        private void RefreshPager()
        {
            _count.text = _auction.CountText();
            _page.text = _auction.PageText();
            _prev.SetEnabled(_auction.CanPrevious);
            _next.SetEnabled(_auction.CanNext);
        }

        private void FillListings(bool mineTab)
        {
            // A null value means a request is still pending after SetTab, which is different from
            // an empty result that shows a hint below.
            if (_auction.Listings == null)
            {
                return; // pas encore de réponse (ou requête en vol)
            }
            foreach (AuctionListingInfo row in _auction.Rows)
            {
                _list.Add(MakeRow(row, mineTab));
            }
            if (_auction.Rows.Count == 0)
            {
                // The filter hint takes priority over the Mine-tab hint when both apply.
                string empty = _auction.HasFilters
                    ? "Aucune annonce pour ces filtres. Essaie un autre rayon ou un autre mot."
                    : mineTab
                        ? "Tu n'as aucune annonce. Onglet « Vendre » pour en créer une."
                        : "Aucune annonce pour l'instant.";
                _list.Add(UiBuild.MakeLabel(empty, "hint", "ah-empty"));
            }
        }

        private VisualElement MakeRow(AuctionListingInfo row, bool mineTab)
        {
            var rowElement = new VisualElement();
            rowElement.AddToClassList("ah-row");
            // The server's Mine flag highlights the player's own listing among the search results.
            if (row.Mine && !mineTab)
            {
                rowElement.AddToClassList("ah-row--mine"); // son annonce, dans la recherche
            }
            // On the Mine tab, any listing that is no longer active (sold, expired or otherwise)
            // is marked as ready to collect.
            if (mineTab && row.State != AuctionState.Active)
            {
                rowElement.AddToClassList("ah-row--collect"); // à encaisser
            }
            UiIcons.ApplyItem(rowElement, row.TemplateId, row.Name, 28f);
            var name = new VisualElement();
            name.AddToClassList("ah-cell-name");
            name.Add(UiBuild.MakeLabel(AuctionViewModel.NameText(row), "ah-name", ItemText.RarityClass(row.Rarity)));
            string metaClass = (mineTab && row.State == AuctionState.Sold) ? "ah-meta--sold"
                : (mineTab && row.State == AuctionState.Expired) ? "ah-meta--expired" : string.Empty;
            name.Add(UiBuild.MakeLabel(AuctionViewModel.MetaText(row, mineTab), "ah-meta", metaClass));
            rowElement.Add(name);
            // Niveau requis : signalé s'il est au-dessus du mien.
            var reqLevel = UiBuild.MakeLabel(
                row.RequiredLevel > 1 ? row.RequiredLevel.ToString(CultureInfo.InvariantCulture) : "—",
                "ah-cell-level");
            reqLevel.EnableInClassList("ah-cell-level--high", row.RequiredLevel > _state.Level);
            rowElement.Add(reqLevel);
            var price = new VisualElement();
            price.AddToClassList("ah-cell-price");
            price.Add(UiBuild.MakeLabel(ItemText.Flouz(row.Price), "ah-price"));
            string unit = AuctionViewModel.UnitPriceText(row);
            // The unit-price label is added only when the view model returns a non-empty string.
            if (unit.Length > 0)
            {
                price.Add(UiBuild.MakeLabel(unit, "ah-unit"));
            }
            rowElement.Add(price);
            var action = new VisualElement();
            action.AddToClassList("ah-cell-action");
            if (!mineTab && !row.Mine)
            {
                // The button is declared before the lambda so that the click handler can reach the
                // button itself.
                Button buy = null;
                buy = UiBuild.MakeButton("Acheter", () =>
                {
                    // A click disables the button at once. After 2000 ms it is turned back on only
                    // if the player's Flouz still covers the price, so with 500 Flouz an 800-Flouz
                    // row stays disabled. A buy result also runs Send, which rebuilds the rows
                    // when the reply arrives.
                    buy.SetEnabled(false);
                    buy.schedule.Execute(() => buy.SetEnabled(_state.Inventory.Flouz >= row.Price))
                        .StartingIn(BuyRetryMs);
                    _session.RequestAuctionBuy(_auction.NpcId, row.ListingId);
                }, "button--small");
                buy.SetEnabled(_state.Inventory.Flouz >= row.Price);
                action.Add(buy);
            }
            else if (!mineTab)
            {
                // A row of the player's own listing shows a label instead of a Buy button; on the
                // Mine tab, rows that are not active get no action, since collecting is done with
                // _collect.
                action.Add(UiBuild.MakeLabel("Ton annonce", "ah-own"));
            }
            else if (row.State == AuctionState.Active)
            {
                // The seller withdraws a listing still on sale; OnCompleted reloads the tab.
                action.Add(UiBuild.MakeButton("Retirer",
                    () => _session.RequestAuctionCancel(_auction.NpcId, row.ListingId), "button--small"));
            }
            rowElement.Add(action);
            _hud.AttachTooltip(rowElement, () => ItemText.Tooltip(row));
            return rowElement;
        }

        private void FillSellPicker()
        {
            InventoryItemInfo[] sellable = _state.Inventory.Sellable();
            if (sellable.Length == 0)
            {
                _list.Add(UiBuild.MakeLabel(
                    "Rien à mettre en vente : les objets équipés et les objets de quête ne se vendent pas.", "hint"));
                return;
            }
            foreach (InventoryItemInfo item in sellable)
            {
                Button b = UiBuild.MakeSlot(ItemText.Label(item), () =>
                {
                    // Picking a slot resets the quantity to 1 and redraws everything, so the slot
                    // gets its selected class and the form appears.
                    _sellItemId = item.ItemId;
                    _formQty.value = "1";
                    Refresh();
                }, "slot--row", ItemText.RarityClass(item.Rarity),
                   item.ItemId == _sellItemId ? "slot--selected" : string.Empty);
                UiIcons.ApplyItem(b, item.TemplateId, item.Name, UiIcons.RowSize);
                _hud.AttachTooltip(b, () => ItemText.Tooltip(item, _state.Inventory));
                _list.Add(b);
            }
        }

        private void RefreshForm()
        {
            // Looks the item up again on each call, so a picked item that was sold, used or moved
            // out clears the selection and hides the form.
            InventoryItemInfo item = _sellItemId != 0 ? _state.Inventory.Find(_sellItemId) : null;
            if (item == null)
            {
                _sellItemId = 0;
                _form.SetVisible(false);
                return;
            }
            _formItem.text = "En vente : " + ItemText.Label(item);
            _formDuration.text = "Durée : " + AuctionViewModel.DurationLabel(_duration);
            // The parse error is discarded here and shown only by OnSubmit; a valid price gives
            // the view model's tax estimate.
            if (_auction.TryParsePrice(_formPrice.value, out long price, out _))
            {
                _formTax.text = "Taxe : " + ItemText.Flouz(_auction.TaxEstimate(price))
                    + " (retenue sur la vente).";
            }
            else
            {
                // With no valid price the rule is shown instead, with "?" when the view model has
                // no Service.
                _formTax.text = "Taxe : "
                    + (_auction.Service != null
                        ? _auction.Service.TaxPercent.ToString(CultureInfo.InvariantCulture)
                        : "?") + " % du prix, au moins 1 Flouz.";
            }
        }

        private void OnSubmit()
        {
            InventoryItemInfo item = _sellItemId != 0 ? _state.Inventory.Find(_sellItemId) : null;
            if (item == null)
            {
                _formError.ShowMessage("Choisis d'abord un objet.");
                return;
            }
            // The quantity is checked against the stack size first; thanks to the short-circuit
            // the price is parsed only if the quantity passed, and error holds the message from
            // whichever check failed.
            if (!AuctionViewModel.TryParseQuantity(_formQty.value, item.Quantity, out int qty, out string error)
                || !_auction.TryParsePrice(_formPrice.value, out long price, out error))
            {
                _formError.ShowMessage(error);
                return;
            }
            _formError.ShowMessage(string.Empty);
            // The submit button is turned back on after BuyRetryMs, whatever the server answers; a
            // successful listing is handled in OnCompleted.
            _formSubmit.SetEnabled(false);
            _formSubmit.schedule.Execute(() => _formSubmit.SetEnabled(true)).StartingIn(BuyRetryMs);
            _session.RequestAuctionList(_auction.NpcId, item.ItemId, qty, price, _duration);
        }

        /// <summary>
        /// Browse is the first member, so it is the value _tab holds before any SetTab.
        /// </summary>
        private enum Tab { Browse, Mine, Sell }
    }
}
