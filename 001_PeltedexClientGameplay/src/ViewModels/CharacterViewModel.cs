using System;
using System.Collections.Generic;
using System.Globalization;
using MMO.Shared.Protocol;

namespace Peltedex.Client.Gameplay.ViewModels
{
    /// <summary>
    /// Transforme la CharacterSheet du serveur en données prêtes à être affichées
    /// (fiche, panneau de caractéristiques, jauges d'expérience et de vie).
    /// Léger : il ne touche pas à l'éditeur et reste testable sans Unity.
    /// </summary>
    public sealed class CharacterViewModel
    {
        /// <summary>Identifiant de la caractéristique Chance.</summary>
        public const byte ChanceStat = 7;

        public CharacterSheet Sheet { get; private set; }
        public bool HasSheet => Sheet != null;

        // Surcharge optimiste affichée tant que le serveur n'a pas renvoyé la fiche réelle.
        private long? _experienceOverride;

        public void Update(CharacterSheet sheet)
        {
            Sheet = sheet;
            // A new sheet always drops the optimistic total, so the server's value takes over
            // again.
            _experienceOverride = null;
        }

        // ----- Expérience : total courant et barre inter-niveau -----

        public long Experience => _experienceOverride ?? Sheet?.Experience ?? 0L;
        public long ExperienceFloor => Sheet?.ExperienceFloor ?? 0L;
        public long ExperienceNext => Sheet?.ExperienceNext ?? 0L;

        /// <summary>Affiche tout de suite un total d'expérience annoncé par le serveur.</summary>
        public void SetExperience(long total)
        {
            // A negative total is ignored, and without a sheet there is nothing to override.
            if (Sheet != null && total >= 0)
            {
                _experienceOverride = total;
            }
        }

        public void AddExperience(long gained)
        {
            if (Sheet != null && gained > 0)
            {
                // The gain is added on top of any earlier override, so several gains in a row add
                // up until Update brings in the real sheet and clears the override.
                _experienceOverride = Experience + gained;
            }
        }

        /// <summary>
        /// Without a sheet, the level falls back to 1 and the other values to 0.
        /// </summary>
        public int Level => Sheet?.Level ?? 1;
        public int CapitalPoints => Sheet?.CapitalPoints ?? 0;
        public bool HasPoints => CapitalPoints > 0;

        // ----- Caractéristiques -----

        public StatRow[] Rows()
        {
            if (Sheet == null)
            {
                return Array.Empty<StatRow>();
            }

            return new StatRow[]
            {
                new StatRow(1, "Vitalité", Sheet.Vitality, "Points de vie"),
                new StatRow(2, "Force", Sheet.Strength, "Terre, Neutre"),
                new StatRow(3, "Intelligence", Sheet.Intelligence, "Feu, Lumière, soins"),
                new StatRow(ChanceStat, "Chance", Sheet.Chance, "Eau"),
                new StatRow(4, "Agilité", Sheet.Agility, "Air, initiative"),
                new StatRow(5, "Sagesse", Sheet.Wisdom, "Expérience"),
            };
        }

        /// <summary>Bonus cumulés de l'équipement porté, un par ligne.</summary>
        public string GearText()
        {
            // An empty bonus list shows the same text as a missing one.
            if (Sheet == null || Sheet.GearBonuses == null || Sheet.GearBonuses.Length == 0)
            {
                return "Aucun bonus d'équipement.";
            }

            List<string> lines = new List<string>();
            foreach (ItemStatValue bonus in Sheet.GearBonuses)
            {
                lines.Add(ItemText.StatLine(bonus.Stat, bonus.Value));
            }

            return string.Join("\n", lines);
        }

