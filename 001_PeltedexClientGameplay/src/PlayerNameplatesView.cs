using System.Collections.Generic;
using System.Globalization;
using Peltedex.Client.UI;
using MMO.Shared.Protocol;
using UnityEngine;
using UnityEngine.UIElements;

namespace Peltedex.Client.Gameplay
{
    /// <summary>
    /// Plaques UI-Toolkit au-dessus des JOUEURS du monde : nom, guilde, badge (couronne) — jamais le HP d'un joueur.
    /// Ces plaques sont des éléments overlay suivis chaque frame via <see cref="WorldLabels"/>.
    /// Un joueur sans vue dans le monde n'a simplement pas de plaque.
    /// </summary>
    public sealed class PlayerNameplatesView : MonoBehaviour
    {
        /// <summary>
        /// Assigned either from the inspector or by Initialize; LateUpdate does nothing while it is
        /// null.
        /// </summary>
        [SerializeField] private WorldView _world;

        private WorldLabels _labels;
        /// <summary>
        /// One plate per entity id. A plate stays alive while its view exists, even when it is
        /// hidden.
        /// </summary>
        private readonly Dictionary<long, Plate> _plates = new Dictionary<long, Plate>();
        /// <summary>
        /// Ids to remove are collected here and removed after the loop, because a Dictionary cannot
        /// be changed while it is being enumerated.
        /// </summary>
        private readonly List<long> _gone = new List<long>();

        /// <summary>Badges reconnus par le client — tout le reste est ignoré.</summary>
        public const string CrownGoldBadge = "couronne_or";
        public const string CrownFireBadge = "couronne_feu";

        /// <summary>Hauteur du nom au-dessus des pieds, en unités MONDE (ancrée sur le point monde du joueur).</summary>
        private const float HeightUnits = 1.85f;

        // Dimensions de la plaque ; la ligne du locataire s'ajoute à sa hauteur.
        private const float PlateWidth = 220f;
        private const float PlateHeight = 40f;
        private const float TenantHeight = 18f;

        /// <summary>
        /// Must run before the first LateUpdate. Until then, both references are null and no plate
        /// is built.
        /// </summary>
        public void Initialize(WorldView world, WorldLabels labels)
        {
            _world = world;
            _labels = labels;
        }

        public int Count => _plates.Count;

