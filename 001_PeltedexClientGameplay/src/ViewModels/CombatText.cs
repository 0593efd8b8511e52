/*
 * Builds the French display strings of the combat screen from shared protocol types: spell
 * buttons, tooltips and panels, the turn banner, status and rejection messages, challenge and
 * mechanic chat lines, and the end-of-fight result. Every method is static and holds no state, so
 * calls can come in any order. RangeText and Turns are reused by the spell formatters, and
 * ChallengeSummary feeds Result. Most numbers go through ToString with the invariant culture, so
 * digits do not depend on the player's locale.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using MMO.Shared.Combat;
using MMO.Shared.Protocol;

namespace Peltedex.Client.Gameplay.ViewModels
{
    /// <summary>
    /// Pure textual helpers of the combat screen (no Unity), so the wording is covered by tests.
    /// </summary>
    public static class CombatText
    {
        /// <summary>Range wording of a spell: self / one range / a min-max span.</summary>
        public static string RangeText(FightSpellInfo spell)
        {
            // Self-targeted spells ignore MinRange and MaxRange entirely.
            if (spell.Target == FightTargetKind.Self) return "sur soi";
            // Equal bounds collapse to one number: MinRange 1 and MaxRange 1 give "portée 1",
            // while 1 and 5 give "portée 1-5".
            return spell.MinRange == spell.MaxRange
                ? "portée " + spell.MaxRange.ToString(CultureInfo.InvariantCulture)
                : "portée " + spell.MinRange.ToString(CultureInfo.InvariantCulture)
                  + "-" + spell.MaxRange.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Title line of the spell panel: "nom · rang N", or the plain name below the first rank.
        /// </summary>
        public static string SpellTitle(FightSpellInfo spell)
        {
            // A rank of 0 or below yields the bare name with no rank suffix.
            return spell.Rank > 0
                ? spell.Name + " · rang " + spell.Rank.ToString(CultureInfo.InvariantCulture)
                : spell.Name;
        }

        /// <summary>A grimoire button: keyboard index, name, ap price and range on three lines.</summary>
        public static string SpellButton(int index, FightSpellInfo spell)
        {
            // The index is zero-based, so index 0 shows "1". A single newline separates the
            // numbered name from the "N PA · range" part.
            return (index + 1).ToString(CultureInfo.InvariantCulture) + " · " + spell.Name
                   + "\n" + spell.ApCost.ToString(CultureInfo.InvariantCulture) + " PA · " + RangeText(spell);
        }

        /// <summary>Tooltip of a grimoire spell: effect, ap price, range, area and limits.</summary>
        public static string DescribeSpell(FightSpellInfo spell)
        {
            // Unlike SpellLines, this builds one tooltip paragraph whose optional parts are joined
            // by " · " separators.
            var text = new StringBuilder();
            text.Append(spell.Name).Append(" — ").Append(spell.ApCost).Append(" PA");
            if (spell.Target == FightTargetKind.Self) text.Append(" · sur soi");
            else
            {
                // Both bounds are always printed here, even when equal, so a fixed range of 2
                // reads "portée 2-2" rather than RangeText's "portée 2".
                text.Append(" · portée ").Append(spell.MinRange).Append('-').Append(spell.MaxRange);
                // In-line and line-of-sight wording only applies to spells aimed away from the
                // caster.
                if (spell.InLine) text.Append(" en ligne");
                if (!spell.LineOfSight) text.Append(" · sans ligne de vue");
            }

            // Any other shape value appends nothing, so a spell without an area gets no zone text.
            switch (spell.AreaShape)
            {
                case FightAreaShape.Cross: text.Append(" · zone en croix ").Append(spell.AreaSize); break;
                case FightAreaShape.Circle: text.Append(" · zone en cercle ").Append(spell.AreaSize); break;
                case FightAreaShape.Line: text.Append(" · zone en ligne ").Append(spell.AreaSize); break;
            }

            // A cooldown or per-turn cap of 0 means no limit, and that part is omitted.
            if (spell.Cooldown > 0) text.Append(" · relance ").Append(spell.Cooldown).Append(" t.");
            if (spell.MaxPerTurn > 0) text.Append(" · ").Append(spell.MaxPerTurn).Append("/tour");
            // Description and flavor each start on their own line after the summary.
            if (!string.IsNullOrEmpty(spell.Description)) text.Append('\n').Append(spell.Description);
            if (!string.IsNullOrEmpty(spell.Flavor)) text.Append('\n').Append(spell.Flavor);
            return text.ToString();
        }

        /// <summary>
        /// The spell panel's paragraphs: cost and range, the effect lines (or the area), the use
        /// limits, the description, the flavor and the cooldown left.
        /// </summary>
        public static List<string> SpellLines(FightSpellInfo spell, int cooldownLeft)
        {
            // The first entry is always the cost-and-range line; every later entry is optional.
            var lines = new List<string>();
            var range = new StringBuilder();
            range.Append(spell.ApCost.ToString(CultureInfo.InvariantCulture)).Append(" PA · ").Append(RangeText(spell));
            // For a self spell, RangeText already returns "sur soi", so the line qualifiers are
            // skipped.
            if (spell.Target != FightTargetKind.Self)
            {
                if (spell.InLine) range.Append(" en ligne");
                if (!spell.LineOfSight) range.Append(" · sans ligne de vue");
            }

            lines.Add(range.ToString());
            // Effect lines supplied with the spell take precedence; the area wording below is only
            // a fallback when there are none.
            if (spell.EffectLines != null && spell.EffectLines.Length > 0) lines.AddRange(spell.EffectLines);
            else
            {
                switch (spell.AreaShape)
                {
                    case FightAreaShape.Cross: lines.Add("Zone en croix de " + spell.AreaSize.ToString(CultureInfo.InvariantCulture)); break;
                    case FightAreaShape.Circle: lines.Add("Zone en cercle de " + spell.AreaSize.ToString(CultureInfo.InvariantCulture)); break;
                    case FightAreaShape.Line: lines.Add("Zone en ligne de " + spell.AreaSize.ToString(CultureInfo.InvariantCulture)); break;
                }
            }
            // Limits are collected first so they can share a single line, joined with " · ".
            var limits = new List<string>();
            if (spell.Cooldown > 0) limits.Add("relance " + Turns(spell.Cooldown));
            if (spell.MaxPerTurn > 0) limits.Add(spell.MaxPerTurn.ToString(CultureInfo.InvariantCulture) + " fois par tour");
            if (spell.MaxPerTargetPerTurn > 0)
                limits.Add(spell.MaxPerTargetPerTurn.ToString(CultureInfo.InvariantCulture) + " fois par cible");
            if (limits.Count > 0)
            {
                var joined = string.Join(" · ", limits);
                // Only the first character is capitalized. With cooldown 2 and a cap of 1, the
                // joined text "relance 2 tours · 1 fois par tour" becomes "Relance 2 tours · 1
                // fois par tour". A leading digit is left unchanged.
                lines.Add(char.ToUpperInvariant(joined[0]) + joined.Substring(1));
            }

            if (!string.IsNullOrEmpty(spell.Description)) lines.Add(spell.Description);
            if (!string.IsNullOrEmpty(spell.Flavor)) lines.Add(spell.Flavor);
            // A cooldownLeft of 0 or below adds no availability line.
            if (cooldownLeft > 0) lines.Add("Disponible dans " + Turns(cooldownLeft));
            return lines;
        }

        /// <summary>Element label of a damage breakdown (leftover keys map to blank).</summary>
        public static string ElementName(string key)
        {
            // Keys are lowercase and unaccented, and the label adds the accent, so "lumiere"
            // becomes "Lumière". Any other key returns an empty string, which callers can test to
            // drop the label.
            switch (key)
            {
                case "neutre": return "Neutre";
                case "terre": return "Terre";
                case "feu": return "Feu";
                case "lumiere": return "Lumière";
                case "eau": return "Eau";
                case "air": return "Air";
                default: return string.Empty;
            }
        }

        /// <summary>Turn count wording: "1 tour" / "3 tours".</summary>
        public static string Turns(int count)
        {
            // Only counts above 1 take the plural: 0 and 1 give "tour", and 3 gives "3 tours".
            return count.ToString(CultureInfo.InvariantCulture) + (count > 1 ? " tours" : " tour");
        }

        /// <summary>Banner line of the arena top strip: the status while nothing is heavy to read.</summary>
        public static string Banner(bool ended, bool placement, int turn, bool myTurn, string activeName)
        {
            // Checks run in priority order: an ended fight wins over placement, and placement wins
            // over the turn line.
            if (ended) return "Combat terminé";
            if (placement) return "Placement";
            // The player's own turn wins over activeName. A null or empty name shows an ellipsis,
            // so turn 4 with "Loup" active reads "Tour 4 · Tour de Loup".
            var who = myTurn ? "À toi de jouer"
                : string.IsNullOrEmpty(activeName) ? "…" : "Tour de " + activeName;
            return "Tour " + turn.ToString(CultureInfo.InvariantCulture) + " · " + who;
        }

        /// <summary>One status line of a combatant (shield, incoming reduction, crit bonus, taunt…).</summary>
        public static string DescribeStatus(FightStatusKind kind, int amount)
        {
            // Taunt and Invulnerable ignore amount. Unlisted kinds get a generic "nouvel état"
            // label instead of throwing.
            switch (kind)
            {
                case FightStatusKind.Shield: return "bouclier de " + amount.ToString(CultureInfo.InvariantCulture);
                case FightStatusKind.DamageTaken: return "dégâts reçus réduits de " + amount.ToString(CultureInfo.InvariantCulture) + " %";
                case FightStatusKind.CriticalBonus: return "critique +" + amount.ToString(CultureInfo.InvariantCulture) + " %";
                case FightStatusKind.Taunt: return "provoqué";
                case FightStatusKind.Invulnerable: return "invulnérable";
                case FightStatusKind.ProtectionNeutral: return "égide Neutre −" + amount.ToString(CultureInfo.InvariantCulture);
                case FightStatusKind.ProtectionEarth: return "égide Terre −" + amount.ToString(CultureInfo.InvariantCulture);
                case FightStatusKind.ProtectionFire: return "égide Feu −" + amount.ToString(CultureInfo.InvariantCulture);
                case FightStatusKind.ProtectionWater: return "égide Eau −" + amount.ToString(CultureInfo.InvariantCulture);
                case FightStatusKind.ProtectionAir: return "égide Air −" + amount.ToString(CultureInfo.InvariantCulture);
                case FightStatusKind.Reflect: return "renvoie " + amount.ToString(CultureInfo.InvariantCulture) + " % des dégâts";
                case FightStatusKind.DamageDealt: return "dégâts infligés +" + amount.ToString(CultureInfo.InvariantCulture) + " %";
                default: return "nouvel état";
            }
        }

        /// <summary>Message explaining a refused fight action.</summary>
        public static string Describe(FightRejectReason reason)
        {
            switch (reason)
            {
                case FightRejectReason.NotInFight: return "tu n'es pas en combat";
                case FightRejectReason.WrongPhase: return "pas maintenant";
                case FightRejectReason.NotYourTurn: return "ce n'est pas ton tour";
                case FightRejectReason.InvalidCell: return "case invalide";
                case FightRejectReason.UnknownSpell: return "sort inconnu";
                case FightRejectReason.NotEnoughAp: return "pas assez de PA";
                case FightRejectReason.OutOfRange: return "hors de portée";
                case FightRejectReason.NoLineOfSight: return "pas de ligne de vue";
                case FightRejectReason.InvalidTarget: return "cible invalide";
                case FightRejectReason.OnCooldown: return "sort en recharge";
                case FightRejectReason.UseLimit: return "limite de lancers atteinte";
                case FightRejectReason.NoPath: return "aucun chemin";
                case FightRejectReason.NotEnoughMp: return "pas assez de PM";
                case FightRejectReason.SlotOccupied: return "case occupée";
                case FightRejectReason.InvalidPlacement: return "case de placement invalide";
                case FightRejectReason.AlreadyReady: return "tu es déjà prêt";
                case FightRejectReason.TooFast: return "trop rapide";
                // Reasons without a French message fall back to the enum member's name.
                default: return reason.ToString();
            }
        }

        /// <summary>Chat line of a failed / succeeded dungeon challenge, carrying its XP bonus.</summary>
        public static string ChallengeLine(FightChallengeInfo challenge)
        {
            // Only a failed challenge gets the " : perdu" marker. For example, XpBonusPercent 20
            // ends the line with "(+20 % XP)".
            return challenge.Name
                   + (challenge.Failed ? " : perdu" : string.Empty)
                   + " — " + challenge.Description + " (+"
                   + challenge.XpBonusPercent.ToString(CultureInfo.InvariantCulture) + " % XP)";
        }

        /// <summary>Chat line describing a monster's archetype (consistent fight rules).</summary>
        public static string ArchetypeNote(string monsterName, string archetype)
        {
            // An archetype with no label makes the whole note empty, so the caller can skip
            // posting it.
            var label = MonsterArchetypes.Name(archetype);
            return !string.IsNullOrEmpty(label) ? monsterName + " (" + label + ") : " + MonsterArchetypes.Hint(archetype) : string.Empty;
        }

        /// <summary>Chat line announcing a monster's intrinsic mechanic when the fight opens.</summary>
        public static string MechanicNote(string monsterName, FightMechanicInfo mechanic)
        {
            return monsterName + " — " + mechanic.Name + " : " + mechanic.Description;
        }

        /// <summary>Chat line sent when a monster's mechanic pays off during the fight.</summary>
        public static string MechanicTriggered(string monsterName, FightMechanicInfo mechanic)
        {
            // A null mechanic still produces a line, using the generic word "mécanique" as its
            // name.
            return "✦ " + monsterName + " : " + (mechanic != null ? mechanic.Name : "mécanique") + " !";
        }

        /// <summary>Chat line of an active fight's offered challenges.</summary>
        public static string ChallengeIntro(FightChallengeInfo[] challenges)
        {
            // The array is enumerated directly, so it must not be null. Its length chooses between
            // the singular and plural heading.
            var names = new List<string>();
            foreach (var challenge in challenges) names.Add(challenge.Name);
            return (challenges.Length > 1 ? "Défis optionnels : " : "Défi optionnel : ")
                   + string.Join(", ", names) + ". Les réussir donne plus d'expérience et de butin.";
        }

        /// <summary>Extra lines of a victory: named challenges and their XP/loot bonuses.</summary>
        public static string ChallengeSummary(FightEnded ended)
        {
            // Returns an empty string when there are no challenges, so Result can append the value
            // unconditionally.
            if (ended.Challenges == null || ended.Challenges.Length == 0) return string.Empty;
            var text = new StringBuilder("\n\nDéfis :");
            foreach (var challenge in ended.Challenges)
                text.Append('\n').Append(challenge.Name).Append(challenge.Success ? " : réussi" : " : raté");
            // Each bonus is appended only when positive. The loot part continues the same line
            // after a comma.
            if (ended.BonusExperience > 0)
                text.Append("\nBonus : +").Append(ended.BonusExperience.ToString(CultureInfo.InvariantCulture)).Append(" XP");
            if (ended.LootBonusPercent > 0)
                text.Append(", butin +").Append(ended.LootBonusPercent.ToString(CultureInfo.InvariantCulture)).Append(" % de prospection");
            return text.ToString();
        }

        /// <summary>Result panel of a fight: experience accounting or the respawn on a death.</summary>
        public static string Result(FightEnded ended)
        {
            // The "Hp/MaxHp PV" fragment is shared by the victory, downed and defeat branches.
            var state = ended.Hp.ToString(CultureInfo.InvariantCulture) + "/"
                        + ended.MaxHp.ToString(CultureInfo.InvariantCulture) + " PV";
            if (ended.Victory)
            {
                var level = ended.LeveledUp ? " — niveau supérieur !" : string.Empty;
                var challenges = ChallengeSummary(ended);
                return "Victoire !\n\n+" + ended.ExperienceGained.ToString(CultureInfo.InvariantCulture)
                       + " XP (total " + ended.Experience.ToString(CultureInfo.InvariantCulture) + ")"
                       + "\nNiveau " + ended.Level.ToString(CultureInfo.InvariantCulture) + level
                       + "\n" + state + challenges
                       + "\n\nLe butin est dans l'inventaire.";
            }

            // An empty RespawnMapId means the player is down while teammates fight on. A non-empty
            // one is a defeat that names the respawn map.
            return string.IsNullOrEmpty(ended.RespawnMapId)
                ? "À terre…\n\nTes équipiers continuent le combat : s'ils l'emportent, tu restes dans le donjon.\n" + state
                : "Défaite…\n\nTu es ramené au point de départ (" + ended.RespawnMapId + ").\n" + state;
        }
    }
}
