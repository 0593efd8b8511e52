using System;
using System.Collections.Generic;
using System.Globalization;
using Peltedex.Client.Core;
using MMO.Shared.Protocol;
using UnityEngine;
using UnityEngine.UIElements;

namespace Peltedex.Client.Gameplay
{
    /// <summary>
    /// Représentation visuelle procédurale des groupes de monstres du monde, alignée
    /// sur le picking de <see cref="MapInteraction"/> : la case d'une entrée rayonnée est SA case. Seul le chef
    /// du groupe (boss si présent, sinon le plus fort) est modélisé, au milieu de la case.
    /// </summary>
    public sealed class MonsterGroupsView : MonoBehaviour
    {
        // rouge sobre — repère des entités hostiles (charte, TODOS/ux-graphism.md).
        private static readonly Color MonsterColor = new Color(0.85f, 0.25f, 0.2f);
        private static readonly Color BossColor = new Color(0.55f, 0.15f, 0.6f);

        // Repère gardien : l'anneau du boss.
        private static readonly Color BossRingColor = new Color(0.72f, 0.4f, 0.95f);

        // Marque d'élite (icône interne du pack) et anneau or de l'élite.
        private static readonly Color EliteColor = new Color(1.00f, 0.82f, 0.25f);

        private const float LabelHeightUnits = 1.9f;
        private const float LineHeight = 18f;
        private const float LabelWidth = 200f;

        private ZoneSessionController _session;
        /// <summary>
        /// The keys are group ids compared ordinally, so each group has at most one visual.
        /// </summary>
        private readonly Dictionary<string, GroupVisual> _groups = new Dictionary<string, GroupVisual>(StringComparer.Ordinal);
        private string _mapId = string.Empty;
        private Transform _root;
        private WorldLabels _labels;
        private LabelPool _names;
        private bool _hidden;

        /// <summary>Nombre de groupes visuels posés (test).</summary>
        public int Count => _groups.Count;

        /// <summary>
        /// Cache les modèles d'entrées, nocturne compris (l'onboarding de LoginFlow) : la carte
        /// du premier écran reste sereine, un monstre y surgirait tel un JUMP-SCARE (lexique).
        /// </summary>
        public bool Hidden
        {
            get => _hidden;
            set
            {
                _hidden = value;
                // Before Initialize there is no root; the flag is still stored, and Initialize
                // applies it to the root it creates.
                if (_root != null)
                    _root.gameObject.SetActive(!value);
            }
        }

        public void Initialize(ZoneSessionController session, WorldLabels labels)
        {
            _session = session ?? throw new ArgumentNullException(nameof(session));
            _labels = labels ?? throw new ArgumentNullException(nameof(labels));
            // Labels come from a pool and are reused every frame instead of being created per
            // group.
            _names = new LabelPool(labels, "world-label--monster");
            _root = new GameObject("Monstres").transform;
            _root.SetParent(transform, false);
            _root.gameObject.SetActive(!_hidden);
            // Every subscription here is undone in OnDestroy; calling Initialize twice would
            // subscribe twice and leave the earlier root behind.
            session.WorldJoined += OnWorldJoined;
            session.MapSwitched += OnMapSwitched;
            session.GroupChanged += OnGroupChanged;
            session.GroupRemoved += OnGroupRemoved;
        }

        private void OnDestroy()
        {
            if (_session != null)
            {
                _session.WorldJoined -= OnWorldJoined;
                _session.MapSwitched -= OnMapSwitched;
                _session.GroupChanged -= OnGroupChanged;
                _session.GroupRemoved -= OnGroupRemoved;
            }
        }

        /// <summary>Les groupes visibles (au repos) — lecture pour le test d'affichage de texte.</summary>
        public IEnumerable<MonsterGroupInfo> VisibleGroups
        {
            get
            {
                // While hidden, and for groups that are in a fight, nothing is listed, matching
                // what is drawn on screen.
                if (_hidden) yield break;
                foreach (var g in _groups.Values)
                    if (!g.Info.InFight)
                        yield return g.Info;
            }
        }

        /// <summary>Le texte de la case (singulières conservées), ou null.</summary>
        public string DescribeAt(MMO.Shared.World.GridPoint cell)
        {
            if (_hidden) return null;
            // If several visible groups share a cell, the first one in dictionary order is
            // described.
            foreach (var g in _groups.Values)
                if (!g.Info.InFight && g.Info.CellX == cell.X && g.Info.CellY == cell.Y)
                {
                    var eliteLine = ViewModels.EliteText.EliteLine(g.Info.Affix);
                    var heatLine = ViewModels.EliteText.HeatLine(g.Info.Heat);
                    // Example: "Loup niv. 3, Loup niv. 2" followed by the elite and heat lines
                    // only when they are non-empty, then the attack hint.
                    return string.Join(", ", g.Lines)
                           + (eliteLine.Length > 0 ? "\n" + eliteLine : string.Empty)
                           + (heatLine.Length > 0 ? "\n" + heatLine : string.Empty)
                           + " · clic pour attaquer";
                }
            return null;
        }

