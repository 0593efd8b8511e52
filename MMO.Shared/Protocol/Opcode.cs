namespace MMO.Shared.Protocol
{
    /// <summary>
    /// Identifiant de message, écrit en tête de chaque datagramme. Numérotation : la centaine donne
    /// le domaine (0 connexion, 1 monde, 2 combat, 3 inventaire, 4 dialogues et quêtes, 5 social,
    /// 6 services et économie, 7 personnage, avis et renommée) ; dans un domaine, les requêtes du
    /// client partent de x00 et les messages du serveur de x10, x20 ou x30. 0 n'est jamais valide.
    /// Les valeurs sont figées : ajouter à la fin d'un domaine, ne jamais renuméroter.
    /// </summary>
    public enum Opcode : ushort
    {
        // 0xx — connexion.
        HandshakeRequest = 1,
        HandshakeAccepted = 2,
        HandshakeRejected = 3,
        Ping = 4,
        Pong = 5,
        WorldEntered = 6,

        // 1xx — monde et déplacement.
        MoveRequest = 100,
        EntitySpawned = 110,
        EntityDespawned = 111,
        MapChanged = 112,
        EntityPathStarted = 113,
        MoveRejected = 114,
        MonsterGroupChanged = 115,
        MonsterGroupRemoved = 116,

        // 2xx — combat.
        FightPlaceRequest = 200,
        FightReadyRequest = 201,
        FightMoveRequest = 202,
        FightCastRequest = 203,
        FightEndTurnRequest = 204,
        FightForfeitRequest = 205,
        FightStarted = 210,
        FightEvents = 211,
        FightRejected = 212,
        FightEnded = 213,
        EntityVitals = 214,

        // 3xx — inventaire.
        ItemMoveRequest = 300,
        ItemUseRequest = 301,
        ItemDestroyRequest = 302,
        InventorySnapshot = 310,
        LootReceived = 311,
        InventoryRejected = 312,

        // 4xx — dialogues et quêtes.
        NpcTalkRequest = 400,
        DialogueChoiceRequest = 401,
        DialogueCloseRequest = 402,
        QuestTrackRequest = 403,
        DialogueNode = 410,
        DialogueClosed = 411,
        DialogueRejected = 412,
        QuestSnapshot = 413,
        QuestEvent = 414,
        QuestGuide = 415,

        // 5xx — groupe, chat, amis, guilde, échange.
        PartyInviteRequest = 500,
        PartyAnswerRequest = 501,
        PartyLeaveRequest = 502,
        PartyKickRequest = 503,
        ChatSend = 504,
        ChatReport = 505,
        FriendRequest = 506,
        GuildRequest = 507,
        TradeRequest = 508,
        PartyInvited = 520,
        PartyUpdated = 521,
        PartyRejected = 522,
        ChatMessage = 523,
        ChatRejected = 524,
        FriendList = 525,
        GuildState = 526,
        GuildInvited = 527,
        LinkRejected = 528,
        TradeInvited = 529,
        TradeState = 530,
        TradeClosed = 531,
        TradeRejected = 532,

        // 6xx — services de PNJ, récolte, monture, spirale, enchères.
        ServiceOpen = 600,
        ShopBuy = 601,
        ShopSell = 602,
        Respec = 603,
        HealRequest = 604,
        CraftRequest = 605,
        SpellVariant = 606,
        GatherRequest = 607,
        MountRequest = 608,
        SpiralRequest = 609,
        AuctionBrowse = 610,
        AuctionListRequest = 611,
        AuctionBuyRequest = 612,
        AuctionCollectRequest = 613,
        AuctionCancelRequest = 614,
        ServiceOpened = 630,
        ServiceRejected = 631,
        ServiceResult = 632,
        GatherResult = 633,
        SpiralState = 634,
        RhythmState = 635,
        PuzzleState = 636,
        AuctionListings = 637,

        // 7xx — personnage, avis, renommée.
        StatAllocate = 700,
        FeedbackRequest = 701,
        RenownRequest = 702,
        RenownWear = 703,
        CharacterSheet = 710,
        CharacterRejected = 711,
        FeedbackResult = 712,
        RenownSheet = 713,
        RenownBanner = 714,
    }
}
