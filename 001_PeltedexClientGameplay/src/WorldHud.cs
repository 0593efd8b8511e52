/*
 * Builds and drives the in-game HUD from one UIDocument: health and experience bars, level medal
 * and portrait, currency, stats badge, map and cell labels, network and status text, toasts, an
 * overlay with one button, item tooltips and photo mode. EnsureReady resolves every named element
 * once, lazily, so any public member can be called before Start; each setter calls it first and
 * then writes text, classes or inline styles. Update runs the time-based parts (toast expiry,
 * photo hint fade), tracks text focus and polls the debug and photo keys. Timed visual effects
 * such as the low-health pulse, zone intro, toast entry and level glow are scheduled on the
 * elements themselves, not from Update.
 */
using System;
using System.Globalization;
using Peltedex.Client.Core;
using Peltedex.Client.Data;
using Peltedex.Client.Net;
using Peltedex.Client.Gameplay.ViewModels;
using Peltedex.Client.UI;
using MMO.Shared.Protocol;
using UnityEngine;
using UnityEngine.UIElements;

namespace Peltedex.Client.Gameplay
{
    /// <summary>
    /// Construit le HUD de jeu : barres de vie et d'expérience, niveau, montant
    /// de flouz et barre de raccourcis des fenêtres. Les fenêtres passent par
    /// <see cref="UiWindows"/>.
    /// </summary>
    [RequireComponent(typeof(UIDocument))]
    public sealed class WorldHud : MonoBehaviour
    {
        /// <summary>
        /// Health below a quarter of the maximum marks the bar low: 24 of 100 gives 0.24 and is
        /// low, 25 of 100 gives 0.25 and is not.
        /// </summary>
        private const float LowHpRatio = 0.25f;
        /// <summary>
        /// Time in milliseconds that the zone banner keeps its intro class after a map change.
        /// </summary>
        private const long ZoneIntroMs = 3000;
        /// <summary>
        /// Period in milliseconds of the low-health pulse; each tick flips the pulse class, so one
        /// on-off cycle takes 1200 ms.
        /// </summary>
        private const long PulseMs = 600;
        /// <summary>Classe portée par la racine tant que la connexion n'est pas
        /// établie.</summary>
        public const string ConnectingClass = "hud-root--connecting";

        private VisualElement _root;
        private Label _name;
        private Label _classLabel;
        private VisualElement _hpFill;
        private Label _hpText;
        private VisualElement _xpFill;
        private Label _xpText;
        private Label _flouz;
        private Label _initial;
        private Label _level;
        private VisualElement _debug;
        private VisualElement _chatPanel;
        private VisualElement _zone;
        private IVisualElementScheduledItem _zoneIntro;
        /// <summary>
        /// Last value given to SetStatsBadge, never negative; MenuTooltip reads it for the stats
        /// button.
        /// </summary>
        private int _statsPoints;
        private bool _debugVisible;
        /// <summary>
        /// Level last shown; 0 until the first SetLevel, which SetLevel uses to skip the glow on
        /// the first reading.
        /// </summary>
        private int _shownLevel;
        private Label _network;
        private Label _status;
        private Label _map;
        private Label _cell;
        private Label _toast;
        private Label _badge;
        private VisualElement _actionBar;
        private VisualElement _overlay;
        private Label _overlayMessage;
        private Button _overlayButton;
        private VisualElement _tooltip;
        private Label _tooltipTitle;
        private VisualElement _tooltipLines;
        /// <summary>
        /// Rarity class currently on the tooltip title, kept so FillTooltip can remove it before
        /// adding the next one.
        /// </summary>
        private string _tooltipRarity;
        private VisualElement _tooltipHead;
        private VisualElement _tooltipCompare;
        private Label _tooltipCompareTitle;
        private VisualElement _tooltipDeltas;
        /// <summary>
        /// Content key of the model now drawn in the tooltip; ShowTooltip rebuilds the content only
        /// when the key changes.
        /// </summary>
        private string _tooltipModelKey;
        /// <summary>
        /// Read when the button is clicked, not when the handler is registered, so each ShowOverlay
        /// call replaces the action.
        /// </summary>
        private Action _overlayAction;
        /// <summary>
        /// Unscaled time at which the toast hides; 0 means no hide is pending.
        /// </summary>
        private float _toastUntil;
        private bool _ready;
        /// <summary>
        /// Last known health and maximum; a maximum of 0 means the maximum is not known yet, and
        /// ShowHp then shows health alone and never marks the bar low.
        /// </summary>
        private int _hp;
        private int _maxHp;
        private UiWindows _windows;
        private WorldLabels _labels;
        private bool _photo;
        private Label _photoHint;
        /// <summary>
        /// Unscaled time at which the photo hint fades out; 0 means no fade is pending.
        /// </summary>
        private float _photoHintUntil;