        private void OnWorldJoined(WorldEntered entered) => Replace(entered.Map.MapId, entered.Groups);

        private void OnMapSwitched(MapChanged changed) => Replace(changed.Map.MapId, changed.Groups);

        private void OnGroupChanged(MonsterGroupInfo group)
        {
            // Updates for another map, or sent before any join, are ignored, because _mapId is
            // still empty then.
            if (group == null || !string.Equals(group.MapId, _mapId, StringComparison.Ordinal))
                return; // pas l'instance active
            Upsert(group);
        }

        private void OnGroupRemoved(string groupId)
        {
            // Removing a group that is not known, or a null id, does nothing.
            if (groupId != null && _groups.TryGetValue(groupId, out var visual))
            {
                _groups.Remove(groupId);
                // Its label lines go with it, because labels are rebuilt from _groups every frame.
                Destroy(visual.Root);
            }
        }

        private void Replace(string mapId, MonsterGroupInfo[] groups)
        {
            Clear();
            // The map id is stored before filtering, so a null map id matches only groups with an
            // empty or null map id.
            _mapId = mapId ?? string.Empty;
            if (groups == null) return;
            foreach (var g in groups)
                if (g != null && string.Equals(g.MapId, _mapId, StringComparison.Ordinal))
                    Upsert(g);
        }

        private void Clear()
        {
            foreach (var g in _groups.Values)
                Destroy(g.Root);
            // Destroy is deferred, so the old objects linger until the end of the frame while the
            // dictionary is already empty.
            _groups.Clear();
        }

        private void Upsert(MonsterGroupInfo group)
        {
            // An existing visual is always destroyed and rebuilt rather than patched, so any
            // change to the group rebuilds its model, shadow and labels.
            if (_groups.TryGetValue(group.GroupId, out var old))
                Destroy(old.Root);

            var go = new GameObject("Groupe " + group.GroupId);
            go.transform.SetParent(_root, false);
            go.transform.position = GridMath.CellToWorld(group.CellX, group.CellY);
            // A group in a fight still gets its visual record, but its object is inactive and its
            // labels and description are skipped.
            go.SetActive(!group.InFight); // en combat : pas de modèle rayonné (le combat a son propre rendu)

            var members = group.Members ?? Array.Empty<MonsterMemberInfo>();
            var lines = new string[members.Length];
            // With no members the leader index is 0 and the loop body never runs, so no model is
            // built; the shadow falls back to size 100 and the labels hold only the elite line, if
            // there is one.
            int leaderIndex = LeaderIndex(members);
            var eliteLabel = ViewModels.EliteText.AffixName(group.Affix);
            bool elite = eliteLabel.Length > 0;
            int sizeHundredths = 100;
            bool isBoss = false;
            for (int i = 0; i < members.Length; i++)
            {
                var m = members[i];
                lines[i] = string.Format(CultureInfo.InvariantCulture, "{0} niv. {1}", m.Name, m.Level); // singulières conservées
                if (i == leaderIndex)
                {
                    // Scale has a floor of 0.5, so a size of 20 hundredths is drawn at half size,
                    // while the raw value is still what sets the shadow.
                    float scale = Mathf.Max(0.5f, m.SizeHundredths / 100f);
                    sizeHundredths = m.SizeHundredths;
                    isBoss = m.IsBoss;
                    // Modèle réel interne (pack) quand la clé est connue du catalogue ;
                    // hiérarchie boss↔niveau (delta §1, shadowed_elite/dissonance) sinon.
                    var offset = Vector3.zero;
                    // The cylinder primitive is 2 units tall, so a Y scale of body gives height
                    // 2·body; placing its centre at body puts its base on the ground.
                    float body = 0.7f * scale;
                    var art = new GameObject("Modèle " + m.Key);
                    art.transform.SetParent(go.transform, false);
                    art.transform.localPosition = new Vector3(offset.x, 0f, offset.z);
                    art.transform.localRotation = Quaternion.Euler(0f, 225f, 0f); // regard nord, de dos (MenuBackdrop)
                    if (!Art.ArtCatalog.TryAttachModel(art.transform, Art.ArtCatalog.MonsterKey(m.Key), out _))
                    {
                        Destroy(art);
                        CreatePart(PrimitiveType.Cylinder, "Monstre " + m.Key, go.transform,
                            new Vector3(offset.x, body, offset.z), new Vector3(0.6f * scale, body, 0.6f * scale),
                            m.IsBoss ? BossColor : MonsterColor);
                    }
                }
            }

            // ancrage visuel au sol, sur les pas de la case : l'ombre glissée (une seule instance, le
            // chef — l'empreinte suit le modèle) + repère, jamais à HealthBarAnchor. L'anneau sépare
            // le monstre DISSONANT (boss / gardien / élite) du courant.
            float shadowRadius = Art.ContactShadow.RadiusFor(sizeHundredths) * (members.Length > 1 ? 1.35f : 1f);
            Art.ContactShadow.Shadow(go.transform, shadowRadius);
            // Elite takes priority over boss, so an elite boss gets only the gold ring.
            if (elite)
                Art.ContactShadow.Ring(go.transform, shadowRadius * 1.3f, EliteColor); // l'anneau or du champion
            else if (isBoss)
                Art.ContactShadow.Ring(go.transform, shadowRadius * 1.2f, BossRingColor);

            // L'empreinte est LE signalement des hostiles : repère au sol sur le modèle, pas
            // une barre haute.
            AddModelSocket(go.transform);
            Art.DecorFade.RegisterTarget(go.transform);

            // Noms flottants — coordonnées différées vers le calque (un TextElement par nom).
            var lineList = new List<string>();
            var eliteList = new List<bool>();
            if (elite)
            {
                lineList.Add("Élite · " + eliteLabel);
                eliteList.Add(true);
            }
            for (int i = 0; i < lines.Length; i++)
            {
                // The star goes only on the leader's line of an elite group; the other members'
                // lines are not marked.
                bool isElite = elite && i == leaderIndex;
                lineList.Add(isElite ? "★ " + lines[i] : lines[i]);
                eliteList.Add(isElite);
            }

            _groups[group.GroupId] = new GroupVisual
            {
                Info = group, Root = go, Lines = lines,
                LabelLines = lineList.ToArray(), LabelElite = eliteList.ToArray()
            };
        }