        /// <summary>Les métiers appris, leur niveau et l'expérience vers le suivant.</summary>
        public string ProfessionsText()
        {
            if (Sheet == null || Sheet.Professions == null || Sheet.Professions.Length == 0)
            {
                return "Aucun métier.";
            }

            List<string> lines = new List<string>();
            foreach (ProfessionInfo info in Sheet.Professions)
            {
                // A next-level threshold of zero or less is taken as the maximum level.
                string progress = info.Next <= 0
                    ? " (niveau maximum)"
                    : " (" + info.Experience.ToString(CultureInfo.InvariantCulture) + " / "
                      + info.Next.ToString(CultureInfo.InvariantCulture) + " XP)";
                lines.Add(info.Name + " : niveau " + info.Level.ToString(CultureInfo.InvariantCulture) + progress);
            }

            return string.Join("\n", lines);
        }

        /// <summary>
        /// Éclats et succès, dans l'ordre du catalogue du serveur
        /// (CharacterSheet.Achievements) : les Éclats d'abord, avec le nombre
        /// obtenus ; les succès ensuite, chaque ligne portant la progression
        /// « x / cible » tant qu'ils ne sont pas obtenus.
        /// </summary>
        public string AchievementsText()
        {
            if (Sheet == null || Sheet.Achievements == null || Sheet.Achievements.Length == 0)
            {
                return "Aucun Éclat ni succès.";
            }

            List<string> clues = new List<string>();
            List<string> achievements = new List<string>();
            int discovered = 0;
            foreach (AchievementInfo info in Sheet.Achievements)
            {
                // Clues and achievements are kept in separate lists, so each group keeps the
                // server's order inside its own section.
                if (info.Category == AchievementCategory.Clue)
                {
                    discovered += info.Unlocked ? 1 : 0;
                    clues.Add(info.Unlocked
                        ? "✓ " + info.Name + (string.IsNullOrEmpty(info.Title) ? string.Empty
                            : " — titre « " + info.Title + " »")
                        : "· " + info.Name + " — " + info.Description);
                }
                else
                {
                    achievements.Add(info.Unlocked
                        ? "✓ " + info.Name + " — " + info.Description
                        : "· " + info.Name + " : " + info.Progress.ToString(CultureInfo.InvariantCulture)
                          + " / " + info.Target.ToString(CultureInfo.InvariantCulture) + " — " + info.Description);
                }
            }

            List<string> sections = new List<string>();
            if (clues.Count > 0)
            {
                sections.Add("Éclats : " + discovered.ToString(CultureInfo.InvariantCulture)
                    + " / " + clues.Count.ToString(CultureInfo.InvariantCulture));
                sections.AddRange(clues);
            }
            if (achievements.Count > 0)
            {
                // An empty line separates the two sections only when the clue section is there.
                if (sections.Count > 0)
                {
                    sections.Add(string.Empty);
                }
                sections.Add("Succès");
                sections.AddRange(achievements);
            }

            return string.Join("\n", sections);
        }

        public string BestiaryText()
        {
            if (Sheet == null || Sheet.Bestiary == null || Sheet.Bestiary.Length == 0)
            {
                return "Aucune fiche.";
            }

            List<string> lines = new List<string>();
            string album = null;
            int discovered = 0;
            // The kill count is worked out in a first pass so the total can be printed before the
            // list.
            foreach (BestiaryEntry entry in Sheet.Bestiary)
            {
                if (entry.Kills > 0)
                {
                    discovered++;
                }
            }

            lines.Add("Espèces découvertes : " + discovered.ToString(CultureInfo.InvariantCulture) + " / "
                + Sheet.Bestiary.Length.ToString(CultureInfo.InvariantCulture));
            foreach (BestiaryEntry entry in Sheet.Bestiary)
            {
                // A new album header is added whenever the album changes from the previous entry,
                // so entries must arrive grouped by album. The header always follows an empty
                // line, including the first one, which separates it from the count.
                if (entry.Album != album)
                {
                    album = entry.Album;
                    lines.Add(string.Empty);
                    lines.Add(album);
                }

                string mark = entry.Boss ? "★ " : "· ";
                // Species with no kills stay hidden, showing only the boss or normal mark.
                if (entry.Kills <= 0)
                {
                    lines.Add(mark + "???");
                    continue;
                }

                string level = entry.MinLevel == entry.MaxLevel
                    ? entry.MinLevel.ToString(CultureInfo.InvariantCulture)
                    : entry.MinLevel.ToString(CultureInfo.InvariantCulture) + "-" + entry.MaxLevel.ToString(CultureInfo.InvariantCulture);
                // A next tier of zero or less means the entry is complete.
                string tier = entry.NextTier > 0 ? ", prochain palier " + entry.NextTier.ToString(CultureInfo.InvariantCulture) : ", complet";
                lines.Add(mark + entry.Name + " (niv. " + level + ") — "
                    + entry.Kills.ToString(CultureInfo.InvariantCulture) + " victoires" + tier);
            }

            return string.Join("\n", lines);
        }

