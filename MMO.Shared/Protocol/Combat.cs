namespace MMO.Shared.Protocol
{
    using System;
    using MemoryPack;
    using MMO.Shared.World;

    // Combat au tour par tour.

    [MemoryPackable]
    public sealed partial class FightPlaceRequest
    {
        public uint Sequence { get; set; }
        public int TargetX { get; set; }
        public int TargetY { get; set; }
    }

    [MemoryPackable]
    public sealed partial class FightReadyRequest
    {
        public uint Sequence { get; set; }
    }

    [MemoryPackable]
    public sealed partial class FightMoveRequest
    {
        public uint Sequence { get; set; }
        public int TargetX { get; set; }
        public int TargetY { get; set; }
    }

    [MemoryPackable]
    public sealed partial class FightCastRequest
    {
        public uint Sequence { get; set; }
        public int SpellId { get; set; }
        public int TargetX { get; set; }
        public int TargetY { get; set; }
    }

    [MemoryPackable]
    public sealed partial class FightEndTurnRequest
    {
        public uint Sequence { get; set; }
    }

    [MemoryPackable]
    public sealed partial class FightForfeitRequest
    {
        public uint Sequence { get; set; }
    }

    /// <summary>
    /// Un combattant tel qu'il entre en jeu. Team 0 est le camp du joueur. ActionPoints et
    /// MovementPoints sont ses PA et PM de tour ; CellX/CellY, Hp et MaxHp son état de départ.
    /// </summary>
    [MemoryPackable]
    public sealed partial class FightFighterInfo
    {
        public int FighterId { get; set; }
        public string Name { get; set; } = string.Empty;
        /// <summary>Classe d'un personnage, modèle d'un monstre.</summary>
        public string Key { get; set; } = string.Empty;
        /// <summary>Archétype d'un monstre (MonsterArchetypes) ; vide pour un personnage.</summary>
        public string Archetype { get; set; } = string.Empty;
        public int Team { get; set; }
        /// <summary>Entité du monde d'un personnage ; 0 pour un monstre ou une invocation.</summary>
        public long EntityId { get; set; }
        public bool IsBoss { get; set; }
        public bool IsSummon { get; set; }
        /// <summary>Taille en centièmes : 150 pour 1,5 fois la taille normale.</summary>
        public int SizeHundredths { get; set; }
        public FightMechanicInfo[] Mechanics { get; set; } = Array.Empty<FightMechanicInfo>();
        public int ActionPoints { get; set; }
        public int MovementPoints { get; set; }
        public int CellX { get; set; }
        public int CellY { get; set; }
        public int Hp { get; set; }
        public int MaxHp { get; set; }
    }

    /// <summary>Mécanique propre à un monstre, présentée à l'entrée en combat.</summary>
    [MemoryPackable]
    public sealed partial class FightMechanicInfo
    {
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
    }

    /// <summary>Un sort du joueur pour ce combat. Cooldown et MaxPerTurn : 0 ou moins, sans limite.</summary>
    [MemoryPackable]
    public sealed partial class FightSpellInfo
    {
        public int SpellId { get; set; }
        public string Name { get; set; } = string.Empty;
        /// <summary>Clé d'élément (« feu », « eau »…).</summary>
        public string Element { get; set; } = string.Empty;
        public int Rank { get; set; }
        public int ApCost { get; set; }
        public int MinRange { get; set; }
        public int MaxRange { get; set; }
        /// <summary>La cible doit être sur la même ligne ou colonne que le lanceur.</summary>
        public bool InLine { get; set; }
        /// <summary>La cible doit être en ligne de vue.</summary>
        public bool LineOfSight { get; set; }
        public FightTargetKind Target { get; set; }
        public FightAreaShape AreaShape { get; set; }
        public int AreaSize { get; set; }
        /// <summary>Tours d'attente après un lancer.</summary>
        public int Cooldown { get; set; }
        public int MaxPerTurn { get; set; }
        public int MaxPerTargetPerTurn { get; set; }
        public string Description { get; set; } = string.Empty;
        public string Flavor { get; set; } = string.Empty;
        public string[] EffectLines { get; set; } = Array.Empty<string>();
    }

    /// <summary>Défi optionnel d'un combat ; Failed passe à vrai dès qu'il est perdu.</summary>
    [MemoryPackable]
    public sealed partial class FightChallengeInfo
    {
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public int XpBonusPercent { get; set; }
        public bool Failed { get; set; }
    }

    [MemoryPackable]
    public sealed partial class FightChallengeResult
    {
        public string Name { get; set; } = string.Empty;
        public bool Success { get; set; }
        public int XpBonusPercent { get; set; }
    }

    /// <summary>Un fait du combat ; le sens des champs dépend de Kind (voir FightEventKind).</summary>
    [MemoryPackable]
    public sealed partial class FightEvent
    {
        public FightEventKind Kind { get; set; }
        public int ActorId { get; set; }
        public int TargetId { get; set; }
        public int SpellId { get; set; }
        public int CellX { get; set; }
        public int CellY { get; set; }
        public int Value { get; set; }
        public int Value2 { get; set; }
        public int Value3 { get; set; }
        public GridPoint[] Cells { get; set; } = Array.Empty<GridPoint>();
        /// <summary>Le combattant invoqué (Summoned) ; null sinon.</summary>
        public FightFighterInfo Fighter { get; set; }
        public FightEventFlags Flags { get; set; }
    }

    /// <summary>
    /// Ouverture d'un combat, en phase de placement. PlacementCells sont les cases de départ
    /// offertes au camp du joueur ; TurnOrder l'ordre de jeu des combattants.
    /// </summary>
    [MemoryPackable]
    public sealed partial class FightStarted
    {
        public int FightId { get; set; }
        public int YourFighterId { get; set; }
        public FightFighterInfo[] Fighters { get; set; } = Array.Empty<FightFighterInfo>();
        public FightChallengeInfo[] Challenges { get; set; } = Array.Empty<FightChallengeInfo>();
        public FightSpellInfo[] Spells { get; set; } = Array.Empty<FightSpellInfo>();
        public GridPoint[] PlacementCells { get; set; } = Array.Empty<GridPoint>();
        public int[] TurnOrder { get; set; } = Array.Empty<int>();
        /// <summary>Fin du placement, en heure serveur (ms).</summary>
        public long PlacementEndsAtMs { get; set; }
        public int TurnSeconds { get; set; }
        /// <summary>Secondes restantes sous lesquelles le chrono du tour passe en alerte ; 0 : jamais.</summary>
        public int TurnWarningSeconds { get; set; }
    }

    /// <summary>Un lot de faits, dans l'ordre où ils se sont produits.</summary>
    [MemoryPackable]
    public sealed partial class FightEvents
    {
        public int FightId { get; set; }
        public FightEvent[] Events { get; set; } = Array.Empty<FightEvent>();
        /// <summary>Fin du tour en cours après ce lot, en heure serveur (ms) ; 0 hors des tours.</summary>
        public long TurnEndsAtMs { get; set; }
    }

    [MemoryPackable]
    public sealed partial class FightRejected
    {
        public FightRejectReason Reason { get; set; }
    }

    /// <summary>
    /// Fin du combat pour le joueur. Experience est son total après le combat, ExperienceGained ce
    /// qu'il vient d'y gagner (BonusExperience compris). RespawnMapId : carte de retour après une
    /// défaite ; vide si le joueur n'est qu'à terre pendant que son groupe continue.
    /// </summary>
    [MemoryPackable]
    public sealed partial class FightEnded
    {
        public bool Victory { get; set; }
        public long Experience { get; set; }
        public long ExperienceGained { get; set; }
        public long BonusExperience { get; set; }
        public int LootBonusPercent { get; set; }
        public FightChallengeResult[] Challenges { get; set; } = Array.Empty<FightChallengeResult>();
        public int Hp { get; set; }
        public int MaxHp { get; set; }
        public int Level { get; set; }
        public bool LeveledUp { get; set; }
        public string RespawnMapId { get; set; } = string.Empty;
    }

    [MemoryPackable]
    public sealed partial class EntityVitals
    {
        public int Hp { get; set; }
        public int MaxHp { get; set; }
        public int Level { get; set; }
        public long Experience { get; set; }
    }
}
