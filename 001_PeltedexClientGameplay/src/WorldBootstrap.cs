using System;
using System.Globalization;
using Peltedex.Client.Core;
using Peltedex.Client.Data;
using Peltedex.Client.Gameplay.Audio;
using Peltedex.Client.Net;
using MMO.Shared.Protocol;
using MMO.Shared.World;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace Peltedex.Client.Gameplay
{
    /// <summary>
    /// Branche la zone vivante sur la scène d’écran de jeu et fige le rite d’entrée.
    /// Le client suit une zone : au chargement il écoute les événements de
    /// session — émis sur le fil, en ordre — et rend la dernière carte.
    /// <para>
    /// Avant la zone il y a le personnage sélectionné, qui vient de
    /// l’<see cref="GameApp"/>, et la session qui le joue est créée par l’application.
    /// </para>
    /// </summary>
    public sealed class WorldBootstrap : MonoBehaviour
    {
        [SerializeField] private WorldView worldView;
        [SerializeField] private WorldHud hud;
        [SerializeField] private IsoCameraRig cameraRig;
        private ZoneSessionController _session;
        private CombatHud _combatHud;
        private MonsterGroupsView _monsters;
        private NpcsView _npcs;
        private NodesView _nodes;
        private ExitThresholdsView _exitThresholds;
        private PuzzleView _puzzle;
        private PlayerNameplatesView _plates;
        private ClientState _state;
        private InventoryWindow _inventoryWindow;
        private StatsWindow _statsWindow;
        private SpellsWindow _spellsWindow;
        private QuestsWindow _questsWindow;
        private DialogueWindow _dialogueWindow;
        private MerchantWindow _merchantWindow;
        private AuctionWindow _auctionWindow;
        private WorkshopWindow _workshopWindow;
        private SpiralWindow _spiralWindow;
        private NotebookWindow _notebookWindow;
        private RenownWindow _renownWindow;
        private LinksWindow _linksWindow;
        private TradeWindow _tradeWindow;
        private PlayerMenu _playerMenu;
        private SocialHud _social;
        private MapWindow _mapWindow;
        private MiniMap _miniMap;
        private QuestTrackerView _questTracker;
        private long _characterId;
        private SettingsWindow _settingsWindow;
        private FeedbackWindow _feedbackWindow;
        private GameFeedback _feedback;
        private AudioHooks _audio;
        private OnboardingView _onboarding;
        private bool _leaving;
        private float _nextHudRefresh;
        private float _nextLightRefresh;
        private AmbianceMotes _motes;
        private const float HudRefreshSeconds = 0.5f;

        private void Start()
        {
            GameApp app = GameApp.Instance;
            if (app == null || app.Auth == null)
            {
                Debug.LogError("[Arkös] GameApp introuvable : lance le jeu depuis la scène 00_Boot.");
                return;
            }

            // Le lookup des portraits est posé avant tout — quiconque rend un groupe peut l’appeler.
            CombatBoard.AppearanceLookup = id =>
                worldView != null && worldView.TryGetView(id, out EntityView view) ? view.Info.Appearance : default;

            CharacterSummary character = app.Player.SelectedCharacter;
            if (character == null)
            {
                // Arrivée directe dans la scène de jeu sans passer par la sélection : on y retourne.
                app.State.TransitionTo(AppState.CharacterSelect);
                return;
            }

            // The session is created only after the character check, so a direct scene entry never
            // opens a zone connection that nothing would dispose.
            _session = app.CreateZoneSession();
            // Lambdas capture this local rather than the field, so they keep reading the clock
            // even after OnDestroy has nulled _session.
            ZoneSessionController session = _session;

            // ClientState is built before any view or window, because most of them take it in
            // their constructor and Update and the stat handlers read it.
            _state = new ClientState(_session);
            // Les monstres d’abord : le combat, l’affichage de la carte, le ciblage les lisent.
            _monsters = gameObject.AddComponent<MonsterGroupsView>();
            // Monsters are added before CombatHud, since CombatHud receives this view in
            // Initialize; the map, minimap and hover text also read it.
            _monsters.Initialize(_session, hud.Labels);
            _combatHud = gameObject.AddComponent<CombatHud>();
            _combatHud.Initialize(_session, worldView, _monsters, hud, () => session.Clock.ServerNowMs);
            _npcs = gameObject.AddComponent<NpcsView>();
            _npcs.Initialize(_session, hud.Labels);
            _nodes = gameObject.AddComponent<NodesView>();
            // The first delegate yields null when there is no self entity yet, so node range
            // checks must handle a missing position before the world is joined.
            _nodes.Initialize(
                _session,
                hud.Labels,
                () => worldView.Self != null ? (GridPoint?)worldView.Self.DisplayedCell(session.Clock.ServerNowMs) : null,
                () => worldView.Self != null
                    && worldView.Self.Visual != null
                    && session.Clock.ServerNowMs < worldView.Self.Visual.EndTimeMs,
                text => hud.ShowToast(text, 2.5f));
            // The puzzle view is created before the exit thresholds, because the barred-cell
            // delegate below reads _puzzle.
            _puzzle = gameObject.AddComponent<PuzzleView>();
            _puzzle.Initialize(_session, hud.Labels, text => hud.ShowToast(text, 2.5f));
            // Les marches de sortie : des marques au sol ; une case barrée par le
            // puzzle ne s’ouvre pas.
            _exitThresholds = gameObject.AddComponent<ExitThresholdsView>();
            // The level delegate falls back to 1 while _state is null, so threshold rules still
            // get a level during setup.
            _exitThresholds.Initialize(
                worldView,
                hud.Labels,
                () => worldView.Self != null
                    ? (GridPoint?)worldView.Self.DisplayedCell(session.Clock.ServerNowMs)
                    : null,
                () => _state != null ? _state.Level : 1,
                cell => _puzzle != null && _puzzle.IsBarred(cell));
            _plates = gameObject.AddComponent<PlayerNameplatesView>();
            _plates.Initialize(worldView, hud.Labels);

            _inventoryWindow = new InventoryWindow(_session, hud, _state)
            {
                // Monté : l’arme est visible à l’écran — le sac s’ouvre avec.
                IsMounted = () => worldView != null && worldView.Self != null && worldView.Self.IsMounted,
            };
            _statsWindow = new StatsWindow(_session, hud, _state);
            _spellsWindow = new SpellsWindow(_session, hud, _state);
            _questsWindow = new QuestsWindow(_session, hud);
            _dialogueWindow = new DialogueWindow(_session, hud);
            // Les deux carnets de boutique lisent le nom du marchand depuis les PNJ.
            _merchantWindow = new MerchantWindow(_session, hud, _state, _npcs.NameOf);
            _auctionWindow = new AuctionWindow(_session, hud, _state);
            _workshopWindow = new WorkshopWindow(_session, hud, _npcs.NameOf);
            _spiralWindow = new SpiralWindow(_session, hud);
            _notebookWindow = new NotebookWindow(_session, hud);
            _renownWindow = new RenownWindow(_session, hud);
            // L'historique et la fiche joueur nomment les classes comme le reste.
            System.Func<string, string> classNameOf = key =>
            {
                ClassCatalog catalog = GameApp.Instance != null ? GameApp.Instance.Classes : null;
                ClassEntry entry = catalog != null ? catalog.GetOrFallback(key) : null;
                return entry != null && !string.IsNullOrEmpty(entry.displayName)
                    ? entry.displayName
                    : key;
            };
            // The whisper callback goes through _social with a null check, because SocialHud is
            // only created further down in Start.
            _linksWindow = new LinksWindow(_session, hud, character.Name, classNameOf,
                whisperName => _social?.StartWhisper(whisperName));
            _playerMenu = new PlayerMenu(
                hud, _session, _linksWindow, name => _social?.StartWhisper(name), classNameOf);
            _tradeWindow = new TradeWindow(_session, hud, _state);
            // La découverte du joueur : persistée entre les zones, offerte en panneau SHIFT+M.
            _characterId = character.Id;
            // Discovery is loaded per character id, so saving in OnMapLoaded writes back to the
            // same character's record.
            _mapWindow = new MapWindow(hud, worldView, _npcs, _monsters,
                MapDiscovery.Load(_characterId), () => _state.Level);
            // The minimap's open-world callback reads _mapWindow, so the map window must exist
            // before the minimap.
            _miniMap = new MiniMap(hud, worldView, _npcs, _monsters, () => _mapWindow.ShowWorld());
            _questTracker = new QuestTrackerView(_session, hud);
            // Le guide d’itinéraire : une flèche au ras du joueur, la route teintée au
            // panneau SHIFT+M, la prochaine marche d’escalier tracée au sol.
            _session.QuestGuideReceived += _miniMap.SetGuide;
            // All three subscribers receive the same guide, and each keeps its own copy of the
            // route.
            _session.QuestGuideReceived += _mapWindow.SetGuide;
            _session.QuestGuideReceived += _exitThresholds.SetGuide;
            // Les réglages (quitter la zone compris) et le signalement d’un problème.
            _settingsWindow = new SettingsWindow(hud, LeaveToSelection);
            _feedbackWindow = new FeedbackWindow(_session, hud);
            _settingsWindow.BindFeedback(() => _feedbackWindow.Open());
            // WireActionBar reads every window field, so it must run after all windows, including
            // settings and feedback, are built.
            WireActionBar();

            // Le ressenti MVP : tous les retours de gameplay lus dans l’ordre du fil.
            _feedback = new GameFeedback(
                _session,
                hud,
                () => worldView != null && worldView.Self != null
                    ? (Vector3?)worldView.Self.transform.position
                    : null);
            // Les sons du client : les retours sonores de la session et de l’interface.
            _audio = new AudioHooks(_session, hud);
            // Onboarding takes _combatHud and the character id, so it is built after combat and
            // after _characterId is set.
            _onboarding = new OnboardingView(_session, hud, _state, _combatHud, _characterId);
            _settingsWindow.BindTips(
                () => _onboarding.TipsEnabled,
                enabled => _onboarding.TipsEnabled = enabled,
                () => _onboarding.ResetTips());
            // These handlers are removed in OnDestroy before _state is disposed; any new handler
            // added here needs a matching removal there.
            _state.VitalsChanged += OnStateVitals;
            _state.CharacterChanged += OnStateCharacter;
            _state.InventoryChanged += OnStateInventory;

            // Parole et whispers : le joueur vit sur la scène de jeu ; les liens
            // s’ouvrent d’un clic sur l’icône sociale.
            SocialHud social = gameObject.AddComponent<SocialHud>();
            social.Initialize(_session, hud, character.Name);
            social.OpenLinksRequested += () => _linksWindow.Toggle();
            _social = social;

            // Clicks resolve in a fixed order: an active fight blocks everything, then players,
            // then NPCs, then gather nodes, then a plain move.
            worldView.Initialize(app.Classes, () => session.Clock.ServerNowMs, new MoveSender(
                (int x, int y, out uint sequence) =>
                {
                    // Sequence is zero on every path that sends no move or gather request, and
                    // only the last two branches set it.
                    sequence = 0u;
                    // Le clic d'un combat enjoint l'attaque : pas de mouvement par-dessous.
                    if (_combatHud.IsActive)
                    {
                        return false;
                    }

                    // Any world click closes the floating player menu first, so clicking elsewhere
                    // dismisses it before the click is handled.
                    _playerMenu?.Close();
                    // Un clic sur un joueur ouvre son menu volant.
                    if (TryGetPlayerAt(x, y, out var player) &&
                        PointerInput.TryRead(out var screen, out _, out _))
                    {
                        _playerMenu.Open(player, screen);
                        return false;
                    }

                    // Un clic sur un PNJ parle cet interlocuteur, pas un mouvement.
                    if (_npcs != null && _npcs.TryGetNpcAt(x, y, out string npcId))
                    {
                        session.RequestTalk(npcId);
                        return false;
                    }

                    // Le métier : un clic sur un point de récolte fait l'action, le reste marche.
                    if (_nodes != null && _nodes.TryGetNodeAt(x, y, out int nodeId))
                    {
                        return _nodes.Request(nodeId, out sequence) && sequence != 0u;
                    }

                    return session.RequestMove(x, y, out sequence);
                }));
            // World view events are bound after Initialize, and all session events are bound
            // before RunAsync is started below.
            worldView.EntitiesChanged += OnEntitiesChanged;
            worldView.MapLoaded += OnMapLoaded;
            worldView.HoverChanged += OnHoverChanged;

            hud.SetStatus(app.Config.DisplayName + " · zone en cours de connexion");
            _session.StatusChanged += OnStatusChanged;
            _session.WorldJoined += OnWorldJoined;
            _session.MapSwitched += OnMapSwitched;
            _session.EntityAppeared += worldView.OnEntitySpawned;
            _session.EntityDisappeared += worldView.OnEntityDespawned;
            _session.PathStarted += worldView.OnPathStarted;
            _session.MoveRefused += OnMoveRefused;
            _session.FightFinished += OnFightFinished;

            ClientLog.Info($"Entrée dans le monde avec {character.Name} (#{character.Id}).");
            // La boucle d’écoute vit pendant toute la session ; les liaisons ci-dessus
            // sont en place avant sa première ligne — chaque événement arrive une fois.
            UiTasks.Run(() => _session.RunAsync(character.Id));
        }

        private void Update()
        {
            // A failed or redirected Start leaves _session null, and this guard then keeps Update
            // from ticking anything.
            if (_session == null)
            {
                return;
            }

            // The session is ticked first, so everything later in this frame sees events already
            // applied.
            _session.Tick();
            if (_npcs != null && _combatHud != null)
            {
                // Markers hide whenever the combat screen is visible, so they never draw over the
                // fight.
                _npcs.Hidden = _combatHud.IsVisible;
                if (_nodes != null)
                {
                    _nodes.Hidden = _combatHud.IsVisible;
                }

                if (_puzzle != null)
                {
                    _puzzle.Hidden = _combatHud.IsVisible;
                }

                if (_exitThresholds != null)
                {
                    _exitThresholds.Hidden = _combatHud.IsVisible;
                }
            }

            // Le vrai combat prend l’écran : la barre des actions et les panneaux
            // de jeu s’effacent, l’écran de combat tient tout.
            bool inFight = _combatHud != null && _combatHud.IsVisible;
            // In a fight, the menu is closed, the action bar, minimap and tracker are hidden, and
            // hotkeys are skipped.
            if (inFight)
            {
                _playerMenu?.Close();
            }

            // The trade window updates even during a fight, as it is outside the inFight check.
            _tradeWindow?.Update();

            hud.SetActionBarVisible(!inFight);
            _miniMap?.SetVisible(!inFight);
            _questTracker?.SetVisible(!inFight);
            if (!inFight)
            {
                HandleHotkeys();
            }

            _mapWindow?.Tick();
            _miniMap?.Tick();
            _feedback?.Tick();
            _onboarding?.Tick();
            // La lumière du matériau cel suit l’éclairage de scène.
            if (Time.unscaledTime >= _nextLightRefresh)
            {
                // Lighting is refreshed at most once per second of unscaled time, so a paused or
                // slowed timescale does not stop it.
                _nextLightRefresh = Time.unscaledTime + 1f;
                ToonMaterials.UpdateLight();
            }
            if (Time.unscaledTime >= _nextHudRefresh)
            {
                // Network info refreshes every HudRefreshSeconds, 0.5 s, which gives about two
                // updates per second whatever the frame rate.
                _nextHudRefresh = Time.unscaledTime + HudRefreshSeconds;
                hud.SetNetwork(_session.Rtt, _session.NetworkPhase);
            }
        }

        private void OnDestroy()
        {
            // The static lookup is cleared first, because its lambda captures this component and
            // the worldView it holds.
            CombatBoard.AppearanceLookup = null;
            if (_state != null)
            {
                _state.VitalsChanged -= OnStateVitals;
                _state.CharacterChanged -= OnStateCharacter;
                _state.InventoryChanged -= OnStateInventory;
                _state.Dispose();
            }

            _inventoryWindow?.Dispose();
            _statsWindow?.Dispose();
            _spellsWindow?.Dispose();
            _questsWindow?.Dispose();
            _questTracker?.Dispose();
            _dialogueWindow?.Dispose();
            _merchantWindow?.Dispose();
            _auctionWindow?.Dispose();
            _workshopWindow?.Dispose();
            _spiralWindow?.Dispose();
            _notebookWindow?.Dispose();
            _renownWindow?.Dispose();
            _linksWindow?.Dispose();
            _tradeWindow?.Dispose();
            _settingsWindow?.Dispose();
            _feedbackWindow?.Dispose();
            _feedback?.Dispose();
            _audio?.Dispose();
            _onboarding?.Dispose();
            if (_session != null)
            {
                // The session is disposed last, after every window subscribed to it has let go of
                // it.
                _session.Dispose(); // Quitte la zone et libère le fil partagé.
                _session = null;
            }
        }

        // -------------------------------------------------------------------------------------
        // Barre d’actions et raccourcis : les fenêtres s’ouvrent par
        // la barre (boutons) ou par les raccourcis.
        // -------------------------------------------------------------------------------------

        private void WireActionBar()
        {
            VisualElement root = hud.Root;
            Wire(root, "btn-inventory", _inventoryWindow.Window, () => _inventoryWindow.Toggle());
            Wire(root, "btn-stats", _statsWindow.Window, () => _statsWindow.Toggle());
            Wire(root, "btn-spells", _spellsWindow.Window, () => _spellsWindow.Toggle());
            Wire(root, "btn-quests", _questsWindow.Window, () => _questsWindow.Toggle());
            Wire(root, "btn-map", _mapWindow.Window, () => _mapWindow.Toggle());
            Wire(root, "btn-spiral", _spiralWindow.Window, () => _spiralWindow.Toggle());
            Wire(root, "btn-notebook", _notebookWindow.Window, () => _notebookWindow.Toggle());
            Wire(root, "btn-renown", _renownWindow.Window, () => _renownWindow.Toggle());
            // La couronne du Cycle des Cités sur l’icône du menu Réputation.
            var crown = new CrownIcon();
            crown.AddToClassList("menu-crown");
            // Require is used for the icon too, so a missing element fails here instead of leaving
            // the crown unattached.
            Peltedex.Client.UI.UiHelpers.Require<VisualElement>(root, "menu-icon-renown").Add(crown);
            Wire(root, "btn-links", _linksWindow.Window, () => _linksWindow.Toggle());
            Wire(root, "btn-settings", _settingsWindow.Window, () => _settingsWindow.Toggle());
        }

        private void Wire(VisualElement root, string buttonName, VisualElement window, Action toggle)
        {
            Button button = Peltedex.Client.UI.UiHelpers.Require<Button>(root, buttonName);
            button.clicked += toggle;
            // Binding the button to its window lets the window manager track open state alongside
            // the click toggle.
            hud.Windows.BindMenuButton(window, button);
        }

        /// <summary>Raccourcis du jeu, lus à chaque cadre hors combat.</summary>
        private void HandleHotkeys()
        {
            if (PointerInput.InventoryPressed())
            {
                _inventoryWindow.Toggle();
            }

            // Monter / descendre : le serveur tranche ; son refus arrive en toast.
            if (PointerInput.MountTogglePressed()
                && worldView.Self != null)
            {
                // The request sends the opposite of the current displayed mount state; nothing
                // changes locally until the server answers.
                _session.RequestMount(!worldView.Self.IsMounted);
            }

            if (PointerInput.CharacterPressed())
            {
                _statsWindow.Toggle();
            }

            if (PointerInput.SpellsPressed())
            {
                _spellsWindow.Toggle();
            }

            if (PointerInput.QuestLogPressed())
            {
                _questsWindow.Toggle();
            }

            if (PointerInput.MapPressed())
            {
                _mapWindow.Toggle(); // SHIFT+M, le panneau de map partielle
            }

            if (PointerInput.LinksPressed())
            {
                _linksWindow.Toggle(); // l'historique des Échos
            }

            if (PointerInput.FeedbackPressed())
            {
                _feedbackWindow.Toggle(); // signaler un problème
            }

            if (PointerInput.CancelPressed())
            {
                // Escape first closes the player menu if it is open, and only otherwise closes the
                // topmost window, one layer per press.
                if (_playerMenu != null && _playerMenu.IsOpen)
                {
                    _playerMenu.Close();
                }
                else
                {
                    hud.Windows.CloseTopmost();
                }
            }
        }

        // -------------------------------------------------------------------------------------
        // Câblage du flux de session et positionnement du HUD
        // -------------------------------------------------------------------------------------

        private void OnStateVitals()
        {
            hud.SetVitals(_state.Hp, _state.MaxHp, _state.Level);
        }

        private void OnStateCharacter()
        {
            // Experience is drawn only once a sheet exists, so an early change event does not show
            // empty values.
            var sheet = _state.Character;
            if (sheet.HasSheet)
            {
                hud.SetExperience(sheet.Experience, sheet.ExperienceFloor, sheet.ExperienceNext);
            }
        }

        private void OnStateInventory()
        {
            hud.SetFlouz(_state.Inventory.Flouz);
        }

        private void OnWorldJoined(WorldEntered entered)
        {
            worldView.ApplyWorldEntered(entered);
            // This handler assumes GameApp.Instance is still present, unlike OnStatusChanged,
            // which checks for null.
            ClassCatalog catalog = GameApp.Instance.Classes;
            ClassEntry classEntry = catalog != null ? catalog.GetOrFallback(entered.Self.ClassId) : null;
            hud.SetSelf(entered.Self, classEntry);
            hud.SetStatus($"{GameApp.Instance.Config.DisplayName} · tick serveur {entered.ServerTick}");
            ClientLog.Info(
                $"Dans le monde : entité #{entered.Self.EntityId}, {entered.Map.MapId} ({entered.Self.CellX}, {entered.Self.CellY}), " +
                $"{entered.Others.Length} autre(s) entité(s).");
        }

        private void OnMapSwitched(MapChanged changed)
        {
            worldView.ApplyMapChanged(changed);
            ClientLog.Info(
                $"Changement de carte : {changed.Map.MapId} ({changed.Self.CellX}, {changed.Self.CellY}), " +
                $"{changed.Others.Length} autre(s) entité(s).");
        }

        private void OnMapLoaded(MapLayout layout)
        {
            hud.SetConnecting(false);
            _playerMenu?.Close();
            // The camera frames the walkable cell centres, so every new map re-centres the view.
            cameraRig.Frame(worldView.Map.WalkableCenters());
            hud.SetMap(layout.Name);
            _mapWindow.SetMap(layout.MapId, layout.Name);
            _miniMap.SetMap(layout.MapId, layout.Name);
            hud.SetZoneAccent(_miniMap.Accent);
            ApplyAmbiance(layout.MapId);
            // Chaque nouvelle carte rejoue le récit : on persiste.
            _mapWindow.Discovery.Save(_characterId);
        }

        /// <summary>La tonalité de la zone : la musique et l’étalonnage de la région,
        /// et les brumes posées sur la carte.</summary>
        private void ApplyAmbiance(string mapId)
        {
            // An unknown map or a node without a region leaves region empty, so music, grade and
            // motes all take their empty-region path.
            string region = string.Empty;
            if (WorldAtlas.Shared.TryGetNode(mapId, out AtlasNode node) && node?.region != null)
            {
                region = node.region;
            }
            Audio.AudioService.SetZoneMusic(Audio.AudioCues.MusicFor(region));
            AmbianceGrade grade = cameraRig != null ? cameraRig.GetComponent<AmbianceGrade>() : null;
            if (grade != null)
            {
                grade.SetRegion(region);
            }
            // L'âme particulaire : les brumes dérivent au creux du bol de map.
            if (_motes == null)
            {
                _motes = gameObject.AddComponent<AmbianceMotes>();
            }
            var cells = worldView.Map.WalkableCenters();
            Vector3 centre = Vector3.zero;
            // With no walkable cells, motes centre on the origin with extent 4.
            float extent = 4f;
            if (cells != null && cells.Count > 0)
            {
                Vector3 low = cells[0], high = cells[0];
                foreach (var cell in cells)
                {
                    low = Vector3.Min(low, cell);
                    high = Vector3.Max(high, cell);
                }
                centre = (low + high) / 2f;
                // Extent is half the larger span on x or z; for cells from x 0..10 and z 2..6 the
                // centre is (5, y, 4) and extent is 5.
                extent = Mathf.Max(high.x - low.x, high.z - low.z) * 0.5f;
            }
            _motes.Build(region, centre, extent);
        }

        private void OnFightFinished(FightEnded ended)
        {
            _state.SetVitals(ended.Hp, ended.MaxHp, ended.Level);
        }

        /// <summary>Le joueur affiché sur cette case, selon l’horloge serveur.</summary>
        private bool TryGetPlayerAt(int x, int y, out EntityInfo player)
        {
            player = null;
            if (worldView == null || _session == null)
            {
                return false;
            }
            long now = _session.Clock.ServerNowMs;
            // Without a self entity, 0 is used as the self id, so no view is skipped as self
            // unless its id is also 0.
            long selfId = worldView.Self != null ? worldView.Self.EntityId : 0L;
            foreach (EntityView view in worldView.Views)
            {
                // Only active player views other than self count; NPCs, monsters and hidden views
                // are ignored.
                if (view == null || view.Info == null || view.EntityId == selfId || view.Info.Kind != EntityKind.Player
                    || !view.gameObject.activeInHierarchy)
                {
                    continue;
                }
                // Cells are compared at server time, so a player in the middle of a path matches
                // the cell shown on screen now.
                GridPoint cell = view.DisplayedCell(now);
                if (cell.X == x && cell.Y == y)
                {
                    player = view.Info;
                    return true;
                }
            }
            return false;
        }

        /// <summary>Un déplacement refusé : recalage visuel et raison en clair.</summary>
        private void OnMoveRefused(MoveRejected rejected)
        {
            worldView.OnMoveRejected(rejected); // recalage visuel
            hud.ShowToast(UserMessages.For(rejected.Reason), 2.5f);
        }

        private void OnEntitiesChanged()
        {
            long selfId = worldView.Self != null ? worldView.Self.EntityId : 0L;
            _settingsWindow.SetEntities(worldView.Entities, selfId);
            _inventoryWindow.RefreshMount();
        }

        private void OnHoverChanged(GridPoint? cell, string exitTarget)
        {
            if (cell == null)
            {
                hud.SetCellInfo(string.Empty);
                GameCursor.Set(CursorKind.Default);
                return;
            }

            // Invariant culture keeps the coordinates free of locale group separators.
            string cellInfo = string.Format(CultureInfo.InvariantCulture, "Case {0}, {1}", cell.Value.X, cell.Value.Y);
            string monster = _monsters != null ? _monsters.DescribeAt(cell.Value) : null;
            string npc = _npcs != null ? _npcs.DescribeAt(cell.Value) : null;
            string node = _nodes != null ? _nodes.DescribeAt(cell.Value) : null;
            string puzzle = _puzzle != null ? _puzzle.DescribeAt(cell.Value) : null;
            if (!string.IsNullOrEmpty(puzzle))
            {
                // Puzzle text is folded into the node part, so it shares the node's place in the
                // order and the Talk cursor.
                node = string.IsNullOrEmpty(node) ? puzzle : node + " · " + puzzle;
            }

            if (!string.IsNullOrEmpty(npc))
            {
                cellInfo += " · " + npc;
            }

            if (!string.IsNullOrEmpty(node))
            {
                cellInfo += " · " + node;
            }

            if (!string.IsNullOrEmpty(monster))
            {
                cellInfo += " · " + monster;
            }

            hud.SetCellInfo(string.IsNullOrEmpty(exitTarget)
                ? cellInfo
                : cellInfo + " · sortie vers " + ExitThresholdLayout.DestinationName(WorldAtlas.Shared, exitTarget));
            // Cursor priority runs monster, then NPC or node, then exit, so a monster on an exit
            // cell shows the target cursor.
            GameCursor.Set(!string.IsNullOrEmpty(monster)
                ? CursorKind.Attack
                : !string.IsNullOrEmpty(npc) || !string.IsNullOrEmpty(node)
                    ? CursorKind.Talk
                    : !string.IsNullOrEmpty(exitTarget)
                        ? CursorKind.Exit
                        : CursorKind.Default);
        }

        private void OnStatusChanged(ZoneSessionStatus status)
        {
            GameApp app = GameApp.Instance;
            // Status events that come after leaving, or outside the World state, are dropped, so
            // the overlay is not reopened over the selection screen.
            if (_leaving || app == null || app.State.Current != AppState.World)
            {
                return; // On a déjà quitté la zone : plus d’overlay ni de retour.
            }

            switch (status.Phase)
            {
                case ZonePhase.Connecting:
                    hud.ShowOverlay(
                        status.Attempt > 1 ? $"Connexion au serveur… (tentative {status.Attempt}/{status.MaxAttempts})" : "Connexion au serveur…",
                        "Annuler",
                        LeaveToSelection);
                    break;
                case ZonePhase.InWorld:
                    hud.HideOverlay();
                    break;
                case ZonePhase.Reconnecting:
                    // The wait is rounded up to whole seconds, so 0.2 s shows as 1 s; a zero or
                    // negative wait adds no text.
                    string wait = status.RetryInSeconds > 0 ? $" Nouvel essai dans {Mathf.CeilToInt((float)status.RetryInSeconds)} s." : string.Empty;
                    hud.ShowOverlay($"{status.Message}{wait}\nTentative {status.Attempt}/{status.MaxAttempts}.", "Abandonner", LeaveToSelection);
                    break;
                case ZonePhase.Failed:
                    string failure = string.IsNullOrEmpty(status.Message) ? "Connexion impossible." : status.Message;
                    // Only a failure hands its message to the selection screen; cancel and give-up
                    // paths pass no notice.
                    hud.ShowOverlay(failure, "Retour à la sélection", () => LeaveToSelection(failure));
                    break;
            }
        }

        /// <summary>
        /// Annule la connexion, quitte la zone, remet le personnage à l’écran de sélection
        /// et l’application en sélection.
        /// </summary>
        private void LeaveToSelection()
        {
            LeaveToSelection(null);
        }

        private void LeaveToSelection(string notice)
        {
            GameApp app = GameApp.Instance;
            // The _leaving flag makes this run once, even if several overlay buttons or settings
            // call it.
            if (_leaving || app == null)
            {
                return;
            }

            _leaving = true;
            if (_session != null)
            {
                // Leave is called here, while Dispose happens only in OnDestroy when the scene
                // unloads.
                _session.Leave();
            }

            if (!string.IsNullOrEmpty(notice))
            {
                // Une porte qui refuse n’est pas une erreur du client ou du réseau :
                // on retourne à la sélection avec la raison, sans revenir au login.
                app.Player.SetNotice(notice);
            }
            // The transition is checked first, so a call from a state that cannot go to selection
            // does nothing after leaving the zone.
            if (app.State.CanTransitionTo(AppState.CharacterSelect))
            {
                app.State.TransitionTo(AppState.CharacterSelect);
            }
        }
    }
}
