namespace MMO.Shared.Combat
{
    using MMO.Shared.Protocol;
    using MMO.Shared.World;

    /// <summary>
    /// Un combattant tel que le suit FightView : son état courant, tenu à jour par les événements.
    /// Team 0 est le camp du joueur.
    /// </summary>
    public sealed class FighterView
    {
        public FighterView(FightFighterInfo info)
        {
            if (info is null)
            {
                throw new System.ArgumentNullException(nameof(info));
            }
            Reset(info);
            Alive = true;
        }

        public int Id { get; private set; }

        public string Name { get; private set; }

        public int Team { get; private set; }

        /// <summary>Ce que le serveur a dit du combattant à son entrée.</summary>
        public FightFighterInfo Info { get; private set; }

        public bool Alive { get; internal set; }

        public GridPoint Cell { get; internal set; }

        public int Hp { get; internal set; }

        public int MaxHp { get; internal set; }

        /// <summary>Points de bouclier, absorbés avant les PV.</summary>
        public int Shield { get; internal set; }

        public int ActionPoints { get; internal set; }

        public int MovementPoints { get; internal set; }

        /// <summary>Placement : le combattant s'est déclaré prêt.</summary>
        public bool Ready { get; internal set; }

        internal void Reset(FightFighterInfo info)
        {
            Info = info;
            Id = info.FighterId;
            Name = info.Name ?? string.Empty;
            Team = info.Team;
            Cell = new GridPoint(info.CellX, info.CellY);
            Hp = info.Hp;
            MaxHp = info.MaxHp;
            ActionPoints = info.ActionPoints;
            MovementPoints = info.MovementPoints;
        }
    }
}
