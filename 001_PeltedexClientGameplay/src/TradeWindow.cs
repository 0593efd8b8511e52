/*
 * Runs the client side of a two-player trade: the player's offer, the partner's offer, the
 * player's tradable bag and a ready button with a countdown. The server drives the window.
 * TradeStateReceived stores each state and shows the window, TradeClosedReceived clears the trade
 * and hides the window, and InventoryChanged redraws the bag. The buttons only send
 * TradeRequestKind requests through the session, and what is displayed changes when the next state
 * arrives. Update must be called repeatedly: it advances the ready countdown and turns closing the
 * panel into a cancel request.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Peltedex.Client.Core;
using Peltedex.Client.Gameplay.ViewModels;
using Peltedex.Client.UI;
using MMO.Shared.Protocol;
using UnityEngine.UIElements;

namespace Peltedex.Client.Gameplay
{
    /// <summary>
    /// La fenêtre de l'Arkanectar. Chaque joueur propose ses objets et ses Flouz, chacun voit ce
    /// que l'autre met dans la balance mais aucun des deux ne peut modifier celle de l'autre. Le
    /// serveur n'enregistre l'échange que lorsque les deux ont validé les mêmes offres, après une
    /// période de césure.
    /// </summary>
    public sealed class TradeWindow : IDisposable
    {
        private readonly ZoneSessionController _session;
        private readonly WorldHud _hud;
        private readonly ClientState _state;
        private readonly VisualElement _window;
        private readonly Label _title;
        private readonly VisualElement _mine;
        private readonly VisualElement _theirs;
        private readonly Label _mineFlouz;
        private readonly Label _theirsFlouz;
        private readonly TextField _flouz;
        private readonly ScrollView _bag;
        private readonly Label _status;
        private readonly Button _ready;

        /// <summary>
        /// Null means no trade is open. IsTrading, Update, Refresh and every request method check
        /// it first.
        /// </summary>
        private TradeState _trade;
        /// <summary>
        /// Set when a cancel is sent and cleared by each new state. While it is set, Update does
        /// not send another cancel.
        /// </summary>
        private bool _cancelSent;
        /// <summary>
        /// The last text written to the ready button, so UpdateReadyButton rewrites the button only
        /// when the text changes.
        /// </summary>
        private string _readyText = string.Empty;

        public TradeWindow(ZoneSessionController session, WorldHud hud, ClientState state)
        {
            _session = session ?? throw new ArgumentNullException(nameof(session));
            _hud = hud ?? throw new ArgumentNullException(nameof(hud));
            _state = state ?? throw new ArgumentNullException(nameof(state));

            _window = hud.Windows.Load("Trade", "win-trade");
            _title = UiHelpers.Require<Label>(_window, "tr-title");
            _mine = UiHelpers.Require<VisualElement>(_window, "tr-mine");
            _theirs = UiHelpers.Require<VisualElement>(_window, "tr-theirs");
            _mineFlouz = UiHelpers.Require<Label>(_window, "tr-mine-flouz");
            _theirsFlouz = UiHelpers.Require<Label>(_window, "tr-theirs-flouz");
            _flouz = UiHelpers.Require<TextField>(_window, "tr-flouz");
            _bag = UiHelpers.Require<ScrollView>(_window, "tr-bag");
            _status = UiHelpers.Require<Label>(_window, "tr-status");
            _ready = UiHelpers.Require<UnityEngine.UIElements.Button>(_window, "tr-ready");

            // Twelve characters keep any typed amount far below the long range, so parsing cannot
            // overflow.
            _flouz.maxLength = 12;

            // Close and cancel share one handler. With a trade open, they only send the request,
            // and the window closes when OnClosed runs.
            UiHelpers.Require<UnityEngine.UIElements.Button>(_window, "tr-close").clicked += Cancel;
            UiHelpers.Require<UnityEngine.UIElements.Button>(_window, "tr-cancel").clicked += Cancel;
            UiHelpers.Require<UnityEngine.UIElements.Button>(_window, "tr-flouz-set").clicked += SubmitFlouz;
            // Registered in the trickle-down phase. Enter submits the amount and StopPropagation
            // stops the key from travelling further.
            _flouz.RegisterCallback<KeyDownEvent>(evt =>
            {
                if (UiHelpers.IsSubmitKey(evt))
                {
                    SubmitFlouz();
                    evt.StopPropagation();
                }
            }, TrickleDown.TrickleDown);
            _ready.clicked += ToggleReady;

            session.TradeStateReceived += OnState;
            session.TradeClosedReceived += OnClosed;
            // Refresh returns at once when no trade is open, so inventory changes outside a trade
            // do nothing here.
            state.InventoryChanged += Refresh;
        }

        public VisualElement Window => _window;

        public bool IsTrading => _trade != null;

        public void Dispose()
        {
            _session.TradeStateReceived -= OnState;
            _session.TradeClosedReceived -= OnClosed;
            _state.InventoryChanged -= Refresh;
        }

        /// <summary>
        /// Le décompte de validation a besoin de tourner de lui-même.
        /// </summary>
        public void Update()
        {
            if (_trade == null)
            {
                return;
            }

            if (!_hud.Windows.IsOpen(_window))
            {
                // Fermer le panneau, c'est s'en aller avec les mains vides. Le serveur peut avoir
                // déjà refermé l'échange de son côté : l'annulation part quand même,
                // mais une deuxième tentative n'est jamais envoyée.
                if (!_cancelSent && !_trade.Committing)
                {
                    Cancel();
                }

                return;
            }

            // Called on each Update so the seconds on the ready button keep counting down without
            // a new server state.
            UpdateReadyButton();
        }

        private void OnState(TradeState state)
        {
            // Checked before _trade is overwritten, so that only the first state of a trade clears
            // the amount field.
            bool opening = _trade == null;
            _trade = state;
            // A new state clears the flag, so after this, closing the panel can send a cancel
            // again.
            _cancelSent = false;
            if (opening)
            {
                // Un nouvel échange, un nouveau montant de Flouz à proposer.
                _flouz.SetValueWithoutNotify(string.Empty);
            }

            // Any trade state brings the window back if the player had closed it.
            if (!_hud.Windows.IsOpen(_window))
            {
                _hud.Windows.Show(_window);
            }

            Refresh();
        }

        private void OnClosed(TradeClosed closed)
        {
            // Clearing _trade stops Update and Refresh. The tooltip is hidden because it may
            // belong to an element that is no longer meant to be shown.
            _trade = null;
            _hud.HideTooltip();
            if (_hud.Windows.IsOpen(_window))
            {
                _hud.Windows.Hide(_window);
            }
        }

        /// <summary>
        /// With no trade open, this only hides the window. Otherwise it leaves the window open
        /// until the server answers.
        /// </summary>
        private void Cancel()
        {
            if (_trade == null)
            {
                _hud.Windows.Hide(_window);
                return;
            }

            _cancelSent = true;
            _session.RequestTrade(TradeRequestKind.Cancel);
        }

        private void SubmitFlouz()
        {
            if (_trade == null)
            {
                return;
            }

            // Spaces are removed, so "1 000" reads as 1000. An empty field becomes 0, which sends
            // an offer of no Flouz.
            var raw = (_flouz.value ?? string.Empty).Replace(" ", string.Empty);
            if (raw.Length == 0)
            {
                raw = "0";
            }

            long amount;
            // NumberStyles.None accepts digits only, so inputs such as "-5", "+5" or "1.5" get the
            // invalid-amount toast.
            if (!long.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out amount) || amount < 0)
            {
                _hud.ShowToast("Montant de Flouz invalide.");
                return;
            }

            if (amount > _state.Inventory.Flouz)
            {
                // Le serveur vérifie de toute façon : ce garde-fou évite un aller-retour inutile.
                _hud.ShowToast("Tu n'as que " + ItemText.Flouz(_state.Inventory.Flouz) + ".");
                return;
            }

            // Only the fifth argument, the amount, matters for SetFlouz; the item id, item and
            // quantity are left empty or zero.
            _session.RequestTrade(TradeRequestKind.SetFlouz, string.Empty, 0L, 0, amount);
        }

        private void ToggleReady()
        {
            if (_trade == null || _trade.Committing)
            {
                return;
            }

            // Le retrait de la validation est toujours permis : reculer ne peut causer aucune perte.
            _session.RequestTrade(TradeRequestKind.Ready, accept: !_trade.Mine.Ready);
        }

        /// <summary>
        /// Redessine les deux offres, le sac du joueur et l'état de la validation.
        /// </summary>
        private void Refresh()
        {
            // A local copy, so the whole redraw uses one state even if _trade is replaced.
            var trade = _trade;
            if (trade == null)
            {
                return;
            }

            _title.text = "Échange avec " + trade.PartnerName;
            // The tooltip is hidden before the lists are cleared, since the elements it belongs to
            // are about to be rebuilt.
            _hud.HideTooltip();

            _mine.Clear();
            // Maps each offered item id to its offered quantity. The bag list below uses it to
            // hide what is already on the table.
            var inMine = new Dictionary<long, int>();
            foreach (var entry in trade.Mine.Items)
            {
                inMine[entry.ItemId] = entry.Quantity;
                var slot = UiBuild.MakeSlot(
                    ItemText.Label(entry),
                    () => _session.RequestTrade(TradeRequestKind.AddItem, itemId: entry.ItemId, quantity: 0),
                    "slot--row",
                    ItemText.RarityClass(entry.Rarity));
                // Offered slots stop reacting while the server is recording the exchange.
                slot.SetEnabled(!trade.Committing);
                _hud.AttachTooltip(slot, () => ItemText.Tooltip(entry));
                _mine.Add(slot);
            }

            if (trade.Mine.Items.Length == 0)
            {
                _mine.Add(UiBuild.MakeLabel("Rien pour l'instant.", "hint"));
            }

            _theirs.Clear();
            foreach (var entry in trade.Theirs.Items)
            {
                var line = UiBuild.MakeLabel(ItemText.Label(entry), "trade-line", ItemText.RarityClass(entry.Rarity));
                // Set to Position so the partner's line receives pointer events and can show its
                // tooltip.
                line.pickingMode = PickingMode.Position;
                _hud.AttachTooltip(line, () => ItemText.Tooltip(entry));
                _theirs.Add(line);
            }

            if (trade.Theirs.Items.Length == 0)
            {
                _theirs.Add(UiBuild.MakeLabel("Rien pour l'instant.", "hint"));
            }

            _mineFlouz.text = "Flouz : " + ItemText.Flouz(trade.Mine.Flouz) + (trade.Mine.Ready ? "   ·   validé" : string.Empty);
            _theirsFlouz.text = "Flouz : " + ItemText.Flouz(trade.Theirs.Flouz) + (trade.Theirs.Ready ? "   ·   validé" : string.Empty);
            // The ready style goes on each list's parent column, so the whole column is
            // highlighted.
            _mine.parent.EnableInClassList("trade-col--ready", trade.Mine.Ready);
            _theirs.parent.EnableInClassList("trade-col--ready", trade.Theirs.Ready);

            _bag.Clear();
            var listed = 0;
            foreach (var entry in _state.Inventory.Sellable())
            {
                int inOffer;
                inMine.TryGetValue(entry.ItemId, out inOffer);
                // Example: 5 in the bag with 3 offered leave 2 free, listed as " ×2". An item that
                // is fully offered is left out of the list.
                var free = entry.Quantity - inOffer;
                if (free <= 0)
                {
                    continue;
                }

                listed++;
                var row = new VisualElement();
                row.AddToClassList("shop-row");
                var name = UiBuild.MakeLabel(
                    entry.Name + (free > 1 ? " ×" + free.ToString(CultureInfo.InvariantCulture) : string.Empty),
                    "shop-row-text", ItemText.RarityClass(entry.Rarity));
                row.Add(name);
                // Example with 5 in the bag and 3 offered: +1 sends 4, +10 sends min(5, 13) = 5,
                // and Tout sends min(5, 3 + 2) = 5. A single item gets one "Proposer" button
                // instead.
                if (entry.Quantity > 1)
                {
                    row.Add(OfferButton("+1", entry, inOffer, 1, trade));
                    if (free > 1)
                    {
                        row.Add(OfferButton("+10", entry, inOffer, 10, trade));
                        row.Add(OfferButton("Tout", entry, inOffer, free, trade));
                    }
                }
                else
                {
                    row.Add(OfferButton("Proposer", entry, inOffer, 1, trade));
                }

                // This tooltip also receives the inventory, unlike the tooltips of the offer
                // lists.
                _hud.AttachTooltip(row, () => ItemText.Tooltip(entry, _state.Inventory));
                _bag.Add(row);
            }

            if (listed == 0)
            {
                _bag.Add(UiBuild.MakeLabel("Plus rien à proposer : les objets équipés et les objets de quête ne s'échangent pas.", "hint"));
            }

            _status.text = Status(trade);
            UpdateReadyButton();
        }

        /// <summary>
        /// Porte la quantité offerte à « already » + « more », en plafonnant à tout ce qu'il y a dans
        /// le sac.
        /// </summary>
        private UnityEngine.UIElements.Button OfferButton(string text, InventoryItemInfo item, int already, int more, TradeState trade)
        {
            // Example: 4 in the bag, 2 offered, more 10 gives min(4, 12) = 4. The value is fixed
            // when the button is built.
            var quantity = Math.Min(item.Quantity, already + more);
            var button = UiBuild.MakeButton(text, () => _session.RequestTrade(TradeRequestKind.AddItem, itemId: item.ItemId, quantity: quantity), "button--small");
            // A new item is blocked once the offer holds MaxItems entries, but items already
            // offered can still be raised.
            var full = already == 0 && trade.Mine.Items.Length >= trade.MaxItems;
            button.SetEnabled(!trade.Committing && !full);
            return button;
        }

        /// <summary>
        /// The checks run in priority order: committing first, then both ready, mine, theirs, and
        /// finally the default instructions.
        /// </summary>
        private static string Status(TradeState trade)
        {
            if (trade.Committing)
            {
                return "Les deux offres sont validées : l'échange s'enregistre…";
            }

            if (trade.Mine.Ready && trade.Theirs.Ready)
            {
                return "Validé des deux côtés.";
            }

            if (trade.Mine.Ready)
            {
                return "Tu as validé. En attente de " + trade.PartnerName + ".";
            }

            if (trade.Theirs.Ready)
            {
                return trade.PartnerName + " a validé ces offres. À toi de vérifier et de valider.";
            }

            return "Composez vos offres, puis validez tous les deux. Toute modification annule les validations.";
        }

        private void UpdateReadyButton()
        {
            if (_trade == null)
            {
                return;
            }

            // Measured against the server clock, so an offset on the device's clock does not
            // change the countdown.
            var remainingMs = _trade.ReadyAtMs - _session.Clock.ServerNowMs;
            string text;
            bool enabled;
            if (_trade.Committing)
            {
                text = "Enregistrement…";
                enabled = false;
            }
            else if (_trade.Mine.Ready)
            {
                text = "Retirer ma validation";
                enabled = true;
            }
            else if (remainingMs > 0)
            {
                // Rounds up to whole seconds. Example: 1500 ms shows "2 s" and 1 ms shows "1 s",
                // so the button never reads 0 while it is still disabled.
                text = "Valider (" + ((remainingMs + 999) / 1000).ToString(CultureInfo.InvariantCulture) + " s)";
                enabled = false;
            }
            else
            {
                text = "Valider l'échange";
                enabled = true;
            }

            // The text and the enabled flag are applied only when they change, since this runs on
            // every Update.
            if (!string.Equals(text, _readyText, StringComparison.Ordinal))
            {
                _readyText = text;
                _ready.text = text;
            }

            if (_ready.enabledSelf != enabled)
            {
                _ready.SetEnabled(enabled);
            }
        }
    }
}
