namespace Peltedex.Client.Gameplay
{
    /// <summary>
    /// Classe d'une ligne du journal de combat — pilote la couleur. Dérivée ICI, en un seul point de
    /// vérité, depuis le texte français final construit côté serveur. Comparaisons ordinales :
    /// déterministe d'un poste à l'autre, sans choix de locale caché.
    /// </summary>
    public static class CombatLogKind
    {
        public const string Damage = "dmg";
        public const string Heal = "heal";
        public const string Death = "death";
        public const string Action = "action";
        public const string Good = "good";
        public const string Bad = "bad";
        public const string Hint = "hint";
        public const string Info = "info";

        /// <summary>Classe de la ligne, dictionnaire précis ordonné du plus grave au plus décoratif.</summary>
        public static string Of(string line)
        {
            // Null or empty lines fall back to the neutral info colour rather than throwing.
            if (string.IsNullOrEmpty(line)) return Info;

            // Order matters: a line that both reports damage and a defeat is classed as death, so
            // the gravest category wins.
            if (line.IndexOf("est vaincu", System.StringComparison.Ordinal) >= 0) return Death;
            // Both fragments must be present, so a line mentioning " perd " without " PV" falls
            // through to the later checks.
            if (line.IndexOf(" perd ", System.StringComparison.Ordinal) >= 0
                && line.IndexOf(" PV", System.StringComparison.Ordinal) >= 0) return Damage;
            if (line.IndexOf("récupère", System.StringComparison.Ordinal) >= 0
                && line.IndexOf(" PV", System.StringComparison.Ordinal) >= 0) return Heal;

            if (line.StartsWith("Défi réussi", System.StringComparison.Ordinal)) return Good;
            if (line.StartsWith("Défi perdu", System.StringComparison.Ordinal)) return Bad;

            // Action lines are only checked after damage and heal, so a cast that also reports
            // lost points is coloured as damage.
            if (line.StartsWith("Tu lances", System.StringComparison.Ordinal)
                || line.EndsWith(" attaque.", System.StringComparison.Ordinal)
                || line.IndexOf(" invoque ", System.StringComparison.Ordinal) >= 0) return Action;

            // Hint prefixes are tested last among the specific rules; anything unmatched is info.
            if (line.StartsWith("Rappel", System.StringComparison.Ordinal)
                || line.StartsWith("Sort :", System.StringComparison.Ordinal)
                || line.StartsWith("Combat engagé", System.StringComparison.Ordinal)) return Hint;

            return Info;
        }
    }
}
