namespace MMO.Shared.Protocol
{
    using System;
    using MemoryPack;
    using MMO.Shared.World;

    // Monde et déplacement.

    [MemoryPackable]
    public sealed partial class EntityInfo
    {
        public long EntityId { get; set; }
        public string Name { get; set; } = string.Empty;
        public EntityKind Kind { get; set; }
        public string ClassId { get; set; } = string.Empty;
        public int Level { get; set; }
        public int CurrentHp { get; set; }
        public string MapId { get; set; } = string.Empty;
        public int CellX { get; set; }
        public int CellY { get; set; }
        /// <summary>Orientation, une des Directions.</summary>
        public int Facing { get; set; }
        public AppearanceInfo Appearance { get; set; }
        /// <summary>Modèle de la monture chevauchée ; vide à pied.</summary>
        public string Mount { get; set; } = string.Empty;
        /// <summary>Article cosmétique porté (son aura) ; vide sans rien.</summary>
        public string Cosmetic { get; set; } = string.Empty;
        /// <summary>Compagnon équipé ; vide sans rien.</summary>
        public string Pet { get; set; } = string.Empty;
        /// <summary>Palier de la lueur de renommée arborée, 0 (aucune) à 5.</summary>
        public byte RenownTier { get; set; }
        public string RenownElement { get; set; } = string.Empty;
        /// <summary>Nom de la guilde ; vide hors guilde.</summary>
        public string Guild { get; set; } = string.Empty;
        public byte GuildEmblem { get; set; }
        public byte GuildColor { get; set; }
        public string Badge { get; set; } = string.Empty;
        /// <summary>Domaine de renommée dont l'entité est Tenant ; vide sinon.</summary>
        public string TenantOf { get; set; } = string.Empty;
        /// <summary>Nombre de domaines tenus.</summary>
        public int TenantCount { get; set; }
    }

    /// <summary>Apparence choisie à la création : chaque champ est un indice de palette ou de modèle.</summary>
    [MemoryPackable]
    public partial struct AppearanceInfo
    {
        public byte Face { get; set; }
        public byte Hair { get; set; }
        public byte SkinTone { get; set; }
        public byte HairColor { get; set; }
        public byte OutfitColor { get; set; }
    }

    [MemoryPackable]
    public sealed partial class MonsterGroupInfo
    {
        public string GroupId { get; set; } = string.Empty;
        public string MapId { get; set; } = string.Empty;
        public int CellX { get; set; }
        public int CellY { get; set; }
        /// <summary>Le groupe est déjà en combat : il ne s'engage plus.</summary>
        public bool InFight { get; set; }
        /// <summary>Affixe d'élite ; vide pour un groupe ordinaire.</summary>
        public string Affix { get; set; } = string.Empty;
        public int Heat { get; set; }
        public MonsterMemberInfo[] Members { get; set; } = Array.Empty<MonsterMemberInfo>();
    }

    [MemoryPackable]
    public sealed partial class MonsterMemberInfo
    {
        public string Name { get; set; } = string.Empty;
        /// <summary>Clé du modèle du monstre.</summary>
        public string Key { get; set; } = string.Empty;
        public int Level { get; set; }
        public bool IsBoss { get; set; }
        /// <summary>Taille en centièmes : 150 pour 1,5 fois la taille normale.</summary>
        public int SizeHundredths { get; set; }
    }

    /// <summary>Une carte : ses cases (un CellType par octet, ligne par ligne) et ses sorties.</summary>
    [MemoryPackable]
    public sealed partial class MapLayout
    {
        public string MapId { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public int Width { get; set; }
        public int Height { get; set; }
        public byte[] Cells { get; set; } = Array.Empty<byte>();
        /// <summary>Empreinte des cases, MapGrid.ComputeHash.</summary>
        public uint Hash { get; set; }
        public MapExitInfo[] Exits { get; set; } = Array.Empty<MapExitInfo>();
    }

    [MemoryPackable]
    public sealed partial class MapExitInfo
    {
        public int CellX { get; set; }
        public int CellY { get; set; }
        public string TargetMapId { get; set; } = string.Empty;
    }

