using System;
using System.Globalization;
using MMO.Shared.Protocol;

namespace Peltedex.Client.Gameplay.ViewModels
{
    /// <summary>
    /// Wording of the Renown panel. Pure decisions, no UI: the
    /// Unity layer drawing the bars and placing the gold glow, and the
    /// tests, all read the same words.
    /// </summary>
    public static class RenownText
    {
        /// <summary>"Maîtrise 25 (2,4 %)": Permille is thousandths, printed to the tenth.</summary>
        public static string Level(RenownEntry entry)
        {
            if (entry == null)
                return string.Empty;
            // Mastery is capped at 100 and Permille freezes at 0 there: The
            // wording says so instead of implying progress that cannot come.
            if (entry.Level >= 100)
                return "Maîtrise 100 (maximale)";
            // Clamped to 0 to 999 so the tenth-digit split stays one digit: 24 permille prints
            // "2,4 %", 999 prints "99,9 %".
            var permille = Math.Max(0, Math.Min(999, (int)entry.Permille));
            // A comma is built by hand as the French decimal separator, since the invariant
            // culture would print a dot.
            return "Maîtrise " + entry.Level.ToString(CultureInfo.InvariantCulture) + " (" + (permille / 10).ToString(CultureInfo.InvariantCulture) + "," + (permille % 10).ToString(CultureInfo.InvariantCulture) + " %)";
        }

        /// <summary>
        /// The line under the domain heading: the player's rank among those
        /// with a published score, and the state of the domain's Tenancy.
        /// Excluded domains say so instead of leaving the rank unexplained.
        /// </summary>
        public static string Ranking(RenownEntry entry, bool excluded, int tenantMinLevel)
        {
            if (entry == null)
                return string.Empty;
            if (excluded)
                return "Hors classement (commande de test utilisée)";
            // Ranked can trail Rank by the open snapshot cycle (the fresh
            // holder exists one cycle before the cached ranking sees them):
            // Rank wins and the pair is clamped, no contradictory line.
            var rank = entry.Rank > 0 ? "Rang " + entry.Rank.ToString(CultureInfo.InvariantCulture) + " sur " + Math.Max(entry.Rank, entry.Ranked).ToString(CultureInfo.InvariantCulture) : string.Empty;
            string tenancy;
            if (entry.IsTenant)
                tenancy = "Tu es Tenant : ton nom s'affiche pour tous";
            else if (!string.IsNullOrEmpty(entry.Tenant))
                tenancy = "Tenant : " + entry.Tenant + " (maîtrise " + entry.TenantLevel.ToString(CultureInfo.InvariantCulture) + ") · il te manque " + Points(entry.Gap) + " pour lui prendre";
            else
                tenancy = "Pas encore de Tenant (maîtrise " + tenantMinLevel.ToString(CultureInfo.InvariantCulture) + " et avoir joué dans les 24 h)";
            return rank.Length > 0 ? rank + " · " + tenancy : tenancy;
        }

        /// <summary>
        /// Narrow no-break spaces group thousands; 0 and 1 take the singular "point", as in French.
        /// </summary>
        public static string Points(long points) => points.ToString("#,0", CultureInfo.InvariantCulture).Replace(",", "\u202F") + (points > 1 ? " points" : " point");

        /// <summary>The Lueur marker's hover text: tier reached, or the first level that wears it.</summary>
        public static string Glow(int level)
        {
            var tier = RenownTiers.TierOf(level);
            return tier != 0
                ? "Lueur : palier " + tier.ToString(CultureInfo.InvariantCulture) + " sur " + RenownTiers.Levels.Length.ToString(CultureInfo.InvariantCulture)
                : "Lueur dès la maîtrise " + RenownTiers.Levels[0].ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// "Premier à la maîtrise 20 : Nom · 18/03/2026". The mark stays on
        /// the departed (a fact of history), the date is the player's
        /// own wall clock: this is a display fact, not a server decision.
        /// </summary>
        public static string First(RenownFirst first)
        {
            if (first == null)
                return string.Empty;
            // Negative timestamps are clamped to the epoch, and the date follows the device's
            // local time zone.
            var date = DateTimeOffset.FromUnixTimeSeconds(Math.Max(0, first.UnixSeconds)).ToLocalTime().ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
            return "Premier à la maîtrise " + first.Level.ToString(CultureInfo.InvariantCulture) + " : " + first.Label + " · " + date;
        }

        /// <summary>Section heading of a domain, for refusals and the panel alike.</summary>
        public static string Section(RenownDomainKind kind) => kind switch
        {
            RenownDomainKind.Bestiary => "Monstres",
            RenownDomainKind.Zone => "Lieux",
            _ => "Sorts"
        };
    }
}
