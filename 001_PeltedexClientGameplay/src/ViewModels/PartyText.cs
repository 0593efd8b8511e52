using System.Globalization;
using MMO.Shared.Protocol;

namespace Peltedex.Client.Gameplay.ViewModels
{
    /// <summary>
    /// wording du groupe (pur texte) : une ligne par membre, ★ pour le chef,
    /// ⚔ pour un membre déjà en combat.
    /// </summary>
    public static class PartyText
    {
        /// <summary>
        /// Builds one line per member, e.g. a leader at level 12 with 40 of 55 HP in a fight reads
        /// "★ Name niv. 12 · 40/55 PV ⚔".
        /// </summary>
        public static string Member(PartyMemberInfo member)
        {
            var leader = member.IsLeader ? "★ " : string.Empty;
            var fight = member.InFight ? " ⚔" : string.Empty;
            return leader + member.Name + " niv. " + member.Level.ToString(CultureInfo.InvariantCulture) + " · "
                   + member.Hp.ToString(CultureInfo.InvariantCulture) + "/" + member.MaxHp.ToString(CultureInfo.InvariantCulture) + " PV" + fight;
        }
    }
}
