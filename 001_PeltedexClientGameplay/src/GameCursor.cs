using UnityEngine;
using UnityEngine.SceneManagement;

namespace Peltedex.Client.Gameplay
{
    // Le curseur de souris aux couleurs du jeu. On charge les six curseurs
    // depuis Resources/UI/Cursors/ et on les branche au niveau systeme
    // (CursorMode.Auto), le point chaud suivant la taille reelle du PNG.
    public static class GameCursor
    {
        public const string Folder = "UI/Cursors/";

        // Un PNG par CursorKind : defaut, attaque, parler, sortie,
        // deplacer, interdit.
        private static readonly string[] Files =
        {
            "defaut", "attaque", "parler", "sortie", "deplacer", "interdit",
        };

        // La pointe du dessin, en pixels sur 32, mise a l'echelle de la
        // texture chargee.
        private static readonly Vector2[] Hotspots =
        {
            new Vector2(2f, 2f),   // defaut
            new Vector2(2f, 2f),   // attaque
            new Vector2(1f, 1f),   // parler
            new Vector2(16f, 16f), // sortie
            new Vector2(2f, 2f),   // deplacer
            new Vector2(16f, 16f), // interdit
        };

        // Taille de reference des points chauds.
        public const float BaseSize = 32f;

        public static CursorKind Current => _current;

        private static Texture2D[]? _textures;
        private static bool _hasCurrent;
        private static CursorKind _current;

        public static string FileOf(CursorKind kind) => Files[(int)kind];

        public static Vector2 HotspotFor(CursorKind kind, float textureSize)
        {
            // Example: a 64-pixel texture doubles the hotspot, so the exit cursor's (16,16)
            // becomes (32,32).
            return Hotspots[(int)kind] * (textureSize / BaseSize);
        }

        // Idempotent : SetCursor se paie a chaque appel, le curseur ne doit
        // pas reclignoter quand on redemande le meme.
        public static void Set(CursorKind kind)
        {
            // Set always records the requested kind, even when a missing PNG makes it fall back to
            // Default, so a later request for that same kind is skipped until the flag is cleared.
            if (_hasCurrent && _current == kind) return;
            _hasCurrent = true;
            _current = kind;
            var texture = TextureOf(kind);
            if (texture == null && kind != CursorKind.Default)
            {
                // Un PNG manquant retombe sur Default.
                texture = TextureOf(CursorKind.Default);
                // The hotspot must be scaled for the texture actually shown, so kind switches to
                // Default along with it.
                kind = CursorKind.Default;
            }
            Cursor.SetCursor(
                texture,
                texture != null ? HotspotFor(kind, texture.width) : Vector2.zero,
                CursorMode.Auto);
        }

        private static Texture2D TextureOf(CursorKind kind)
        {
            // Textures load lazily once; a file that fails to load stays null in its slot and is
            // not retried until Install clears the cache.
            if (_textures == null)
            {
                _textures = new Texture2D[Files.Length];
                for (var i = 0; i < Files.Length; i++)
                    _textures[i] = Resources.Load<Texture2D>(Folder + Files[i]);
            }
            // The CursorKind value is an index into Files, Hotspots and the texture cache, so the
            // enum order must match these arrays.
            return _textures[(int)kind];
        }

        // Point d'entree a l'execution : recharge les textures et remet le
        // curseur par defaut, puis a chaque scene chargee.
        [RuntimeInitializeOnLoadMethod]
        private static void Install()
        {
            // Removing the handler before adding it keeps a second Install from subscribing
            // OnSceneLoaded twice.
            SceneManager.sceneLoaded -= OnSceneLoaded;
            SceneManager.sceneLoaded += OnSceneLoaded;
            // Clearing the flag forces Set to apply the cursor even when Default was already
            // recorded from an earlier run.
            _hasCurrent = false;
            _textures = null;
            Set(CursorKind.Default);
        }

        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // A new scene can reset the system cursor, so the idempotence guard is bypassed here.
            _hasCurrent = false;
            Set(CursorKind.Default);
        }
    }

}
