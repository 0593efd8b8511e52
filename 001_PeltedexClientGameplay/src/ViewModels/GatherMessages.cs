using System;
using System.Globalization;
using MMO.Shared.Protocol;

namespace Peltedex.Client.Gameplay.ViewModels
{
    /// <summary>
    /// Player-facing wording of the gathering flow, isolated from Unity (§12 feedback + the
    /// ubiquitous language): every <see cref="GatherRejectReason"/>, the gain line and the level-up
    /// announce, plus the time formatting. French, non-technical (§4.1).
    /// </summary>
    public static class GatherMessages
    {
        /// <summary>French message of a gathering rejection (§12).</summary>
        public static string Describe(GatherRejectReason reason, int secondsLeft = 0)
        {
            switch (reason)
            {
                case GatherRejectReason.NotAResource: return "Il n'y a rien à récolter ici.";
                case GatherRejectReason.NotThere: return "Ce point de récolte est ailleurs.";
                case GatherRejectReason.TooFar: return "Tu es trop loin pour récolter.";
                case GatherRejectReason.InFight: return "Impossible pendant un combat.";
                case GatherRejectReason.LevelTooLow: return "Ton niveau de métier est trop bas pour cette ressource.";
                // Only this reason uses secondsLeft; the others ignore it.
                case GatherRejectReason.NotRespawned: return "Déjà récolté : " + Delay(secondsLeft) + ".";
                case GatherRejectReason.BagFull: return "Ton sac est plein.";
                case GatherRejectReason.Throttled: return "Doucement, tu récoltes trop vite.";
                case GatherRejectReason.InAction: return "Une opération est en cours, patiente un instant.";
                default: return string.Empty;
            }
        }

        /// <summary>The journal line of a harvest: "+2 Fer de cuivre · Forgeron +3 XP". Pure.</summary>
        public static string Gain(GatherResult result, string professionName)
        {
            // A nameless result still reads, as "+1 ressource".
            var name = string.IsNullOrEmpty(result.ItemName) ? "ressource" : result.ItemName;
            var line = string.Format(CultureInfo.InvariantCulture, "+{0} {1}", result.Quantity, name);
            // Profession XP is shown only when positive, and a missing profession name falls back
            // to "Métier".
            if (result.ProfessionXp > 0)
                line += string.Format(CultureInfo.InvariantCulture, " · {0} +{1} XP",
                    string.IsNullOrEmpty(professionName) ? "Métier" : professionName, result.ProfessionXp);
            return line;
        }

        /// <summary>The level-up announce of a profession: "Forgeron niveau 3 !". Pure.</summary>
        public static string LevelUp(string professionName, int level)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0} niveau {1} !",
                string.IsNullOrEmpty(professionName) ? "Métier" : professionName, level);
        }

        /// <summary>The hover line of a resource: name, the profession requirement and the state. Pure.</summary>
        public static string Tooltip(string name, string professionName, int requiredLevel, int secondsLeft, bool levelOk)
        {
            var need = string.Format(CultureInfo.InvariantCulture, "{0} niv. {1}",
                string.IsNullOrEmpty(professionName) ? "Métier" : professionName, requiredLevel);
            // A too-low level wins over the regrowth timer, so the requirement shows even while
            // the resource is regrowing.
            if (!levelOk) return name + " · " + need + " requis";
            return secondsLeft <= 0
                ? name + " · " + need + " · clic pour récolter"
                : name + " · repousse dans " + Delay(secondsLeft);
        }

        /// <summary>Time left formatted for the player: "12 s", "3 min" or "2 min 5 s". Pure.</summary>
        public static string Delay(int seconds)
        {
            // Negative seconds show as "0 s" rather than a minus sign.
            if (seconds < 60) return string.Format(CultureInfo.InvariantCulture, "{0} s", Math.Max(0, seconds));
            // 125 s gives 2 min and 5 s remaining, so "2 min 5 s"; 180 s gives "3 min".
            int minutes = seconds / 60, rest = seconds % 60;
            return rest == 0
                ? string.Format(CultureInfo.InvariantCulture, "{0} min", minutes)
                : string.Format(CultureInfo.InvariantCulture, "{0} min {1} s", minutes, rest);
        }
    }
}