        public UiWindows Windows
        {
            // Triggers the lazy setup, so the windows manager exists even if Start has not run
            // yet.
            get { EnsureReady(); return _windows; }
        }

        public WorldLabels Labels
        {
            get { EnsureReady(); return _labels; }
        }

        /// <summary>Pose ou retire la classe de connexion en cours sur la racine.</summary>
        public void SetConnecting(bool connecting)
        {
            // Reading Root runs EnsureReady, which already adds the connecting class, so the first
            // call only needs to remove it.
            var root = Root;
            if (connecting)
            {
                root.AddToClassList(ConnectingClass);
            }
            else
            {
                root.RemoveFromClassList(ConnectingClass);
            }
        }

        /// <summary>
        /// Pose un panneau d'écran juste sous les fenêtres : les fenêtres passent
        /// devant. Sans conteneur de fenêtres, le panneau est ajouté en dernier.
        /// </summary>
        public void AddPanelUnderWindows(VisualElement panel)
        {
            var root = Root;
            var windows = root.Q("windows");
            // Inserting at the windows container's index moves that container one slot later among
            // the root's children, so it is drawn after the panel and in front of it: with windows
            // at index 5, the panel takes 5 and windows moves to 6.
            var index = windows != null ? root.IndexOf(windows) : -1;
            if (index < 0)
            {
                root.Add(panel);
            }
            else
            {
                root.Insert(index, panel);
            }
        }

        public VisualElement Root
        {
            get { EnsureReady(); return _root; }
        }

        private void Start()
        {
            EnsureReady();
        }

        /// <summary>
        /// Resolves every named element and wires the callbacks once; the _ready flag makes later
        /// calls return at once. It returns true on every path, and the callers here ignore the
        /// result.
        /// </summary>
        private bool EnsureReady()
        {
            if (_ready)
            {
                return true;
            }

            var root = GetComponent<UIDocument>().RootOf();
            _root = root;
            _name = root.Require<Label>("hud-name");
            _classLabel = root.Require<Label>("hud-class");
            _hpFill = root.Require<VisualElement>("hud-hp-fill");
            _hpText = root.Require<Label>("hud-hp-text");
            _xpFill = root.Require<VisualElement>("hud-xp-fill");
            _xpText = root.Require<Label>("hud-xp-text");
            _flouz = root.Require<Label>("hud-flouz");
            _initial = root.Require<Label>("hud-initial");
            _level = root.Require<Label>("hud-level");
            _debug = root.Require<VisualElement>("hud-debug");
            _chatPanel = root.Require<VisualElement>("chat-panel");
            _zone = root.Require<VisualElement>("hud-zone");
            _network = root.Require<Label>("hud-net");
            _status = root.Require<Label>("hud-status");
            _map = root.Require<Label>("hud-map");
            _cell = root.Require<Label>("hud-cell");
            _toast = root.Require<Label>("hud-toast");
            _badge = root.Require<Label>("stats-badge");
            _actionBar = root.Require<VisualElement>("action-bar");
            _overlay = root.Require<VisualElement>("overlay");
            _overlayMessage = root.Require<Label>("overlay-message");
            _overlayButton = root.Require<Button>("overlay-button");
            _tooltip = root.Require<VisualElement>("tooltip");
            _tooltipTitle = root.Require<Label>("tooltip-title");
            _tooltipLines = root.Require<VisualElement>("tooltip-lines");
            _tooltipHead = root.Require<VisualElement>("tooltip-head");
            _tooltipCompare = root.Require<VisualElement>("tooltip-compare");
            _tooltipCompareTitle = root.Require<Label>("tooltip-compare-title");
            _tooltipDeltas = root.Require<VisualElement>("tooltip-deltas");
            _windows = new UiWindows(root.Require<VisualElement>("windows"));
            _labels = new WorldLabels(root.Require<VisualElement>("world-labels"));
            UiMotion.Apply(root);
            // Applies the current motion setting now and again whenever it changes.
            UiMotion.Changed += _ => UiMotion.Apply(root);

            // La racine reste marquée « connexion en cours » jusqu'à la connexion.
            root.AddToClassList(ConnectingClass);
            // The lambda reads _overlayAction at click time, so a null action makes the click do
            // nothing.
            _overlayButton.clicked += () => _overlayAction?.Invoke();
            _overlay.SetVisible(false);
            _toast.SetVisible(false);
            _tooltip.SetVisible(false);
            _badge.SetVisible(false);
            // Both bars start empty until SetSelf, SetVitals or SetExperience supply values.
            SetBar(_hpFill, 0f);
            SetBar(_xpFill, 0f);
            _debug.SetVisible(false);

            // Barre proche de la mort : pulsation, arrêtée dès que les PV
            // remontent. Planifiée sur l'élément, sans manager.
            var hpBar = _hpFill.parent;
            // Every PulseMs the bar flips its pulse class while it is marked low; once it is no
            // longer low the tick removes the pulse class, so the bar rests unpulsed.
            hpBar.schedule.Execute(() =>
            {
                if (hpBar.ClassListContains("bar--low"))
                {
                    hpBar.ToggleInClassList("bar--pulse");
                }
                else
                {
                    hpBar.RemoveFromClassList("bar--pulse");
                }
            }).Every(PulseMs);

            // Buttons absent from the layout are skipped; every button found gets a tooltip built
            // at hover time, so the stats point count stays current.
            foreach (var (button, title, shortcut) in MenuButtons)
            {
                var item = root.Q<VisualElement>(button);
                if (item != null)
                {
                    // L'infobulle donne le raccourci clavier, ou invite au clic à défaut.
                    var hint = shortcut.Length == 0
                        ? "Clique pour ouvrir"
                        : "Raccourci : " + shortcut;
                    AttachTooltip(item, () => MenuTooltip(button, title, hint));
                }
            }

            _ready = true;
            return true;
        }