        /// <summary>Ligne du locataire, pure : vide sans locataire.</summary>
        public static string TenantText(string tenantOf, int count)
        {
            // A zero or negative count, or a null or empty name, gives an empty line. Callers use
            // the empty string to mean "hide the tenant line".
            if (count <= 0 || string.IsNullOrEmpty(tenantOf)) return string.Empty;
            if (count <= 1) return "Tenant · " + tenantOf; // un seul : pas de suffixe
            // Shows the first name plus the number of others. For example, count 3 with "Ana"
            // gives "Tenant · Ana +2". Invariant culture keeps the digits the same whatever the
            // locale.
            return "Tenant · " + tenantOf + " +" + (count - 1).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>Badges connus par ce client ; un badge inconnu est ignoré, jamais rendu brut.</summary>
        public static bool IsKnownBadge(string badge) =>
            string.Equals(badge, CrownGoldBadge) || string.Equals(badge, CrownFireBadge);

        /// <summary>
        /// LateUpdate runs after views have moved this frame, so plates follow their final
        /// positions.
        /// </summary>
        private void LateUpdate()
        {
            // The frame number marks which plates were placed this frame. Any plate not stamped
            // with it is hidden below.
            if (_world == null || _labels == null || !_world.IsReady) return;
            int frame = Time.frameCount;

            // Mode combat : aucun nom au-dessus des joueurs.
            if (!_world.CombatMode)
            foreach (EntityView view in _world.Views)
            {
                // Views with no name, or inactive views, get no plate this frame. An existing
                // plate for them is hidden by the sweep below.
                if (view == null || view.Info == null || string.IsNullOrEmpty(view.Info.Name)
                    || !view.gameObject.activeInHierarchy) continue;

                // Monté : le nom est relevé au-dessus de la monture.
                float height = HeightUnits + (view.IsMounted ? 0.8925f : 0f);
                // The extra 0.8925 world units lift the name above a mount. The plate is skipped,
                // and so hidden, when the point does not project, for example when it is behind
                // the camera.
                if (!_labels.TryProject(view.transform.position + Vector3.up * height, out Vector2 anchor)) continue;

                // Plates are created lazily, the first time a view projects, and are reused across
                // frames.
                if (!_plates.TryGetValue(view.EntityId, out Plate plate))
                {
                    plate = CreatePlate();
                    _plates[view.EntityId] = plate;
                }
                plate.SeenFrame = frame;
                Apply(plate, view.Info);
                UiHelpers.SetVisible(plate.Root, true);

                // Layout height grows by the tenant line only when that line has text: 40 alone,
                // 58 with a tenant.
                WorldLabels.Place(plate.Root, anchor, PlateWidth, plate.TenantText.Length > 0 ? PlateHeight + TenantHeight : PlateHeight, 0f);
            }

            // Un joueur sorti du monde visible n'a plus de vue : sa plaque disparaît naturellement.
            _gone.Clear();
            // This sweep also runs in combat mode, when no plate was stamped, so every plate is
            // hidden there but kept.
            foreach (KeyValuePair<long, Plate> kv in _plates)
            {
                if (kv.Value.SeenFrame == frame) continue;
                UiHelpers.SetVisible(kv.Value.Root, false);
                // Only entities that no longer have a view lose their plate. Off-screen players
                // keep theirs hidden so it can be reused.
                if (!_world.TryGetView(kv.Key, out _)) _gone.Add(kv.Key);
            }
            foreach (long id in _gone)
            {
                // The element is removed from the overlay before the entry is dropped, so no
                // orphan element is left in the layer.
                _plates[id].Root.RemoveFromHierarchy();
                _plates.Remove(id);
            }
        }

        private void OnDestroy()
        {
            // Plates live in the shared label layer, not under this object, so they have to be
            // detached explicitly.
            foreach (Plate plate in _plates.Values) plate.Root?.RemoveFromHierarchy();
            _plates.Clear();
        }

        private Plate CreatePlate()
        {
            // Every element ignores picking, so plates never catch clicks meant for the world.
            var root = new VisualElement { pickingMode = PickingMode.Ignore };
            root.AddToClassList("player-plate");

            // Ligne du locataire au-DESSUS du nom : couronne + texte, masquée tant qu'elle est vide.
            var tenantLine = new VisualElement { pickingMode = PickingMode.Ignore };
            tenantLine.AddToClassList("player-plate-tenant");
            var tenantCrown = new CrownIcon();
            tenantCrown.AddToClassList("player-plate-tenant-crown");
            var tenantLabel = new Label { pickingMode = PickingMode.Ignore };
            // Rich text is off on every label, so tags in player-supplied names or guild names
            // show as plain text.
            tenantLabel.enableRichText = false;
            tenantLabel.AddToClassList("player-plate-tenant-name");
            tenantLine.Add(tenantCrown);
            tenantLine.Add(tenantLabel);
            root.Add(tenantLine);
            // Starts hidden. Apply shows it only when TenantText is not empty.
            UiHelpers.SetVisible(tenantLine, false);

            // Badge éventuel PUIS nom, sur la même ligne centrée — le badge est inséré à l'index 0 seulement s'il est connu.
            var nameLine = new VisualElement { pickingMode = PickingMode.Ignore };
            nameLine.AddToClassList("player-plate-line");
            var name = new Label { pickingMode = PickingMode.Ignore };
            name.enableRichText = false;
            name.AddToClassList("player-plate-name");
            // The name is the only child at creation. A badge, when present, is inserted before it
            // at index 0.
            nameLine.Add(name);
            root.Add(nameLine);

            var guildLine = new VisualElement { pickingMode = PickingMode.Ignore };
            guildLine.AddToClassList("player-plate-guild");
            var guildIcon = new GuildEmblemIcon();
            guildIcon.AddToClassList("player-plate-guild-emblem");
            var guildName = new Label { pickingMode = PickingMode.Ignore };
            guildName.enableRichText = false;
            guildName.AddToClassList("player-plate-guild-name");
            guildLine.Add(guildIcon);
            guildLine.Add(guildName);
            root.Add(guildLine);
            // Starts hidden. Apply shows it once a guild name appears.
            UiHelpers.SetVisible(guildLine, false);

            // Requires _labels to be set, since plates are only created from LateUpdate after its
            // null check.
            _labels.Layer.Add(root);
            return new Plate { Root = root, NameLine = nameLine, Name = name, GuildLine = guildLine, GuildIcon = guildIcon, GuildName = guildName, TenantLine = tenantLine, TenantLabel = tenantLabel };
        }

        private static void Apply(Plate plate, EntityInfo info)
        {
            // Text is only assigned when it changes, which avoids relayout on every frame.
            if (!string.Equals(plate.Name.text, info.Name)) plate.Name.text = info.Name;

            string guild = info.Guild ?? string.Empty;
            string guildText = guild.Length > 0 ? "« " + guild + " »" : string.Empty;
            // Visibility changes together with the text. An empty or null guild hides the line.
            if (!string.Equals(plate.GuildName.text, guildText))
            {
                plate.GuildName.text = guildText;
                UiHelpers.SetVisible(plate.GuildLine, guild.Length > 0);
            }
            // Emblem and colour are pushed every frame, without comparing them first.
            plate.GuildIcon.Set(info.GuildEmblem, info.GuildColor);

            // Locataire : couronne + « Tenant · … », AU-DESSUS du nom.
            string tenantText = TenantText(info.TenantOf, info.TenantCount);
            // The cached string is compared, not the label, so both the text and the visibility
            // are updated together only on a change.
            if (!string.Equals(plate.TenantText, tenantText))
            {
                plate.TenantText = tenantText;
                plate.TenantLabel.text = tenantText;
                UiHelpers.SetVisible(plate.TenantLine, tenantText.Length > 0);
                // This class lets the stylesheet adjust the name when a tenant line sits above it.
                plate.Name.EnableInClassList("player-plate-name--tenant", tenantText.Length > 0);
            }
            plate.GuildName.style.color = GuildEmblems.ColorOf(info.GuildColor);

            // Le badge n'est recréé que s'il CHANGE (généré à la main — pas de TextMeshPro dans ce projet).
            string key = IsKnownBadge(info.Badge) ? info.Badge : string.Empty;
            // Returning early skips rebuilding the icon when the badge is unchanged.
            if (string.Equals(plate.BadgeKey, key)) return;
            plate.Badge?.RemoveFromHierarchy();
            plate.Badge = null;
            plate.BadgeKey = key;
            if (key.Length > 0)
            {
                // The gold or fire variant is fixed at construction. A badge change replaces the
                // icon instead of recolouring it.
                plate.Badge = new CrownIcon(string.Equals(key, CrownFireBadge));
                plate.NameLine.Insert(0, plate.Badge);
            }
        }

        /// <summary>
        /// BadgeKey and TenantText start empty to match the hidden initial state of the elements.
        /// </summary>
        private sealed class Plate
        {
            public VisualElement Root;
            public VisualElement NameLine;
            public Label Name;
            public VisualElement GuildLine;
            public GuildEmblemIcon GuildIcon;
            public Label GuildName;
            public VisualElement Badge;
            public VisualElement TenantLine;
            public Label TenantLabel;
            public int SeenFrame;
            public string BadgeKey = string.Empty;
            public string TenantText = string.Empty;
        }
    }

