/*
 * Builds the 3D NPCs of the current map under one root, keyed by NPC id. Each frame it draws a
 * floating title, name and optional quest glyph over each one. Initialize must run first: it
 * creates the root and the two label pools and subscribes to session events. WorldJoined and
 * MapSwitched rebuild the whole set through Replace, while QuestsChanged refills the marker table
 * that LateUpdate reads. Hidden switches the root off and also makes tile lookups and labels
 * report nothing.
 */
using System;
using System.Collections.Generic;
using Peltedex.Client.Core;
using Peltedex.Client.Gameplay.Art;
using MMO.Shared.Protocol;
using MMO.Shared.World;
using UnityEngine;
using UnityEngine.UIElements;

namespace Peltedex.Client.Gameplay
{
    /// <summary>
    /// PNJ 3D regroupés sous un root repositionné à la connexion et à chaque changement
    /// de zone.
    /// </summary>
    public sealed class NpcsView : MonoBehaviour
    {
        /// <summary>Hauteur du titre et du nom au-dessus du socle, en unités monde.</summary>
        private const float LabelHeightUnits = 1.75f;

        /// <summary>Hauteur d'une ligne de texte dans un libellé flottant, en pixels UI.</summary>
        private const float LineHeight = 18f;

        /// <summary>Largeur maximale d'un libellé, en pixels UI.</summary>
        private const float LabelWidth = 220f;

        /// <summary>
        /// NpcColor tints the fallback body; DiscColor is shared by the fallback nose and the
        /// ground disc.
        /// </summary>
        private static readonly Color NpcColor = new(0.25f, 0.50f, 0.90f);
        private static readonly Color DiscColor = new(0.90f, 0.85f, 0.40f);
        private static readonly Color OfferColor = new(1f, 0.85f, 0.1f);
        private static readonly Color PendingColor = new(0.6f, 0.6f, 0.6f);

        /// <summary>
        /// Ordinal keys, so NPC ids match only with exact case.
        /// </summary>
        private readonly Dictionary<string, NpcVisual> _npcs = new(StringComparer.Ordinal);
        /// <summary>
        /// Quest marker per NPC id from the latest snapshot only; it is rebuilt from scratch on
        /// each QuestsChanged.
        /// </summary>
        private readonly Dictionary<string, NpcMarker> _markers = new(StringComparer.Ordinal);
        private ZoneSessionController _session;
        private Transform _root;
        private WorldLabels _labels;
        private LabelPool _names;
        /// <summary>
        /// Separate pool created with the marker style class, so glyph labels never mix with name
        /// labels.
        /// </summary>
        private LabelPool _markerLabels;
        private bool _hidden;

        /// <summary>Nombre de PNJ de la zone courante.</summary>
        public int Count => _npcs.Count;

        /// <summary>Masque les PNJ (release : monde étanche).</summary>
        public bool Hidden
        {
            get => _hidden;
            set
            {
                // Setting Hidden before Initialize only stores the flag; Initialize applies it to
                // the root it creates.
                _hidden = value;
                if (_root != null)
                    _root.gameObject.SetActive(!value);
            }
        }

        /// <summary>Branche la vue à la session.</summary>
        public void Initialize(ZoneSessionController session, WorldLabels labels)
        {
            _session = session ?? throw new ArgumentNullException(nameof(session));
            _labels = labels ?? throw new ArgumentNullException(nameof(labels));
            _names = new LabelPool(labels);
            _markerLabels = new LabelPool(labels, "world-label--marker");
            _root = new GameObject("PNJ").transform;
            _root.SetParent(transform, false);
            _root.gameObject.SetActive(!_hidden);
            session.WorldJoined += OnWorldJoined;
            session.MapSwitched += OnMapSwitched;
            session.QuestsChanged += OnQuests;
        }

        private void OnDestroy()
        {
            if (_session != null)
            {
                _session.WorldJoined -= OnWorldJoined;
                _session.MapSwitched -= OnMapSwitched;
                _session.QuestsChanged -= OnQuests;
            }
        }

