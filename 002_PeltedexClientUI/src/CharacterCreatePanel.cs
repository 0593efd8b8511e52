/*
 * Builds and runs a character creation form inside a given root element. The constructor finds the
 * named controls, builds one card per catalog class and five cyclic appearance selectors, then
 * starts hidden. Show resets the form and sends the current class and appearance to MenuPreview,
 * and class clicks and selector steps send them again. Creating trims and validates the name
 * locally, awaits the server call, then either hands the result to the onCreated callback or shows
 * the first field error. While a request is running, a busy flag disables the root, and selection,
 * cancel and further create requests do nothing.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Peltedex.Client.Core;
using Peltedex.Client.Data;
using Peltedex.Client.Net;
using UnityEngine;
using UnityEngine.UIElements;

namespace Peltedex.Client.UI
{
    /// <summary>
    /// Panneau de création de personnage : nom, classe et apparence
    /// cosmétique.
    /// </summary>
    public sealed class CharacterCreatePanel
    {
        /// <summary>
        /// USS class toggled on the selected class card. Select sets it only on the card whose
        /// entry matches, so at most one card carries it.
        /// </summary>
        private const string SelectedClass = "selected";

        private readonly VisualElement _root;
        private readonly TextField _name;
        private readonly Label _nameHint;
        private readonly Label _error;
        private readonly VisualElement _classList;
        private readonly VisualElement _appearanceList;
        private readonly AppearanceField[] _fields;
        private readonly Button _create;
        private readonly Button _cancel;
        /// <summary>
        /// Callbacks supplied by the owner: success passes the server's summary, and cancel passes
        /// nothing.
        /// </summary>
        private readonly Action<CharacterSummary> _onCreated;
        private readonly Action _onCancel;
        private readonly CancellationToken _token;

        /// <summary>
        /// Cards paired with their entries in catalog order, so Select can toggle highlights and
        /// the default can pick the first entry.
        /// </summary>
        private readonly List<(ClassEntry Entry, VisualElement Card)> _cards =
            new List<(ClassEntry, VisualElement)>();
        /// <summary>
        /// Stays null when the catalog is null or empty, and CreateAsync then reports a missing
        /// class.
        /// </summary>
        private ClassEntry _selected;
        private bool _busy;

        public CharacterCreatePanel(
            VisualElement root,
            ClassCatalog catalog,
            Action<CharacterSummary> onCreated,
            Action onCancel,
            CancellationToken token)
        {
            _root = root;
            _onCreated = onCreated;
            _onCancel = onCancel;
            _token = token;

            _name = UiHelpers.Require<TextField>(root, "character-name");
            _nameHint = UiHelpers.Require<Label>(root, "name-hint");
            _error = UiHelpers.Require<Label>(root, "error");
            _classList = UiHelpers.Require<VisualElement>(root, "class-list");
            _appearanceList = UiHelpers.Require<VisualElement>(root, "appearance-list");
            _create = UiHelpers.Require<Button>(root, "create");
            _cancel = UiHelpers.Require<Button>(root, "cancel");

            // Typing is capped at the same maximum the validator checks.
            _name.maxLength = InputValidation.NameMaxLength;
            _name.RegisterValueChangedCallback(OnNameChanged);
            // Registered in the trickle-down phase so the panel sees the submit key before the
            // text field handles it.
            _name.RegisterCallback<KeyDownEvent>(OnKeyDown, TrickleDown.TrickleDown);
            _create.clicked += OnCreate;
            _cancel.clicked += OnCancelClicked;

            // Class cards are built before the fields, so the default Select runs while _fields is
            // still null, and PushPreview guards against that.
            BuildClassCards(catalog);
            _fields = BuildAppearanceFields();
            Hide();
        }

        /// <summary>Réinitialise le formulaire et affiche le panneau.</summary>
        public void Show()
        {
            // Only the name and appearance are reset here; the selected class is kept from the
            // previous showing.
            _name.value = string.Empty;
            foreach (AppearanceField field in _fields)
            {
                field.Reset();
            }
            _nameHint.text = string.Format("{0} à {1} lettres, accents autorisés.", InputValidation.NameMinLength, InputValidation.NameMaxLength);
            PushPreview();
            UiHelpers.ShowMessage(_error, null);
            SetBusy(false);
            UiHelpers.SetVisible(_root, true);
            // Called again once the panel is visible, because PushPreview skips the preview while
            // the root's display style is None.
            PushPreview();
            _name.Focus();
        }

        public void Hide() => UiHelpers.SetVisible(_root, false);

        private void BuildClassCards(ClassCatalog catalog)
        {
            // Clears existing children and pairs so the cards always match the catalog passed in.
            _classList.Clear();
            _cards.Clear();
            if (catalog == null)
            {
                return;
            }

            foreach (ClassEntry entry in catalog.Classes)
            {
                var card = new VisualElement();
                card.AddToClassList("class-card");

                var swatch = new VisualElement();
                swatch.AddToClassList("class-swatch");
                swatch.style.backgroundColor = entry.tint;
                card.Add(swatch);

                var name = new Label(entry.displayName);
                name.AddToClassList("class-name");
                card.Add(name);

                var role = new Label(entry.role);
                role.AddToClassList("class-role");
                card.Add(role);

                var description = new Label(entry.description);
                description.AddToClassList("class-description");
                card.Add(description);

                // Each lambda captures its own entry, because a foreach variable is fresh per
                // iteration in current C#.
                card.RegisterCallback<ClickEvent>(_ => Select(entry));
                _classList.Add(card);
                _cards.Add((entry, card));
            }

            // This first Select highlights the card, but its preview is skipped because the fields
            // do not exist yet.
            if (_cards.Count > 0) // sélection par défaut : première classe
            {
                Select(_cards[0].Entry);
            }
        }

        private AppearanceField[] BuildAppearanceFields()
        {
            _appearanceList.Clear();
            // Order matters: ReadAppearance reads values by index 0 to 4, so reordering this array
            // changes which DTO field gets which value. Face and hairstyle have fixed option
            // counts and no swatch, while the colour rows take their count from the palette length
            // and show a swatch.
            var fields = new[]
            {
                new AppearanceField("Visage", 2, null),
                new AppearanceField("Coiffure", 3, null),
                new AppearanceField("Teint", AppearancePalette.SkinTones.Length, AppearancePalette.Skin),
                new AppearanceField("Couleur de cheveux", AppearancePalette.HairColors.Length,
                    AppearancePalette.Hair),
                new AppearanceField("Couleur de tenue", AppearancePalette.OutfitColors.Length,
                    AppearancePalette.Outfit),
            };
            foreach (AppearanceField field in fields)
            {
                _appearanceList.Add(field.Row);
                // A step in any selector refreshes the preview.
                field.Changed += PushPreview;
            }

            return fields;
        }

        /// <summary>
        /// Each value is a zero-based option index.
        /// </summary>
        private AppearanceDto ReadAppearance() =>
            new AppearanceDto
            {
                Face = _fields[0].Value,
                Hair = _fields[1].Value,
                SkinTone = _fields[2].Value,
                HairColor = _fields[3].Value,
                OutfitColor = _fields[4].Value,
            };

        private void Select(ClassEntry entry)
        {
            // Ignored while busy, as a second guard next to the disabled root.
            if (_busy)
            {
                return;
            }
            _selected = entry;
            foreach ((ClassEntry cardEntry, VisualElement card) in _cards)
            {
                card.EnableInClassList(SelectedClass, cardEntry == entry);
            }
            PushPreview();
        }

        /// <summary>Met à jour l'aperçu avec les choix courants.</summary>
        private void PushPreview()
        {
            // _fields is null during the constructor's default selection. The display check reads
            // only the root's inline style, and it skips the preview while the panel is hidden.
            if (_selected == null || _fields == null || _root.style.display.value ==
                DisplayStyle.None)
            {
                return; // panneau non affiché : rien à montrer
            }

            MenuPreview.Show(_selected.key, ReadAppearance());
        }

        private void OnNameChanged(ChangeEvent<string> evt)
        {
            // An empty field shows the default hint rather than an error. Any other value shows
            // the validator's message if there is one, and the invalid class follows whether a
            // message exists.
            string message = string.IsNullOrEmpty(evt.newValue)
                ? null
                : InputValidation.ValidateCharacterName(evt.newValue);
            _nameHint.text = message ?? string.Format("{0} à {1} lettres, accents autorisés.", InputValidation.NameMinLength, InputValidation.NameMaxLength);
            _nameHint.EnableInClassList("invalid", message != null);
        }

        private void OnKeyDown(KeyDownEvent evt)
        {
            // Stopping propagation keeps the submit key from reaching further handlers once it has
            // triggered creation.
            if (UiHelpers.IsSubmitKey(evt))
            {
                evt.StopPropagation();
                OnCreate();
            }
        }

        private void OnCancelClicked()
        {
            if (!_busy)
            {
                _onCancel.Invoke();
            }
        }

        private void OnCreate()
        {
            if (_busy)
            {
                return;
            }

            // Shared by the create button and the submit key.
            UiTasks.Run(CreateAsync);
        }

        private async Task CreateAsync()
        {
            GameApp app = GameApp.Instance;
            if (app == null || app.Auth == null)
            {
                UiHelpers.ShowMessage(_error, "Client non configuré.");
                return;
            }

            // The trimmed name is both validated and sent, so surrounding spaces never reach the
            // server.
            string name = _name.value.Trim();
            string error = InputValidation.ValidateCharacterName(name);
            // The class check runs only when the name is valid. For example, a blank name with no
            // class shows only the name message.
            if (error == null && _selected == null)
            {
                error = "Choisis une classe.";
            }
            if (error != null)
            {
                UiHelpers.ShowMessage(_error, error);
                return;
            }

            // The form becomes busy only after the local checks pass, so validation errors leave
            // it enabled.
            SetBusy(true);
            UiHelpers.ShowMessage(_error, null);

            try
            {
                CharacterSummary created = await app.Auth.CreateCharacterAsync(
                    name, _selected.key, ReadAppearance(), _token);
                // On success the panel stays busy and disabled, and the callback decides what
                // happens next.
                _onCreated.Invoke(created);
            }
            catch (ApiException exception)
            {
                // Server validation messages are tried in the order name, classId, appearance. The
                // first one found wins; otherwise UserMessages supplies a general message.
                string message =
                    exception.FirstValidationMessage("name")
                    ?? exception.FirstValidationMessage("classId")
                    ?? exception.FirstValidationMessage("appearance");
                UiHelpers.ShowMessage(_error, message ?? UserMessages.For(exception));
                // Only the failure path re-enables the form for another attempt.
                SetBusy(false);
            }
        }

        private void SetBusy(bool busy)
        {
            _busy = busy;
            _root.SetEnabled(!busy);
            _create.text = busy ? "Création…" : "Créer le personnage";
        }

        /// <summary>Sélecteur cyclique d'une option cosmétique (‹ n / N ›).</summary>
        private sealed class AppearanceField
        {
            /// <summary>
            /// Number of options; Step keeps Value within 0 to count minus 1.
            /// </summary>
            private readonly int _count;
            /// <summary>
            /// Maps an option index to a swatch colour. It is null for the face and hairstyle rows,
            /// which hides the swatch.
            /// </summary>
            private readonly Func<int, Color> _color;
            private readonly Label _valueLabel;
            private readonly VisualElement _swatch;

            public AppearanceField(string label, int count, Func<int, Color> color)
            {
                _count = count;
                _color = color;

                Row = new VisualElement();
                Row.AddToClassList("appearance-row");

                var title = new Label(label);
                title.AddToClassList("appearance-label");
                Row.Add(title);

                var previous = new Button(() => Step(-1)) { text = "‹" };
                previous.AddToClassList("appearance-step");
                Row.Add(previous);

                _valueLabel = new Label();
                _valueLabel.AddToClassList("appearance-value");
                Row.Add(_valueLabel);

                var next = new Button(() => Step(1)) { text = "›" };
                next.AddToClassList("appearance-step");
                Row.Add(next);

                _swatch = new VisualElement();
                _swatch.AddToClassList("appearance-swatch");
                UiHelpers.SetVisible(_swatch, color != null);
                Row.Add(_swatch);

                Refresh();
            }

            public VisualElement Row { get; }
            public int Value { get; private set; }
            public event Action Changed;

            public void Reset()
            {
                Value = 0;
                Refresh();
            }

            private void Step(int delta)
            {
                // Wraps in both directions. C# % keeps the sign of the dividend, so adding _count
                // before the second modulo keeps the result non-negative. With count 3, Value 0
                // and delta -1 give (-1 % 3 + 3) % 3 = 2, and Value 2 with delta +1 gives 0.
                Value = ((Value + delta) % _count + _count) % _count;
                Refresh();
                // Changed fires only on user steps, not on Reset, so Show pushes the preview
                // itself.
                Changed?.Invoke();
            }

            private void Refresh()
            {
                // Shown one-based: Value 0 of 3 options displays "1 / 3".
                _valueLabel.text = (Value + 1) + " / " + _count;
                if (_color != null)
                {
                    _swatch.style.backgroundColor = _color(Value);
                }
            }
        }
    }
}
