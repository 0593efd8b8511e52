/*
 * Shows the Spiral window, rebuilt from the latest SpiralState the session pushes. The window
 * covers the lobby, the upgrade draw between floors, the active upgrades and the current floor.
 * Toggle asks for a refresh before opening. OnState stores every state: it hides the open window
 * when a fight starts, opens the window by itself when upgrade choices arrive, and otherwise
 * redraws. Refresh picks between the disabled, locked, in-run and lobby views. Every button sends
 * a SpiralRequestKind through the session, and the body changes only when a new state arrives.
 */
using System;
using Peltedex.Client.Core;
using Peltedex.Client.UI;
using MMO.Shared.Protocol;
using UnityEngine;
using UnityEngine.UIElements;

namespace Peltedex.Client.Gameplay
{
    /// <summary>
    /// La fenêtre de la Spirale : le parvis (préparation, entrée, bonus de la semaine), le tirage des
    /// améliorations entre deux étages, les améliorations déjà acquises, l'étage en cours.
    /// </summary>
    public sealed class SpiralWindow : IDisposable
    {
        private readonly ZoneSessionController _session;
        private readonly WorldHud _hud;
        private readonly VisualElement _window;
        private readonly Label _subtitle;
        private readonly UnityEngine.UIElements.Label _info;
        private readonly ScrollView _body;

        /// <summary>
        /// Latest state received. It stays null until the first SpiralStateReceived, and Refresh
        /// draws nothing while it is null.
        /// </summary>
        private SpiralState _state;

        public SpiralWindow(ZoneSessionController session, WorldHud hud)
        {
            _session = session ?? throw new ArgumentNullException(nameof(session));
            _hud = hud ?? throw new ArgumentNullException(nameof(hud));

            _window = hud.Windows.Load("Spiral", "win-spiral");
            _subtitle = UiHelpers.Require<Label>(_window, "sp-subtitle");
            _info = UiHelpers.Require<UnityEngine.UIElements.Label>(_window, "sp-info");
            _body = UiHelpers.Require<ScrollView>(_window, "sp-body");
            UiHelpers.Require<UnityEngine.UIElements.Button>(_window, "sp-close").clicked += () => _hud.Windows.Hide(_window);

            // Dispose must detach this handler, because the session keeps it for as long as it is
            // subscribed.
            session.SpiralStateReceived += OnState;
        }

        public VisualElement Window => _window;

        public void Dispose()
        {
            _session.SpiralStateReceived -= OnState;
        }

        public void Toggle()
        {
            if (!_hud.Windows.IsOpen(_window))
            {
                _session.RequestSpiral(SpiralRequestKind.Refresh);
            }

            _hud.Windows.Toggle(_window);
        }

        private void OnState(SpiralState state)
        {
            _state = state;
            // In this case the state is stored but Refresh is skipped, so the body keeps its
            // previous content until a later state redraws it. If the window is already closed, a
            // fighting state falls through to the choices check below.
            if (state.Fighting && _hud.Windows.IsOpen(_window))
            {
                // Le serveur fait entrer le joueur dans le combat : lui laisser le champ libre.
                _hud.Windows.Hide(_window);
                return;
            }
            else if (state.Choices.Length > 0 && !_hud.Windows.IsOpen(_window))
            {
                // Le tirage : la fenêtre se montre seule, le joueur y réfléchit.
                _hud.Windows.Show(_window);
            }

            Refresh();
        }

        private void Refresh()
        {
            _body.Clear();
            if (_state == null)
            {
                return;
            }

            // Info is set before the enabled check so it appears in every view. A null Info
            // becomes an empty text.
            _info.text = _state.Info ?? string.Empty;
            if (!_state.Enabled)
            {
                _subtitle.text = "La Spirale n'est pas disponible sur ce serveur.";
                return;
            }

            // Example for an unlocked player: "Clés : 2   ·   Meilleur étage : 14   ·   Parties :
            // 9". A locked player instead sees the required level.
            _subtitle.text = _state.Unlocked
                ? "Clés : " + FormatNumber(_state.Keys) + "   ·   Meilleur étage : " + FormatNumber(_state.BestFloor) + "   ·   Parties : " + FormatNumber(_state.Runs)
                : "La Spirale s'ouvre au niveau " + FormatNumber(_state.MinLevel) + ".";

            // The weekly modifier is added before the unlock check, so a locked player still sees
            // it.
            if (!string.IsNullOrEmpty(_state.ModifierName))
            {
                _body.Add(UiBuild.MakeLabel("Cette semaine : " + _state.ModifierName, "recipe-title"));
                _body.Add(UiBuild.MakeLabel(_state.ModifierText, "hint"));
            }

            if (!_state.Unlocked)
            {
                return;
            }

            if (_state.InRun)
            {
                BuildRun();
            }
            else
            {
                BuildLobby();
            }
        }

