/*
 * Builds in code, on the UIDocument of the same object, a scrollable page of sample UI Toolkit
 * elements headed by a text report of the scale figures for the current screen size. OnEnable
 * clears the document root and calls Build. Build creates every sample through the Section, Row,
 * Column, Text, Button and Bar helpers, then stores the screen size and fills the report. Update
 * compares Screen.width and Screen.height with the stored pair and rewrites the report only when
 * they change; the scale buttons call Refresh themselves because the screen size stays the same.
 * Report is static and reads only its arguments and UiScale, so it runs without a scene, while
 * Capture saves a PNG of the screen.
 */
using System.IO;
using UnityEngine;
using UnityEngine.UIElements;

namespace Peltedex.Client.UI
{
    /// <summary>
    /// Banc de vérification de l'interface (UXML/USS) à toutes les résolutions. Il montre :
    ///  - le rapport d'échelle (facteur, hauteur logique, disposition compacte ou non) ;
    ///  - les réglages d'échelle et la capture ;
    ///  - les jauges, les boutons, la barre de menus, les textes, l'info-bulle et une fenêtre ;
    /// à photographier à 1280×720, 1664×742, 1920×1080, 2560×1440 et 3440×1440. Capture : bouton
    /// « Capture » (voir <see cref="Capture"/>).
    /// </summary>
    public sealed class InterfaceGallery : MonoBehaviour
    {
        /// <summary>Résolutions de contrôle.</summary>
        public static readonly Vector2Int[] CheckResolutions =
        {
            new Vector2Int(1280, 720), new Vector2Int(1664, 742), new Vector2Int(1920, 1080),
            new Vector2Int(2560, 1440), new Vector2Int(3440, 1440)
        };

        /// <summary>
        /// Stays null until Build runs, so when OnEnable returns early for a missing UIDocument,
        /// Update and Refresh do nothing.
        /// </summary>
        private Label _report;
        private VisualElement _root;
        /// <summary>
        /// Last screen size the report was written for; Build seeds it so the first Update does not
        /// redo the same report.
        /// </summary>
        private int _lastWidth;
        private int _lastHeight;

        /// <summary>Rapport d'échelle pour une résolution et un réglage donnés (pure : testable sans scène).</summary>
        public static string Report(int width, int height, float userFactor, bool autoFloor)
        {
            // The factor is computed once and passed to TextPixels, LogicalHeight and IsCompact,
            // so every figure in the line matches the same factor.
            float factor = UiScale.EffectiveFactor(width, height, userFactor, autoFloor);
            float textPixels = UiScale.TextPixels(width, height, factor);
            // Fields in order: size, screen scale, factor with the user setting beside it, base
            // text size, logical height, layout kind, and a readability verdict that allows 0.01
            // px of slack below MinTextPixels. With a minimum of 12, a text size of 11.995 still
            // passes, so float rounding does not flip the verdict.
            return width + " × " + height + " · échelle écran " + UiScale.ScreenScale(width, height).ToString("0.00")
                + " · facteur " + factor.ToString("0.00") + " (réglage " + userFactor.ToString("0.00") + ")"
                + " · texte de base " + textPixels.ToString("0.0") + " px"
                + " · hauteur logique " + UiScale.LogicalHeight(width, height, factor).ToString("0")
                + " · " + (UiScale.IsCompact(width, height, factor) ? "disposition compacte" : "disposition normale")
                + (textPixels + 0.01f >= UiScale.MinTextPixels ? " · lisible" : " · TROP PETIT");
        }

        private void OnEnable()
        {
            var document = GetComponent<UIDocument>();
            // Returns before touching _root, so the page stays unbuilt and _report stays null.
            if (document == null) { Debug.LogError("[Interface] Galerie : il faut un UIDocument sur le même objet."); return; }
            _root = document.rootVisualElement;
            // Clear removes anything the document already held, so only the built samples show,
            // and each OnEnable starts over.
            _root.Clear();
            _root.AddToClassList("gallery-root");
            // Lets the root fill its panel so the ScrollView under it can grow too.
            _root.style.flexGrow = 1f;
            Build(_root);
        }