        /// <summary>Vrai si la tuile porte un PNJ. Utile aux gardes pures de scène.</summary>
        public bool TryGetNpcAt(int cellX, int cellY, out string npcId)
        {
            npcId = null;
            // While hidden, no tile reports an NPC, so DescribeAt returns null too.
            if (_hidden)
                return false;
            // Linear scan over all NPCs; if two share a tile, the first one met in dictionary
            // order wins.
            foreach (var visual in _npcs.Values)
            {
                if (visual.Info.CellX == cellX && visual.Info.CellY == cellY)
                {
                    npcId = visual.Info.NpcId;
                    return true;
                }
            }
            return false;
        }

        /// <summary>Phrase de proximité d'une tuile.</summary>
        public string DescribeAt(GridPoint cell)
        {
            if (!TryGetNpcAt(cell.X, cell.Y, out var npcId))
                return null;
            // The id comes from TryGetNpcAt, so the dictionary lookup cannot miss here.
            return _npcs[npcId].Info.Name + " · clic pour parler";
        }

        private void OnWorldJoined(WorldEntered entered)
        {
            Replace(entered.Map.MapId, entered.Npcs);
        }

        private void OnMapSwitched(MapChanged changed)
        {
            Replace(changed.Map.MapId, changed.Npcs);
        }

        private void OnQuests(QuestSnapshot snapshot)
        {
            // Cleared before the null check, so a null snapshot or null marker list leaves every
            // NPC without a glyph.
            _markers.Clear();
            if (snapshot == null || snapshot.Markers == null)
                return;
            foreach (var entry in snapshot.Markers)
                _markers[entry.NpcId] = entry.Marker;
        }

        private void Replace(string mapId, NpcInfo[] npcs)
        {
            // Previous visuals are destroyed and forgotten before the new list is read, so a null
            // list empties the zone.
            foreach (var visual in _npcs.Values)
                Destroy(visual.Root);
            _npcs.Clear();
            if (npcs == null)
                return;

            foreach (var info in npcs)
            {
                // NPCs whose MapId differs from the map just entered are skipped, e.g. map "a"
                // keeps only entries with MapId "a".
                if (info == null || !string.Equals(info.MapId, mapId, StringComparison.Ordinal))
                    continue;
                var npcGo = new GameObject($"PNJ {info.NpcId}");
                npcGo.transform.SetParent(_root, false);
                npcGo.transform.position = GridMath.CellToWorld(info.CellX, info.CellY);
                // Facing is turned into a rotation about the vertical axis only.
                npcGo.transform.rotation = Quaternion.Euler(0f, GridMath.FacingToYaw(info.Facing), 0f);

                var socket = new GameObject("ModelSocket");
                socket.transform.SetParent(npcGo.transform, false);
                // Body and nose primitives are built only when the catalog has no model for this
                // NPC's key.
                if (!ArtCatalog.TryAttachModel(socket.transform, ArtCatalog.NpcKey(info.NpcId), out _))
                {
                    CreatePart(PrimitiveType.Capsule, "Corps",
                        npcGo.transform, new Vector3(0f, 0.9f, 0f), new Vector3(0.7f, 0.9f, 0.7f), NpcColor);
                    CreatePart(PrimitiveType.Cube, "Nez",
                        npcGo.transform, new Vector3(0f, 1.3f, 0.35f),
                        new Vector3(0.15f, 0.15f, 0.2f), DiscColor);
                }
                // The ground disc is added in both cases, model or not.
                CreatePart(PrimitiveType.Cylinder, "Repère",
                    npcGo.transform, new Vector3(0f, 0.02f, 0f), new Vector3(1.1f, 0.01f, 1.1f), DiscColor);
                // Le décor qui masquait ce PNJ s'efface au lieu de le cacher.
                Art.DecorFade.RegisterTarget(npcGo.transform);

                _npcs[info.NpcId] = new NpcVisual { Info = info, Root = npcGo };
            }
        }

