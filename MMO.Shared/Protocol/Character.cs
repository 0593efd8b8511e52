namespace MMO.Shared.Protocol
{
    using System;
    using MemoryPack;

    // Fiche de personnage, avis des joueurs, renommée.

    /// <summary>Opcode StatAllocate.</summary>
    [MemoryPackable]
    public sealed partial class StatAllocateRequest
    {
        public byte Stat { get; set; }
        public int Points { get; set; }
    }

    [MemoryPackable]
    public sealed partial class FeedbackRequest
    {
        public FeedbackKind Kind { get; set; }
        public string Text { get; set; } = string.Empty;
        /// <summary>Détails techniques du client, séparés du texte du joueur.</summary>
        public string ClientInfo { get; set; } = string.Empty;
    }

    [MemoryPackable]
    public sealed partial class RenownRequest
    {
    }

    /// <summary>Opcode RenownWear : porter le titre d'un domaine.</summary>
    [MemoryPackable]
    public sealed partial class RenownWearRequest
    {
        public string Domain { get; set; } = string.Empty;
    }

    [MemoryPackable]
    public sealed partial class CharacterSheet
    {
        public int Level { get; set; }
        public long Experience { get; set; }
        /// <summary>Expérience du début du niveau en cours, et celle du niveau suivant.</summary>
        public long ExperienceFloor { get; set; }
        public long ExperienceNext { get; set; }
        /// <summary>Points de caractéristique à répartir.</summary>
        public int CapitalPoints { get; set; }
        public int Vitality { get; set; }
        public int Strength { get; set; }
        public int Intelligence { get; set; }
        public int Chance { get; set; }
        public int Agility { get; set; }
        public int Wisdom { get; set; }
        /// <summary>
        /// Prix en points du prochain point de chaque caractéristique : Vitalité, Force,
        /// Intelligence, Agilité, Sagesse puis Chance.
        /// </summary>
        public int[] PointCosts { get; set; } = Array.Empty<int>();
        /// <summary>Total des caractéristiques apportées par l'équipement porté.</summary>
        public ItemStatValue[] GearBonuses { get; set; } = Array.Empty<ItemStatValue>();
        public ProfessionInfo[] Professions { get; set; } = Array.Empty<ProfessionInfo>();
        public SpellBookEntry[] Spells { get; set; } = Array.Empty<SpellBookEntry>();
        public AchievementInfo[] Achievements { get; set; } = Array.Empty<AchievementInfo>();
        public BestiaryEntry[] Bestiary { get; set; } = Array.Empty<BestiaryEntry>();
    }

    [MemoryPackable]
    public sealed partial class CharacterRejected
    {
        public CharacterRejectReason Reason { get; set; }
    }

    [MemoryPackable]
    public sealed partial class FeedbackResult
    {
        public bool Accepted { get; set; }
        public FeedbackRejectReason Reason { get; set; }
        /// <summary>Attente avant un nouvel envoi, pour Throttled.</summary>
        public int RetryAfterSeconds { get; set; }
    }

    [MemoryPackable]
    public sealed partial class RenownSheet
    {
        public RenownEntry[] Entries { get; set; } = Array.Empty<RenownEntry>();
        /// <summary>Les premiers à chaque palier, tous domaines confondus.</summary>
        public RenownFirst[] Firsts { get; set; } = Array.Empty<RenownFirst>();
        /// <summary>Domaine dont le joueur arbore la lueur ; vide s'il n'en porte pas.</summary>
        public string Worn { get; set; } = string.Empty;
        /// <summary>Texte du serveur à afficher ; vide sinon.</summary>
        public string Info { get; set; } = string.Empty;
        /// <summary>Personnage écarté des classements.</summary>
        public bool Excluded { get; set; }
        /// <summary>Maîtrise à partir de laquelle on peut devenir Tenant.</summary>
        public int TenantMinLevel { get; set; }
    }

    [MemoryPackable]
    public sealed partial class RenownBanner
    {
        public RenownBannerKind Kind { get; set; }
        /// <summary>Surtitre du bandeau.</summary>
        public string Heading { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public string Text { get; set; } = string.Empty;
    }

    /// <summary>Un métier : Experience acquise, Next celle du niveau suivant (0 ou moins au niveau maximal).</summary>
    [MemoryPackable]
    public sealed partial class ProfessionInfo
    {
        public string Key { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public int Level { get; set; }
        public long Experience { get; set; }
        public long Next { get; set; }
    }

    /// <summary>
    /// Un sort du grimoire. Rank sur RankCount (0 : pas encore appris) ; NextRankLevel, le niveau
    /// du rang suivant. Une maîtrise (Mastery) progresse en lancers : MasteryPoints, entre
    /// MasteryLevelFloor et MasteryNextLevelAt (0 ou moins au niveau maximal).
    /// </summary>
    [MemoryPackable]
    public sealed partial class SpellBookEntry
    {
        public int SpellId { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Element { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string Flavor { get; set; } = string.Empty;
        public bool Known { get; set; }
        public int UnlockLevel { get; set; }
        public int ApCost { get; set; }
        public int MinRange { get; set; }
        public int MaxRange { get; set; }
        public int Cooldown { get; set; }
        public int Rank { get; set; }
        public int RankCount { get; set; }
        public int NextRankLevel { get; set; }
        public string[] EffectLines { get; set; } = Array.Empty<string>();
        /// <summary>Effets au niveau (de rang ou de maîtrise) suivant.</summary>
        public string[] NextEffectLines { get; set; } = Array.Empty<string>();
        public bool Mastery { get; set; }
        public int MasteryLevel { get; set; }
        public long MasteryPoints { get; set; }
        public long MasteryLevelFloor { get; set; }
        public long MasteryNextLevelAt { get; set; }
        public SpellVariantTierInfo[] Variants { get; set; } = Array.Empty<SpellVariantTierInfo>();
    }

    /// <summary>Variantes d'un rang du sort, atteint au niveau Level ; Chosen : option prise, à partir de 1 (0 : aucune).</summary>
    [MemoryPackable]
    public sealed partial class SpellVariantTierInfo
    {
        public int Rank { get; set; }
        public int Level { get; set; }
        public bool Reached { get; set; }
        public byte Chosen { get; set; }
        public SpellVariantOptionInfo[] Options { get; set; } = Array.Empty<SpellVariantOptionInfo>();
    }

    [MemoryPackable]
    public sealed partial class SpellVariantOptionInfo
    {
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        /// <summary>Effets de l'option, ligne par ligne.</summary>
        public string[] Lines { get; set; } = Array.Empty<string>();
    }

    /// <summary>Haut fait ou indice (Category) ; Progress sur Target tant qu'il n'est pas débloqué.</summary>
    [MemoryPackable]
    public sealed partial class AchievementInfo
    {
        public AchievementCategory Category { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        /// <summary>Titre gagné ; vide s'il n'y en a pas.</summary>
        public string Title { get; set; } = string.Empty;
        public bool Unlocked { get; set; }
        public int Progress { get; set; }
        public int Target { get; set; }
    }

    /// <summary>Fiche de bestiaire ; NextTier : victoires du palier suivant (0 : complet).</summary>
    [MemoryPackable]
    public sealed partial class BestiaryEntry
    {
        public string Name { get; set; } = string.Empty;
        public string Album { get; set; } = string.Empty;
        public bool Boss { get; set; }
        public int MinLevel { get; set; }
        public int MaxLevel { get; set; }
        public int Kills { get; set; }
        public int NextTier { get; set; }
    }

    /// <summary>
    /// Une maîtrise de renommée : Level de 1 à 100, Permille la progression vers le suivant. Rank
    /// sur Ranked au classement (0 : non classé). Tenant : le meilleur joueur actif du domaine,
    /// TenantLevel sa maîtrise, Gap les points qui manquent au joueur pour le dépasser.
    /// </summary>
    [MemoryPackable]
    public sealed partial class RenownEntry
    {
        /// <summary>Clé du domaine, celle de RenownWearRequest.</summary>
        public string Domain { get; set; } = string.Empty;
        public string Label { get; set; } = string.Empty;
        public RenownDomainKind Kind { get; set; }
        public string Element { get; set; } = string.Empty;
        public int Level { get; set; }
        public short Permille { get; set; }
        public int Rank { get; set; }
        public int Ranked { get; set; }
        public bool IsTenant { get; set; }
        public string Tenant { get; set; } = string.Empty;
        public int TenantLevel { get; set; }
        public long Gap { get; set; }
    }

    /// <summary>Le premier joueur (Name) à la maîtrise Level du domaine Label, gravé à UnixSeconds.</summary>
    [MemoryPackable]
    public sealed partial class RenownFirst
    {
        public string Label { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public int Level { get; set; }
        public long UnixSeconds { get; set; }
    }

    /// <summary>Paliers de la lueur de renommée : la maîtrise qui ouvre chacun, du premier au dernier.</summary>
    public static class RenownTiers
    {
        static readonly int[] LevelTable = { 20, 40, 60, 80, 100 };

        /// <summary>Maîtrise requise par palier ; le palier n est ouvert par Levels[n - 1].</summary>
        public static int[] Levels => (int[])LevelTable.Clone();

        /// <summary>Palier atteint à cette maîtrise : 0 sous Levels[0], puis 1 à Levels.Length.</summary>
        public static int TierOf(int level)
        {
            int tier = 0;
            while (tier < LevelTable.Length && level >= LevelTable[tier])
            {
                tier++;
            }
            return tier;
        }
    }
}
