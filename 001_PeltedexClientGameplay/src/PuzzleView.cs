using System;
using System.Collections.Generic;
using Peltedex.Client.Core;
using Peltedex.Client.Gameplay.ViewModels;
using MMO.Shared.Protocol;
using MMO.Shared.World;
using UnityEngine;
using UnityEngine.UIElements;

namespace Peltedex.Client.Gameplay;

/// <summary>The puzzle on the map: plates on the floor that light up when stepped on
/// (and ring in turn while the server plays the order to follow), and a portcullis
/// blocking the passage until the puzzle is solved. Entirely server-authored: the
/// plates, the gate cells, the melody and the opening all come from the
/// <see cref="ZoneSessionController.PuzzleStateReceived"/> snapshots. The server
/// decides what standing on a plate means — everywhere else this is just a picture.
/// </summary>
public sealed class PuzzleView : MonoBehaviour
{
    private const float LabelHeightUnits = 1.6f;
    private const float LabelWidth = 300f;
    private const float LineHeight = 18f;
    private static readonly Color Bronze = new(0.36f, 0.29f, 0.19f);
    private static readonly Color Unlit = new(0.45f, 0.38f, 0.26f);
    private static readonly Color Lit = new(0.37f, 0.86f, 0.78f);
    private static readonly Color Ringing = new(0.85f, 1f, 0.95f);
    private static readonly Color Solved = new(0.95f, 0.76f, 0.31f);
    private static readonly Color Bell = new(0.62f, 0.47f, 0.22f);
    private const float GateSinkSeconds = 1.2f;
    private const float GateDepth = 1.8f;
    private const int StudCount = 6;
    private const float StudRadius = 0.47f;

    private readonly List<PlateVisual> _plates = new();
    private readonly List<GateVisual> _gates = new();
    private List<PuzzleNote> _demo = new();

    private ZoneSessionController _session;
    private WorldLabels _labels;
    private LabelPool _names;
    private Action<string> _toast;
    private Transform _root;
    private PuzzleState _state;
    private float _demoSince;
    private bool _hidden;

    /// <summary>The latest snapshot of the puzzle, or null before one arrives.</summary>
    public PuzzleState State => _state;