        private static void CreatePart(PrimitiveType type, string name,
            Transform parent, Vector3 localPosition, Vector3 localScale, Color color)
        {
            var part = GameObject.CreatePrimitive(type);
            part.name = name;
            part.transform.SetParent(parent, false);
            part.transform.localPosition = localPosition;
            part.transform.localScale = localScale;
            // Primitives come with a collider; it is removed so only the visual part remains.
            var collider = part.GetComponent<Collider>();
            if (collider != null)
                Destroy(collider);
            var renderer = part.GetComponent<Renderer>();
            if (renderer != null)
            {
                // Only "Repère" is created in this file; listed names get a plain material colour
                // instead of the toon material.
                if (name == "Repère" || name == "Disque" || name == "Socle")
                {
                    renderer.material.color = color;
                }
                else
                {
                    ToonMaterials.Apply(renderer, color);
                }
            }
        }

        /// <summary>PNJ placés dans la zone courante.</summary>
        public IEnumerable<NpcInfo> Npcs
        {
            get
            {
                foreach (var visual in _npcs.Values)
                    yield return visual.Info;
            }
        }

        /// <summary>Nom affiché d'un PNJ, avec repli sur l'identifiant.</summary>
        public string NameOf(string npcId)
        {
            // A null id gives back null and an unknown id gives back the id itself.
            return _npcs.TryGetValue(npcId ?? string.Empty, out var visual)
                ? visual.Info.Name
                : npcId;
        }

        private void LateUpdate()
        {
            if (_labels == null)
                return;
            // Both pools are bracketed every frame, even while hidden, so a hidden frame takes no
            // labels from them.
            _names.Begin();
            _markerLabels.Begin();
            if (!_hidden)
            {
                foreach (var visual in _npcs.Values)
                {
                    // An NPC whose label point does not project this frame gets neither labels nor
                    // glyph.
                    if (!_labels.TryProject(visual.Root.transform.position +
                            new Vector3(0f, LabelHeightUnits, 0f), out var point))
                        continue;
                    // Titre professionnel au-dessus, nom individuel en dessous.
                    SetLabel(_names.Next(), visual.Info.Title, point, -2f);
                    // The offsets differ by 18, one LineHeight, so title and name stack as two
                    // adjacent lines.
                    SetLabel(_names.Next(), visual.Info.Name, point, -20f);
                    // Markers equal to None draw nothing; NPCs absent from the table draw nothing
                    // either.
                    if (_markers.TryGetValue(visual.Info.NpcId, out var marker) && marker != NpcMarker.None)
                    {
                        var glyph = _markerLabels.Next();
                        // Ready shows "!" and any other marker, Busy included, shows "?".
                        glyph.text = marker == NpcMarker.Ready ? "!" : "?";
                        // Busy gets the pending class and every other shown marker gets the offer
                        // class; toggling both keeps a reused pool label from keeping the last
                        // frame's class.
                        glyph.EnableInClassList("world-label--offer", marker != NpcMarker.Busy);
                        glyph.EnableInClassList("world-label--pending", marker == NpcMarker.Busy);
                        // The glyph box is 40 by 34 and sits 18 pixels past the name line's
                        // offset.
                        WorldLabels.Place(glyph, point, 40, 34, -38f);
                    }
                }
            }
            _names.End();
            _markerLabels.End();
        }

        private static void SetLabel(Label label, string text, Vector2 point, float offsetY)
        {
            // A null title or name becomes an empty label rather than leaving the pooled label's
            // old text.
            label.text = text ?? string.Empty;
            WorldLabels.Place(label, point, LabelWidth, LineHeight, offsetY);
        }

        /// <summary>PNJ affiché, conservé pour le repositionnement global.</summary>
        private sealed class NpcVisual
        {
            /// <summary>
            /// Info serves tile lookup, NameOf and the Npcs listing; Root is the object destroyed
            /// on the next Replace.
            /// </summary>
            public NpcInfo Info;
            public GameObject Root;
        }
    }
}
