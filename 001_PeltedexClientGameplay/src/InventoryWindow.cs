/*
 * Builds the inventory window from a loaded template and redraws it from the shared client state:
 * the currency label, the equipment rows, the bag grid, the detail card and the mount panel.
 * Equip, unequip, use, destroy and mount actions are not applied locally. They are sent as
 * requests through the session, and the view changes when the state raises InventoryChanged or
 * CharacterChanged. Selection is stored in the inventory state, so clicking a slot selects the
 * item there and then rebuilds the whole window. Destroying needs two clicks on the same item
 * within a timed window. Dispose detaches the four event handlers and releases the mount preview.
 */
using System;
using System.Globalization;
using System.Text;
using Peltedex.Client.Core;
using Peltedex.Client.Gameplay.ViewModels;
using Peltedex.Client.UI;
using MMO.Shared.Protocol;
using UnityEngine.UIElements;

namespace Peltedex.Client.Gameplay
{
    /// <summary>
    /// Fenêtre Inventaire : sac, Flouz, panneau Détails (rareté,
    /// lignes, comparaison avec l'équipement porté) et actions Équiper /
    /// Utiliser / Détruire. Le serveur reste l'autorité (refus → toast).
    /// </summary>
    public sealed class InventoryWindow : IDisposable
    {
        /// <summary>
        /// The session is both where requests are sent and the source of the loot and refusal
        /// events. The state supplies inventory and character data.
        /// </summary>
        private readonly ZoneSessionController _session;
        private readonly WorldHud _hud;
        private readonly ClientState _state;
        private readonly VisualElement _window;

        private readonly Label _flouz;
        private readonly Label _bagTitle;
        private readonly Label _gear;
        private readonly Label _detailEmpty;
        private readonly VisualElement _detailCard;
        private readonly VisualElement _detailHead;
        private readonly Label _detailTitle;
        private readonly VisualElement _detailLines;
        private readonly VisualElement _detailCompare;
        private readonly Label _detailCompareTitle;
        private readonly VisualElement _detailDeltas;
        private readonly VisualElement _equipment;
        private readonly VisualElement _bag;
        private readonly Button _equip;
        private readonly Button _use;
        private readonly Button _destroy;

        /// <summary>Délai avant désarmement de la destruction en deux temps.</summary>
        private const long DestroyConfirmMs = 3000L;

        /// <summary>Emplacement automatique pour un déplacement d'objet.</summary>
        private const short AutoSlot = -1;

        /// <summary>Emplacement d'équipement de la monture.</summary>
        private const int MountSlot = 7;

        /// <summary>
        /// Holds the id of the item waiting for a second destroy click. The click handler compares
        /// it with the selected item's id to choose between arming and destroying.
        /// </summary>
        private long _destroyArmedItemId;
        /// <summary>
        /// Handle to the scheduled disarm. It is kept so that re-arming or an early disarm can
        /// pause the pending timer before it fires.
        /// </summary>
        private IVisualElementScheduledItem _destroyDisarm;

        // ── Onglet Monture ──────────────────────────────────────────────────
        /// <summary>Indique si le joueur est monté (absent : considéré non monté).</summary>
        public Func<bool> IsMounted { get; set; }

        private readonly VisualElement _mountBox;
        private readonly VisualElement _mountPreviewHost;
        private readonly Label _mountName;
        private readonly Button _mountToggle;
        private readonly MountPreview _mountPreview;

        /// <summary>
        /// Remembers the rarity class currently on the detail title so it can be removed before the
        /// next one is added. Without it, selecting items of different rarities would stack several
        /// rarity classes on the title.
        /// </summary>
        private string _detailRarity = string.Empty;

