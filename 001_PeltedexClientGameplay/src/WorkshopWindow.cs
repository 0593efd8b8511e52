/*
 * Runs the workshop window. When the session reports a workshop service, the window stores it in a
 * view model and shows it. The recipe list is rebuilt from that view model each time the window
 * opens and each time the filter toggle changes. Each row has a single-craft button and, when
 * allowed, a batch button capped at ten; both send craft requests through the session. A map
 * switch or the close button closes the view model and hides the window, and Dispose unhooks the
 * two session events subscribed in the constructor.
 */
using System;
using Peltedex.Client.Core;
using Peltedex.Client.Gameplay.ViewModels;
using Peltedex.Client.UI;
using MMO.Shared.Protocol;
using UnityEngine.UIElements;

namespace Peltedex.Client.Gameplay
{
    /// <summary>
    /// Fenêtre d'atelier. Recettes d'un artisan : fabrication à une unité, ou par lot avec le bouton ×N.
    /// La barre de progression de métier est affichée, et un filtre limite la liste aux recettes fabricables.
    /// </summary>
    public sealed class WorkshopWindow : IDisposable
    {
        /// <summary>Taille de lot maximale proposée.</summary>
        private const int MaxBatch = 10;

        private readonly ZoneSessionController _session;
        private readonly WorldHud _hud;
        private readonly Func<string, string> _npcName;
        private readonly VisualElement _window;
        private readonly Label _title;
        private readonly Label _profession;
        private readonly VisualElement _xpFill;
        private readonly Toggle _onlyCraftable;
        private readonly ScrollView _list;
        private readonly Label _empty;

        /// <summary>État pur de la fenêtre (testable).</summary>
        private readonly WorkshopViewModel _workshop = new WorkshopViewModel();

        public WorkshopWindow(ZoneSessionController session, WorldHud hud, Func<string, string> npcName)
        {
            _session = session ?? throw new ArgumentNullException(nameof(session));
            _hud = hud ?? throw new ArgumentNullException(nameof(hud));
            // A null name resolver falls back to the identity function, so the title then shows
            // the raw NPC id.
            _npcName = npcName ?? (id => id);

            _window = hud.Windows.Load("Workshop", "win-workshop");
            _title = UiHelpers.Require<Label>(_window, "ws-npc");
            _profession = UiHelpers.Require<Label>(_window, "ws-profession");
            _xpFill = UiHelpers.Require<VisualElement>(_window, "ws-xp-fill");
            _onlyCraftable = UiHelpers.Require<Toggle>(_window, "ws-only-craftable");
            _list = UiHelpers.Require<ScrollView>(_window, "ws-list");
            _empty = UiHelpers.Require<Label>(_window, "ws-empty");

            UiHelpers.Require<Button>(_window, "ws-close").clicked += Close;
            // The filter value is kept in the view model, and Refresh rebuilds the list at once so
            // the change shows immediately.
            _onlyCraftable.RegisterValueChangedCallback(evt =>
            {
                _workshop.OnlyCraftable = evt.newValue;
                Refresh();
            });

            session.ServiceOpenedReceived += OnOpened;
            session.MapSwitched += OnMapSwitched;
        }

        /// <summary>Racine de la fenêtre.</summary>
        public VisualElement Window => _window;

        /// <summary>
        /// Only the two session handlers are detached here; the close-button handler stays on the
        /// window element.
        /// </summary>
        public void Dispose()
        {
            _session.ServiceOpenedReceived -= OnOpened;
            _session.MapSwitched -= OnMapSwitched;
        }

        private void Close()
        {
            // The view model is closed before the window and any open tooltip are hidden.
            _workshop.Close();
            _hud.Windows.Hide(_window);
            _hud.HideTooltip();
        }

        private void OnMapSwitched(MapChanged changed)
        {
            // Only an open window is closed, so a map change while the window is hidden leaves the
            // view model untouched.
            if (_hud.Windows.IsOpen(_window))
            {
                Close();
            }
        }

        private void OnOpened(ServiceOpened service)
        {
            // The same session event carries other service kinds, which this window ignores.
            if (service.Kind != ServiceKind.Workshop)
            {
                return;
            }

            _workshop.Open(service);
            _title.text = "Atelier — " + _npcName(service.NpcId);
            _hud.Windows.Show(_window);
            Refresh();
        }