        /// <summary>
        /// The lobby offers two layouts. Away from the Parvis there is only a teleport button; at
        /// the Parvis there are enter and leave buttons.
        /// </summary>
        private void BuildLobby()
        {
            _body.Add(UiBuild.MakeLabel(
                "Une clé ouvre une descente sans fin : des étages de plus en plus durs, une amélioration à choisir entre chaque, un boss et un coffre tous les 5 étages.",
                "hint"));
            _body.Add(UiBuild.MakeLabel(
                "Les Clés Spirale tombent sur tous les monstres, et le carnet des défis en offre chaque jour.",
                "hint"));

            var row = new VisualElement();
            row.AddToClassList("row");

            if (!_state.AtParvis)
            {
                row.Add(UiBuild.MakeButton("Se téléporter au Parvis", () => _session.RequestSpiral(SpiralRequestKind.GoToParvis)));
            }
            else
            {
                var enter = UiBuild.MakeButton("Entrer (1 clé)", () => _session.RequestSpiral(SpiralRequestKind.Enter));
                // Enter stays disabled with zero keys or during a fight.
                enter.SetEnabled(_state.Keys > 0 && !_state.Fighting);
                row.Add(enter);
                row.Add(UiBuild.MakeButton("Quitter le Parvis", () => _session.RequestSpiral(SpiralRequestKind.Leave)));
            }

            _body.Add(row);
        }

        private void BuildRun()
        {
            // " (prochain)" marks that, while a draw is pending, the floor shown is the one about
            // to start.
            _body.Add(UiBuild.MakeLabel("Étage " + FormatNumber(_state.Floor) + (_state.Choices.Length > 0 ? " (prochain)" : string.Empty), "recipe-title"));
            // FlouzEarned is a long that FormatNumber() cannot take, so it is capped at int.MaxValue instead
            // of wrapping to a negative number.
            _body.Add(UiBuild.MakeLabel("Gagné pendant cette partie : " + FormatNumber((int)System.Math.Min((long)int.MaxValue, _state.FlouzEarned)) + " Flouz, " + FormatNumber(_state.Chests) + " coffre(s).", "hint"));

            if (_state.Choices.Length > 0)
            {
                _body.Add(UiBuild.MakeLabel("Choisis une amélioration :", "recipe-title"));
                for (var i = 0; i < _state.Choices.Length; i++)
                {
                    // The position is copied for each button so that every Pick request sends the
                    // index of its own choice within Choices.
                    var index = i;
                    var choice = _state.Choices[i];
                    _body.Add(UiBuild.MakeButton(
                        RarityName(choice.Rarity) + " " + choice.Name + " — " + choice.Description,
                        () => _session.RequestSpiral(SpiralRequestKind.Pick, index),
                        "rarity-" + FormatNumber(choice.Rarity)));
                }
            }
            else
            {
                _body.Add(UiBuild.MakeLabel(_state.Fighting ? "Combat en cours…" : "Le prochain combat commence dans un instant…", "hint"));
            }

            if (_state.Active.Length > 0)
            {
                _body.Add(UiBuild.MakeLabel("Améliorations actives", "recipe-title"));
                foreach (var active in _state.Active)
                {
                    // A stacked upgrade shows its count, for example " ×3". A count of 1 shows
                    // nothing.
                    var count = active.Count > 1 ? " ×" + FormatNumber(active.Count) : string.Empty;
                    _body.Add(UiBuild.MakeLabel(active.Name + count + " — " + active.Description, "recipe-ingredients"));
                }
            }

            var leave = UiBuild.MakeButton("Quitter la Spirale", () => _session.RequestSpiral(SpiralRequestKind.Leave));
            // Leaving is disabled during a fight and allowed between floors.
            leave.SetEnabled(!_state.Fighting);
            _body.Add(leave);
        }

        /// <summary>
        /// Rarity 2 is epic and 1 is rare. Every other value, 0 included, shows as common.
        /// </summary>
        private static string RarityName(byte rarity)
        {
            return rarity == 2 ? "[Épique]" : rarity == 1 ? "[Rare]" : "[Commun]";
        }

        private static string FormatNumber(int value)
        {
            return value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