        public InventoryWindow(ZoneSessionController session, WorldHud hud, ClientState state)
        {
            _session = session ?? throw new ArgumentNullException(nameof(session));
            _hud = hud ?? throw new ArgumentNullException(nameof(hud));
            _state = state ?? throw new ArgumentNullException(nameof(state));

            // Every named element is fetched with UiHelpers.Require before any handler is
            // attached, so the handlers below never see unset fields.
            _window = hud.Windows.Load("Inventory", "win-inventory");
            _flouz = UiHelpers.Require<Label>(_window, "inv-flouz");
            _bagTitle = UiHelpers.Require<Label>(_window, "inv-bag-title");
            _gear = UiHelpers.Require<Label>(_window, "inv-gear");
            _detailEmpty = UiHelpers.Require<Label>(_window, "inv-detail-empty");
            _detailCard = UiHelpers.Require<VisualElement>(_window, "inv-detail-card");
            _detailHead = UiHelpers.Require<VisualElement>(_window, "inv-detail-head");
            _detailTitle = UiHelpers.Require<Label>(_window, "inv-detail-title");
            _detailLines = UiHelpers.Require<VisualElement>(_window, "inv-detail-lines");
            _detailCompare = UiHelpers.Require<VisualElement>(_window, "inv-detail-compare");
            _detailCompareTitle = UiHelpers.Require<Label>(_window, "inv-detail-compare-title");
            _detailDeltas = UiHelpers.Require<VisualElement>(_window, "inv-detail-deltas");
            _equipment = UiHelpers.Require<VisualElement>(_window, "inv-equipment");
            _bag = UiHelpers.Require<VisualElement>(_window, "inv-bag");
            _equip = UiHelpers.Require<Button>(_window, "inv-equip");
            _use = UiHelpers.Require<Button>(_window, "inv-use");
            _destroy = UiHelpers.Require<Button>(_window, "inv-destroy");

            UiHelpers.Require<Button>(_window, "inv-close").clicked +=
                () => _hud.Windows.Hide(_window);

            _mountBox = UiHelpers.Require<VisualElement>(_window, "inv-mount");
            _mountPreviewHost = UiHelpers.Require<VisualElement>(_window, "inv-mount-preview");
            _mountName = UiHelpers.Require<Label>(_window, "inv-mount-name");
            _mountToggle = UiHelpers.Require<Button>(_window, "inv-mount-toggle");
            _mountPreview = new MountPreview(_mountPreviewHost);
            // Monter/démonter = demande serveur (le cavalier suit monté/descendu).
            _mountToggle.clicked += () => _session.RequestMount(!(IsMounted?.Invoke() ?? false));

            _equip.clicked += OnEquip;
            _use.clicked += OnUse;
            _destroy.clicked += OnDestroyClicked;

            // Refresh rebuilds the whole view, while a character change only updates the gear
            // text. These four subscriptions are undone one for one in Dispose.
            state.InventoryChanged += Refresh;
            state.CharacterChanged += RefreshGear;
            session.LootObtained += OnLoot;
            session.InventoryRefused += OnRefused;

            // Initial draw, so the window is filled before the first InventoryChanged arrives.
            Refresh();
        }

        public VisualElement Window => _window;

        /// <summary>Ouvre ou ferme la fenêtre (clé I).</summary>
        public void Toggle()
        {
            _hud.Windows.Toggle(_window);
            _hud.HideTooltip();
            // Refresh runs whether the toggle opened or closed the window.
            Refresh();
        }

        public void Dispose()
        {
            // The state and session hold delegates to this window. Until they are removed, those
            // events keep invoking its handlers.
            _state.InventoryChanged -= Refresh;
            _state.CharacterChanged -= RefreshGear;
            _session.LootObtained -= OnLoot;
            _session.InventoryRefused -= OnRefused;
            _mountPreview.Dispose();
        }