        /// <summary>
        /// Socle du modèle de l'hostile : racine vide posée sous le groupe, ancre
        /// de l'indicateur d'orientation.
        /// </summary>
        private static void AddModelSocket(Transform parent)
        {
            var go = new GameObject("ModelSocket");
            go.transform.SetParent(parent, false);
        }

        /// <summary>Indice du chef : boss, sinon le plus haut niveau (première occurrence en cas d'ex æquo).</summary>
        public static int LeaderIndex(MonsterMemberInfo[] members)
        {
            int leader = 0;
            // Null or empty arrays return 0, so callers must check the length before indexing.
            for (int i = 1; members != null && i < members.Length; i++)
            {
                // boss priorisé ; à statut égal, niveau le plus fort ; strict pour garder la première
                // occurrence en cas d'ex æquo.
                var cand = members[i];
                var cur = members[leader];
                // && binds tighter than ||, so this reads: the candidate wins if it is a boss and
                // the current one is not, or if both have the same boss status and the candidate
                // has a strictly higher level.
                if (cand.IsBoss && !cur.IsBoss || (cand.IsBoss == cur.IsBoss && cand.Level > cur.Level))
                    leader = i;
            }
            return leader;
        }

        /// <summary>Les partenaires tournent autour du chef, disposés en cercle ; le chef est le porte-repère.</summary>
        private static Vector3 MemberOffset(int index, int count)
        {
            if (count <= 1) return Vector3.zero;
            // Example: with 4 members, index 1 sits at 90°, 0.3 units along +Z from the centre.
            float angle = (float)index / count * Mathf.PI * 2f;
            return new Vector3(Mathf.Cos(angle) * 0.3f, 0f, Mathf.Sin(angle) * 0.3f);
        }

        private static void CreatePart(PrimitiveType type, string name, Transform parent,
            Vector3 localPosition, Vector3 localScale, Color color)
        {
            var part = GameObject.CreatePrimitive(type);
            part.name = name;
            part.transform.SetParent(parent, false);
            part.transform.localPosition = localPosition;
            part.transform.localScale = localScale;

            var col = part.GetComponent<Collider>();
            // The collider is removed so these parts do not take part in physics or raycast
            // picking.
            if (col != null) Destroy(col);

            var rend = part.GetComponent<Renderer>();
            if (rend != null)
            {
                // repère de l'indicateur d'orientation = "Repère" (PlayerEntity/LocalPlayerView) ;
                // Disque/Socle = repère de sol des hostiles : translucides, pas parts au cel.
                if (name == "Repère" || name == "Disque" || name == "Socle") rend.material.color = color;
                else ToonMaterials.Apply(rend, color);
            }
        }

        private void LateUpdate()
        {
            if (_labels == null) return;
            // Begin and End frame the pool every frame; elements not handed out between them are
            // presumably hidden, so labels of removed groups disappear.
            _names.Begin();
            if (!_hidden)
                foreach (var g in _groups.Values)
                    if (!g.Info.InFight)
                        if (_labels.TryProject(g.Root.transform.position + new Vector3(0f, LabelHeightUnits, 0f), out var anchor))
                        {
                            for (int i = 0; i < g.LabelLines.Length; i++)
                            {
                                var element = _names.Next();
                                element.text = g.LabelLines[i];
                                element.style.color = g.LabelElite[i]
                                    ? new StyleColor(EliteColor)
                                    : new StyleColor(StyleKeyword.Null); // couleur uss de l'uxml
                                WorldLabels.Place(element, anchor, LabelWidth, LineHeight,
                                    -2f - (g.LabelLines.Length - 1 - i) * LineHeight);
                            }
                        }
            _names.End();
        }

        private sealed class GroupVisual
        {
            public MonsterGroupInfo Info;
            public GameObject Root;
            public string[] Lines;
            public string[] LabelLines;
            public bool[] LabelElite;
        }
    }
}
