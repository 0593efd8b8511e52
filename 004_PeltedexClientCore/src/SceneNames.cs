/*
 * Maps each AppState to its scene name, which GameApp loads on every transition. The loads go by
 * name, so each constant must match a scene included in the build.
 */
using System;

namespace Peltedex.Client.Core
{
    /// <summary>Nommage des scènes, aligné avec la Build Settings générée.</summary>
    public static class SceneNames
    {
        public const string Boot = "00_Boot";
        public const string Login = "01_Login";
        public const string CharacterSelect = "02_CharacterSelect";
        public const string World = "03_World";

        public static string For(AppState state)
        {
            switch (state)
            {
                case AppState.Boot: return Boot;
                case AppState.Login: return Login;
                case AppState.CharacterSelect: return CharacterSelect;
                case AppState.World: return World;
                // An enum value outside the four states, such as a cast integer, throws instead of
                // loading the wrong scene.
                default: throw new ArgumentOutOfRangeException(nameof(state));
            }
        }

        /// <summary>
        /// Builds a new array on each read, so a caller that changes it cannot alter later results.
        /// </summary>
        public static string[] All => new[] { Boot, Login, CharacterSelect, World };
    }
}
