namespace MMO.Shared.Combat
{
    public enum FightPhase : byte
    {
        /// <summary>Chacun choisit sa case de départ, puis se déclare prêt.</summary>
        Placement = 0,
        /// <summary>Les tours s'enchaînent.</summary>
        Fighting = 1,
    }

    /// <summary>Famille d'un sceau gravé au sol (Value3 d'un GlyphCast).</summary>
    public enum FightGlyphStyle : byte
    {
        Damage = 0,
        Control = 1,
        Support = 2,
        Trap = 3,
    }
}