        /// <summary>
        /// Vrai s'il reste assez de points pour le nombre de points demandé à coût
        /// uniforme d'un point par point. Le coût réel par caractéristique est pris
        /// en compte par <see cref="CanAllocate(byte,int)"/>.
        /// </summary>
        public bool CanAllocate(int points)
        {
            // This check uses a flat cost of one point each. Callers that know the stat use the
            // overload with the stat, which applies the real cost.
            return Sheet != null && points > 0 && Sheet.CapitalPoints >= points;
        }

        /// <summary>
        /// Ce qu'il en coûte pour ajouter un point dans cette caractéristique,
        /// d'après la table que le serveur envoie avec chaque fiche : 1 sous le
        /// seuil, jusqu'à 5 ensuite.
        /// </summary>
        public int NextPointCost(byte stat)
        {
            // Stat ids map to PointCosts slots: Vitality 1 → 0 up to Wisdom 5 → 4, while Chance
            // (id 7) takes slot 5. An id of 0 gives -1 and an id of 6 gives 5, so both rely on the
            // bounds check or on Chance's slot.
            int index = stat == ChanceStat ? 5 : stat - 1;
            if (Sheet == null || Sheet.PointCosts == null || index < 0 || index >= Sheet.PointCosts.Length)
            {
                return 1;
            }

            // A missing table or a slot out of range falls back to 1, and a zero or negative cost
            // is raised to 1, so the CanAllocate check further on never lets a point through for
            // free.
            return Math.Max(1, Sheet.PointCosts[index]);
        }

        /// <summary>
        /// Vrai s'il reste assez de points pour mettre <paramref name="points"/> points
        /// dans <paramref name="stat"/>, au coût réellement demandé Par le serveur.
        /// </summary>
        public bool CanAllocate(byte stat, int points)
        {
            // The cost of the next point is multiplied by the count, so a cost step reached
            // partway through the allocation is not counted. With a cost of 3 and 4 points, 12
            // capital points are needed.
            return Sheet != null && points > 0 && Sheet.CapitalPoints >= points * NextPointCost(stat);
        }

        /// <summary>Rappelle la règle de coût, affichée dans la fiche.</summary>
        public string CostNote()
        {
            if (Sheet == null)
            {
                return string.Empty;
            }

            return "Au-delà de 100 points dans une caractéristique, chaque point coûte plus cher (2, puis 3, 4 et 5). La Vitalité reste à 1.";
        }

        /// <summary>Texte « N points à répartir ».</summary>
        public string PointsText()
        {
            int points = CapitalPoints;
            return points == 0
                ? "Aucun point à répartir."
                : points.ToString(CultureInfo.InvariantCulture) + (points == 1 ? " point à répartir" : " points à répartir");
        }

        // ----- Logique pure, testée sans Unity -----

