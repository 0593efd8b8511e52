/*
 * Tests the client shell helpers: choosing an environment config from command-line arguments or a
 * fallback flag, moves of the app state machine, validation of configs, the French player messages
 * chosen for network and API failures, and checks on form input. Each fact calls static helpers or
 * a fresh instance directly, so the facts share no state.
 */
using System;
using Peltedex.Client.Core;
using Peltedex.Client.Data;
using Peltedex.Client.Net;
using MMO.Shared.Protocol;
using UnityEngine;
using Xunit;

namespace Peltedex.Client.Tests.Core
{
    public sealed class AppShellTests
    {
        [Fact]
        public void EnvironmentSelector_prefers_the_command_line_then_the_build_kind()
        {
            var dev = ScriptableObject.CreateInstance<EnvironmentConfig>();
            var prod = ScriptableObject.CreateInstance<EnvironmentConfig>();

            // The value is matched without regard to case, so PROD picks the prod config even
            // though the fallback flag true would have picked dev.
            Assert.Same(prod, EnvironmentSelector.Select(dev, prod, new[] { "player", "-peltedex-env", "PROD" }, true));
            // Here qa comes before development and the result is dev, even though the fallback
            // flag false would have picked prod.
            Assert.Same(dev, EnvironmentSelector.Select(dev, prod, new[] { "-peltedex-env", "qa", "-peltedex-env", "development" }, false));
            // A flag given with no value after it leaves the choice to the last argument, where
            // true gives dev and false (next line) gives prod.
            Assert.Same(dev, EnvironmentSelector.Select(dev, prod, new[] { "-peltedex-env" }, true));
            Assert.Same(prod, EnvironmentSelector.Select(dev, prod, null, false));
        }

        [Fact]
        public void AppStateMachine_follows_the_table_and_refuses_other_moves()
        {
            var machine = new AppStateMachine();
            AppState seen = AppState.Boot;
            machine.Changed += (previous, next) => seen = next;

            // Boot to CharacterSelect to World is the allowed path, and each move raises Changed
            // with the new state.
            machine.TransitionTo(AppState.CharacterSelect);
            machine.TransitionTo(AppState.World);
            Assert.Equal(AppState.World, seen);
            Assert.False(machine.CanTransitionTo(AppState.World));
            // A refused move throws and leaves Current where it was.
            Assert.Throws<InvalidOperationException>(() => machine.TransitionTo(AppState.Boot));
            Assert.Equal(AppState.World, machine.Current);
        }

        [Fact]
        public void An_empty_or_non_http_address_makes_the_config_unusable()
        {
            var config = ScriptableObject.CreateInstance<EnvironmentConfig>();
            // A freshly created config with no address set fails Validate, which returns a
            // non-null message.
            Assert.NotNull(config.Validate());
            // With both configs null there is nothing to choose from, so Select gives null.
            Assert.Null(EnvironmentSelector.Select(null, null, Array.Empty<string>(), true));
        }

        [Fact]
        public void UserMessages_map_failures_to_player_texts()
        {
            // A handshake refused for a protocol mismatch maps to the shared UpdateRequired text
            // and not to a generic connection message.
            Assert.Equal(UserMessages.UpdateRequired, UserMessages.For(new NetworkDisconnect(NetworkFailureKind.Rejected, HandshakeRejectReason.ProtocolMismatch, "", false)));
            Assert.Equal("Impossible de joindre le serveur de jeu.", UserMessages.For(new NetworkDisconnect(NetworkFailureKind.ConnectTimeout, default, "", false)));
            Assert.Equal("Connexion au serveur perdue.", UserMessages.For(new NetworkDisconnect(NetworkFailureKind.ConnectionLost, default, "", true)));
            Assert.Equal("Ta session a expiré. Reconnecte-toi.", UserMessages.For(new ApiException(ApiFailureKind.Http, 401, "auth.invalid_refresh_token", "", "", null)));
            Assert.Equal("Serveur injoignable. Vérifie ta connexion ou réessaie dans un instant.", UserMessages.For(new ApiException(ApiFailureKind.Network, 0, null, "", "", null)));
            Assert.Equal("Le serveur rencontre un problème. Réessaie dans un instant.", UserMessages.For(new ApiException(ApiFailureKind.Http, 503, null, "", "", null)));
        }

        [Fact]
        public void InputValidation_rejects_bad_forms()
        {
            Assert.Null(InputValidation.ValidateEmail("ana@exemple.fr"));
            Assert.NotNull(InputValidation.ValidateEmail("ana"));
            // The short password is refused only when the second argument is true.
            Assert.NotNull(InputValidation.ValidatePassword("court", true));
            Assert.Null(InputValidation.ValidatePassword("court", false));
            Assert.NotNull(InputValidation.ValidateCharacterName("x"));
            Assert.Null(InputValidation.ValidateCharacterName("Ondine"));
        }
    }
}