    [MemoryPackable]
    public sealed partial class NpcInfo
    {
        public string NpcId { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        /// <summary>Titre affiché au-dessus du nom (« Forgeronne »).</summary>
        public string Title { get; set; } = string.Empty;
        public string MapId { get; set; } = string.Empty;
        public int CellX { get; set; }
        public int CellY { get; set; }
        public int Facing { get; set; }
        public NpcIcon Icon { get; set; }
    }

    /// <summary>Point de récolte.</summary>
    [MemoryPackable]
    public sealed partial class ResourceNodeInfo
    {
        public int NodeId { get; set; }
        public string Name { get; set; } = string.Empty;
        /// <summary>Clé de la ressource (modèle « res_ » + clé).</summary>
        public string Resource { get; set; } = string.Empty;
        /// <summary>Clé du métier qui récolte ce point.</summary>
        public string Profession { get; set; } = string.Empty;
        public int RequiredLevel { get; set; }
        public int CellX { get; set; }
        public int CellY { get; set; }
        /// <summary>Secondes avant la repousse ; 0 : récoltable.</summary>
        public int ReadyInSeconds { get; set; }
    }

    [MemoryPackable]
    public sealed partial class MoveRequest
    {
        public int TargetX { get; set; }
        public int TargetY { get; set; }
        /// <summary>Jamais 0 côté client ; renvoyé dans EntityPathStarted ou MoveRejected.</summary>
        public uint Sequence { get; set; }
    }

    [MemoryPackable]
    public sealed partial class EntitySpawned
    {
        public EntityInfo Entity { get; set; }
    }

    [MemoryPackable]
    public sealed partial class EntityDespawned
    {
        public long EntityId { get; set; }
    }

    /// <summary>Arrivée sur une autre carte : même contenu que WorldEntered, sans l'horloge.</summary>
    [MemoryPackable]
    public sealed partial class MapChanged
    {
        public MapLayout Map { get; set; }
        public EntityInfo Self { get; set; }
        public EntityInfo[] Others { get; set; } = Array.Empty<EntityInfo>();
        /// <summary>Chemins en cours sur la carte, dont celui du joueur s'il marche.</summary>
        public EntityPathStarted[] Paths { get; set; } = Array.Empty<EntityPathStarted>();
        public NpcInfo[] Npcs { get; set; } = Array.Empty<NpcInfo>();
        public MonsterGroupInfo[] Groups { get; set; } = Array.Empty<MonsterGroupInfo>();
        public ResourceNodeInfo[] Nodes { get; set; } = Array.Empty<ResourceNodeInfo>();
    }

    /// <summary>
    /// Une entité part sur un chemin : Steps sont les cases après Start, la dernière est l'arrivée,
    /// au rythme de MovementRules (StartTimeMs en heure serveur, Speed le facteur de vitesse).
    /// </summary>
    [MemoryPackable]
    public sealed partial class EntityPathStarted
    {
        public long EntityId { get; set; }
        public string MapId { get; set; } = string.Empty;
        public GridPoint Start { get; set; }
        public GridPoint[] Steps { get; set; } = Array.Empty<GridPoint>();
        public long StartTimeMs { get; set; }
        public int Speed { get; set; }
        /// <summary>Séquence de la MoveRequest qui a lancé ce chemin ; 0 pour un chemin qui ne répond à aucune.</summary>
        public uint Sequence { get; set; }
    }

    [MemoryPackable]
    public sealed partial class MoveRejected
    {
        public MoveRejectReason Reason { get; set; }
        /// <summary>Séquence de la MoveRequest refusée.</summary>
        public uint Sequence { get; set; }
        /// <summary>Case où le serveur tient l'entité.</summary>
        public int CellX { get; set; }
        public int CellY { get; set; }
    }

    [MemoryPackable]
    public sealed partial class MonsterGroupChanged
    {
        public MonsterGroupInfo Group { get; set; }
    }

    [MemoryPackable]
    public sealed partial class MonsterGroupRemoved
    {
        public string GroupId { get; set; } = string.Empty;
    }
}
