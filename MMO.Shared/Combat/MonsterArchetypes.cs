namespace MMO.Shared.Combat
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Les archétypes de monstres (FightFighterInfo.Archetype) : chacun suit les mêmes règles de
    /// combat partout, ce qui se résume en un nom et un conseil au joueur.
    /// </summary>
    public static class MonsterArchetypes
    {
        static readonly Dictionary<string, (string Name, string Hint)> Table =
            new Dictionary<string, (string Name, string Hint)>(StringComparer.OrdinalIgnoreCase)
            {
                ["brute"] = ("Brute", "frappe fort au corps à corps : garde tes distances."),
                ["tireur"] = ("Tireur", "attaque de loin : coupe-lui la ligne de vue ou colle-le."),
                ["soigneur"] = ("Soigneur", "soigne ses alliés : abats-le en premier."),
                ["invocateur"] = ("Invocateur", "appelle des renforts à chaque tour : ne fais pas traîner le combat."),
                ["gardien"] = ("Gardien", "encaisse et protège ses alliés : contourne-le."),
            };

        /// <summary>Nom de l'archétype ; vide pour une clé inconnue, vide ou null.</summary>
        public static string Name(string archetype) =>
            archetype != null && Table.TryGetValue(archetype, out var entry) ? entry.Name : string.Empty;

        /// <summary>Conseil de combat contre l'archétype ; vide pour une clé inconnue, vide ou null.</summary>
        public static string Hint(string archetype) =>
            archetype != null && Table.TryGetValue(archetype, out var entry) ? entry.Hint : string.Empty;
    }
}
