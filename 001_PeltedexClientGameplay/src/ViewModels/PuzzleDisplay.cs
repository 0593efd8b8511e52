using System;
using System.Collections.Generic;
using System.Globalization;
using MMO.Shared.Protocol;

namespace Peltedex.Client.Gameplay.ViewModels
{
    /// <summary>
    /// One note of the replayed echo: plate <see cref="Plate"/> from
    /// <see cref="Start"/> to <see cref="End"/>, in seconds from the world clock.
    /// </summary>
    public readonly struct PuzzleNote
    {
        public PuzzleNote(int plate, float start, float end)
        {
            Plate = plate;
            Start = start;
            End = end;
        }

        public int Plate { get; }
        public float Start { get; }
        public float End { get; }
    }

    /// <summary>
    /// Presentation of a map puzzle's state:
    /// the world draws the plates and the valves, this layer turns the server's
    /// snapshot into words and into the replayed melody. Pure decisions, no UI,
    /// so the tests exercise what the player reads instead of opening a scene.
    /// </summary>
    public static class PuzzleDisplay
    {
        // Mirrors PuzzleCatalog.DemoLead / NoteLength in the server tests:
        // the "listen carefully" beat before the first note, one note at a
        // time, short gaps between them.
        public const float DemoDelay = 0.6f;
        /// <summary>
        /// One note lasts NoteLength and the next starts NoteLength + NoteGap later: notes begin at
        /// 0.6, 1.4 and 2.2 s.
        /// </summary>
        public const float NoteLength = 0.55f;
        public const float NoteGap = 0.25f;

        /// <summary>True when the state carries a drawing at all.</summary>
        public static bool HasPuzzle(PuzzleState state) => state != null && state.Kind != PuzzleKind.Inert && state.Plates != null;

        /// <summary>
        /// True when the plate at flat index <paramref name="plate"/> is lit, for
        /// the player. A solved puzzle lights everything.
        /// </summary>
        public static bool IsLit(PuzzleState state, int plate)
        {
            // Valves are never lit, and out-of-range indices are rejected before Plates is
            // indexed.
            if (!HasPuzzle(state) || plate < 0 || plate >= state.Plates.Length || state.Plates[plate].Role == PuzzlePlateRole.Valve)
                return false;
            // LitMask is an int, so only plates 0 to 30 can show lit; shifting by 31 would reach
            // the sign bit.
            return state.Solved || (plate < 31 && (state.LitMask & (1 << plate)) != 0);
        }

        /// <summary>The one-line progress for the object panel.</summary>
        public static string Label(PuzzleState state)
        {
            if (!HasPuzzle(state))
                return string.Empty;
            if (state.Solved)
                return state.Title + " · résolue";
            var fraction = state.Progress.ToString(CultureInfo.InvariantCulture) + "/" + state.Total.ToString(CultureInfo.InvariantCulture);
            return state.Kind == PuzzleKind.Pattern ? state.Title + " · " + fraction + " allumées" : state.Title + " · " + fraction;
        }

        /// <summary>
        /// The index of the plate at a cell, or -1 if the cell carries none.
        /// </summary>
        public static int PlateAt(PuzzleState state, int cellX, int cellY)
        {
            if (!HasPuzzle(state))
                return -1;
            for (var plate = 0; plate < state.Plates.Length; plate++)
            {
                var info = state.Plates[plate];
                if (info != null && info.X == cellX && info.Y == cellY)
                    return plate;
            }
            return -1;
        }

        /// <summary>
        /// What the plate at this cell is for, or null: the plate names itself to
        /// a player who hovers it, so nobody has to guess whether walking across
        /// matters (it does not, only stepping on it does).
        /// </summary>
        public static string Tooltip(PuzzleState state, int cellX, int cellY)
        {
            var plate = PlateAt(state, cellX, cellY);
            if (plate < 0)
                return null;
            var info = state.Plates[plate];
            if (info.Role == PuzzlePlateRole.Valve)
            {
                var effect = state.Kind switch
                {
                    PuzzleKind.Echo => "Arrête-toi dessus : elle joue l'écho à rejouer.",
                    PuzzleKind.Riddle => "Arrête-toi dessus : elle relit le poème et éteint les dalles.",
                    _ => "Arrête-toi dessus : les dalles reviennent comme à ton arrivée."
                };
                return info.Name + " — " + effect;
            }
            var word = state.Solved ? "Résolue." : IsLit(state, plate) ? "Allumée." : "Éteinte.";
            return info.Name + " — " + word + " Arrête-toi dessus pour la faire sonner (la traverser ne compte pas).";
        }

        /// <summary>The gate cells, `x0 y0 x1 y1 …`: the world overlays them as blocked while shut.</summary>
        public static List<(int X, int Y)> Gates(PuzzleState state)
        {
            var cells = new List<(int, int)>();
            if (state?.GateCells == null)
                return cells;
            // Reads coordinates in pairs; an odd trailing value has no partner and is skipped.
            for (var i = 0; i + 1 < state.GateCells.Length; i += 2)
                cells.Add((state.GateCells[i], state.GateCells[i + 1]));
            return cells;
        }

        /// <summary>The melody as a timeline, from a <see cref="PuzzleState.Demo"/> sequence.</summary>
        public static List<PuzzleNote> Schedule(PuzzleState state)
        {
            var notes = new List<PuzzleNote>();
            if (!HasPuzzle(state) || state.Demo == null)
                return notes;
            var start = DemoDelay;
            foreach (var plate in state.Demo)
            {
                // Out-of-range plates are skipped without taking a time slot, so the notes that
                // remain stay evenly spaced.
                if (plate < 0 || plate >= state.Plates.Length)
                    continue;
                notes.Add(new PuzzleNote(plate, start, start + NoteLength));
                start += NoteLength + NoteGap;
            }
            return notes;
        }

        /// <summary>
        /// The plate sounding at a moment of the replay, -1 between notes. Pure,
        /// so a test replays time instead of waiting for it.
        /// </summary>
        public static int Sounding(IReadOnlyList<PuzzleNote> notes, float elapsed)
        {
            if (notes == null)
                return -1;
            foreach (var note in notes)
            {
                // End is exclusive, so at the exact boundary of a note Sounding already returns -1
                // for the gap.
                if (elapsed >= note.Start && elapsed < note.End)
                    return note.Plate;
            }
            return -1;
        }
    }
}
