// The typed commands that drive the player's UI in place of a mouse, a keyboard and a screen.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace Peltedex.Player
{
    public static class Commands
    {
        /// <summary>Runs one command line; false at quit. A wait gives the seconds to let frames run before the next command.</summary>
        public static bool Run(string line, out double wait)
        {
            wait = 0;
            string[] parts = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            string command = parts.Length > 0 ? parts[0] : string.Empty;
            string name = parts.Length > 1 ? parts[1] : string.Empty;
            switch (command)
            {
                case "":
                    break;
                case "quit":
                    return false;
                case "show" when name == "world":
                    Print(string.Join(Environment.NewLine, World()));
                    break;
                case "show":
                    Print(string.Join(Environment.NewLine, Displayed()));
                    break;
                case "pointer" when parts.Length > 2
                    && float.TryParse(name, NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                    && float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float y):
                    UnityEngine.InputSystem.InputState.MoveMouse(new Vector2(x, y));
                    break;
                case "mouse" when name == "left" || name == "right":
                    // Down on the next frame, up the one after, where the pointer is.
                    UnityEngine.InputSystem.InputState.Click(name == "left" ? 0 : 1);
                    break;
                case "wait" when double.TryParse(name, NumberStyles.Float, CultureInfo.InvariantCulture, out wait):
                    break;
                case "click":
                    Click(parts.Length > 2 ? name + " " + parts[2] : name);
                    break;
                case "type":
                    Type(name, parts.Length > 2 ? parts[2] : string.Empty);
                    break;
                case "key":
                    Key(name);
                    break;
                case "hover":
                    Hover(name);
                    break;
                default:
                    Print("Commands: show, show world, click NAME|TEXT, type NAME TEXT, key KEY, hover NAME, pointer X Y, mouse left|right, wait SECONDS, quit.");
                    break;
            }
            return true;
        }

        /// <summary>
        /// Each named element displayed, in every active UIDocument by sortingOrder: type, name, text or value. An
        /// element without a name that shows a text, a text field or a button is listed under its path from the nearest
        /// named ancestor (class-list/0/1), or else from its document's object (Gallery/0/1); a name seen before in the
        /// listing gets #2, #3… Those are the names click and type take. Then the labels, buttons and toggles OnGUI drew last frame.
        /// </summary>
        public static List<string> Displayed()
        {
            List<string> lines = new List<string>();
            foreach ((string name, VisualElement element) in DisplayedElements())
            {
                string line = element.GetType().Name + " " + name;
                if (element is TextField field)
                {
                    line += ": " + (field.isPasswordField ? new string('*', field.value.Length) : field.value);
                }
                else if (element is TextElement text)
                {
                    line += ": " + text.text;
                }
                else if (element is Slider slider)
                {
                    line += ": " + slider.value.ToString(CultureInfo.InvariantCulture);
                }
                else if (element is Toggle toggle)
                {
                    line += toggle.value ? ": on" : ": off";
                }
                lines.Add(element.enabledInHierarchy ? line : line + " (disabled)");
            }
            foreach ((string kind, string text, bool on) in GUI.drawn)
            {
                lines.Add("GUI " + kind + ": " + text + (kind == "Toggle" ? (on ? " [x]" : " [ ]") : string.Empty));
            }
            return lines;
        }

        /// <summary>
        /// Each active object that carries a Renderer: name, world position and, seen by Camera.main, screen position in
        /// pixels (origin at the bottom left, as pointer takes it), blank where off screen.
        /// </summary>
        public static List<string> World()
        {
            Camera camera = Camera.main;
            List<string> lines = new List<string>();
            foreach (GameObject go in PlayerLoop.Objects)
            {
                if (!go.activeInHierarchy || go.GetComponent<Renderer>() == null)
                {
                    continue;
                }
                Vector3 position = go.transform.position;
                string line = FormattableString.Invariant($"{go.name} ({position.x:0.##}, {position.y:0.##}, {position.z:0.##})");
                Vector3 screen = camera != null ? camera.WorldToScreenPoint(position) : new Vector3(-1f, -1f, -1f);
                if (screen.z > 0f && screen.x >= 0f && screen.x < Screen.width && screen.y >= 0f && screen.y < Screen.height)
                {
                    line += FormattableString.Invariant($" screen {screen.x:0} {screen.y:0}");
                }
                lines.Add(line);
            }
            return lines;
        }

        static IEnumerable<UIDocument> Documents() =>
            PlayerLoop.Objects.SelectMany(go => go.GetComponents<UIDocument>())
                .Where(document => document.isActiveAndEnabled && document.rootVisualElement != null)
                .OrderBy(document => document.sortingOrder);

        static List<(string Name, VisualElement Element)> DisplayedElements()
        {
            List<(string, VisualElement)> found = new List<(string, VisualElement)>();
            foreach (UIDocument document in Documents())
            {
                Collect(document.rootVisualElement, document.gameObject.name, false, found);
            }
            Dictionary<string, int> seen = new Dictionary<string, int>();
            for (int i = 0; i < found.Count; i++)
            {
                int count = seen[found[i].Item1] = seen.GetValueOrDefault(found[i].Item1) + 1;
                if (count > 1)
                {
                    found[i] = (found[i].Item1 + "#" + count, found[i].Item2);
                }
            }
            return found;
        }

        /// <summary>display: none hides the subtree; visibility: hidden is passed down to the children.</summary>
        static void Collect(VisualElement element, string path, bool hidden, List<(string, VisualElement)> found)
        {
            if (element.style.display.value == DisplayStyle.None)
            {
                return;
            }
            hidden |= element.style.visibility.value == Visibility.Hidden;
            if (!string.IsNullOrEmpty(element.name))
            {
                path = element.name;
            }
            if (!hidden && (!string.IsNullOrEmpty(element.name) || (path.Length > 0 && (element is TextElement { text.Length: > 0 } or TextField or Button))))
            {
                found.Add((path, element));
            }
            int index = 0;
            foreach (VisualElement child in element.Children())
            {
                Collect(child, path.Length > 0 ? path + "/" + index : string.Empty, hidden, found);
                index++;
            }
        }

        static VisualElement Find(string name)
        {
            VisualElement element = DisplayedElements().FirstOrDefault(e => e.Name == name).Element;
            if (element == null)
            {
                Print($"No displayed element named '{name}'.");
            }
            else if (!element.enabledInHierarchy)
            {
                Print($"'{name}' is disabled.");
                return null;
            }
            return element;
        }

        /// <summary>
        /// A press (which focuses) and a click: Button.clicked and the ClickEvent callbacks run. With no element of that
        /// name, the OnGUI button or toggle showing that text is pressed in the next frame.
        /// </summary>
        static void Click(string name)
        {
            if (DisplayedElements().All(e => e.Name != name) && GUI.drawn.Any(control => control.Kind != "Label" && control.Text == name))
            {
                GUI.Press(name);
                return;
            }
            VisualElement element = Find(name);
            if (element == null)
            {
                return;
            }
            element.SendEvent(new PointerDownEvent());
            element.Focus();
            element.SendEvent(new ClickEvent());
        }

        static VisualElement s_Hovered;

        /// <summary>
        /// The pointer leaves the element hovered before and enters the element NAME (a PointerLeaveEvent, then a
        /// PointerEnterEvent), at the pointer's position in panel coordinates.
        /// </summary>
        static void Hover(string name)
        {
            VisualElement element = Find(name);
            if (element == null)
            {
                return;
            }
            Vector2 mouse = UnityEngine.InputSystem.Mouse.current.position.ReadValue();
            Vector2 position = RuntimePanelUtils.ScreenToPanel(element.panel, new Vector2(mouse.x, Screen.height - mouse.y));
            s_Hovered?.SendEvent(new PointerLeaveEvent { position = position });
            s_Hovered = element;
            element.SendEvent(new PointerEnterEvent { position = position });
        }

        /// <summary>Replaces the field's text as selecting it all and typing does, up to maxLength, or sets a slider's value; ChangeEvent callbacks run.</summary>
        static void Type(string name, string text)
        {
            VisualElement element = Find(name);
            if (element == null)
            {
                return;
            }
            if (element is Slider slider && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float number))
            {
                // As typing into the slider's input field: the value, kept in its range; ChangeEvent callbacks run.
                slider.value = number;
                return;
            }
            if (element is not TextField field)
            {
                Print($"'{name}' is not a text field or a slider.");
                return;
            }
            field.Focus();
            field.value = field.maxLength >= 0 && text.Length > field.maxLength ? text.Substring(0, field.maxLength) : text;
        }

        /// <summary>
        /// A KeyDownEvent to the focused element, or else to every document root; and a press of the InputSystem
        /// keyboard's key, with the modifiers of a chord (Ctrl+L), which go down on the next frame (a wait after the key
        /// lets the world read it).
        /// </summary>
        static void Key(string name)
        {
            // A chord names its modifiers first: Ctrl+L, Shift+1.
            string[] parts = name.Split('+');
            name = parts[^1];
            List<UnityEngine.InputSystem.Key> chord = parts[..^1].Select(part => part.ToLowerInvariant() switch
            {
                "ctrl" => UnityEngine.InputSystem.Key.LeftCtrl,
                "shift" => UnityEngine.InputSystem.Key.LeftShift,
                "alt" => UnityEngine.InputSystem.Key.LeftAlt,
                _ => UnityEngine.InputSystem.Key.None
            }).ToList();
            KeyCode? key = name.ToLowerInvariant() switch
            {
                "enter" or "return" => KeyCode.Return,
                "esc" or "escape" => KeyCode.Escape,
                _ when name.Length == 1 && char.IsDigit(name[0]) => KeyCode.Alpha0 + (name[0] - '0'),
                _ => Enum.TryParse(name, true, out KeyCode parsed) ? parsed : null
            };
            if (key == null)
            {
                Print($"Unknown key '{name}'.");
                return;
            }
            List<UIDocument> documents = Documents().ToList();
            Focusable focused = documents.Count > 0 ? documents[0].rootVisualElement.focusController?.focusedElement : null;
            if (focused is VisualElement element && element.focusController != null)
            {
                element.SendEvent(new KeyDownEvent { keyCode = key.Value });
            }
            else
            {
                foreach (UIDocument document in documents)
                {
                    document.rootVisualElement.SendEvent(new KeyDownEvent { keyCode = key.Value });
                }
            }
            // The world's shortcuts (I, F8, Escape...) read the InputSystem keyboard: down next frame, up the one after.
            chord.Add(UnityEngine.InputSystem.InputState.KeyOf(key.Value));
            UnityEngine.InputSystem.InputState.Press(chord.ToArray());
        }

        static void Print(string text)
        {
            lock (Console.Out)
            {
                Console.Out.WriteLine(text);
                Console.Out.Flush();
            }
        }
    }
}