        private void Update()
        {
            // Polling check: the report is rebuilt only on a frame where the screen size differs
            // from the last one seen.
            if (_report == null || (Screen.width == _lastWidth && Screen.height == _lastHeight)) return;
            _lastWidth = Screen.width;
            _lastHeight = Screen.height;
            Refresh();
        }

        private void Refresh()
        {
            // Reads UiScale.Factor and UiScale.AutoFloor at call time, so it reflects a setting
            // changed just before.
            if (_report != null) _report.text = Report(Screen.width, Screen.height, UiScale.Factor, UiScale.AutoFloor);
        }

        // ================================================================================================
        // Construction par API.
        // ================================================================================================
        private void Build(VisualElement root)
        {
            var page = new ScrollView();
            page.style.flexGrow = 1f;
            page.contentContainer.style.paddingLeft = 24f;
            page.contentContainer.style.paddingRight = 24f;
            page.contentContainer.style.paddingTop = 16f;
            root.Add(page);

            // Rich text is off so the report shows its characters literally.
            _report = new Label { enableRichText = false };
            _report.AddToClassList("hud-panel");
            page.Add(_report);

            // Contrôles du réglage.
            var controls = Row(page, "Réglages");
            // Passes the current factor plus or minus Step to UiScale.Set. Refresh is needed here
            // because the screen size has not changed, so Update would not redraw.
            controls.Add(Button("Interface −", () => { UiScale.Set(UiScale.Factor - UiScale.Step); Refresh(); }, "button--small"));
            controls.Add(Button("Interface +", () => { UiScale.Set(UiScale.Factor + UiScale.Step); Refresh(); }, "button--small"));
            // Flips AutoFloor, which Report then passes to EffectiveFactor.
            controls.Add(Button("Plancher de texte", () => { UiScale.AutoFloor = !UiScale.AutoFloor; Refresh(); }, "button--small"));
            controls.Add(Button("Capture", Capture, "button--primary"));

            // Jauges : points de vie et expérience, avec texte.
            var bars = Column(page, "Jauges");
            // Each ratio becomes a percent width in Bar: 0.72 gives a fill 72% of the 360 px bar.
            bars.Add(Bar("bar-fill--hp", 0.72f, "PV 72 / 100"));
            bars.Add(Bar("bar-fill--hp", 0.18f, "PV 18 / 100 (bas)"));
            bars.Add(Bar("bar-fill--xp", 0.40f, "Expérience 40 %"));

            // Boutons de chaque variante.
            var buttons = Row(page, "Boutons");
            // A null action makes the helper skip the click subscription, so these buttons only
            // show their style.
            buttons.Add(Button("Principal", null, "button--primary"));
            buttons.Add(Button("Standard", null));
            buttons.Add(Button("Petit", null, "button--small"));
            buttons.Add(Button("Lien", null, "button--link"));
            var disabled = Button("Désactivé", null);
            disabled.SetEnabled(false);
            buttons.Add(disabled);

            // Barre de menus.
            var menus = Row(page, "Barre de menus");
            foreach (string label in new[] { "Inventaire", "Fiche", "Sorts", "Quêtes", "Carte", "Réglages" })
            {
                // Built directly rather than through the Button helper, so these get only
                // "menu-button" and not the base "button" class.
                var menuButton = new Button { text = label };
                menuButton.AddToClassList("menu-button");
                menus.Add(menuButton);
            }

            // Textes : titre, courant, petit.
            var texts = Column(page, "Textes");
            texts.Add(Text("Titre de fenêtre", "window-title"));
            texts.Add(Text("Texte courant : l'Île des Brisants s'étend au nord du Parvis."));
            texts.Add(Text("Petit texte de raccourci : Espace", "bar-text"));

            // Info-bulle affichée en place.
            var tips = Row(page, "Info-bulle");
            var tip = new VisualElement();
            tip.AddToClassList("tooltip");
            // Inline Relative position and Flex display take precedence over the "tooltip" class,
            // so the tooltip sits in the row's flow and is visible.
            tip.style.position = Position.Relative;
            tip.style.display = DisplayStyle.Flex;
            tip.Add(Text("Lame du Veilleur", "tooltip-title"));
            tip.Add(Text("+12 Force · +8 Vitalité"));
            tips.Add(tip);

            // Fenêtre de taille fixe.
            var windows = Column(page, "Fenêtre");
            var window = new VisualElement();
            window.AddToClassList("window");
            window.style.position = Position.Relative;
            // A fixed 440 × 160 box gives a constant frame to check text against at each
            // resolution.
            window.style.width = 440f;
            window.style.height = 160f;
            window.Add(Text("Fiche du personnage", "window-title"));
            window.Add(Text("Niveau 12 · Sorcier"));
            windows.Add(window);

            _lastWidth = Screen.width;
            _lastHeight = Screen.height;
            Refresh();
        }