        private void Update()
        {
            // Nothing in Update runs before the first EnsureReady, since the fields below are
            // still null.
            if (!_ready)
            {
                return;
            }

            // Uses unscaled time so toasts and hints still expire when the game's time scale is 0.
            if (_toastUntil > 0f && Time.unscaledTime >= _toastUntil)
            {
                _toastUntil = 0f;
                _toast.SetVisible(false);
            }

            // Tant qu'un champ de texte tient le focus, les raccourcis clavier
            // rendent la main à la saisie. Le test remonte : le focus peut être
            // un élément interne du champ. Le panneau de discussion s'active
            // tant qu'il contient le focus.
            var focused = _root.panel?.focusController?.focusedElement as VisualElement;
            // The focused element may be an inner child of a TextField, so the ancestor test
            // catches that case as well; the static flag is shared with PointerInput's shortcut
            // handling.
            PointerInput.TextInputActive = focused is TextField || focused?.GetFirstAncestorOfType<TextField>() != null;
            _chatPanel.EnableInClassList("chat-panel--active",
                focused != null && _chatPanel.Contains(focused));

            // Each press flips the debug panel, which starts hidden.
            if (PointerInput.DebugPressed())
            {
                _debugVisible = !_debugVisible;
                _debug.SetVisible(_debugVisible);
            }

            // Mode photo : bascule le HUD en retrait (via .hud-root--photo) ;
            // une fois actif, la touche de capture enregistre la vue.
            if (PointerInput.PhotoPressed())
            {
                // The else-if means that on a frame where the photo key is pressed, the capture
                // key is not checked.
                SetPhotoMode(!_photo);
            }
            else if (_photo && PointerInput.CapturePressed())
            {
                // Only reached while _photo is true, which SetPhotoMode sets after creating
                // _photoHint, so TakePhoto always finds the hint label.
                TakePhoto();
            }

            // L'indication du mode photo s'efface d'elle-même après quelques secondes.
            if (_photo && _photoHintUntil > 0f && Time.unscaledTime >= _photoHintUntil)
            {
                _photoHintUntil = 0f;
                _photoHint.AddToClassList("photo-hint--gone");
            }
        }

        /// <summary>Mode photo actif.</summary>
        public bool PhotoActive => _photo;