        private void Refresh()
        {
            // Le panneau vide/rebâti en dessous répond au prochain survol :
            // un tooltip resté ouvert flotterait sur un panneau périmé.
            _hud.HideTooltip();

            var inv = _state.Inventory;
            _flouz.text = ItemText.Flouz(inv.Flouz);
            _bagTitle.text = "Sac " + inv.BagUsed.ToString(CultureInfo.InvariantCulture)
                + " / " + inv.BagSize.ToString(CultureInfo.InvariantCulture);

            // Draws one row per equipment index, from 0 to SlotCount - 1. An empty slot shows "—"
            // and gets a null click action, so it cannot be selected. A worn item whose id equals
            // SelectedId gets the slot--selected class.
            _equipment.Clear();
            for (int slot = 0; slot < ItemText.SlotCount; slot++)
            {
                InventoryItemInfo worn = inv.EquipmentAt(slot);
                Button slotButton = UiBuild.MakeSlot(
                    $"{ItemText.SlotName(slot)} : {(worn == null ? "—" : ItemText.Label(worn))}",
                    worn == null ? (Action)null : () => Select(worn.ItemId),
                    "slot--row",
                    worn == null ? "slot--empty" : ItemText.RarityClass(worn.Rarity),
                    worn != null && worn.ItemId == inv.SelectedId ? "slot--selected" : string.Empty);
                if (worn != null) UiIcons.ApplyItem(slotButton, worn.TemplateId, worn.Name, UiIcons.RowSize);
                _equipment.Add(slotButton);
            }

            // Draws one cell per bag index, empty ones included, so the grid shows the full
            // capacity. For example, a size-20 bag holding 3 items at indices below 20 renders 3
            // filled cells and 17 empty ones.
            _bag.Clear();
            for (int i = 0; i < inv.BagSize; i++)
            {
                InventoryItemInfo entry = inv.BagAt(i);
                if (entry == null)
                {
                    _bag.Add(UiBuild.MakeSlot(string.Empty, null, "slot--cell", "slot--empty"));
                    continue;
                }

                Button cell = UiBuild.MakeSlot(
                    string.Empty,
                    () => Select(entry.ItemId),
                    "slot--cell",
                    ItemText.RarityClass(entry.Rarity),
                    entry.ItemId == inv.SelectedId ? "slot--selected" : string.Empty);
                UiIcons.ApplyItem(cell, entry.TemplateId, entry.Name, UiIcons.CellSize);
                // The tooltip callback reads _state.Inventory when the cell is hovered, not the
                // local inv, so its comparison uses the equipment current at that moment.
                _hud.AttachTooltip(cell, () => ItemText.Tooltip(entry, _state.Inventory));
                // Only stacks above one get a quantity badge. A single item shows none.
                if (entry.Quantity > 1)
                {
                    Label qty = UiBuild.MakeLabel("×" + entry.Quantity.ToString(CultureInfo.InvariantCulture), "slot-qty");
                    // Décor du slot : les infos-bulles se résolvent sur le cadre
                    // de grille généré, sans surprise « pas de bulle sur la qté ».
                    qty.pickingMode = PickingMode.Ignore;
                    cell.Add(qty);
                }

                _bag.Add(cell);
            }

            // Runs after both grids are rebuilt. Gear text, detail card, buttons and mount panel
            // are refreshed on every rebuild.
            RefreshGear();
            RefreshSelection();
            RefreshMount();
        }

        /// <summary>Onglet Monture : la bête de l'emplacement Monture ; aussi quand l'entité du joueur change (monté ou non).</summary>
        public void RefreshMount()
        {
            // MountSlot is an equipment index. With nothing there, the box is hidden and the
            // preview gets an empty string. The name and toggle label are only updated when a
            // mount is equipped.
            InventoryItemInfo mount = _state.Inventory.EquipmentAt(MountSlot);
            bool equipped = mount != null;
            UiHelpers.SetVisible(_mountBox, equipped);
            _mountPreview.Show(equipped ? mount.MountModel : string.Empty);
            if (!equipped) return;

            _mountName.text = mount.Name;
            // ?? binds tighter than ?:, so this reads as (IsMounted result, or false) ?
            // "Descendre" : "Monter".
            _mountToggle.text = IsMounted?.Invoke() ?? false ? "Descendre" : "Monter";
        }