        /// <summary>Part du chemin parcouru entre deux niveaux, entre 0 et 1.</summary>
        public static float ExperienceRatio(long experience, long floor, long next)
        {
            // When next is at or below floor, the level has no upper bound, so the bar is shown
            // full. This also prevents dividing by zero.
            if (next <= floor)
            {
                return 1f;
            }

            // Example: floor 100, next 300, experience 250 gives 150 / 200 = 0.75. The result is
            // clamped so that an experience value outside the level range still fills between 0
            // and 1.
            double ratio = (double)(experience - floor) / (next - floor);
            return (float)Math.Max(0d, Math.Min(1d, ratio));
        }

        /// <summary>Texte « reste / largeur » de la jauge, abrégé au niveau maximum.</summary>
        public static string ExperienceText(long experience, long floor, long next)
        {
            // Uses the same max-level test as ExperienceRatio, so the text and the bar stay in
            // step.
            if (next <= floor)
            {
                return "Niveau maximum";
            }

            return (experience - floor).ToString(CultureInfo.InvariantCulture) + " / "
                + (next - floor).ToString(CultureInfo.InvariantCulture) + " XP";
        }

        /// <summary>Part de vie restante, entre 0 et 1. Insensible à une capacité nulle.</summary>
        public static float HpRatio(int hp, int maxHp)
        {
            // A capacity of zero or less shows an empty gauge and avoids dividing by zero.
            if (maxHp <= 0)
            {
                return 0f;
            }

            return (float)Math.Max(0d, Math.Min(1d, (double)hp / maxHp));
        }

        /// <summary>
        /// Les groupes du grimoire : les sorts de classe, triés par niveau de
        /// déblocage puis par identifiant.
        /// </summary>
        public IReadOnlyList<SpellGroup> SpellGroups()
        {
            List<SpellGroup> groups = new List<SpellGroup>();
            if (Sheet == null)
            {
                return groups;
            }

            // Copying the list means sorting it never reorders Sheet.Spells itself.
            List<SpellBookEntry> classSpells = Sheet.Spells != null
                ? new List<SpellBookEntry>(Sheet.Spells)
                : new List<SpellBookEntry>();
            classSpells.Sort(CompareByUnlock);
            groups.Add(new SpellGroup("Sorts de classe", false, classSpells));
            return groups;
        }

        /// <summary>Une ligne de sort : coût en PA, portée, relance et niveau requis s'il n'est pas appris.</summary>
        public static string SpellLine(SpellBookEntry spell)
        {
            string range = spell.MaxRange <= 0
                ? "sur soi"
                : spell.MinRange == spell.MaxRange
                    ? "portée " + spell.MaxRange.ToString(CultureInfo.InvariantCulture)
                    : "portée " + spell.MinRange.ToString(CultureInfo.InvariantCulture) + "-" + spell.MaxRange.ToString(CultureInfo.InvariantCulture);
            string cooldown = spell.Cooldown > 0
                ? " · relance " + spell.Cooldown.ToString(CultureInfo.InvariantCulture) + " t."
                : string.Empty;
            string locked = spell.Known
                ? string.Empty
                : " (niveau " + spell.UnlockLevel.ToString(CultureInfo.InvariantCulture) + ")";
            return spell.Name + " — " + spell.ApCost.ToString(CultureInfo.InvariantCulture) + " PA · " + range + cooldown + locked;
        }