        /// <summary>Active ou quitte le mode photo : le HUD passe en retrait,
        /// une indication s'affiche et la caméra en est informée.</summary>
        public void SetPhotoMode(bool on)
        {
            // EnsureReady comes first because the hint label is added to the root built there.
            EnsureReady();
            _photo = on;
            var root = Root;
            root.EnableInClassList("hud-root--photo", on);
            if (_photoHint == null)
            {
                // The hint is created on first use and kept afterwards; it ignores picking so it
                // never blocks clicks on the world.
                _photoHint = new Label { pickingMode = PickingMode.Ignore };
                _photoHint.AddToClassList("photo-hint");
                root.Add(_photoHint);
            }
            _photoHint.text = "Mode photo — F12 : capture · F10 : quitter";
            _photoHint.EnableInClassList("photo-hint--gone", !on);
            // Leaving photo mode clears the deadline and hides the hint until the next toggle.
            _photoHintUntil = on ? Time.unscaledTime + PhotoMode.HintSeconds : 0f;
            // The camera is told after the HUD state changes, so the camera and the HUD always get
            // the same flag.
            ApplyPhotoToCamera();
        }

        // Capture de la vue en mode photo, enregistrée dans le dossier Captures.
        private void TakePhoto()
        {
            // The returned value is only logged; the hint is shown again for another
            // PhotoMode.HintSeconds.
            var file = PhotoMode.Capture(DateTime.Now);
            Debug.Log($"[Photo] Capture : {file}");
            _photoHint.text = "Capture enregistrée (dossier Captures)";
            _photoHint.RemoveFromClassList("photo-hint--gone");
            _photoHintUntil = Time.unscaledTime + PhotoMode.HintSeconds;
        }

        /// <summary>Transmet le mode photo à l'ambiance de la caméra principale,
        /// si elle en porte une.</summary>
        private void ApplyPhotoToCamera()
        {
            // Does nothing when there is no main camera or it has no AmbianceGrade component.
            var grade = Camera.main != null ? Camera.main.GetComponent<AmbianceGrade>() : null;
            if (grade != null)
            {
                grade.SetPhoto(_photo);
            }
        }

        private TooltipModel MenuTooltip(string button, string title, string hint)
        {
            // Only the stats button gets a second line, and only while points remain: 1 gives "1
            // point à répartir", 3 gives "3 points à répartir".
            if (button == "btn-stats" && _statsPoints > 0)
            {
                var points = _statsPoints == 1
                    ? "1 point à répartir"
                    : _statsPoints.ToString(CultureInfo.InvariantCulture) + " points à répartir";
                return new TooltipModel(title, "rarity-0", new[] { hint, points });
            }
            return new TooltipModel(title, "rarity-0", new[] { hint });
        }

        private void OnDestroy()
        {
            // Ne jamais laisser un focus flottant entre deux scènes.
            PointerInput.TextInputActive = false;
        }

        private static void SetBar(VisualElement fill, float ratio)
        {
            // The ratio is clamped to 0..1 and turned into a percent width: 1.4 gives 100%, -0.2
            // gives 0%, 0.37 gives 37%.
            fill.style.width = new Length(Mathf.Clamp01(ratio) * 100f, LengthUnit.Percent);
        }

        /// <summary>Teinte la bordure haute du bandeau de zone à la couleur donnée.</summary>
        public void SetZoneAccent(Color accent)
        {
            // Does not call EnsureReady; before setup _zone is null and the call does nothing.
            if (_zone == null)
            {
                return;
            }

            _zone.style.borderTopColor = accent;
            _zone.style.borderTopWidth = ZoneAccent.TopWidth;
        }

        /// <summary>Affiche le nom de la carte ; un changement de carte joue
        /// l'entrée du bandeau de zone (classe retirée au bout du délai).</summary>
        public void SetMap(string mapName)
        {
            EnsureReady();
            // Compares with the text shown before, so setting the same map again, or an empty or
            // null name, replays nothing.
            var previous = _map.text;
            _map.text = mapName ?? string.Empty;
            if (string.IsNullOrEmpty(_map.text) || _map.text == previous)
            {
                return;
            }
            // Pausing the pending removal stops an earlier intro from removing the class early and
            // cutting short the intro that restarts here.
            _zoneIntro?.Pause();
            _zone.AddToClassList("hud-zone--intro");
            _zoneIntro = _zone.schedule.Execute(() => _zone.RemoveFromClassList("hud-zone--intro")).StartingIn(ZoneIntroMs);
        }