        /// <summary>Bonus équipés seuls (tooltip « de base », brief §2.4 point 3).</summary>
        private void RefreshGear()
        {
            _gear.text = _state.Character.GearText();
        }

        private void Select(long itemId)
        {
            // The selection is stored in the state first, then the whole view is rebuilt so the
            // highlight, details and button states follow it.
            _state.Inventory.Select(itemId);
            Refresh();
        }

        private void RefreshSelection()
        {
            InventoryItemInfo selected = _state.Inventory.Selected;
            InventoryActions actions = InventoryViewModel.ActionsFor(selected);
            ShowDetails(selected);

            // One button serves both actions. CanUnequip picks the label, and the button is
            // enabled when either action applies.
            _equip.text = actions.CanUnequip ? "Déséquiper" : "Équiper";
            _equip.SetEnabled(actions.CanEquip || actions.CanUnequip);
            _use.SetEnabled(actions.CanUse);
            _destroy.SetEnabled(actions.CanDestroy);

            // La destruction armée ne survit pas à une autre sélection.
            if (selected == null || selected.ItemId != _destroyArmedItemId) DisarmDestroy();
        }

        /// <summary>Désarme la destruction en deux temps et remet le bouton à zéro.</summary>
        private void DisarmDestroy()
        {
            // Zero is the "not armed" marker tested in OnDestroyClicked and RefreshSelection.
            _destroyArmedItemId = 0L;
            _destroyDisarm?.Pause();
            _destroyDisarm = null;
            _destroy.RemoveFromClassList("armed");
            // The label matches the single unit that OnDestroyClicked asks the server to destroy.
            _destroy.text = "Détruire 1";
        }

        /// <summary>Remplit le panneau détails : rareté, lignes, comparaison (brief §2.4).</summary>
        private void ShowDetails(InventoryItemInfo selected)
        {
            bool has = selected != null;
            UiHelpers.SetVisible(_detailEmpty, !has);
            UiHelpers.SetVisible(_detailCard, has);

            if (!has)
            {
                _detailEmpty.text = "Clique sur un objet de l'équipement ou du sac pour voir "
                    + "sa description (touche I pour fermer).";
                return;
            }

            TooltipModel tip = ItemText.Tooltip(selected, _state.Inventory);

            // Swaps the old rarity class for the new one. The IsNullOrEmpty guards skip items
            // without a rarity class.
            if (!string.IsNullOrEmpty(_detailRarity))
                _detailTitle.RemoveFromClassList(_detailRarity);
            _detailRarity = tip.RarityClass;
            if (!string.IsNullOrEmpty(_detailRarity))
                _detailTitle.AddToClassList(_detailRarity);
            _detailTitle.text = tip.Title;
            // The header icon is cleared when the model has no icon key, so the previous item's
            // icon does not remain. Otherwise it is drawn at 48 units.
            if (string.IsNullOrEmpty(tip.IconKey)) UiIcons.Clear(_detailHead);
            else UiIcons.Apply(_detailHead, tip.IconKey, tip.Title, 48f);

            _detailLines.Clear();
            foreach (string line in tip.Lines)
                _detailLines.Add(UiBuild.MakeLabel(line, "tooltip-line"));

            // Deltas are cleared on every fill, so leftovers from a compared item never reappear
            // under a later comparison.
            _detailDeltas.Clear();
            bool compared = !string.IsNullOrEmpty(tip.ComparedTo);
            UiHelpers.SetVisible(_detailCompare, compared);
            if (compared)
            {
                _detailCompareTitle.text = tip.ComparedTo;
                foreach (TooltipDelta delta in tip.Deltas)
                    _detailDeltas.Add(UiBuild.MakeLabel(delta.Text, "tooltip-delta",
                        delta.Sign > 0 ? "tooltip-delta--gain"
                            : delta.Sign < 0 ? "tooltip-delta--loss" : "tooltip-delta--same"));
            }
        }

