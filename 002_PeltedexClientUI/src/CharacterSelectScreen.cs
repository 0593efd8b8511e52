/*
 * Drives the character list screen. Start looks up the list document's elements, wires the buttons
 * and builds a CharacterCreatePanel over the second document. If GameApp and its Auth service
 * exist, it then loads the account's characters asynchronously. Each load rebuilds one card per
 * character and selects the last played one, which drives the preview and the Play and Delete
 * buttons. The shared _busy flag makes the button handlers return early and keeps controls
 * disabled while a request runs. Deletion needs two clicks, and Update disarms the first after a
 * timeout.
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
    /// Écran "mes personnages" : la joueuse choisit le personnage sur lequel elle veut repartir, ou en crée un
    /// nouveau. La suppression demande une confirmation en deux temps.
    /// </summary>
    public sealed class CharacterSelectScreen : MonoBehaviour
    {
        /// <summary>
        /// USS class that Select toggles on the card of the current character.
        /// </summary>
        private const string SelectedCard = "selected";
        /// <summary>
        /// Window between the two Delete clicks, measured against Time.unscaledTime so a time scale
        /// of zero does not freeze the countdown.
        /// </summary>
        private const float DeleteConfirmSeconds = 4f;

        [SerializeField] private UIDocument listDocument;
        [SerializeField] private UIDocument createDocument;
        [SerializeField] private VisualTreeAsset cardTemplate;

        /// <summary>
        /// Its token is passed to every Auth request and to the create panel; OnDestroy cancels and
        /// disposes it so pending calls stop with the screen.
        /// </summary>
        private readonly CancellationTokenSource _cancellation = new CancellationTokenSource();
        /// <summary>
        /// Characters from the last successful load, replaced in place by LoadAsync so BuildCards
        /// reads the newest list.
        /// </summary>
        private readonly List<CharacterSummary> _characters = new List<CharacterSummary>();
        /// <summary>
        /// Inner card-root elements in display order, walked by Select to move the selected class.
        /// </summary>
        private readonly List<VisualElement> _cards = new List<VisualElement>();

        private VisualElement _listRoot;
        private VisualElement _cardsHost;
        private Label _account;
        private Label _notice;
        private Label _error;
        private Label _empty;
        private Button _play;
        private Button _delete;
        private Button _create;
        private Button _logout;
        private Label _previewName;
        private Label _previewMeta;

        private CharacterCreatePanel _createPanel;
        private CharacterSummary _selected;
        /// <summary>
        /// Set while a request or scene change is pending; each button handler returns early on it
        /// and RefreshButtons keeps Play and Delete off.
        /// </summary>
        private bool _busy;
        private bool _deleteArmed;
        private float _deleteArmedAt;

        private void Start()
        {
            GameApp app = GameApp.Instance;
            _listRoot = UiHelpers.RootOf(listDocument);

            _cardsHost = UiHelpers.Require<VisualElement>(_listRoot, "cards");
            _account = UiHelpers.Require<Label>(_listRoot, "account");
            _notice = UiHelpers.Require<Label>(_listRoot, "notice");
            _error = UiHelpers.Require<Label>(_listRoot, "error");
            _empty = UiHelpers.Require<Label>(_listRoot, "empty");
            _play = UiHelpers.Require<Button>(_listRoot, "play");
            _delete = UiHelpers.Require<Button>(_listRoot, "delete");
            _create = UiHelpers.Require<Button>(_listRoot, "new-character");
            _logout = UiHelpers.Require<Button>(_listRoot, "logout");
            _previewName = UiHelpers.Require<Label>(_listRoot, "preview-name");
            _previewMeta = UiHelpers.Require<Label>(_listRoot, "preview-meta");

            _play.clicked += OnPlay;
            _delete.clicked += OnDelete;
            _create.clicked += OnNewCharacter;
            _logout.clicked += OnLogout;

            // OnCharacterCreated is the panel's success callback and ShowList its way back; the
            // class catalogue is null when GameApp is missing.
            _createPanel = new CharacterCreatePanel(UiHelpers.RootOf(createDocument), app != null ? app.Classes : null, OnCharacterCreated, ShowList,
                _cancellation.Token);

            // Without GameApp or an Auth service nothing can load, so the reason is shown and
            // every control is disabled; ConfigError supplies the text when only Auth is missing.
            if (app == null || app.Auth == null)
            {
                string error = app == null
                    ? "GameApp introuvable : lance le jeu depuis la scène 00_Boot."
                    : app.ConfigError;
                UiHelpers.ShowMessage(_error, error);
                SetControlsEnabled(false);
                return;
            }

            // Shows the notice pending on the player state and clears the error label.
            UiHelpers.ShowMessage(_notice, app.Player.ConsumeNotice());
            UiHelpers.ShowMessage(_error, null);

            UiTasks.Run(LoadAsync);
        }

        private void Update()
        {
            // E.g. armed at 10.0 s, the first frame after 14.0 s restores the plain Delete button.
            if (_deleteArmed && Time.unscaledTime - _deleteArmedAt > DeleteConfirmSeconds)
            {
                DisarmDelete();
            }
        }

        private void OnDestroy()
        {
            // Clears the menu preview fed by ShowPreview; Cancel comes before Dispose because a
            // disposed source can no longer be cancelled.
            MenuPreview.Clear();
            _cancellation.Cancel();
            _cancellation.Dispose();
        }

        // --- Chargement & affichage -------------------------------------------------------------

        private async Task LoadAsync()
        {
            GameApp app = GameApp.Instance;
            SetBusy(true);
            _account.text = "Chargement des personnages…";

            try
            {
                List<CharacterSummary> characters = await app.Auth.ListCharactersAsync(_cancellation.Token);
                _characters.Clear();
                _characters.AddRange(characters);
                // Singular only for exactly one; an empty account reads "0 personnages".
                _account.text = _characters.Count == 1
                    ? "1 personnage"
                    : $"{_characters.Count} personnages";
                BuildCards();
            }
            catch (ApiException exception)
            {
                // A lost session gets no message here; the list and account line keep their
                // current content.
                if (!exception.IsSessionLost)
                {
                    UiHelpers.ShowMessage(_error, UserMessages.For(exception));
                    _account.text = string.Empty;
                }
            }
            finally
            {
                // Runs on every outcome, so controls come back even after an ApiException.
                SetBusy(false);
            }
        }

        private void BuildCards()
        {
            // Rebuilding drops the old cards and the selection, so the Select call below starts
            // from a null _selected and does not disarm Delete.
            _cardsHost.Clear();
            _cards.Clear();
            _selected = null;
            UiHelpers.SetVisible(_empty, _characters.Count == 0);

            if (_characters.Count == 0)
            {
                ShowPreview(null);
                RefreshButtons();
                return;
            }

            GameApp app = GameApp.Instance;
            // Preselects the character whose Id equals LastPlayedCharacterId, else the first; e.g.
            // ids [5, 9, 12] with last id 9 selects 9, with last id 40 selects 5.
            long lastCharacterId = app.Player.LastPlayedCharacterId;
            CharacterSummary preferred = _characters[0];

            foreach (CharacterSummary character in _characters)
            {
                // Without a catalogue the raw ClassId is shown and the swatch keeps its template
                // colour.
                ClassEntry classEntry = app.Classes != null ? app.Classes.GetOrFallback(character.ClassId) : null;

                TemplateContainer instance = cardTemplate.Instantiate();
                VisualElement card = UiHelpers.Require<VisualElement>(instance, "card-root");
                UiHelpers.Require<Label>(card, "card-name").text = character.Name;
                UiHelpers.Require<Label>(card, "card-class").text = classEntry != null ? classEntry.displayName : character.ClassId;
                UiHelpers.Require<Label>(card, "card-level").text = $"Niveau {character.Level}";

                if (classEntry != null)
                {
                    UiHelpers.Require<VisualElement>(card, "card-swatch").style.backgroundColor = classEntry.tint;
                }

                // foreach gives a fresh loop variable per iteration, so each lambda selects its
                // own character.
                card.RegisterCallback<ClickEvent>(_ => Select(character));
                // Double-clic sur une fiche = on joue ce personnage, sans repasser par le bouton en bas.
                card.RegisterCallback<PointerDownEvent>(OnCardPointerDown);
                // Lets OnCardPointerDown and Select map a card back to its character.
                card.userData = character;
                // The template container goes into the host, while _cards keeps the inner
                // card-root that carries the selected class.
                _cardsHost.Add(instance);
                _cards.Add(card);

                if (character.Id == lastCharacterId)
                {
                    preferred = character;
                }
            }

            Select(preferred);
        }

        /// <summary>Double-clic pour jouer directement. La fiche est lue via <c>currentTarget</c>
        /// plutôt que <c>target</c>, qui peut être l'un de ses enfants.</summary>
        private void OnCardPointerDown(PointerDownEvent evt)
        {
            // Only the second press of a double click acts; the first press already selected
            // through the ClickEvent callback.
            if (evt.clickCount != 2 || evt.currentTarget is not VisualElement card || card.userData is not CharacterSummary character)
            {
                return;
            }

            // Selecting first makes OnPlay use this card's character; OnPlay still refuses while
            // busy.
            Select(character);
            OnPlay();
        }

        private void Select(CharacterSummary character)
        {
            // Switching to another character cancels a pending confirmation, so the second click
            // can only delete the character that was armed.
            if (_selected != null && _selected.Id != character.Id)
            {
                DisarmDelete();
            }

            _selected = character;

            foreach (VisualElement card in _cards)
            {
                // Matched by Id rather than by reference.
                bool isSelected = card.userData is CharacterSummary candidate && candidate.Id == character.Id;
                card.EnableInClassList(SelectedCard, isSelected);
            }

            ShowPreview(character);
            RefreshButtons();
        }

        private void ShowPreview(CharacterSummary character)
        {
            if (character == null)
            {
                MenuPreview.Clear();
                _previewName.text = string.Empty;
                _previewMeta.text = string.Empty;
                return;
            }

            MenuPreview.Show(character.ClassId, character.Appearance);

            GameApp app = GameApp.Instance;
            ClassEntry classEntry = app != null && app.Classes != null
                ? app.Classes.GetOrFallback(character.ClassId)
                : null;

            _previewName.text = character.Name;
            // Level is formatted with invariant culture, e.g. "<class> · niveau 12".
            _previewMeta.text = (classEntry != null ? classEntry.displayName : character.ClassId) + " · niveau " +
                                character.Level.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        // --- Actions podium ---------------------------------------------------------------------

        private void OnPlay()
        {
            GameApp app = GameApp.Instance;
            // Ignored while busy, with no selection, or without GameApp.
            if (_busy || _selected == null || app == null)
            {
                return;
            }

            // The id is remembered so the next list preselects this character; SetBusy blocks
            // further clicks during the transition to the world state.
            app.Player.SelectedCharacter = _selected;
            app.Player.LastPlayedCharacterId = _selected.Id;
            SetBusy(true);
            app.State.TransitionTo(AppState.World);
        }

        private void OnDelete()
        {
            if (_busy || _selected == null)
            {
                return;
            }

            // The first click only arms the button and records the time; the request is sent on a
            // second click within DeleteConfirmSeconds.
            if (!_deleteArmed)
            {
                _deleteArmed = true;
                _deleteArmedAt = Time.unscaledTime;
                _delete.text = "Confirmer ?";
                _delete.AddToClassList("armed");
                return;
            }

            // Disarming before the request resets the button text whatever the outcome.
            DisarmDelete();
            UiTasks.Run(DeleteAsync);
        }

        private async Task DeleteAsync()
        {
            GameApp app = GameApp.Instance;
            // Captured now because LoadAsync later resets _selected.
            CharacterSummary target = _selected;
            if (target == null)
            {
                return;
            }

            SetBusy(true);
            UiHelpers.ShowMessage(_error, null);

            try
            {
                await app.Auth.DeleteCharacterAsync(target.Id, _cancellation.Token);
                UiHelpers.ShowMessage(_notice, $"Personnage « {target.Name} » supprimé.");
                // Reloading rebuilds the cards without the removed character; LoadAsync sets and
                // clears the busy state itself.
                await LoadAsync();
            }
            catch (ApiException exception)
            {
                UiHelpers.ShowMessage(_error, UserMessages.For(exception));
                // On failure the list stays as it was and only the busy state is released here.
                SetBusy(false);
            }
        }

        private void DisarmDelete()
        {
            _deleteArmed = false;
            if (_delete != null)
            {
                _delete.text = "Supprimer";
                _delete.RemoveFromClassList("armed");
            }
        }

        private void OnNewCharacter()
        {
            if (_busy)
            {
                return;
            }

            UiHelpers.ShowMessage(_error, null);
            UiHelpers.ShowMessage(_notice, null);
            // The list is hidden while the create panel is open; ShowList reverses this.
            UiHelpers.SetVisible(_listRoot, false);
            _createPanel.Show();
        }

        private void ShowList()
        {
            _createPanel.Hide();
            UiHelpers.SetVisible(_listRoot, true);
            ShowPreview(_selected);
        }

        private void OnCharacterCreated(CharacterSummary created)
        {
            GameApp app = GameApp.Instance;
            // Storing the new Id makes BuildCards preselect the created character after the
            // reload.
            app.Player.LastPlayedCharacterId = created.Id;
            ShowList();
            UiHelpers.ShowMessage(_notice, $"Personnage « {created.Name} » créé.");
            UiTasks.Run(LoadAsync);
        }

        private void OnLogout()
        {
            if (_busy)
            {
                return;
            }

            UiTasks.Run(LogoutAsync);
        }

        private async Task LogoutAsync()
        {
            GameApp app = GameApp.Instance;
            SetBusy(true);
            // The transition to the login state happens only after logout completes, and the
            // selected character is cleared first.
            await app.Auth.LogoutAsync(_cancellation.Token);
            app.Player.SelectedCharacter = null;
            app.State.TransitionTo(AppState.Login);
        }

        // --- Utilitaires ------------------------------------------------------------------------

        private void SetBusy(bool busy)
        {
            _busy = busy;
            SetControlsEnabled(!busy);
        }

        /// <summary>Protège aussi les boutons qui ne suivent pas l'occupation (Déconnexion) pendant un chargement.</summary>
        private void SetControlsEnabled(bool enabled)
        {
            // Cards, Create and Logout follow the flag directly; Play and Delete also need a
            // selection, so enabling goes through RefreshButtons.
            _cardsHost?.SetEnabled(enabled);
            _create?.SetEnabled(enabled);
            _logout?.SetEnabled(enabled);

            if (enabled)
            {
                RefreshButtons();
            }
            else
            {
                _play?.SetEnabled(false);
                _delete?.SetEnabled(false);
            }
        }

        private void RefreshButtons()
        {
            // Play and Delete need both a selection and an idle screen.
            bool hasSelection = _selected != null && !_busy;
            _play?.SetEnabled(hasSelection);
            _delete?.SetEnabled(hasSelection);
        }
    }
}