        /// <summary>
        /// Adds a title label and then an empty holder directly after it on the page; callers fill
        /// the returned holder.
        /// </summary>
        private static VisualElement Section(VisualElement page, string title)
        {
            var label = new Label(title) { enableRichText = false };
            label.AddToClassList("window-title");
            label.style.marginTop = 14f;
            page.Add(label);
            var holder = new VisualElement();
            page.Add(holder);
            return holder;
        }

        private static VisualElement Row(VisualElement page, string title)
        {
            var holder = Section(page, title);
            // Row direction with wrapping, so items move to a new line instead of overflowing on
            // narrow screens.
            holder.style.flexDirection = FlexDirection.Row;
            holder.style.flexWrap = Wrap.Wrap;
            return holder;
        }

        /// <summary>
        /// Same as Section: the holder keeps the default column direction.
        /// </summary>
        private static VisualElement Column(VisualElement page, string title) => Section(page, title);

        private static Label Text(string text, string css = null)
        {
            var label = new Label(text) { enableRichText = false };
            // A null or empty class name adds no class.
            if (!string.IsNullOrEmpty(css)) label.AddToClassList(css);
            return label;
        }

        private static Button Button(string text, System.Action onClick, params string[] classes)
        {
            var button = new Button { text = text };
            button.AddToClassList("button");
            // The base "button" class is added first, then each extra class in order; a null
            // action leaves the button without a handler.
            foreach (string css in classes) button.AddToClassList(css);
            if (onClick != null) button.clicked += onClick;
            return button;
        }

        /// <summary>Jauge de largeur fixe.</summary>
        private static VisualElement Bar(string fillClass, float ratio, string text)
        {
            var bar = new VisualElement();
            bar.AddToClassList("bar");
            bar.style.width = 360f;
            bar.style.marginBottom = 6f;
            var fill = new VisualElement();
            fill.AddToClassList("bar-fill");
            fill.AddToClassList(fillClass);
            // Ratios outside 0..1 are clamped first: 1.3 gives 100% and -0.2 gives 0%.
            fill.style.width = new StyleLength(new Length(Mathf.Clamp01(ratio) * 100f, LengthUnit.Percent));
            bar.Add(fill);
            var label = new Label(text) { enableRichText = false };
            label.AddToClassList("bar-text");
            // The label covers the fill, and Ignore keeps it from catching pointer events.
            label.pickingMode = PickingMode.Ignore;
            bar.Add(label);
            return bar;
        }

        private void Capture()
        {
            string folder = Path.Combine(Application.persistentDataPath, "captures");
            Directory.CreateDirectory(folder);
            // Example name: "galerie-1920x1080-143005.png", from local hours, minutes and seconds;
            // two captures in the same second at the same size get the same name.
            string path = Path.Combine(folder, "galerie-" + Screen.width + "x" + Screen.height + "-" + System.DateTime.Now.ToString("HHmmss") + ".png");
            ScreenCapture.CaptureScreenshot(path);
            Debug.Log("[Interface] Capture : " + path);
        }
    }
}
