using System;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Peltedex.Client.Gameplay
{
    /// <summary>
    /// Décor 3D de fond des écrans du menu (connexion et personnages) : une place du hameau de
    /// Brise-Vent, vue de trois quarts, transition dans son style graphique (lumière stylisée,
    /// règle visuelle, réglages de rendu URP). Tout y est passif : caméra en rotation lente, aucune
    /// interaction. Monté lui-même sur les scènes de menu par <see cref="RuntimeInitializeOnLoadMethodAttribute"/>,
    /// puisque les scènes sont rechargées au retour au menu et perdraient un composant posé en éditeur.
    /// Si la donnée de carte est absente, il reste désactivé et le menu garde son fond uni.
    /// </summary>
    public sealed class MenuBackdrop : MonoBehaviour
    {
        /// <summary>Carte de l'ébauche du hameau, dans Client/Peltedex.Client.Unity/Resources.</summary>
        public const string MapResource = "Art/Menu/hameau_brisevent";

        // vue rapprochée de l'écran des personnages : le personnage de trois quarts.
        private bool _closeUp;
        private float _yaw = 45f;
        private Camera _camera;
        private MapView _map;
        private Vector3 _center;
        private Vector3 _stand;
        private Transform _socket;
        private GameObject _model;

        private const float Pitch = 30f;
        private const float Distance = 40f;
        private const float OrbitDegreesPerSecond = 2.5f;
        private const float SwayDegrees = 7f;
        private const float TurntableDegreesPerSecond = 16f;

        // billes des vues. La grande : la place est reconnaissable d'un coup d'œil (~10×9 cases).
        private const float WideSize = 8.5f;

        // la petite : le personnage du présentoir, de bas en haut, avec le poste à sa portée — le médaillon
        // 3/4 « epic » de la charte (W2), et non plus le plan frontal qui écrasait la silhouette.
        private const float CloseSize = 2.65f;

        // le porte-à-faux de la caméra (le centrage sur ÉCRAN du personnage) : les trois quarts font droiter
        // d'un tiers de la longueur d'eux-mêmes (lx, ≈0,35·cosθ + 0,87·sinθ à 25°) ; 0,36 de la bille décale
        // le POINT SUR LE SOL le bon quart de l'écran.
        private const float CharacterScreenOffset = 0.36f;

        /// <summary>
        /// Pose le montage au chargement de la scène de menu. Idempotent : si le composant y est
        /// déjà présent (scène reprise de l'éditeur), il n'en ajoute pas un second.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Install()
        {
            // Removing before adding keeps the handler registered exactly once, even if Install
            // runs again in the same session.
            SceneManager.sceneLoaded -= OnSceneLoaded;
            SceneManager.sceneLoaded += OnSceneLoaded;
            // The active scene has usually finished loading before this runs, so sceneLoaded will
            // not fire for it; it is handled directly here.
            OnSceneLoaded(SceneManager.GetActiveScene(), LoadSceneMode.Single);
        }

        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Login garde la vue large de l'ébauche ; CharacterSelect passe au plan rapproché.
            bool wide = scene.name == "01_Login";
            bool close = scene.name == "02_CharacterSelect";
            // Only the login and character-select scenes get a backdrop; every other scene is left
            // untouched.
            if (!wide && !close) return;
            // Only root objects are searched, so a MenuBackdrop nested under another object is not
            // seen and a second one would be added.
            if (FindAnyInScene(scene)) return; // déjà présent (scène ouverte telle quelle en éditeur)

            var root = new GameObject("Décor du menu");
            // The root is moved into the menu scene so it is unloaded with that scene rather than
            // outliving it in whatever scene was active.
            SceneManager.MoveGameObjectToScene(root, scene);
            root.AddComponent<MenuBackdrop>()._closeUp = close;
        }

        private static bool FindAnyInScene(Scene scene)
        {
            foreach (var go in scene.GetRootGameObjects())
                if (go.GetComponent<MenuBackdrop>() != null) return true;
            return false;
        }

        private void Start()
        {
            var asset = Resources.Load<TextAsset>(MapResource);
            MapFile file = asset != null ? JsonUtility.FromJson<MapFile>(asset.text) : null;
            // A missing asset, unparsable JSON or an empty row list all end the same way: the
            // component disables itself and builds nothing.
            if (file == null || file.rows == null || file.rows.Length == 0)
            {
                // pas de carte : le menu garde son fond uni (caméra effacée en délégant au programme).
                Debug.LogWarning("[Arkös] Décor de menu absent (Resources/Art/Menu/hameau_brisevent.json) : fond uni.");
                // Disabling stops LateUpdate, so the camera is never moved or reconfigured.
                enabled = false;
                return;
            }

            var grid = MMO.Shared.World.MapGrid.FromRows(file.rows);
            // The menu map has no exits; the layout is built locally from the JSON rows and is
            // never received from a server.
            var layout = new MMO.Shared.Protocol.MapLayout
            {
                MapId = file.id,
                Name = file.name,
                Width = grid.Width,
                Height = grid.Height,
                Cells = grid.CopyCells(),
                Hash = grid.ComputeHash(),
                Exits = new MMO.Shared.Protocol.MapExitInfo[0]
            };

            // The sun must exist before MapView builds and before the toon materials read the
            // light, otherwise relief is shaded with the default light.
            EnsureSun();

            _map = gameObject.AddComponent<MapView>();
            _map.Build(layout);
            // The toon light is refreshed after the map is built so the new materials pick up the
            // sun that was just chosen or created.
            ToonMaterials.UpdateLight();

            _center = GridMath.CellToWorld(grid.Width / 2, grid.Height / 2);
            // face à un poste (relief distingué) s'il y en a un dans la carte ; sinon au centre.
            var stand = NearestWalkable(grid, new MMO.Shared.World.GridPoint(grid.Width / 2, grid.Height / 2));
            _stand = GridMath.CellToWorld((int)stand.X, (int)stand.Y);

            _camera = Camera.main;
            if (_camera != null)
            {
                // le décor voit tout (il n'a ni cadre ni DecorAlpha, cf. MapView) : quelle que soit la
                // caméra qui le prend en charge — la nôtre à la racine d'une scène vide, ou celle du
                // programme quand la CharacterSelect a des joueurs —, il ne se cache pas derrière.
                _camera.cullingMask = -1;
                _camera.orthographic = true;
                // An orthographic size is half the visible height in world units, so 8.5 shows
                // about 17 units vertically and 2.65 about 5.3.
                _camera.orthographicSize = _closeUp ? CloseSize : WideSize;
                _camera.nearClipPlane = 0.1f;
                _camera.farClipPlane = 120f;
                _camera.clearFlags = CameraClearFlags.SolidColor;
                _camera.backgroundColor = new Color(0.063f, 0.078f, 0.118f);
            }

            if (_closeUp)
            {
                var modelRoot = new GameObject("Personnage du menu");
                modelRoot.transform.SetParent(transform, false);
                modelRoot.transform.position = _stand;
                _socket = modelRoot.transform;
                // The fade system gets the turntable root, so every model later created beneath it
                // fades along with it.
                Art.DecorFade.RegisterTarget(_socket);

                UI.MenuPreview.Changed += OnPreviewChanged;
                // It is called once right away because the preview may already hold a character
                // before any change event fires.
                OnPreviewChanged();
            }

            PlaceCamera();
        }

        /// <summary>
        /// The handler is removed even when it was never added, which is harmless; it stops a
        /// destroyed backdrop from being called on the next preview change.
        /// </summary>
        private void OnDestroy() => UI.MenuPreview.Changed -= OnPreviewChanged;

        private void LateUpdate()
        {
            if (_camera == null) return;
            // Unscaled time keeps the orbit and turntable moving even when Time.timeScale is 0,
            // for example while a menu pauses the game.
            float dt = Time.unscaledDeltaTime;
            if (_closeUp)
            {
                // le présentoir reste suffisamment tourné pour apprécier le personnage sous toutes
                // les coutures, sans montrer la carte derrière.
                _yaw = 45f + Mathf.Sin(Time.unscaledTime * 0.15f) * SwayDegrees;
                if (_socket != null)
                    _socket.Rotate(0f, TurntableDegreesPerSecond * dt, 0f, Space.World);
            }
            else
            {
                // Repeat keeps yaw within 0–360; at 2.5°/s one orbit takes 144 s.
                _yaw = Mathf.Repeat(_yaw + OrbitDegreesPerSecond * dt, 360f);
            }
            PlaceCamera();
        }

        /// <summary>
        /// Pose la caméra : balancement lent en vue rapprochée, sinon orbite lente autour de la place.
        /// </summary>
        private void PlaceCamera()
        {
            if (_camera == null) return;
            var rot = Quaternion.Euler(Pitch, _yaw, 0f);
            Vector3 aim = _center;
            if (_closeUp)
            {
                // la VUE est centrée sur le personnage — debout sur le sol, pas sur le socle : le centre de
                // la bille est à mi-hauteur du corps (0,765), on vise donc 0,77 au-dessus de la SEMELLE
                // (_stand est posé au centre de la case) ; et on met le porte-à-faux en HORIZONTAL de
                // l'image (orbite modérée, « plus un hommage à WoW »), pas
                // en élévation du modèle qui creusait un point de vue plongeant.
                float aspect = _camera.aspect > 0.01f ? _camera.aspect : 16f / 9f;
                var right = rot * Vector3.right;
                // The shift is measured in screen widths: with size 2.65 and 16:9 the aim moves
                // 0.36 × 2.65 × 1.78 ≈ 1.7 units to the left of the character, so the character
                // shows to the right of centre.
                aim = _stand + Vector3.up * 0.77f - right * (CharacterScreenOffset * _camera.orthographicSize * aspect);
            }
            _camera.transform.rotation = rot;
            // With an orthographic camera the 40-unit distance does not change the framing; it
            // only has to stay within the 0.1–120 clip range.
            _camera.transform.position = aim + rot * Vector3.back * Distance;
        }

        /// <summary>
        /// Ré-pose le modèle suivant l'aperçu courant : détruit puis recrée le modèle sous le socle.
        /// </summary>
        private void OnPreviewChanged()
        {
            if (_socket == null) return;
            if (_model != null)
            {
                // Destroy is deferred until the end of the frame, but the new model is parented
                // right away, so for that one frame both models sit under the socket.
                Destroy(_model);
                _model = null;
            }

            // When there is no character selected the socket stays empty.
            if (!UI.MenuPreview.HasCharacter) return;

            var go = new GameObject("Modèle");
            go.transform.SetParent(_socket, false);
            // La caméra regarde par -orbite+vue : de dos nord-est/ouest, le NORD au bord haut de l'écran.
            _socket.rotation = Quaternion.Euler(0f, 225f, 0f); // face au nord (-z) : de dos sur un PNG non retourné
            if (!Art.ArtCatalog.TryAttachCharacter(
                    go.transform,
                    Art.ArtCatalog.ClassKey(UI.MenuPreview.ClassId),
                    ToLook(UI.MenuPreview.Appearance),
                    out _))
            {
                // When the catalog has no model for this class, the empty holder is removed and
                // _model stays null.
                Destroy(go);
                return;
            }
            _model = go;
        }

        /// <summary>Copie le DTO tolérant la retrocompatibilité JSON vers le modèle visuel protocole.</summary>
        public static MMO.Shared.Protocol.AppearanceInfo ToLook(Net.AppearanceDto dto) =>
            dto == null ? default : new MMO.Shared.Protocol.AppearanceInfo
            {
                Face = (byte)Mathf.Clamp(dto.Face, 0, 255),
                Hair = (byte)Mathf.Clamp(dto.Hair, 0, 255),
                SkinTone = (byte)Mathf.Clamp(dto.SkinTone, 0, 255),
                HairColor = (byte)Mathf.Clamp(dto.HairColor, 0, 255),
                OutfitColor = (byte)Mathf.Clamp(dto.OutfitColor, 0, 255)
            };

        /// <summary>
        /// La case traversable la plus proche, en anneaux croissants : repli si le centre est un mur (la
        /// carte de l'ébauche a les angles en falaise). Retourne l'origine si rien n'est libre.
        /// </summary>
        public static MMO.Shared.World.GridPoint NearestWalkable(MMO.Shared.World.MapGrid grid, MMO.Shared.World.GridPoint from)
        {
            // The search walks square rings (Chebyshev distance) outward from the start. Within a
            // ring cells are tested row by row from the top left, so ties go to the smallest dy,
            // then the smallest dx. Cells off the grid are simply passed to IsWalkable.
            for (int maxRing = Mathf.Max(grid.Width, grid.Height), r = 0; r <= maxRing; r++)
                for (int dy = -r; dy <= r; dy++)
                    for (int dx = -r; dx <= r; dx++)
                        if (Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dy)) == r && grid.IsWalkable(from.X + dx, from.Y + dy))
                            return new MMO.Shared.World.GridPoint(from.X + dx, from.Y + dy);
            // The start cell is returned even when it is a wall, and this is also the result for a
            // grid with no walkable cell at all.
            return from;
        }

        /// <summary>La lumière par défaut d'une scène toute neuve est un blanc plat sous le programme URP :
        /// le relief en pâtit. On éclaire le soleil du projet (stylisé, MapRenderer) pour cet arrière-plan.</summary>
        private void EnsureSun()
        {
            // A sun that is already set, such as the program's own light, is kept and not
            // replaced.
            if (RenderSettings.sun != null) return;
            // An active directional light already in the loaded scenes is reused before a new one
            // is created.
            foreach (var l in FindObjectsByType(typeof(Light), FindObjectsInactive.Exclude))
                if (l is Light directional && directional.type == LightType.Directional)
                {
                    RenderSettings.sun = directional;
                    return;
                }
            var go = new GameObject("Soleil");
            // The created sun is a child of the backdrop, so it is destroyed along with the menu
            // scene.
            go.transform.SetParent(transform, false);
            go.transform.rotation = Quaternion.Euler(50f, -30f, 0f);
            var light = go.AddComponent<Light>();
            light.type = LightType.Directional;
            light.intensity = 1.1f;
            RenderSettings.sun = light;
        }

        // ----- données -----

        [Serializable]
        private sealed class MapFile
        {
            public string id;
            public string name;
            public string[] rows;
        }
    }
}
