using System.Globalization;

namespace Peltedex.Client.Gameplay.ViewModels
{
    /// <summary>
    /// Player-facing wording of a dungeon's elite companion. The numbers mirror the server
    /// constants — an elite hits 30 % harder, the leader's aura asks 5 fire points per level.
    /// </summary>
    public static class EliteText
    {
        /// <summary>Fire damage added per point of the aura, taken by the resistances.</summary>
        public const int HeatDamagePerLevel = 5;

        /// <summary>Readable name of an affix (empty when unknown).</summary>
        public static string AffixName(string affix)
        {
            switch (affix)
            {
                case "enflamme": return "Enflammé";
                case "cuirasse": return "Cuirassé";
                case "regenerant": return "Régénérant";
                case "epineux": return "Épineux";
                default: return string.Empty;
            }
        }

        /// <summary>Short reminder of what the affix does.</summary>
        public static string AffixEffect(string affix)
        {
            switch (affix)
            {
                case "enflamme": return "frappe 30 % plus fort";
                case "cuirasse": return "se couvre d'un bouclier de 70 points tous les 3 tours";
                case "regenerant": return "récupère environ 50 PV tous les 2 tours";
                case "epineux": return "renvoie 25 % des dégâts qu'il subit, un tour sur deux";
                default: return string.Empty;
            }
        }

        /// <summary>
        /// Line shown on the monsters list and in the elite's tooltip: the affix and the
        /// bonuses it grants. Empty for an ordinary monster.
        /// </summary>
        public static string EliteLine(string affix)
        {
            var name = AffixName(affix);
            // An unknown affix has an empty name, which signals an ordinary monster and gives an
            // empty line.
            return name.Length == 0 ? string.Empty : "Élite " + name + " (le meneur " + AffixEffect(affix) + ") : +25 % de PV, +50 % d'XP";
        }

        /// <summary>Description of the leader fight's rising heat ("Chaleur 3 : …"), empty for 0.</summary>
        public static string HeatLine(int heat)
        {
            if (heat <= 0) return string.Empty;
            // Linear scaling: heat 3 gives 5 × 3 = 15 fire damage per turn, before resistance.
            var damage = HeatDamagePerLevel * heat;
            return "Chaleur " + heat.ToString(CultureInfo.InvariantCulture) + " : " + damage.ToString(CultureInfo.InvariantCulture)
                   + " dégâts de Feu au début de chaque tour (réduits par ta résistance au Feu)";
        }
    }
}
