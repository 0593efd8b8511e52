using System;
using System.Collections.Generic;
using Peltedex.Client.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace Peltedex.Client.Gameplay
{
    /// <summary>
    /// Suivi des fenêtres ouvertes : chargement, ouverture / fermeture, ordre d'affichage et
    /// déplacement par la barre du haut. Des fenêtres de colonnes différentes peuvent être
    /// ouvertes en même temps ; ouvrir une fenêtre ferme celles dont la colonne recouvre la sienne.
    /// </summary>
    public sealed class UiWindows
    {
        public const string EnteringClass = "window--entering";

        public const string MenuOpenClass = "menu-button--open";

        public const float VisibleMargin = 120f;

        public const float HeaderGrip = 52f;

        private readonly VisualElement _container;

        private readonly List<VisualElement> _stack = new List<VisualElement>();

        private readonly Dictionary<string, VisualElement> _byName = new Dictionary<string, VisualElement>(StringComparer.Ordinal);

        private readonly Dictionary<VisualElement, VisualElement> _menuButtons = new Dictionary<VisualElement, VisualElement>();

        private static readonly string[] Corners =
        {
            "window-corner--tl",
            "window-corner--tr",
            "window-corner--bl",
            "window-corner--br",
        };

        public event Action<VisualElement> WindowOpened;

        public event Action<VisualElement> WindowClosed;

        public UiWindows(VisualElement container)
        {
            _container = container ?? throw new ArgumentNullException(nameof(container));
        }

        public bool AnyOpen => _stack.Count > 0;

        /// <summary>
        /// Ajoute l'ombre, les coins et le filet sous la barre du haut ; une fenêtre déjà
        /// décorée est laissée telle quelle.
        /// </summary>
        public static void Decorate(VisualElement window)
        {
            // A corner ornament marks a window as already decorated, so a second call adds nothing
            // twice.
            if (window == null || window.Q(null, "window-corner") != null)
                return;

            var shadow = new VisualElement { pickingMode = PickingMode.Ignore };
            shadow.AddToClassList("window-shadow");
            // The shadow goes in first so it lies behind all other children.
            window.Insert(0, shadow);

            foreach (string corner in Corners)
            {
                var ornament = new VisualElement { pickingMode = PickingMode.Ignore };
                ornament.AddToClassList("window-corner");
                ornament.AddToClassList(corner);
                window.Add(ornament);
            }

            VisualElement header = window.Q(null, "window-header");
            // The rule is only added under a header that is a direct child, since it is inserted
            // by the header's index in the window.
            if (header == null || header.parent != window)
                return;
            var rule = new VisualElement { pickingMode = PickingMode.Ignore };
            rule.AddToClassList("window-rule");
            var gem = new VisualElement { pickingMode = PickingMode.Ignore };
            gem.AddToClassList("window-rule-gem");
            rule.Add(gem);
            window.Insert(window.IndexOf(header) + 1, rule);
        }
        
        public VisualElement Load(string resource, string rootName)
        {
            // A window already loaded under this root name is returned as is, so its tree is never
            // cloned twice into the container.
            if(this._byName.TryGetValue(rootName, out VisualElement existing))
                return existing;
            
            VisualTreeAsset asset = Resources.Load<VisualTreeAsset>("UI/Windows/" + resource);
            if (asset == null)
                throw new InvalidOperationException("Fenêtre « " + resource + " » introuvable (Resources/UI/Windows/" + resource + ".uxml).");
            // The tree is cloned straight into the container, so the root must be looked up there
            // by name afterwards.
            asset.CloneTree(this._container);
            VisualElement window = this._container.Require<VisualElement>(rootName);
            UiWindows.Decorate(window);
            this.MakeDraggable(window);

            _byName[rootName] = window;
            return window;
        }

        /// <summary>
        /// Un clic dans la fenêtre la passe devant les autres. La barre du haut la déplace à
        /// l'intérieur de la zone d'affichage, et un double‑clic la remet à sa place.
        /// </summary>
        private void MakeDraggable(VisualElement window)
        {
            // Trickle-down makes the window rise even when a child handles and stops the click.
            window.RegisterCallback<PointerDownEvent>(_ => this.Raise(window), TrickleDown.TrickleDown);

            VisualElement header = window.Q(null, "window-header");
            if (header == null)
                return;

            bool dragging = false;
            Vector2 pointerStart = Vector2.zero;
            Vector2 windowStart = Vector2.zero;

            header.RegisterCallback<PointerDownEvent>(evt =>
            {
                // Only the primary button drags, and presses on a button in the header are left to
                // that button.
                if (evt.button != 0 || UiWindows.IsInsideButton(evt.target as VisualElement, header))
                    return;

                if (evt.clickCount == 2)
                {
                    UiWindows.ResetPosition(window);
                    return;
                }

                // The current on-screen position is pinned first, so a window laid out by right,
                // bottom or translate does not jump when the drag starts.
                windowStart = window.parent.WorldToLocal(window.worldBound.position);
                UiWindows.PinAt(window, windowStart);

                pointerStart = evt.position;
                dragging = true;
                header.CapturePointer(evt.pointerId);
                header.AddToClassList("window-header--dragging");
                evt.StopPropagation();
            });

            header.RegisterCallback<PointerMoveEvent>(evt =>
            {
                // Moves are ignored unless this header still holds the capture for that pointer.
                if (!dragging || !header.HasPointerCapture(evt.pointerId))
                    return;

                // The offset is measured from the press, not accumulated per move, so clamping on
                // one move never drifts later ones.
                Vector2 moved = windowStart + ((Vector2)evt.position - pointerStart);
                UiWindows.PinAt(window, UiWindows.ClampToArea(moved, window.layout.size, window.parent.layout.size));
                evt.StopPropagation();
            });

            void Release(int pointerId)
            {
                if (!dragging)
                    return;

                dragging = false;
                header.RemoveFromClassList("window-header--dragging");
                if (header.HasPointerCapture(pointerId))
                    header.ReleasePointer(pointerId);
            }

            header.RegisterCallback<PointerUpEvent>(evt => Release(evt.pointerId));

            // La capture peut être retirée (menu contextuel, autre fenêtre…) : on relâche alors.
            header.RegisterCallback<PointerCaptureOutEvent>(evt => Release(evt.pointerId));
        }

        /// <summary>
        /// Borne la position à la zone : une marge laissée visible sur les bords suffit, et le
        /// haut reste au bord, sans quoi la barre du haut échapperait à la souris.
        /// </summary>
        public static Vector2 ClampToArea(Vector2 position, Vector2 windowSize, Vector2 area)
        {
            // Windows may slide off either side as long as VisibleMargin stays shown: with a 400
            // wide window in a 1920 area, x runs from -280 to 1800.
            float minX = VisibleMargin - windowSize.x;
            float maxX = area.x - VisibleMargin;
            // The top edge is held at 0 and the bottom at HeaderGrip above the area's edge, so the
            // header stays reachable.
            float maxY = area.y - HeaderGrip;

            // The Max guards keep each range valid when the area is smaller than the margins.
            return new Vector2(
                Mathf.Clamp(position.x, minX, Mathf.Max(minX, maxX)),
                Mathf.Clamp(position.y, 0f, Mathf.Max(0f, maxY)));
        }

        private static void PinAt(VisualElement window, Vector2 position)
        {
            window.style.left = position.x;
            window.style.top = position.y;
            // Right, bottom and translate are reset so that left and top alone place the window.
            window.style.right = StyleKeyword.Auto;
            window.style.bottom = StyleKeyword.Auto;
            window.style.translate = new Translate(0, 0);
        }

        /// <summary>Double‑clic sur la barre : la fenêtre revient prendre sa place.</summary>
        private static void ResetPosition(VisualElement window)
        {
            // Null drops the inline values, letting the stylesheet place the window again.
            window.style.left = StyleKeyword.Null;
            window.style.top = StyleKeyword.Null;
            window.style.right = StyleKeyword.Null;
            window.style.bottom = StyleKeyword.Null;
            window.style.translate = StyleKeyword.Null;
        }

        /// <summary>Un clic sur la fermeture ne doit pas être confisqué pour déplacer la fenêtre.</summary>
        private static bool IsInsideButton(VisualElement target, VisualElement header)
        {
            for (VisualElement element = target; element != null && element != header; element = element.parent)
            {
                if (element is Button)
                    return true;
            }
            return false;
        }

        /// <summary>Une fenêtre ouverte passe devant les autres.</summary>
        private void Raise(VisualElement window)
        {
            // Windows not in the stack, that is not open, are brought neither forward nor in
            // order.
            int index = this._stack.IndexOf(window);
            if (index < 0)
                return;

            // The stack order mirrors the display order, and CloseTopmost relies on the last entry
            // being the one in front.
            if (index != this._stack.Count - 1)
            {
                this._stack.RemoveAt(index);
                this._stack.Add(window);
            }

            window.BringToFront();
        }

        /// <summary>
        /// Colonne d'une fenêtre : deux fenêtres dont les colonnes se recouvrent ne restent
        /// pas ouvertes en même temps.
        /// </summary>
        public static WindowColumn ColumnOf(string rootName)
        {
            return rootName switch
            {
                "win-stats" or "win-spells" or "win-quests" => WindowColumn.Left,
                "win-merchant" => WindowColumn.Right,
                "win-inventory" => WindowColumn.Wide,
                "win-dialogue" => WindowColumn.Bottom,
                _ => WindowColumn.Center,
            };
        }
        /// <summary>
        /// Symmetric: equal columns clash, and Wide clashes with every column but Bottom.
        /// </summary>
        public static bool Overlaps(WindowColumn a, WindowColumn b)
        {
            if (a == b)
                return true;
            if (a == WindowColumn.Wide)
                return b != WindowColumn.Bottom;
            if (b == WindowColumn.Wide)
                return a != WindowColumn.Bottom;

            return false;
        }

        /// <summary>
        /// Le bouton de la barre du haut qui ouvre / ferme une fenêtre : il s&#39;allume quand
        /// elle est ouverte (<see cref="UiWindows.MenuOpenClass"/>).
        /// </summary>
        public void BindMenuButton(VisualElement window, VisualElement button)
        {
            if (window == null || button == null)
                return;

            _menuButtons[window] = button;
            // The button state is synced at once, for a window that is already open when bound.
            button.EnableInClassList(UiWindows.MenuOpenClass, this.IsOpen(window));
        }

        public bool IsOpen(VisualElement window)
        {
            return _stack.Contains(window);
        }

        public void Show(VisualElement window)
        {
            // Closing rivals, the opening animation and WindowOpened happen only on a real open;
            // showing an open window just raises it.
            bool newlyOpened = !_stack.Contains(window);
            if (newlyOpened)
            {
                WindowColumn column = UiWindows.ColumnOf(window.name);
                // Une seule fenêtre ouverte par colonne : ouvrir le sac ferme la fiche de
                // personnage, et inversement.
                for (int i = this._stack.Count - 1; i >= 0; i--)
                {
                    // Hide removes from the stack while the loop runs; walking backwards with this
                    // guard keeps the index inside the list.
                    if (i >= this._stack.Count)
                        continue;
                    VisualElement open = this._stack[i];
                    if (open == window)
                        continue;
                    
                    if (UiWindows.Overlaps(UiWindows.ColumnOf(open.name), column))
                        this.Hide(open);
                }

                this._stack.Add(window);
            }

            // Reopening during the exit animation cancels it; the delayed hide then sees the
            // window in the stack and leaves it.
            window.RemoveFromClassList("window--leaving");
            UiHelpers.SetVisible(window, true);
            window.BringToFront();

            if (this._menuButtons.TryGetValue(window, out VisualElement button))
                button.AddToClassList(UiWindows.MenuOpenClass);

            if (!newlyOpened)
                return;

            window.AddToClassList(UiWindows.EnteringClass);
            // The entering class is dropped after about one frame so the stylesheet transition
            // toward the normal state can run.
            window.schedule.Execute(
                    new Action(() => window.RemoveFromClassList(UiWindows.EnteringClass)))
                .StartingIn(16);
            this.WindowOpened?.Invoke(window);
        }

        public void Hide(VisualElement window)
        {
            bool wasOpen = this._stack.Remove(window);

            // Avec les animations, la fenêtre joue sa sortie et n'est masquée qu'une fois le
            // délai écoulé.
            int delay = UiMotion.LeaveDelay(UiMotion.Enabled);
            // The exit is only animated for a window that was open, is attached to a panel and is
            // showing; otherwise it hides at once.
            if (wasOpen && delay > 0 && window.panel != null && window.resolvedStyle.display != DisplayStyle.None)
            {
                window.AddToClassList("window--leaving");
                window.schedule.Execute(new Action(() =>
                    {
                        // Si la fenêtre a été rouverte entre l’appel et l’échéance, on ne la
                        // masque pas.
                        if (!this._stack.Contains(window))
                        {
                            UiHelpers.SetVisible(window, false);
                            window.RemoveFromClassList("window--leaving");
                        }
                    }))
                    .StartingIn(delay);
            }
            else
            {
                UiHelpers.SetVisible(window, false);
            }

            if (this._menuButtons.TryGetValue(window, out VisualElement button))
                button.RemoveFromClassList(UiWindows.MenuOpenClass);

            // WindowClosed fires only when the window really left the stack, so hiding a closed
            // window raises no event.
            if (wasOpen)
                this.WindowClosed?.Invoke(window);
        }

        public void Toggle(VisualElement window)
        {
            if (this.IsOpen(window))
            {
                this.Hide(window);
                return;
            }

            this.Show(window);
        }

        /// <summary>Ferme la fenêtre du dessus.</summary>
        public bool CloseTopmost()
        {
            if (this._stack.Count == 0)
                return false;

            this.Hide(this._stack[this._stack.Count - 1]);
            return true;
        }

        public void CloseAll()
        {
            // Each Hide shrinks the stack, so the loop ends once all windows are closed, topmost
            // first.
            while (this._stack.Count > 0)
                this.Hide(this._stack[this._stack.Count - 1]);
        }
    }

    /// <summary>Colonne d&#39;affichage d&#39;une fenêtre.</summary>
    public enum WindowColumn
    {
        Left,
        Right,
        Wide,
        Bottom,
        Center,
    }
}