        private void Refresh()
        {
            // Toggle changes made while the workshop is closed rebuild nothing.
            if (!_workshop.IsOpen)
            {
                return;
            }

            _hud.HideTooltip();
            _profession.text = _workshop.ProfessionText();
            // Progress is scaled to a percentage; for example, 0.35 gives a fill 35% wide.
            _xpFill.style.width = UnityEngine.UIElements.Length.Percent(_workshop.ProfessionProgress() * 100f);

            _list.Clear();
            // The NPC id is copied to a local, so the button lambdas send the id from this render
            // rather than reading the view model later.
            var npcId = _workshop.NpcId;
            var shown = 0;
            foreach (var row in _workshop.Rows())
            {
                var entry = new VisualElement();
                entry.AddToClassList("recipe-row");
                if (!row.LevelOk)
                {
                    entry.AddToClassList("recipe-row--locked");
                }

                var text = new VisualElement();
                text.AddToClassList("recipe-text");
                text.Add(UiBuild.MakeLabel(row.Title, "recipe-title"));
                text.Add(IngredientsLine(row.Recipe));
                entry.Add(text);

                var craftButton = UiBuild.MakeButton("Fabriquer", () => _session.RequestCraft(npcId, row.Recipe.RecipeId, 1), "button--small");
                craftButton.SetEnabled(row.CanCraft);
                entry.Add(craftButton);

                // For example, MaxBatches 25 gives ×10 and 3 gives ×3; at 1 or less, or when the
                // recipe can't be crafted, only the single-craft button appears.
                var batch = Math.Min(MaxBatch, row.MaxBatches);
                if (row.CanCraft && batch > 1)
                {
                    entry.Add(UiBuild.MakeButton("×" + batch.ToString(System.Globalization.CultureInfo.InvariantCulture),
                                                 () => _session.RequestCraft(npcId, row.Recipe.RecipeId, batch),
                                                 "button--small"));
                }

                // The tooltip model is built by a lambda, so it is only created when the tooltip
                // is requested.
                _hud.AttachTooltip(entry, () => new TooltipModel(row.Recipe.Name, "rarity-0", WorkshopViewModel.RecipeTooltip(row.Recipe)));
                _list.Add(entry);
                shown += 1;
            }

            // The empty message depends on the filter: one when no owned ingredients suffice,
            // another when the artisan has no recipes.
            _empty.text = shown == 0 ? (_workshop.OnlyCraftable ? "Aucune recette fabricable avec le contenu de ton sac." : "Cet artisan n'a aucune recette.") : string.Empty;
        }

        /// <summary>Ligne des ingrédients (manquants en rouge), avec une info-bulle par ingrédient.</summary>
        private UnityEngine.UIElements.VisualElement IngredientsLine(RecipeInfo recipe)
        {
            var line = new VisualElement();
            line.AddToClassList("recipe-ingredient-list");
            for (var i = 0; i < recipe.Ingredients.Length; i++)
            {
                var ingredient = recipe.Ingredients[i];
                // No separator follows the last ingredient, so two ingredients read "A 2/3 ·" then
                // "B 1/1".
                var separator = i < recipe.Ingredients.Length - 1 ? " ·" : string.Empty;
                // An ingredient with fewer owned than required, such as 2/3, gets the missing
                // class.
                var label = UiBuild.MakeLabel(
                    ingredient.Name + " " + ingredient.Owned.ToString(System.Globalization.CultureInfo.InvariantCulture) + "/"
                    + ingredient.Quantity.ToString(System.Globalization.CultureInfo.InvariantCulture) + separator,
                    "recipe-ingredients", ingredient.Owned < ingredient.Quantity ? "recipe-ingredient--missing" : string.Empty);
                _hud.AttachTooltip(label, () => Peltedex.Client.Gameplay.ViewModels.ItemText.IngredientTooltip(ingredient));
                // Pointer moves over an ingredient stop here, so handlers on the row, such as its
                // recipe tooltip, don't also react to them.
                label.RegisterCallback<UnityEngine.UIElements.PointerMoveEvent>(evt => evt.StopPropagation());
                line.Add(label);
            }

            return line;
        }
    }
}