        private void OnEquip()
        {
            InventoryItemInfo selected = _state.Inventory.Selected;
            if (selected == null) return;
            InventoryActions actions = InventoryViewModel.ActionsFor(selected);
            // Unequip is tested before equip. An unequippable item goes back to the bag, anything
            // else equippable goes to equipment, and AutoSlot leaves the target slot to the
            // server. If neither action applies, nothing is sent.
            if (actions.CanUnequip)
            {
                _session.RequestItemMove(
                    selected.ItemId, ItemContainerKind.Bag, AutoSlot);
            }
            else if (actions.CanEquip)
            {
                _session.RequestItemMove(
                    selected.ItemId, ItemContainerKind.Equipment, AutoSlot);
            }
        }

        private void OnUse()
        {
            InventoryItemInfo selected = _state.Inventory.Selected;
            // Checks the selection and CanUse again at click time instead of relying on the
            // button's enabled state.
            if (selected != null && InventoryViewModel.ActionsFor(selected).CanUse)
                _session.RequestItemUse(selected.ItemId);
        }

        /// <summary>Destruction en deux temps : 1er clic arme, 2e clic détruit.</summary>
        private void OnDestroyClicked()
        {
            InventoryItemInfo selected = _state.Inventory.Selected;
            // With no selection, or an item that cannot be destroyed, the click only resets any
            // arming.
            if (selected == null || !InventoryViewModel.ActionsFor(selected).CanDestroy)
            {
                DisarmDestroy();
                return;
            }

            // A first click, or a click on a different item than the armed one, arms destruction
            // and restarts the timer. For example, clicking item A arms it and starts a 3000 ms
            // countdown. A second click on A within that time sends the request. If the timer
            // fires first, DisarmDestroy runs and the next click arms again. Selecting another
            // item also disarms through RefreshSelection.
            if (_destroyArmedItemId != selected.ItemId)
            {
                _destroyArmedItemId = selected.ItemId;
                _destroy.AddToClassList("armed");
                _destroy.text = "Confirmer ?";
                _destroyDisarm?.Pause();
                // The handle is kept so the pending disarm can be paused by later arming or
                // disarming.
                _destroyDisarm = _destroy.schedule.Execute(DisarmDestroy).StartingIn(DestroyConfirmMs);
                return;
            }

            // Disarms before sending, so the button resets at once whatever the server answers.
            DisarmDestroy();
            _session.RequestItemDestroy(selected.ItemId, 1);
        }

        private void OnLoot(LootReceived loot)
        {
            var sb = new StringBuilder();
            // Builds one line of text. For example, 12 Flouz, 2 of an item named Potion and Lost =
            // 1 give "Butin : +12 Flouz, 2 × Potion (1 perdu(s) : sac plein)". The lost-items note
            // is added only when Lost is positive.
            sb.Append("Butin : +").Append(loot.Flouz.ToString(CultureInfo.InvariantCulture)).Append(" Flouz");
            foreach (LootItemInfo item in loot.Items)
                sb.Append(", ").Append(item.Quantity.ToString(CultureInfo.InvariantCulture))
                    .Append(" × ").Append(item.Name);
            if (loot.Lost > 0)
                sb.Append(" (").Append(loot.Lost.ToString(CultureInfo.InvariantCulture)).Append(" perdu(s) : sac plein)");
            _hud.ShowToast(sb.ToString(), 5f);
        }

        private void OnRefused(InventoryRejected rejected)
        {
            // ServiceMessages turns the refusal reason into text. It is shown for 4f, shorter than
            // the 5f used for loot.
            _hud.ShowToast(ServiceMessages.Describe(rejected.Reason), 4f);
        }
    }
}