    /// <summary>
    /// Badge GÉNÉRÉ À LA MAIN (TextMeshPro n'est pas installé dans ce projet). Une vraie silhouette de couronne, pas un « C ».
    /// </summary>
    public sealed class CrownIcon : VisualElement
    {
        /// <summary>
        /// Each pair of body, light band and dark outline colours makes one variant, either gold or
        /// fire.
        /// </summary>
        private static readonly Color Gold = new Color(0.96f, 0.76f, 0.16f);
        private static readonly Color GoldLight = new Color(1.00f, 0.90f, 0.45f);
        private static readonly Color GoldDark = new Color(0.45f, 0.30f, 0.04f);
        private static readonly Color Fire = new Color(0.95f, 0.36f, 0.10f);
        private static readonly Color FireLight = new Color(1.00f, 0.66f, 0.25f);
        private static readonly Color FireDark = new Color(0.40f, 0.08f, 0.02f);

        private readonly bool _fire;

        public CrownIcon() : this(false) { }

        public CrownIcon(bool fire)
        {
            _fire = fire;
            pickingMode = PickingMode.Ignore;
            AddToClassList("player-plate-crown");
            generateVisualContent += Draw;
        }

        /// <summary>
        /// Static handler. The variant is read back from the element being drawn.
        /// </summary>
        private static void Draw(MeshGenerationContext context)
        {
            bool fire = (context.visualElement as CrownIcon)?._fire == true;
            Color body = fire ? Fire : Gold;
            Color band = fire ? FireLight : GoldLight;
            Color edge = fire ? FireDark : GoldDark;

            Rect rect = context.visualElement.contentRect;
            float w = rect.width, h = rect.height;
            // Before layout the rect can be zero. Drawing is skipped until there is real size.
            if (w <= 1f || h <= 1f) return; // pas encore de mise en page : rien à peindre

            Painter2D painter = context.painter2D;
            painter.lineJoin = LineJoin.Round;
            painter.lineWidth = 1.2f;
            painter.strokeColor = edge;

            // Corps de la couronne (trois pointes).
            painter.fillColor = body;
            painter.BeginPath();
            // Coordinates are fractions of the content rect, so the shape scales with whatever
            // size the stylesheet gives it.
            painter.MoveTo(new Vector2(w * 0.05f, h * 0.90f));
            painter.LineTo(new Vector2(w * 0.05f, h * 0.28f));
            painter.LineTo(new Vector2(w * 0.27f, h * 0.56f));
            painter.LineTo(new Vector2(w * 0.50f, h * 0.08f));
            painter.LineTo(new Vector2(w * 0.73f, h * 0.56f));
            painter.LineTo(new Vector2(w * 0.95f, h * 0.28f));
            painter.LineTo(new Vector2(w * 0.95f, h * 0.90f));
            painter.ClosePath();
            painter.Fill();
            // The same path is filled and then outlined, so the edge colour frames the body.
            painter.Stroke();

            // Liseré lumineux du bas — c'est ce détail qui la fait lire « couronne » plutôt que « chapeau pointu ».
            painter.fillColor = band;
            painter.BeginPath();
            painter.MoveTo(new Vector2(w * 0.05f, h * 0.70f));
            painter.LineTo(new Vector2(w * 0.95f, h * 0.70f));
            painter.LineTo(new Vector2(w * 0.95f, h * 0.90f));
            painter.LineTo(new Vector2(w * 0.05f, h * 0.90f));
            painter.ClosePath();
            painter.Fill();
            painter.Stroke();
        }
    }
}