    /// <summary>Whether a gate is still barring the cell — until the server opens
    /// the passage.</summary>
    public bool IsBarred(GridPoint cell)
    {
        // Once the passage is open, no cell is barred, even though the gate visuals may still be
        // sinking.
        if (_state == null || _state.PassageOpen)
        {
            return false;
        }
        foreach (var (x, y) in PuzzleDisplay.Gates(_state))
        {
            if (x == cell.X && y == cell.Y)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Hides the puzzle's world pieces and labels, keeping the server-authored
    /// plate state for when they return.</summary>
    public bool Hidden
    {
        get => _hidden;
        set
        {
            _hidden = value;
            if (_root != null)
            {
                // Deactivating the root hides plates and gates together, but the state and Update
                // keep running.
                _root.gameObject.SetActive(!value);
            }
        }
    }

    /// <summary>
    /// <paramref name="session"/> must not be null; hooks the server's puzzle state.<br />
    /// <paramref name="labels"/> must not be null; projects the puzzle's floating callout.<br />
    /// <paramref name="toast">A server line to show on the HUD; may be null.</paramref>
    /// </summary>
    public void Initialize(ZoneSessionController session, WorldLabels labels, Action<string> toast)
    {
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _labels = labels ?? throw new ArgumentNullException(nameof(labels));
        _toast = toast;
        _names = new LabelPool(labels, null);

        _root = new GameObject("Énigme de salle").transform;
        _root.SetParent(transform, false);
        _root.gameObject.SetActive(!_hidden);

        session.WorldJoined += OnWorldJoined;
        session.MapSwitched += OnMapSwitched;
        session.PuzzleStateReceived += OnState;
    }

    private void OnDestroy()
    {
        if (_session != null)
        {
            _session.WorldJoined -= OnWorldJoined;
            _session.MapSwitched -= OnMapSwitched;
            _session.PuzzleStateReceived -= OnState;
        }
    }

    /// <summary>
    /// The puzzle's tooltip for a cell of its map, or null; the hover tooltip asks this.
    /// </summary>
    public string DescribeAt(GridPoint cell)
        => _hidden ? null : PuzzleDisplay.Tooltip(_state, cell.X, cell.Y);

    private void OnWorldJoined(WorldEntered entered) => Clear();

    private void OnMapSwitched(MapChanged changed)
    {
        // Switching to the puzzle's own map keeps the pieces; any other map clears them.
        if (_state == null || changed?.Map == null
            || !string.Equals(changed.Map.MapId, _state.MapId, StringComparison.Ordinal))
        {
            Clear();
        }
    }

    private void OnState(PuzzleState state)
    {
        // A snapshot that holds no puzzle removes all pieces and forgets the state.
        if (!PuzzleDisplay.HasPuzzle(state))
        {
            Clear();
            return;
        }
        // Pieces are reused only for the same map with the same plate count. Any other snapshot
        // tears everything down and rebuilds, so plate indices always line up with state.Plates.
        var built = _state != null
                    && string.Equals(_state.MapId, state.MapId, StringComparison.Ordinal)
                    && _plates.Count == state.Plates.Length;
        // This is read before Clear can null _state. After a rebuild it is still the previous
        // snapshot's opening, so an open passage is not animated twice.
        var wasOpen = _state != null && _state.PassageOpen;
        if (!built)
        {
            Clear();
            Build(state);
        }

        _state = state;
        // A snapshot without a demo keeps the running schedule and its start time, so a melody in
        // progress is not cut off by an unrelated update.
        if (state.Demo is { Length: > 0 })
        {
            _demo = PuzzleDisplay.Schedule(state);
            _demoSince = Time.unscaledTime;
        }
        if (state.PassageOpen && !wasOpen)
        {
            // A server catch-up landing after the puzzle was already open builds
            // the gates already sunk — the drop animation is for the moment of
            // opening, not for rejoining a room that is done.
            foreach (var wall in _gates)
            {
                // When the opening arrives with the pieces already built, the sink starts now.
                // When it arrives in the snapshot that built them, the start is backdated by a
                // full GateSinkSeconds, so the next Update puts the gate at full depth and
                // deactivates it.
                wall.OpenedAt = built ? Time.unscaledTime : Time.unscaledTime - GateSinkSeconds;
            }
        }
        if (!string.IsNullOrEmpty(state.Message))
        {
            _toast?.Invoke(state.Message);
        }
        Refresh();
    }

    private void Clear()
    {
        foreach (var plate in _plates)
        {
            Destroy(plate.Root);
        }
        foreach (var gate in _gates)
        {
            Destroy(gate.Root);
        }
        _plates.Clear();
        _gates.Clear();
        // A schedule left behind would make plates on the next map ring against the old melody's
        // indices.
        _demo.Clear();
        _state = null;
    }

    /// <summary>
    /// One plate per snapshot entry — a ring of studs that carries the tint, with a
    /// stele or a bell on a standing plate — and a portcullis on every gate cell;
    /// built once per map, then only the studs' tint changes.
    /// </summary>
    private void Build(PuzzleState state)
    {
        foreach (var info in state.Plates)
        {
            var plate = new GameObject($"Dalle {info.Name}");
            plate.transform.SetParent(_root, false);
            plate.transform.position = GridMath.CellToWorld(info.X, info.Y);
            var studsRoot = new GameObject("Plots").transform;
            studsRoot.SetParent(plate.transform, false);
            var studs = new Renderer[StudCount];
            for (var i = 0; i < StudCount; i++)
            {
                // The half-step offset puts the studs between the axes. With six studs they sit at
                // 30°, 90°, 150° and so on, on a radius of 0.47.
                var angle = (i + 0.5f) * Mathf.PI * 2f / StudCount;
                var local = new Vector3(Mathf.Cos(angle) * StudRadius, 0.05f, Mathf.Sin(angle) * StudRadius);
                studs[i] = Part(PrimitiveType.Sphere, "Plot", studsRoot, local, new Vector3(0.11f, 0.07f, 0.11f), Unlit);
            }
            var pulse = studsRoot;
            var pulseScale = Vector3.one;
            if (info.Role == PuzzlePlateRole.StandingPlate)
            {
                if (state.Kind == PuzzleKind.CuratorRelic)
                {
                    Part(PrimitiveType.Cube, "Stèle", plate.transform, new Vector3(0f, 0.45f, 0f), new Vector3(0.38f, 0.8f, 0.14f), Bronze);
                }
                else
                {
                    Part(PrimitiveType.Cylinder, "Joug", plate.transform, new Vector3(0f, 0.75f, 0f), new Vector3(0.08f, 0.04f, 0.08f), Bronze);
                    var bell = Part(PrimitiveType.Sphere, "Cloche", plate.transform, new Vector3(0f, 0.5f, 0f), new Vector3(0.42f, 0.46f, 0.42f), Bell);
                    // The bell breathes softly until the puzzle is solved; a sounding
                    // note swells it.
                    pulse = bell.transform;
                    // The bell's own scale is kept so the pulse multiplies it. For non-bell plates
                    // the stud ring pulses from a scale of one.
                    pulseScale = bell.transform.localScale;
                }
            }
            _plates.Add(new PlateVisual
            {
                Info = info,
                Root = plate,
                Studs = studs,
                Pulse = pulse,
                PulseScale = pulseScale,
                Current = Unlit,
            });
        }

        foreach (var (x, y) in PuzzleDisplay.Gates(state))
        {
            var wall = new GameObject($"Herse {x},{y}");
            wall.transform.SetParent(_root, false);
            wall.transform.position = GridMath.CellToWorld(x, y);

            var bars = new GameObject("Barreaux").transform;
            bars.SetParent(wall.transform, false);
            bars.localRotation = Quaternion.Euler(0f, 45f, 0f);
            for (var i = -1; i <= 1; i++)
            {
                Part(PrimitiveType.Cube, "Barreau", bars, new Vector3(i * 0.28f, 0.75f, 0f), new Vector3(0.07f, 1.5f, 0.07f), Bronze);
            }
            Part(PrimitiveType.Cube, "Traverse", bars, new Vector3(0f, 1.2f, 0f), new Vector3(0.75f, 0.08f, 0.08f), Bronze);
            _gates.Add(new GateVisual
            {
                Root = wall,
                Home = wall.transform.position,
                OpenedAt = -1f,
            });
        }
    }

    private static Renderer Part(PrimitiveType type, string name, Transform parent, Vector3 localPosition, Vector3 localScale, Color color)
    {
        var piece = GameObject.CreatePrimitive(type);
        piece.name = name;
        piece.transform.SetParent(parent, false);
        piece.transform.localPosition = localPosition;
        piece.transform.localScale = localScale;
        // Colliders are removed so the decorative pieces never block movement or raycasts.
        // Passability comes only from IsBarred and the server.
        var collider = piece.GetComponent<Collider>();
        if (collider != null)
        {
            Destroy(collider);
        }
        var renderer = piece.GetComponent<Renderer>();
        ToonMaterials.Apply(renderer, color);
        return renderer;
    }

    private void Refresh()
    {
        // Sounding is measured on unscaled time, so the melody keeps pace while the game's time
        // scale is paused or slowed.
        var sounding = PuzzleDisplay.Sounding(_demo, Time.unscaledTime - _demoSince);
        for (var i = 0; i < _plates.Count; i++)
        {
            var plate = _plates[i];
            // Precedence runs from the sounding note, to solved gold, to lit, to unlit. A plate
            // ringing in the melody shows Ringing even after the puzzle is solved.
            var tint = i == sounding
                ? Ringing
                : _state != null && _state.Solved ? Solved
                : PuzzleDisplay.IsLit(_state, i) ? Lit : Unlit;
            // Materials are reapplied only when the tint changes. Refresh runs every frame, so
            // this check keeps per-frame work to a comparison.
            if (tint == plate.Current)
            {
                continue;
            }
            foreach (var stud in plate.Studs)
            {
                ToonMaterials.Apply(stud, tint);
            }
            plate.Current = tint;
        }
    }

    private void Update()
    {
        if (_state == null)
        {
            return;
        }
        var now = Time.unscaledTime;
        var sounding = PuzzleDisplay.Sounding(_demo, now - _demoSince);
        Refresh();
        for (var i = 0; i < _plates.Count; i++)
        {
            var plate = _plates[i];
            var scale = 1f;
            if (i == sounding)
            {
                scale = 1.25f; // the melody's note
            }
            else if (plate.Info.Role == PuzzlePlateRole.StandingPlate && !_state.Solved)
            {
                // The idle breathing is a ±6% swing at 2.4 radians per second, which is roughly
                // one cycle every 2.6 seconds.
                scale = 1f + 0.06f * Mathf.Sin(now * 2.4f);
            }
            plate.Pulse.localScale = plate.PulseScale * scale;
        }
        foreach (var wall in _gates)
        {
            // A negative value means the gate has not opened yet and stays at Home.
            if (wall.OpenedAt < 0f)
            {
                continue;
            }
            var t = Mathf.Clamp01((now - wall.OpenedAt) / GateSinkSeconds);
            // The quadratic ease starts slowly and speeds up. For example, halfway through (t =
            // 0.5) the gate has dropped 1.8 × 0.25 = 0.45 units, and at t = 1 it is at the full
            // 1.8.
            wall.Root.transform.position = wall.Home + new Vector3(0f, -GateDepth * t * t, 0f);
            // Once deactivated, the gate stays hidden until Clear destroys it. Home is kept so the
            // offset is always measured from the original position.
            if (t >= 1f && wall.Root.activeSelf)
            {
                wall.Root.SetActive(false); // fully sunk
            }
        }
    }

    /// <summary>Projects the puzzle's callout — <see cref="PuzzleDisplay.Label"/> over
    /// each standing plate, in gold once solved — through the label pool.</summary>
    private void LateUpdate()
    {
        if (_labels == null)
        {
            return;
        }
        // Begin and End run every frame, even when nothing is shown, so labels left over from the
        // last frame are released.
        _names.Begin();
        if (!_hidden && _state != null)
        {
            foreach (var plate in _plates)
            {
                if (plate.Info.Role != PuzzlePlateRole.StandingPlate)
                {
                    continue;
                }
                // Plates that project off-screen get no label that frame.
                if (!_labels.TryProject(plate.Root.transform.position + new Vector3(0f, LabelHeightUnits, 0f), out var anchor))
                {
                    continue;
                }
                var label = _names.Next();
                label.text = PuzzleDisplay.Label(_state);
                label.style.color = _state.Solved ? new StyleColor(Solved) : new StyleColor(StyleKeyword.Null);
                WorldLabels.Place(label, anchor, LabelWidth, LineHeight, offsetY: -2f);
            }
        }
        _names.End();
    }

    private sealed class PlateVisual
    {
        public PuzzlePlateInfo Info;
        public GameObject Root;
        public Renderer[] Studs;
        public Transform Pulse;
        public Vector3 PulseScale;
        public Color Current;
    }

    private sealed class GateVisual
    {
        public GameObject Root;
        public Vector3 Home;
        public float OpenedAt;
    }
}
