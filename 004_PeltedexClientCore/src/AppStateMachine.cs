using System;
using System.Collections.Generic;

namespace Peltedex.Client.Core
{
    /// <summary>
    /// Machine d'état de l'application. Les transitions licites sont explicites : toute transition
    /// inattendue lève une exception (erreur de programmation détectée tôt) et la requête de changement de
    /// scène n'aboutit pas.
    ///
    ///   Boot → Login → CharacterSelect → World → (World → CharacterSelect) → World …
    /// </summary>
    public sealed class AppStateMachine
    {
        /// <summary>
        /// Each entry lists the states reachable from the key; a state missing from this table can
        /// leave nowhere, since CanTransitionTo then returns false. Boot may jump straight to
        /// CharacterSelect, so a start with a stored session skips Login.
        /// </summary>
        private static readonly Dictionary<AppState, AppState[]> Allowed = new Dictionary<AppState, AppState[]>
        {
            { AppState.Boot, new[] { AppState.Login, AppState.CharacterSelect } },
            { AppState.Login, new[] { AppState.CharacterSelect } },
            { AppState.CharacterSelect, new[] { AppState.Login, AppState.World } },
            { AppState.World, new[] { AppState.CharacterSelect, AppState.Login } }
        };

        /// <summary>
        /// The initial state is taken as given and is not checked against the table.
        /// </summary>
        public AppStateMachine(AppState initial = AppState.Boot)
        {
            Current = initial;
        }

        public AppState Current { get; private set; }

        /// <summary>
        /// Notifié après l'application d'une transition : précédent, suivant.
        /// </summary>
        public event Action<AppState, AppState> Changed;

        public bool CanTransitionTo(AppState next)
        {
            AppState[] targets;
            // Order of the membership test does not matter; duplicates in a target list would be
            // harmless.
            return Allowed.TryGetValue(Current, out targets) && Array.IndexOf(targets, next) >= 0;
        }

        public void TransitionTo(AppState next)
        {
            if (!CanTransitionTo(next))
            {
                throw new InvalidOperationException($"Transition interdite : {Current} → {next}.");
            }

            // Current is updated before Changed fires, so handlers that read Current already see
            // the new state.
            AppState previous = Current;
            Current = next;
            Changed?.Invoke(previous, next);
        }
    }
}
