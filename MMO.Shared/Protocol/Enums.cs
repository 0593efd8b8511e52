namespace MMO.Shared.Protocol
{
    /// <summary>Motif d'un HandshakeRejected. None : pas de refus.</summary>
    public enum HandshakeRejectReason : byte
    {
        None = 0,
        ProtocolMismatch = 1,
        InvalidTicket = 2,
        ExpiredTicket = 3,
        ReplayedTicket = 4,
        WrongZone = 5,
        AccountAlreadyConnected = 6,
        AuthenticationTimeout = 7,
        CharacterMissing = 8,
        AppSkewTooOld = 9,
    }

    public enum MoveRejectReason : byte
    {
        None = 0,
        Blocked = 1,
        NoPath = 2,
        OutOfRange = 3,
        NotAlive = 4,
    }

    public enum DialogueRejectReason : byte
    {
        None = 0,
        OutOfRange = 1,
        InCombat = 2,
        NothingToSay = 3,
        TargetMissing = 4,
        NotOnNpc = 5,
    }

    /// <summary>Action de combat côté client ; chaque valeur part sous son propre opcode.</summary>
    public enum FightRequestKind : byte
    {
        Placement = 0,
        Ready = 1,
        Move = 2,
        Cast = 3,
        EndTurn = 4,
        Forfeit = 5,
    }

    public enum ItemContainerKind : byte
    {
        Bag = 0,
        Equipment = 1,
    }

    /// <summary>Canal de chat. Say : la carte autour de soi ; Whisper : message privé.</summary>
    public enum ChatChannel : byte
    {
        Say = 0,
        Zone = 1,
        Party = 2,
        Guild = 3,
        Whisper = 4,
        System = 5,
    }

    public enum FeedbackKind : byte
    {
        Bug = 0,
        Idea = 1,
    }

    public enum FriendRequestKind : byte
    {
        List = 0,
        Add = 1,
        Remove = 2,
    }

    public enum SpiralRequestKind : byte
    {
        Refresh = 0,
        Reroll = 1,
        GoToParvis = 2,
        Enter = 3,
        Leave = 4,
        Pick = 5,
    }

    public enum TradeRequestKind : byte
    {
        Invite = 0,
        Answer = 1,
        AddItem = 2,
        SetFlouz = 3,
        Ready = 4,
        Cancel = 5,
    }

    public enum GuildRequestKind : byte
    {
        Info = 0,
        Found = 1,
        Invite = 2,
        InviteAnswer = 3,
        Motd = 4,
        PromoteOfficer = 5,
        DemoteMember = 6,
        PromoteLeader = 7,
        Kick = 8,
        Leave = 9,
        Disband = 10,
    }

    // ---- Monde.

    public enum EntityKind : byte
    {
        Player = 0,
    }

    /// <summary>Pictogramme d'un PNJ sur les cartes. Plain : un simple point.</summary>
    public enum NpcIcon : byte
    {
        Plain = 0,
        Exclamation = 1,
        Exchange = 2,
        Mailbox = 3,
        Forge = 4,
        Gathering = 5,
        Social = 6,
        Merchant = 7,
    }

    /// <summary>Marque de quête au-dessus d'un PNJ : Ready « ! », Busy « ? » en attente.</summary>
    public enum NpcMarker : byte
    {
        None = 0,
        Ready = 1,
        Busy = 2,
    }

    public enum GatherRejectReason : byte
    {
        None = 0,
        NotAResource = 1,
        NotThere = 2,
        TooFar = 3,
        InFight = 4,
        LevelTooLow = 5,
        NotRespawned = 6,
        BagFull = 7,
        Throttled = 8,
        InAction = 9,
    }

    // ---- Combat.

    /// <summary>
    /// Ce que décrit un FightEvent. ActorId agit, TargetId subit ; sauf mention, CellX/CellY est la
    /// case visée ou atteinte.
    /// </summary>
    public enum FightEventKind : byte
    {
        /// <summary>Fin du placement : les tours commencent.</summary>
        FightBegan = 0,
        /// <summary>Tour d'ActorId : Value PA, Value2 PM, Value3 numéro du tour.</summary>
        TurnStarted = 1,
        /// <summary>ActorId marche : Cells les cases traversées, la dernière est l'arrivée ; Value cases (PM dépensés).</summary>
        Moved = 2,
        /// <summary>ActorId lance SpellId sur CellX/CellY ; Value PA dépensés.</summary>
        SpellCast = 3,
        /// <summary>TargetId perd Value PV, Value2 absorbés par son bouclier ; Flags précise le coup.</summary>
        ElementalDamage = 4,
        /// <summary>TargetId récupère Value PV.</summary>
        Heal = 5,
        /// <summary>TargetId reçoit l'état (FightStatusKind)Value, de valeur Value2.</summary>
        StatusApplied = 6,
        /// <summary>TargetId est poussé jusqu'en CellX/CellY, Value cases.</summary>
        Pushed = 7,
        /// <summary>TargetId, taclé, n'a plus que Value PM.</summary>
        TacledMovement = 8,
        /// <summary>TargetId est vaincu.</summary>
        Died = 9,
        /// <summary>Les sorts de TargetId changent (changement de phase).</summary>
        SpellModified = 10,
        /// <summary>ActorId invoque Fighter, posé en CellX/CellY.</summary>
        Summoned = 11,
        /// <summary>Une bombe est posée en CellX/CellY ; elle explose dans Value tours.</summary>
        BombPlaced = 12,
        /// <summary>La bombe de CellX/CellY explose.</summary>
        BombExploded = 13,
        /// <summary>ActorId abandonne et quitte le combat.</summary>
        Forfeit = 14,
        /// <summary>
        /// ActorId grave le sceau Value sur Cells (CellX/CellY s'il n'y en a pas), pour Value2 tours,
        /// de style (FightGlyphStyle)Value3.
        /// </summary>
        GlyphCast = 15,
        /// <summary>Le sceau Value d'ActorId agit sur TargetId.</summary>
        GlyphTriggered = 16,
        /// <summary>Le sceau Value s'efface.</summary>
        GlyphExpired = 17,
        /// <summary>Le défi d'indice Value (ordre de FightStarted.Challenges) est perdu.</summary>
        ChallengeFailed = 18,
        /// <summary>La mécanique d'indice Value d'ActorId (FightFighterInfo.Mechanics) se déclenche.</summary>
        MechanicTriggered = 19,
        /// <summary>
        /// ActorId se retrouve en CellX/CellY ; si TargetId est un autre combattant, celui-ci prend
        /// l'ancienne case d'ActorId (échange de places), sinon c'est une téléportation.
        /// </summary>
        Pulled = 20,
        /// <summary>TargetId est replacé d'un coup en CellX/CellY.</summary>
        Swap = 21,
        /// <summary>L'état (FightStatusKind)(Value &amp; 255) de TargetId prend fin.</summary>
        StatusEnd = 22,
        /// <summary>Une zone d'effet apparaît autour de CellX/CellY.</summary>
        ZoneCreate = 23,
        /// <summary>Placement : ActorId choisit la case CellX/CellY.</summary>
        Placed = 24,
        /// <summary>Placement : ActorId est prêt (Value 1) ou ne l'est plus (Value 0).</summary>
        Ready = 25,
    }

    /// <summary>Précisions d'un coup, cumulables.</summary>
    [System.Flags]
    public enum FightEventFlags : byte
    {
        None = 0,
        Critical = 1,
        Invulnerable = 2,
        Evaded = 4,
        Reflected = 8,
        /// <summary>Dégât de brûlure (état posé plus tôt), pas un coup porté.</summary>
        Poison = 16,
        /// <summary>Dégât renvoyé par une réaction de la cible.</summary>
        Reaction = 32,
    }

    /// <summary>
    /// État posé sur un combattant : (FightStatusKind)Value d'un StatusApplied, d'intensité Value2.
    /// De AetheralVeil à SacredWard, tous les états sont des protections : l'ordre compte.
    /// </summary>
    public enum FightStatusKind : byte
    {
        /// <summary>Bouclier : absorbe Value2 dégâts.</summary>
        Shield = 0,
        /// <summary>Dégâts reçus réduits de Value2 %.</summary>
        DamageTaken = 1,
        CriticalBonus = 2,
        Taunt = 3,
        Invulnerable = 4,
        Reflect = 5,
        DamageDealt = 6,
        SpellShield = 7,
        WeaponShield = 8,
        AetheralWard = 9,
        Immunity = 10,
        Barrier = 11,
        AetheralVeil = 12,
        ProtectionNeutral = 13,
        ProtectionEarth = 14,
        ProtectionFire = 15,
        ProtectionWater = 16,
        ProtectionAir = 17,
        SacredWard = 18,
    }

    public enum FightTargetKind : byte
    {
        /// <summary>Une case praticable, occupée ou non.</summary>
        Cell = 0,
        /// <summary>Le lanceur lui-même : pas de ciblage.</summary>
        Self = 1,
        Enemy = 2,
        Ally = 3,
    }

    /// <summary>Forme de la zone d'un sort autour de la case visée ; Single : la case seule.</summary>
    public enum FightAreaShape : byte
    {
        Single = 0,
        Cross = 1,
        Circle = 2,
        Line = 3,
    }

    public enum FightRejectReason : byte
    {
        None = 0,
        NotInFight = 1,
        WrongPhase = 2,
        NotYourTurn = 3,
        InvalidCell = 4,
        UnknownSpell = 5,
        NotEnoughAp = 6,
        OutOfRange = 7,
        NoLineOfSight = 8,
        InvalidTarget = 9,
        OnCooldown = 10,
        UseLimit = 11,
        NoPath = 12,
        NotEnoughMp = 13,
        SlotOccupied = 14,
        InvalidPlacement = 15,
        AlreadyReady = 16,
        TooFast = 17,
    }

    // ---- Inventaire.

    /// <summary>Nature d'un objet ; InventoryItemInfo.Kind en porte la valeur entière.</summary>
    public enum ItemKind : byte
    {
        Equipment = 0,
        Consumable = 1,
        Material = 2,
        Quest = 3,
    }

    public enum InventoryRejectReason : byte
    {
        None = 0,
        UnknownItem = 1,
        InFight = 2,
        WrongSlot = 3,
        LevelTooLow = 4,
        NotUsable = 5,
        QuestItem = 6,
        BadQuantity = 7,
        BagFull = 8,
    }

    // ---- Dialogues et quêtes.

    public enum QuestStatus : byte
    {
        Active = 0,
        Completed = 1,
    }

    public enum QuestEventKind : byte
    {
        Accepted = 0,
        /// <summary>Un objectif avance (Text le décrit).</summary>
        ObjectiveProgress = 1,
        ObjectiveCompleted = 2,
        /// <summary>Quête rendue ; Experience, Flouz, Items et Level sont la récompense.</summary>
        Completed = 3,
    }

    // ---- Social.

    /// <summary>Rang dans une guilde : plus la valeur est petite, plus le rang est haut.</summary>
    public enum GuildRank : byte
    {
        Leader = 0,
        Officer = 1,
        Member = 2,
    }

    public enum ChatRejectReason : byte
    {
        ChatRejectNone = 0,
        ChatRejectEmpty = 1,
        ChatRejectTooLong = 2,
        ChatRejectInvalid = 3,
        ChatRejectRateLimited = 4,
        ChatRejectChannelLimited = 5,
        ChatRejectNoParty = 6,
        ChatRejectPlayerNotFound = 7,
        ChatRejectSelfTarget = 8,
        ChatRejectNoGuild = 9,
    }

    public enum PartyRejectReason : byte
    {
        PartyRejectNone = 0,
        PartyRejectPlayerNotFound = 1,
        PartyRejectSelfTarget = 2,
        PartyRejectTargetInParty = 3,
        PartyRejectInviteExists = 4,
        PartyRejectFull = 5,
        PartyRejectNotLeader = 6,
        PartyRejectNoParty = 7,
        PartyRejectNoInvite = 8,
        PartyRejectInviteExpired = 9,
        PartyRejectRateLimited = 10,
        PartyRejectInvalidName = 11,
        PartyRejectNotInParty = 12,
    }

    /// <summary>Refus d'une demande d'ami ou de guilde (LinkRejected.Guild dit laquelle).</summary>
    public enum LinkRejectReason : byte
    {
        LinkRejectNone = 0,
        LinkRejectPlayerNotFound = 1,
        LinkRejectSelfTarget = 2,
        LinkRejectAlreadyFriend = 3,
        LinkRejectNotAFriend = 4,
        LinkRejectListFull = 5,
        LinkRejectRateLimited = 6,
        LinkRejectInvalidName = 7,
        LinkRejectNameTaken = 8,
        LinkRejectNotEnoughKamas = 9,
        LinkRejectLevelTooLow = 10,
        LinkRejectAlreadyInGuild = 11,
        LinkRejectNotInGuild = 12,
        LinkRejectTargetInGuild = 13,
        LinkRejectNotGuildMaster = 14,
        LinkRejectGuildFull = 15,
        LinkRejectNoInvite = 16,
        LinkRejectInviteExpired = 17,
        LinkRejectInviteExists = 18,
        LinkRejectInvalidMessage = 19,
        LinkRejectBusy = 20,
        LinkRejectPersistenceFailed = 21,
        LinkRejectMustTransferMastery = 22,
        LinkRejectTargetNotInGuild = 23,
        LinkRejectInvalidEmblem = 24,
        LinkRejectNotLoaded = 25,
    }

    public enum TradeRejectReason : byte
    {
        TradeRejectNone = 0,
        TradeRejectPlayerNotFound = 1,
        TradeRejectSelfTarget = 2,
        TradeRejectNotSameMap = 3,
        TradeRejectTargetBusy = 4,
        TradeRejectBusy = 5,
        TradeRejectInFight = 6,
        TradeRejectNoRequest = 7,
        TradeRejectRequestExpired = 8,
        TradeRejectNotTrading = 9,
        TradeRejectItemNotHeld = 10,
        TradeRejectItemWorn = 11,
        TradeRejectItemNotMobile = 12,
        TradeRejectBadQuantity = 13,
        TradeRejectOfferFull = 14,
        TradeRejectNotEnoughKamas = 15,
        TradeRejectOfferChanged = 16,
        TradeRejectRateLimited = 17,
        TradeRejectPersistenceFailed = 18,
        TradeRejectBagFull = 19,
        TradeRejectOfferStale = 20,
        TradeRejectNothingOffered = 21,
    }

    /// <summary>Fin d'un échange ; TradeEndFinished : conclu.</summary>
    public enum TradeEndReason : byte
    {
        TradeEndFinished = 0,
        TradeEndCancelled = 1,
        TradeEndPartnerLeft = 2,
        TradeEndOutOfRange = 3,
        TradeEndFightStarted = 4,
        TradeEndPersistenceFailed = 5,
    }

    // ---- Services, économie, énigmes.

    /// <summary>Service qu'ouvre un PNJ ; None : le PNJ n'en propose pas.</summary>
    public enum ServiceKind : byte
    {
        None = 0,
        Shop = 1,
        Healer = 2,
        Respec = 3,
        Workshop = 4,
        AuctionHouse = 5,
    }

    /// <summary>Demande de service dont ServiceResult annonce l'aboutissement.</summary>
    public enum ServiceRequestKind : byte
    {
        ShopBuy = 0,
        ShopSell = 1,
        Respec = 2,
        Heal = 3,
        Craft = 4,
        SpellVariant = 5,
        AuctionList = 6,
        AuctionBuy = 7,
        AuctionCollect = 8,
        AuctionCancel = 9,
    }

    public enum ServiceRejectReason : byte
    {
        None = 0,
        UnknownNpc = 1,
        OutOfRange = 2,
        InFight = 3,
        NotEnoughFlouz = 4,
        BagFull = 5,
        UnknownItem = 6,
        BadQuantity = 7,
        LevelTooLow = 8,
        MissingIngredients = 9,
        ListingGone = 10,
        Throttled = 11,
    }

    public enum AuctionCategory : byte
    {
        All = 0,
        Equipment = 1,
        Consumable = 2,
        Material = 3,
    }

    public enum AuctionState : byte
    {
        Active = 0,
        Sold = 1,
        Expired = 2,
    }

    /// <summary>Énigme d'une carte ; Inert : aucune.</summary>
    public enum PuzzleKind : byte
    {
        Inert = 0,
        Pattern = 1,
        Echo = 2,
        Riddle = 3,
        CuratorRelic = 4,
    }

    /// <summary>Rôle d'une dalle : Plate sonne quand on s'y arrête, Valve remet l'énigme à zéro.</summary>
    public enum PuzzlePlateRole : byte
    {
        Plate = 0,
        Valve = 1,
        StandingPlate = 2,
    }

    // ---- Personnage, avis, renommée.

    public enum CharacterRejectReason : byte
    {
        None = 0,
        UnknownStat = 1,
        NotEnoughPoints = 2,
        InFight = 3,
        UnknownDomain = 4,
        Throttled = 5,
    }

    public enum AchievementCategory : byte
    {
        Achievement = 0,
        /// <summary>Indice à découvrir, compté à part.</summary>
        Clue = 1,
    }

    public enum FeedbackRejectReason : byte
    {
        None = 0,
        TooShort = 1,
        TooLong = 2,
        Throttled = 3,
        Failed = 4,
    }

    public enum RenownDomainKind : byte
    {
        Spell = 0,
        Bestiary = 1,
        Zone = 2,
    }

    /// <summary>Bandeau de renommée ; FameEarned et FamePower sont les grands moments.</summary>
    public enum RenownBannerKind : byte
    {
        Mastery = 0,
        FameEarned = 1,
        FamePower = 2,
    }
}