        public void SetCellInfo(string text)
        {
            EnsureReady();
            _cell.text = text ?? string.Empty;
        }

        /// <summary>Courte notification, masquée après <paramref name="seconds"/>
        /// secondes (Update).</summary>
        public void ShowToast(string text, float seconds = 2.5f)
        {
            EnsureReady();
            // An empty or null text leaves the current toast, its deadline and the Notified event
            // untouched.
            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            _toast.text = text;
            _toast.SetVisible(true);
            // Each new toast replaces the text and restarts the deadline: seconds 2.5 at unscaled
            // time 10 hides it at 12.5.
            _toastUntil = Time.unscaledTime + seconds;
            Notified?.Invoke();

            // Animation d'entrée, sauf mouvement réduit : la classe est retirée
            // une frame plus tard pour déclencher la transition.
            if (UiMotion.Enabled)
            {
                _toast.AddToClassList("hud-toast--entering");
                // 16 ms is about one frame at 60 frames per second, long enough for the style with
                // the entering class to be applied before the class is removed.
                _toast.schedule.Execute(() => _toast.RemoveFromClassList("hud-toast--entering")).StartingIn(16);
            }
        }

        // Convention UI ↔ 3D : les coordonnées du panel (y vers le bas) aux
        // coordonnées écran Unity (y vers le haut) avant ScreenPointToRay.
        public bool IsPointerOverUi(Vector2 screenPosition)
        {
            EnsureReady();
            var panel = _root != null ? _root.panel : null;
            if (panel == null)
            {
                return false;
            }

            // Flips y before converting: with Screen.height 1080, a pointer at y 100 becomes 980.
            var panelPoint = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screenPosition.x, Screen.height - screenPosition.y));
            // Walks from the picked element up through its ancestors; the first Button or
            // TextField, or the first element with a blocking class, makes the point count as UI.
            for (var element = panel.Pick(panelPoint); element != null; element = element.parent)
            {
                if (element is Button or TextField)
                {
                    return true;
                }

                // The chat panel itself blocks only while active, that is while it holds focus,
                // but its buttons and fields still block through the first test, and its ancestors
                // are still checked.
                if (element != _chatPanel || _chatPanel.ClassListContains("chat-panel--active"))
                {
                    foreach (var klass in BlockingClasses)
                    {
                        if (element.ClassListContains(klass))
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        public void ReleaseFocus()
        {
            // Nothing to blur before setup or while the root is detached from a panel.
            if (!_ready || _root.panel == null)
            {
                return;
            }

            (_root.panel.focusController.focusedElement as VisualElement)?.Blur();
        }

        public void SetSelf(EntityInfo self, ClassEntry classEntry)
        {
            EnsureReady();
            _name.text = self.Name;
            // The initial is set before the portrait, which is inserted behind it in the same
            // medal.
            _initial.text = Initial(self.Name);
            ShowSelfPortrait(self);
            _classText = classEntry != null ? classEntry.displayName : self.ClassId;
            _classLabel.text = _classText;
            SetLevel(self.Level);
            _hp = self.CurrentHp;
            // The maximum is reset to unknown, so the text reads "PV 42" without a maximum and the
            // bar is never low until SetVitals supplies one.
            _maxHp = 0;
            ShowHp();
        }

        /// <summary>Portrait rendu du personnage, monté derrière l'initiale dans
        /// la médaille. Sans rendu (classe inconnue ou portrait indisponible),
        /// l'initiale reste seule.</summary>
        private void ShowSelfPortrait(EntityInfo self)
        {
            var medal = _initial.parent;
            var portrait = medal.Q("hud-portrait");
            // No class id means no portrait lookup; a null texture, from either path, falls back
            // to the initial alone.
            var texture = string.IsNullOrEmpty(self.ClassId) ? null : Art.Portraits.Get(Art.ArtCatalog.ClassKey(self.ClassId), self.EntityId, self.Appearance);
            if (texture == null)
            {
                // Removes a portrait left by an earlier SetSelf so a stale picture does not stay.
                portrait?.RemoveFromHierarchy();
                medal.RemoveFromClassList("hud-medal--portrait");
                return;
            }

            if (portrait == null)
            {
                portrait = new VisualElement { name = "hud-portrait", pickingMode = PickingMode.Ignore };
                portrait.AddToClassList("hud-portrait");
                // Index 0 places the portrait first among the medal's children, so it is drawn
                // behind the initial label.
                medal.Insert(0, portrait);
            }

            portrait.style.backgroundImage = new StyleBackground(Background.FromRenderTexture(texture));
            medal.AddToClassList("hud-medal--portrait");
        }

        public void SetVitals(int hp, int maxHp, int level)
        {
            EnsureReady();
            // The level goes through SetLevel, so a rise seen here also triggers the glow and
            // LevelReached.
            SetLevel(level);
            _hp = hp;
            _maxHp = maxHp;
            ShowHp();
        }

        private void ShowHp()
        {
            // With maxHp 80 and hp 15 the text is "PV 15 / 80"; with no known maximum it is "PV
            // 15".
            _hpText.text = _maxHp > 0 ? $"PV {_hp} / {_maxHp}" : $"PV {_hp}";
            var ratio = CharacterViewModel.HpRatio(_hp, _maxHp);
            SetBar(_hpFill, ratio);
            // Requires a known maximum; with 15 of 80 the ratio is 0.1875, below 0.25, so the bar
            // is marked low and the pulse scheduled in EnsureReady starts.
            var low = _maxHp > 0 && ratio < LowHpRatio;
            _hpFill.parent.EnableInClassList("bar--low", low);
            if (!low)
            {
                // Clears any pulse state at once instead of waiting for the next pulse tick.
                _hpFill.parent.RemoveFromClassList("bar--pulse");
            }
        }

        private void SetLevel(int level)
        {
            _level.text = level.ToString(CultureInfo.InvariantCulture);
            var previous = _shownLevel;
            _shownLevel = level;

            // Une hausse de niveau fait briller la médaille ; la première
            // lecture de la session entre en silence.
            if (previous > 0 && level > previous)
            {
                var medal = _initial.parent;
                medal.AddToClassList("hud-medal--glow");
                medal.schedule.Execute(() => medal.RemoveFromClassList("hud-medal--glow")).StartingIn(2400);
                LevelReached?.Invoke(level);
            }
        }

        public event Action<int> LevelReached;

        /// <summary>Levé à chaque notification affichée par <see cref="ShowToast"/>.</summary>
        public event Action Notified;

        /// <summary>Couche projetée par-dessus la 3D pour les fx du combat.</summary>
        public VisualElement FxLayer
        {
            // Looked up on each read rather than stored in a field.
            get { EnsureReady(); return _root.Require<VisualElement>("fx-layer"); }
        }

        /// <summary>Libellé du montant de flouz.</summary>
        public VisualElement FlouzLabel
        {
            get { EnsureReady(); return _flouz; }
        }

        public bool ActionBarVisible
        {
            // Reports false before setup even though the field starts true.
            get { return _ready && _actionBarVisible; }
        }

        /// <summary>Bouton de la barre de raccourcis, retrouvé par son nom.</summary>
        public VisualElement MenuButton(string name)
        {
            EnsureReady();
            return _actionBar.Q<VisualElement>(name);
        }

        /// <summary>Initiale affichée dans la médaille : première lettre du nom.</summary>
        public static string Initial(string name)
        {
            // Null, empty or all-whitespace names show "?".
            if (string.IsNullOrWhiteSpace(name))
            {
                return "?";
            }

            var trimmed = name.Trim();
            // If the first char is a surrogate and another follows, both chars are kept unchanged
            // so the symbol is not split; otherwise the first char is upper-cased: "  élodie"
            // gives "É".
            return char.IsSurrogate(trimmed[0]) && trimmed.Length > 1
                ? trimmed.Substring(0, 2)
                : char.ToUpperInvariant(trimmed[0]).ToString();
        }

        public void SetExperience(long experience, long floor, long next)
        {
            EnsureReady();
            SetBar(_xpFill, CharacterViewModel.ExperienceRatio(experience, floor, next));
            _xpText.text = CharacterViewModel.ExperienceText(experience, floor, next);
        }

        /// <summary>Montant de flouz, au format de <see cref="ItemText"/>.</summary>
        public void SetFlouz(long flouz)
        {
            EnsureReady();
            _flouz.text = ItemText.Flouz(flouz);
        }

        public void SetStatsBadge(int points)
        {
            EnsureReady();
            _statsPoints = Math.Max(0, points);
            // Negative values count as 0 and hide the badge; above 99 the text is capped, so 150
            // shows "99+".
            _badge.text = _statsPoints > 99 ? "99+" : _statsPoints.ToString(CultureInfo.InvariantCulture);
            _badge.SetVisible(_statsPoints > 0);
        }

        /// <summary>Affiche ou masque la barre des raccourcis.</summary>
        public void SetActionBarVisible(bool visible)
        {
            EnsureReady();
            _actionBar.SetVisible(visible);
            // The field mirrors the visibility for ActionBarVisible.
            _actionBarVisible = visible;
        }

        public void SetNetwork(TimeSpan rtt, ConnectionPhase phase)
        {
            EnsureReady();
            // Once in the world the round trip is shown rounded to whole milliseconds, so 42.6 ms
            // shows "Ping : 43 ms"; in any other phase the phase name is shown.
            _network.text = phase == ConnectionPhase.InWorld
                ? $"Ping : {Mathf.RoundToInt((float)rtt.TotalMilliseconds)} ms"
                : phase.ToString();
        }

        public void SetStatus(string text)
        {
            EnsureReady();
            _status.text = text ?? string.Empty;
        }

        public void ShowTooltip(TooltipModel model, Vector2 panelPoint)
        {
            EnsureReady();
            // A null model hides the tooltip, which lets hover providers return null to show
            // nothing.
            if (model == null)
            {
                HideTooltip();
                return;
            }

            // Pointer moves call this many times with equal content, so the elements are rebuilt
            // only when the text-based key differs.
            var key = TooltipKey(model);
            if (key != _tooltipModelKey)
            {
                _tooltipModelKey = key;
                FillTooltip(model);
            }

            // Position bornée à la racine : l'infobulle ne sort pas du document.
            var rootRect = _root.layout;
            // Before the first layout pass the sizes are 0 or undefined, so fixed fallbacks are
            // used.
            var width = rootRect.width > 1f ? rootRect.width : 1920f;
            var height = rootRect.height > 1f ? rootRect.height : 1080f;
            var tooltipWidth = _tooltip.layout.width > 1f ? _tooltip.layout.width : 340f;
            // Fallback height estimate: 3 lines and 2 deltas give 60 + 60 + 40 = 160.
            var tooltipHeight = _tooltip.layout.height > 1f ? _tooltip.layout.height : 60f + model.Lines.Count * 20f + model.Deltas.Count * 20f;
            // Flips to the left of the pointer when it would overflow: with width 1920, tooltip
            // 340 and x 1700, 1700+18+340 = 2058 > 1920, so left = 1700-12-340 = 1348.
            var left = panelPoint.x + 18f + tooltipWidth > width ? panelPoint.x - 12f - tooltipWidth : panelPoint.x + 18f;
            // Pulls it up to stay 8 px above the bottom: y 1000, height 1080 and tooltip 100 give
            // min(1018, 972) = 972; the Max calls below keep both coordinates at or above 0.
            var top = Mathf.Min(panelPoint.y + 18f, height - tooltipHeight - 8f);
            _tooltip.style.left = Mathf.Max(0f, left);
            _tooltip.style.top = Mathf.Max(0f, top);
            _tooltip.SetVisible(true);
        }

        private static string TooltipKey(TooltipModel model)
        {
            // Joins every displayed field with '|', so two models with the same text share a key
            // and reuse the drawn content.
            var key = new System.Text.StringBuilder(model.Title).Append('|').Append(model.RarityClass).Append('|').Append(model.IconKey);
            foreach (var line in model.Lines)
            {
                key.Append('|').Append(line);
            }

            key.Append('|').Append(model.ComparedTo);
            foreach (var delta in model.Deltas)
            {
                key.Append('|').Append(delta.Text);
            }

            return key.ToString();
        }

        private void FillTooltip(TooltipModel model)
        {
            // Couleur de qualité : classe portée par le titre et par la boîte ;
            // les classes de la rareté précédente sont retirées.
            if (!string.IsNullOrEmpty(_tooltipRarity))
            {
                // The rarity class goes both as given on the title and with a "tooltip--" prefix
                // on the box; both are removed before the new rarity is applied.
                _tooltipTitle.RemoveFromClassList(_tooltipRarity);
                _tooltip.RemoveFromClassList("tooltip--" + _tooltipRarity);
            }

            _tooltipRarity = model.RarityClass;
            if (!string.IsNullOrEmpty(_tooltipRarity))
            {
                _tooltipTitle.AddToClassList(_tooltipRarity);
                _tooltip.AddToClassList("tooltip--" + _tooltipRarity);
            }

            _tooltipTitle.text = model.Title;
            if (string.IsNullOrEmpty(model.IconKey))
            {
                UiIcons.Clear(_tooltipHead);
            }
            else
            {
                UiIcons.Apply(_tooltipHead, model.IconKey, model.Title, 36f);
            }

            // Lines and deltas are cleared and rebuilt in full each time the content changes.
            _tooltipLines.Clear();
            foreach (var line in model.Lines)
            {
                _tooltipLines.Add(UiBuild.MakeLabel(line, "tooltip-line"));
            }

            _tooltipDeltas.Clear();
            var compares = !string.IsNullOrEmpty(model.ComparedTo);
            // The compare block and its deltas appear only when ComparedTo is not empty; otherwise
            // any deltas in the model are not shown.
            _tooltipCompare.SetVisible(compares);
            if (compares)
            {
                _tooltipCompareTitle.text = model.ComparedTo;
                foreach (var delta in model.Deltas)
                {
                    // The sign of each delta picks its class: positive is a gain, negative a loss,
                    // 0 is the same.
                    _tooltipDeltas.Add(UiBuild.MakeLabel(delta.Text, "tooltip-delta",
                        delta.Sign > 0 ? "tooltip-delta--gain" : delta.Sign < 0 ? "tooltip-delta--loss" : "tooltip-delta--same"));
                }
            }
        }

        public void HideTooltip()
        {
            // Safe to call before setup; it simply does nothing then.
            if (_ready)
            {
                _tooltip.SetVisible(false);
            }
        }

        public void AttachTooltip(VisualElement target, Func<TooltipModel> model)
        {
            // The provider is called on each enter and move, so the content reflects current
            // state; evt.position is used directly as the panel point for placement.
            target.RegisterCallback<PointerEnterEvent>(evt => ShowTooltip(model(), evt.position));
            target.RegisterCallback<PointerMoveEvent>(evt => ShowTooltip(model(), evt.position));
            target.RegisterCallback<PointerLeaveEvent>(_ => HideTooltip());
        }

        public void ShowOverlay(string message, string buttonText, Action onButton)
        {
            EnsureReady();
            _overlayMessage.text = message ?? string.Empty;
            _overlayAction = onButton;
            _overlayButton.text = buttonText ?? string.Empty;
            // An empty or null button text hides the button, making the overlay a message only.
            _overlayButton.SetVisible(!string.IsNullOrEmpty(buttonText));
            _overlay.SetVisible(true);
        }

        public void HideOverlay()
        {
            EnsureReady();
            _overlay.SetVisible(false);
        }

        // Classes dont les éléments retiennent le pointeur au lieu du monde 3D.
        private static readonly string[] BlockingClasses = { "hud-panel", "window", "overlay" };
        private bool _actionBarVisible = true;
        private string _classText = string.Empty;
        /// <summary>
        /// Tuples of element name, tooltip title and keyboard shortcut; an empty shortcut makes the
        /// tooltip invite a click instead.
        /// </summary>
        private static readonly (string Button, string Title, string Shortcut)[] MenuButtons =
        {
            ("btn-inventory", "Inventaire", "I"),
            ("btn-stats", "Fiche du personnage", "C"),
            ("btn-spells", "Sorts", "S"),
            ("btn-quests", "Journal de quêtes", "J"),
            ("btn-map", "Carte", "M"),
            ("btn-spiral", "La Spirale : téléportation au Parvis, entrée et améliorations", string.Empty),
            ("btn-notebook", "Carnet des défis du jour et de la semaine", string.Empty),
            ("btn-renown", "Renommée : tes maîtrises, les Tenants et la Pierre des Premiers", string.Empty),
            ("btn-links", "Liens : amis, guilde et groupe", "G"),
            ("btn-settings", "Réglages", "Échap"),
        };
    }
}
