namespace MMO.Shared.Combat
{
    using System.Collections.Generic;
    using MMO.Shared.World;

    /// <summary>Un sceau gravé au sol, de GlyphCast à GlyphExpired.</summary>
    public sealed class GlyphView
    {
        internal GlyphView(int id, int ownerId, FightGlyphStyle style, IReadOnlyList<GridPoint> cells)
        {
            Id = id;
            OwnerId = ownerId;
            Style = style;
            Cells = cells;
        }

        public int Id { get; }

        /// <summary>Le combattant qui l'a gravé.</summary>
        public int OwnerId { get; }

        public FightGlyphStyle Style { get; }

        public IReadOnlyList<GridPoint> Cells { get; }
    }
}
