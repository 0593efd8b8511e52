using System;
using System.Collections.Generic;
using System.Globalization;
using MMO.Shared.Protocol;

namespace Peltedex.Client.Gameplay.ViewModels
{
    /// <summary>
    /// One recipe of the workshop list: its title, whether the profession level allows it and how
    /// many times the bag contents allow it.
    /// </summary>
    public readonly struct RecipeRow
    {
        public RecipeRow(RecipeInfo recipe, string title, bool levelOk, int maxBatches)
        {
            Recipe = recipe;
            Title = title;
            LevelOk = levelOk;
            MaxBatches = maxBatches;
        }

        public RecipeInfo Recipe { get; }
        public string Title { get; }
        public bool LevelOk { get; }

        /// <summary>Crafts the ingredients held allow, 0 when one of them is short.</summary>
        public int MaxBatches { get; }

        public bool CanCraft => LevelOk && MaxBatches > 0;
    }

    /// <summary>
    /// State of the workshop window: the craftsman's recipes as pushed at opening, the player's
    /// profession in this workshop, and the "craftable only" filter. Pure, tested without Unity.
    /// </summary>
    public sealed class WorkshopViewModel
    {
        private ServiceOpened _service;

        /// <summary>Shows only the recipes that can be crafted now. Kept across openings.</summary>
        public bool OnlyCraftable { get; set; }

        public bool IsOpen => _service != null;
        public string NpcId => _service?.NpcId ?? string.Empty;

        /// <summary>Profession level the recipes are checked against; 1 when the server sent none.</summary>
        private int ProfessionLevel => _service?.Profession?.Level ?? 1;

        public void Open(ServiceOpened service)
        {
            _service = service ?? throw new ArgumentNullException(nameof(service));
        }

        public void Close()
        {
            _service = null;
        }

        /// <summary>"Forgeron · niveau 3 — 120 / 300 XP", or the maximum level.</summary>
        public string ProfessionText()
        {
            ProfessionInfo profession = _service?.Profession;
            if (profession == null)
            {
                return string.Empty;
            }
            string name = string.IsNullOrEmpty(profession.Name) ? "Métier" : profession.Name;
            string text = name + " · niveau " + profession.Level.ToString(CultureInfo.InvariantCulture);
            // A next-level threshold of zero or less is the maximum level, as on the character sheet.
            return profession.Next <= 0
                ? text + " (niveau maximum)"
                : text + " — " + profession.Experience.ToString(CultureInfo.InvariantCulture) + " / "
                  + profession.Next.ToString(CultureInfo.InvariantCulture) + " XP";
        }

        /// <summary>Share of the way to the next profession level, between 0 and 1; full at the top.</summary>
        public float ProfessionProgress()
        {
            ProfessionInfo profession = _service?.Profession;
            if (profession == null)
            {
                return 0f;
            }
            if (profession.Next <= 0)
            {
                return 1f;
            }
            return (float)Math.Max(0d, Math.Min(1d, (double)profession.Experience / profession.Next));
        }

        /// <summary>
        /// The recipes in the craftsman's order; with <see cref="OnlyCraftable"/>, only those the
        /// level and the bag allow right now. Empty while closed.
        /// </summary>
        public IReadOnlyList<RecipeRow> Rows()
        {
            var rows = new List<RecipeRow>();
            if (_service == null || _service.Recipes == null)
            {
                return rows;
            }
            int level = ProfessionLevel;
            foreach (RecipeInfo recipe in _service.Recipes)
            {
                if (recipe == null)
                {
                    continue;
                }
                bool levelOk = recipe.RequiredLevel <= 1 || level >= recipe.RequiredLevel;
                string title = levelOk
                    ? recipe.Name
                    : recipe.Name + " (niveau " + recipe.RequiredLevel.ToString(CultureInfo.InvariantCulture) + " requis)";
                var row = new RecipeRow(recipe, title, levelOk, MaxBatches(recipe));
                if (!OnlyCraftable || row.CanCraft)
                {
                    rows.Add(row);
                }
            }
            return rows;
        }

        /// <summary>Tooltip lines of a recipe: the level required, each ingredient with the count held, the crafts possible.</summary>
        public static IReadOnlyList<string> RecipeTooltip(RecipeInfo recipe)
        {
            var lines = new List<string>();
            if (recipe == null)
            {
                return lines;
            }
            if (recipe.RequiredLevel > 1)
            {
                lines.Add("Niveau de métier requis : " + recipe.RequiredLevel.ToString(CultureInfo.InvariantCulture));
            }
            lines.Add("Ingrédients :");
            if (recipe.Ingredients != null)
            {
                foreach (RecipeIngredientInfo ingredient in recipe.Ingredients)
                {
                    if (ingredient == null)
                    {
                        continue;
                    }
                    lines.Add((ingredient.Owned >= ingredient.Quantity ? "✓ " : "· ")
                        + ingredient.Quantity.ToString(CultureInfo.InvariantCulture) + " × " + ingredient.Name
                        + " (" + Math.Max(0, ingredient.Owned).ToString(CultureInfo.InvariantCulture) + " dans le sac)");
                }
            }
            int batches = MaxBatches(recipe);
            lines.Add(batches > 0
                ? "Fabricable " + batches.ToString(CultureInfo.InvariantCulture) + " fois avec ton sac"
                : "Ingrédients insuffisants");
            return lines;
        }

        /// <summary>
        /// How many times the bag covers every ingredient: the smallest owned / required ratio,
        /// rounded down. An ingredient required zero times does not limit; a recipe with no real
        /// ingredient gives 0, there being nothing to count it from.
        /// </summary>
        private static int MaxBatches(RecipeInfo recipe)
        {
            if (recipe?.Ingredients == null)
            {
                return 0;
            }
            int batches = int.MaxValue;
            foreach (RecipeIngredientInfo ingredient in recipe.Ingredients)
            {
                if (ingredient == null || ingredient.Quantity <= 0)
                {
                    continue;
                }
                batches = Math.Min(batches, Math.Max(0, ingredient.Owned) / ingredient.Quantity);
            }
            return batches == int.MaxValue ? 0 : batches;
        }
    }
}