        /// <summary>Le rang courant du sort, ou son niveau de maîtrise.</summary>
        public static string RankText(SpellBookEntry spell)
        {
            // A spell with no rank, or with at most one rank, has no rank text. Mastery spells
            // show their mastery level against RankCount.
            if (spell.Rank <= 0 || spell.RankCount <= 1)
            {
                return string.Empty;
            }

            if (spell.Mastery)
            {
                return "Maîtrise " + spell.MasteryLevel.ToString(CultureInfo.InvariantCulture) + " / "
                    + spell.RankCount.ToString(CultureInfo.InvariantCulture);
            }

            return "Rang " + spell.Rank.ToString(CultureInfo.InvariantCulture) + " / "
                + spell.RankCount.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>Part du chemin parcouru vers le niveau de maîtrise suivant, entre 0 et 1.</summary>
        public static float MasteryProgress(SpellBookEntry spell)
        {
            if (spell == null || !spell.Mastery)
            {
                return 0f;
            }

            // A next-level threshold of zero or less means maximum mastery, so the bar is shown
            // full.
            if (spell.MasteryNextLevelAt <= 0)
            {
                return 1f;
            }

            long width = spell.MasteryNextLevelAt - spell.MasteryLevelFloor;
            // A band that is empty or inverted shows as empty rather than dividing by zero.
            if (width <= 0)
            {
                return 0f;
            }

            // Example: floor 100, next 200, points 150 gives 0.5.
            return Math.Max(0f, Math.Min(1f, (float)(spell.MasteryPoints - spell.MasteryLevelFloor) / width));
        }

        /// <summary>Les lancers restant avant le niveau de maîtrise suivant, et le total.</summary>
        public static string MasteryNextText(SpellBookEntry spell)
        {
            if (spell == null || !spell.Mastery)
            {
                return string.Empty;
            }

            string total = Thousands(spell.MasteryPoints) + (spell.MasteryPoints > 1 ? " lancers en tout" : " lancer en tout");
            if (spell.MasteryNextLevelAt <= 0)
            {
                return "Maîtrise maximale · " + total;
            }

            // The remaining count never shows less than 1, even when the points have already
            // reached the threshold and the sheet has not yet moved to the next level.
            long remaining = Math.Max(1L, spell.MasteryNextLevelAt - spell.MasteryPoints);
            return Thousands(remaining) + (remaining > 1 ? " lancers" : " lancer") + " avant le niveau "
                + (spell.MasteryLevel + 1).ToString(CultureInfo.InvariantCulture) + " · " + total;
        }

        /// <summary>Les effets gagnés au niveau de maîtrise suivant.</summary>
        public static string MasteryNextEffect(SpellBookEntry spell)
        {
            if (spell == null || !spell.Mastery || spell.MasteryNextLevelAt <= 0
                || spell.NextEffectLines == null || spell.NextEffectLines.Length == 0)
            {
                return string.Empty;
            }

            List<string> parts = new List<string>();
            foreach (string effect in spell.NextEffectLines)
            {
                if (!string.IsNullOrEmpty(effect))
                {
                    // The first letter is lowered so the effect can follow "Au niveau N :" inside
                    // a sentence. Empty entries are skipped because effect[0] would throw on them.
                    parts.Add(char.ToLowerInvariant(effect[0]) + effect.Substring(1));
                }
            }

            // If every line was empty, the text returns nothing rather than a title with no
            // effects after it.
            if (parts.Count == 0)
            {
                return string.Empty;
            }

            return "Au niveau " + (spell.MasteryLevel + 1).ToString(CultureInfo.InvariantCulture) + " : " + string.Join(", ", parts);
        }

        private static string Thousands(long value)
        {
            // Example: 12345 becomes "12 345". The invariant group comma is swapped for a no-break
            // space, so the number does not split across a line.
            return value.ToString("N0", CultureInfo.InvariantCulture).Replace(',', '\u00A0');
        }

        public static string NextRankText(SpellBookEntry spell)
        {
            // No text is returned when the spell is unranked or has no next rank.
            if (spell.Rank <= 0 || spell.NextRankLevel <= 0)
            {
                return string.Empty;
            }

            string text = "Rang " + (spell.Rank + 1).ToString(CultureInfo.InvariantCulture) + " au niveau " + spell.NextRankLevel.ToString(CultureInfo.InvariantCulture);
            if (spell.NextEffectLines == null || spell.NextEffectLines.Length == 0)
            {
                return text;
            }

            List<string> parts = new List<string>();
            foreach (string effect in spell.NextEffectLines)
            {
                if (!string.IsNullOrEmpty(effect))
                {
                    parts.Add(char.ToLowerInvariant(effect[0]) + effect.Substring(1));
                }
            }
            // If every effect line is empty, this still adds " : " with nothing after it.
            return text + " : " + string.Join(", ", parts);
        }

        /// <summary>Un choix proposé : son nom, puis ses effets s'il y en a.</summary>
        public static string VariantOptionText(SpellVariantOptionInfo option)
        {
            if (option == null)
            {
                return string.Empty;
            }

            if (option.Lines == null || option.Lines.Length == 0)
            {
                return option.Name;
            }
            return option.Name + " : " + string.Join(", ", option.Lines);
        }

        /// <summary>Le titre d'un rang à variante : atteint, ou la niveau qui fera s'éveiller le choix.</summary>
        public static string VariantTierTitle(SpellVariantTierInfo tier)
        {
            string title = "Variante du rang " + tier.Rank.ToString(CultureInfo.InvariantCulture);
            return tier.Reached ? title : title + " (niveau " + tier.Level.ToString(CultureInfo.InvariantCulture) + ")";
        }

        /// <summary>Le nombre de choix qui attendent encore le joueur, pour un signal visible.</summary>
        public int PendingVariantChoices()
        {
            int pending = 0;
            if (Sheet == null || Sheet.Spells == null)
            {
                return 0;
            }
            foreach (SpellBookEntry spell in Sheet.Spells)
            {
                // Only known spells count, and only tiers that are reached but have no choice yet
                // (Chosen 0).
                if (!spell.Known || spell.Variants == null)
                {
                    continue;
                }
                foreach (SpellVariantTierInfo tier in spell.Variants)
                {
                    if (tier.Reached && tier.Chosen == 0)
                    {
                        pending++;
                    }
                }
            }
            return pending;
        }

        /// <summary>
        /// Pour chaque rang à deux options déjà choisi, l'échange possible vers
        /// l'autre option : le choix actuel, l'autre option avec son prix en flouz,
        /// et si la bourse suffit.
        /// </summary>
        public IReadOnlyList<VariantSwitchRow> VariantSwitchRows(long variantCost, long flouz)
        {
            List<VariantSwitchRow> rows = new List<VariantSwitchRow>();
            if (Sheet == null || Sheet.Spells == null)
            {
                return rows;
            }
            foreach (SpellBookEntry spell in Sheet.Spells)
            {
                if (!spell.Known || spell.Variants == null)
                {
                    continue;
                }
                for (int t = 0; t < spell.Variants.Length; t++)
                {
                    SpellVariantTierInfo tier = spell.Variants[t];
                    // Only tiers that are reached, already chosen (Chosen 1 or more) and offer
                    // exactly two options can be swapped; the loop index t is passed on as the
                    // tier position, so it must match the order of spell.Variants.
                    if (!tier.Reached || tier.Chosen < 1 || tier.Options == null || tier.Options.Length != 2)
                    {
                        continue;
                    }
                    // With two options and Chosen being 1-based, the other option's index is 1
                    // when option 1 is held and 0 when option 2 is held; the target sent on is
                    // that index plus one, so it goes back to 1-based.
                    int other = tier.Chosen == 1 ? 1 : 0;
                    string from = spell.Name + ", rang " + tier.Rank.ToString(CultureInfo.InvariantCulture) + " : " + tier.Options[tier.Chosen - 1].Name;
                    string to = tier.Options[other].Name + " (" + ItemText.Flouz(variantCost) + ")";
                    rows.Add(new VariantSwitchRow(spell.SpellId, (byte)t, (byte)(other + 1), from, to, flouz >= variantCost));
                }
            }
            return rows;
        }

        private static int CompareByUnlock(SpellBookEntry a, SpellBookEntry b)
        {
            int byLevel = a.UnlockLevel.CompareTo(b.UnlockLevel);
            // The spell id breaks ties so spells unlocked at the same level always come out in a
            // stable order.
            return byLevel != 0 ? byLevel : a.SpellId.CompareTo(b.SpellId);
        }
    }
}
