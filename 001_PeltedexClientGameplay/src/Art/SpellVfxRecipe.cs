/*
 * Loads spell visual recipes and spell scripts from two JSON text assets under Resources and
 * caches each set in a static dictionary keyed by spell id. A recipe supplies colours, a weight
 * that sets duration and visual mass, and a zone shape. A script lists timed steps for cast, hit,
 * status, trigger and reaction, and each step is validated when the JSON is parsed. Each Run
 * method builds a ScriptCtx of anchor positions, and Schedule expands each step into instances per
 * zone cell, ring slot, line point or repetition, under a cap of 160 instances per run. Fire plays
 * each instance now or after a delay through VfxRunner, and Exec hands it to a particle, sprite or
 * camera helper chosen by the op name. Status and reaction playback share static de-duplication
 * stamps.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Peltedex.Client.Gameplay.Art
{
    /// <summary>Recette d'un sort, serialisee dans le codex ``Resources/Art/spellvfx.json``.</summary>
    [Serializable]
    public sealed class SpellVfxRecipe
    {
        /// <summary>
        /// The catalog keeps only ids above 0. When the same id appears twice, the later entry
        /// replaces the earlier one.
        /// </summary>
        public int id;
        public string name;
        /// <summary>
        /// Matched exactly against the lower-cased names of the archetype enum, so "Projectile"
        /// does not match "projectile". A null or unmatched value gives Strike.
        /// </summary>
        public string arch;
        // Masse : R | S | L | U (reactivite + duree).
        public string weight;
        // Couleurs en Hex RRGGBB : principale, secondaire, coeur.
        public string c0;
        public string c1;
        public string c2;
        /// <summary>
        /// "cross", "circle" or "line" in SpellVfxGeometry.Cells, where any other value gives only
        /// the target cell. In cells mode Schedule treats an empty shape as "circle" and a size of
        /// 0 or less as 1.
        /// </summary>
        public string shape;
        public int size;
        // Element de surcharge, optionnel.
        public string elem;
        /// <summary>
        /// Read by Has with ordinal, case-sensitive comparison. A null array simply matches
        /// nothing.
        /// </summary>
        public string[] tags;

        public SpellVfxArchetype Archetype
        {
            get
            {
                SpellVfxArchetype value;
                // Checking for null first keeps a null arch away from the dictionary lookup, which
                // would throw on a null key. It then falls back to Strike.
                return arch != null && Archetypes.TryGetValue(arch, out value)
                    ? value : SpellVfxArchetype.Strike;
            }
        }

        /// <summary>Element visuel du sort, lu depuis 'elem'.</summary>
        public VfxElement Element => VfxElements.Parse(elem);

        /// <summary>
        /// Main and Core default to white. Second falls back to Main rather than white, so a recipe
        /// with only c0 gets a single-colour effect.
        /// </summary>
        public Color Main => ParseHex(c0, Color.white);
        public Color Second => ParseHex(c1, Main);
        public Color Core => ParseHex(c2, Color.white);

        public VfxFlavor Flavor
        {
            get
            {
                // The green test runs first. A green main colour paired with a brown second colour
                // is therefore Organic, and Earthy needs at least one earth colour and no green
                // one.
                if (IsGreen(Main) || IsGreen(Second)) return VfxFlavor.Organic;
                if (!IsEarth(Main) && !IsEarth(Second)) return VfxFlavor.Energy;
                return VfxFlavor.Earthy;
            }
        }

        private static bool IsGreen(Color color)
        {
            float h, s, v;
            Color.RGBToHSV(color, out h, out s, out v);
            // Hue is in 0..1, so this is about 72 to 148 degrees. Pure green (0,1,0) has h 0.333
            // and s 1, so it counts as green, while a grey of any hue fails the saturation test.
            return h > 0.20f && h < 0.41f && s > 0.15f;
        }

        private static bool IsEarth(Color color)
        {
            float h, s, v;
            Color.RGBToHSV(color, out h, out s, out v);
            // For brown (0.6, 0.35, 0.15), h = ((0.35 - 0.15) / 0.45) / 6 ≈ 0.074, s = 0.75 and v
            // = 0.6, so it counts as earth. A bright orange with v above 0.82 does not.
            return h >= 0.05f && h <= 0.12f && s > 0.35f && v < 0.82f;
        }

        /// <summary>Duree de l'effet, en secondes.</summary>
        public float Seconds
        {
            get
            {
                // "S", null and any unknown code all give the standard 0.95 s. A switch on a null
                // string goes to the default branch instead of throwing.
                switch (weight)
                {
                    case "R": return 0.55f;
                    case "L": return 1.35f;
                    case "U": return 2.1f;
                    default: return 0.95f;
                }
            }
        }

        /// <summary>Masse visuelle 0,7..2,5 : plus une attaque est lourde, plus eclats et trainees sont marques.</summary>
        public float Mass
        {
            get
            {
                // Uses the same codes as Seconds with a default of 1. Exec uses it to size the
                // default spark count, so "R" gives round(8 × 0.7) = 6 sparks and "U" gives 20.
                switch (weight)
                {
                    case "R": return 0.7f;
                    case "L": return 1.5f;
                    case "U": return 2.5f;
                    default: return 1f;
                }
            }
        }

        public bool Has(string tag)
        {
            // Absent tags count as "not tagged".
            if (tags == null) return false;
            for (int i = 0; i < tags.Length; i++)
                if (string.Equals(tags[i], tag, StringComparison.Ordinal)) return true;
            return false;
        }

        public static Color ParseHex(string hex, Color fallback)
        {
            if (string.IsNullOrEmpty(hex)) return fallback;
            Color color;
            // Codex colours are stored without '#', so one is added before Unity's HTML parser
            // sees the string. "FF8800" becomes "#FF8800", and anything that still fails to parse
            // returns the fallback.
            return ColorUtility.TryParseHtmlString(hex[0] == '#' ? hex : "#" + hex, out color)
                ? color
                : fallback;
        }

        /// <summary>Couleur du domaine -> recette minimale, pour un sort absent du codex (cast court generique).</summary>
        public static SpellVfxRecipe FromElement(string element, bool ranged)
        {
            Color main = ElementPalette.ColorOf(element);
            float h, s, v;
            Color.RGBToHSV(main, out h, out s, out v);
            // Keeps the hue, raises saturation by 0.1 (capped at 1) and darkens to 65 %. HSV (0.6,
            // 0.5, 1.0) gives a second colour of (0.6, 0.6, 0.65).
            Color second = Color.HSVToRGB(h, Mathf.Clamp01(s + 0.10f), v * 0.65f);
            // The fallback uses weight "S", so 0.95 s and mass 1. Its empty shape and size 0 make
            // cells mode fall back to a radius-1 circle. ToHtmlStringRGB writes no '#', and
            // ParseHex adds it back.
            return new SpellVfxRecipe
            {
                id = 0, name = "repli", arch = ranged ? "projectile" : "melee", weight = "S",
                c0 = ColorUtility.ToHtmlStringRGB(main),
                c1 = ColorUtility.ToHtmlStringRGB(second),
                c2 = "FFFFFF",
                elem = VfxElements.FromPalette(element).ToString().ToLowerInvariant(),
                shape = string.Empty, size = 0, tags = Array.Empty<string>(),
            };
        }

        // Cle insensible a la culture : les chaines d'archetype sont fixes, et le codex doit se lire
        // identiquement dans toutes les locales (ToLowerInvariant + Ordinal).
        private static readonly Dictionary<string, SpellVfxArchetype> Archetypes = BuildArchetypes();

        private static Dictionary<string, SpellVfxArchetype> BuildArchetypes()
        {
            // Builds a dictionary of lower-cased enum names to values, using the ordinal comparer,
            // so lookups are exact and culture-independent.
            var map = new Dictionary<string, SpellVfxArchetype>(StringComparer.Ordinal);
            foreach (SpellVfxArchetype archetype in Enum.GetValues(typeof(SpellVfxArchetype)))
                map[archetype.ToString().ToLowerInvariant()] = archetype;
            return map;
        }
    }

    [Serializable]
    internal sealed class SpellVfxFile
    {
        /// <summary>
        /// Matches the root "spells" array of the codex JSON, because JsonUtility can only read an
        /// object at the root.
        /// </summary>
        public SpellVfxRecipe[] spells;
    }

    /// <summary>Codex des recettes de sorts.</summary>
    public static class SpellVfxCatalog
    {
        /// <summary>Codex fige, resolu depuis Resources/Art.</summary>
        public const string Resource = "Art/spellvfx";

        /// <summary>
        /// Stays null until the first Load or test injection. After Load it is never null, even if
        /// the asset is missing.
        /// </summary>
        private static Dictionary<int, SpellVfxRecipe> _entries;

        public static Dictionary<int, SpellVfxRecipe> Parse(string json)
        {
            var entries = new Dictionary<int, SpellVfxRecipe>();
            // Blank text, a missing "spells" array, null entries and ids of 0 or less all produce
            // an empty or partial dictionary rather than an error.
            if (string.IsNullOrWhiteSpace(json)) return entries;
            var file = JsonUtility.FromJson<SpellVfxFile>(json);
            if (file?.spells == null) return entries;
            foreach (var recipe in file.spells)
                if (recipe != null && recipe.id > 0) entries[recipe.id] = recipe;
            return entries;
        }

        /// <summary>Installe un codex sans passer par la ressource (tests).</summary>
        public static void SetEntriesForTests(Dictionary<int, SpellVfxRecipe> entries)
        {
            // Replaces the cache outright. Passing null makes the next access load the resource
            // again.
            _entries = entries;
        }

        public static int Count
        {
            get
            {
                Load();
                return _entries.Count;
            }
        }

        /// <summary>Itere les recettes du codex.</summary>
        public static IEnumerable<SpellVfxRecipe> ParseAllForStage()
        {
            Load();
            // Returns the live value collection of the cache, not a copy.
            return _entries.Values;
        }

        /// <summary>Recette du sort, ou null : le visuel retombe alors sur la couleur du domaine.</summary>
        public static SpellVfxRecipe Find(int spellId)
        {
            Load();
            return _entries.TryGetValue(spellId, out var recipe) ? recipe : null;
        }

        private static void Load()
        {
            // The result is cached even when the asset is absent and the dictionary is empty, so a
            // missing resource is looked up only once.
            if (_entries != null) return;
            var asset = Resources.Load<TextAsset>(Resource);
            _entries = Parse(asset != null ? asset.text : null);
        }
    }

    /// <summary>Formes de zone codees dans une recette, centrees sur la case visee.</summary>
    public static class SpellVfxGeometry
    {
        public static List<MMO.Shared.World.GridPoint> Cells(
            string shape,
            int size,
            MMO.Shared.World.GridPoint center,
            MMO.Shared.World.GridPoint origin)
        {
            var cells = new List<MMO.Shared.World.GridPoint>();
            switch (shape)
            {
                case "cross":
                    cells.Add(center);
                    // Adds the centre plus four cells per arm step. Size 2 gives 1 + 4 × 2 = 9
                    // cells, and size 0 gives the centre alone.
                    for (int arm = 1; arm <= size; arm++)
                    {
                        cells.Add(new MMO.Shared.World.GridPoint(center.X + arm, (int)center.Y));
                        cells.Add(new MMO.Shared.World.GridPoint(center.X - arm, (int)center.Y));
                        cells.Add(new MMO.Shared.World.GridPoint((int)center.X, center.Y + arm));
                        cells.Add(new MMO.Shared.World.GridPoint((int)center.X, center.Y - arm));
                    }
                    break;
                case "circle":
                    // A diamond of cells within Manhattan distance size. Row width shrinks by one
                    // on each side per row away from the centre, so size 1 gives 5 cells and size
                    // 2 gives 13.
                    for (int dy = center.Y - size; dy <= center.Y + size; dy++)
                    {
                        int half = size - Math.Abs(dy - center.Y);
                        for (int x = center.X - half; x <= center.X + half; x++)
                            cells.Add(new MMO.Shared.World.GridPoint(x, dy));
                    }
                    break;
                case "line":
                {
                    // Direction runs from the origin toward the target. The line starts on the
                    // target and extends away from the origin.
                    int dx = center.X - origin.X, dy = center.Y - origin.Y;
                    int primaryX, primaryY;
                    // Coincident cells default to +X, and equal |dx| and |dy| favour the X axis.
                    // Origin (0,0) with target (3,1) gives a +X step, so size 3 yields (3,1),
                    // (4,1), (5,1).
                    if (dx == 0 && dy == 0) { primaryX = 1; primaryY = 0; }
                    else if (Math.Abs(dx) >= Math.Abs(dy)) { primaryX = Math.Sign(dx); primaryY = 0; }
                    else { primaryX = 0; primaryY = Math.Sign(dy); }
                    // At least the target cell is always produced.
                    int length = Math.Max(1, size);
                    for (int step = 0; step < length; step++)
                        cells.Add(new MMO.Shared.World.GridPoint(center.X + primaryX * step, center.Y + primaryY * step));
                    break;
                }
                default: // la case visee seule
                    cells.Add(center);
                    break;
            }
            return cells;
        }
    }

    /// <summary>Une etape de script.
    /// Ancre de position : caster | chest | head | aim | aimchest | aimhead | mid.</summary>
    [Serializable]
    public sealed class SpellVfxStep
    {
        /// <summary>glow, star, sparks, puff, wave, pad, column, motes, beam, bolt, light, debris, scorch,
        /// sprite, orbit, flames, embers, drops, swirl, dust, rays, ground, projectile, shake.</summary>
        public string op;
        /// <summary>Instant de depart de l'etape (s).</summary>
        public float at;
        /// <summary>Ancre de depart : caster | chest | head | aim | aimchest | aimhead | mid.</summary>
        public string on;
        /// <summary>Ancre d'arrivee (projectile, sprite en deplacement).</summary>
        public string to;
        /// <summary>
        /// Colour keys resolved by Col: "m", "s", "c", "white" or a hex string. Each falls back to
        /// a per-slot recipe colour when empty.
        /// </summary>
        public string col;
        public string col2;
        public string col3;
        /// <summary>
        /// Instance count for the op. Zero means the op's own default, and the validator limits it
        /// to 0..60.
        /// </summary>
        public int n;
        public float size;
        /// <summary>
        /// End size of a sprite. Zero keeps the start size.
        /// </summary>
        public float size2;
        /// <summary>
        /// Duration in seconds, validated to 0..4. Zero or less uses the op's default.
        /// </summary>
        public float sec;
        public float rad;
        /// <summary>
        /// Height. It sets a column's height, a sprite's rise when not moving, a puff's or swirl's
        /// lift, and a bolt's jitter.
        /// </summary>
        public float h;
        /// <summary>Vitesse (sparks, debris, orbit, drops).</summary>
        public float speed;
        /// <summary>Amplitude d'arc (projectile).</summary>
        public float arc;
        /// <summary>Tour total d'un sprite qui tourne tout seul, en degres.</summary>
        public float spin;
        /// <summary>Inclinaison de depart d'un sprite, en degres.</summary>
        public float roll;
        /// <summary>
        /// Must exactly match an entry in Textures. Anything else fails validation, and an empty
        /// value renders as Soft.
        /// </summary>
        public string tex;
        /// <summary>Axe de l'etape : "flat" (sprite a plat), "up"/"fwd"/"back" (sparks), "down" (column)
        /// ou "solid" (orbit).</summary>
        public string dir;
        /// <summary>Le sprite se tourne la face dans sa direction de mouvement.</summary>
        public bool face;
        /// <summary>Le sprite se deplace d'<c>on</c> vers <c>to</c> au lieu de rester en place.</summary>
        public bool move;
        /// <summary>Nombre d'emissions successives.</summary>
        public int rep;
        /// <summary>Rayon du cercle sur lequel les emissions sont reparties.</summary>
        public float ring;
        /// <summary>Intervalle entre deux emissions.</summary>
        public float stagger;
        /// <summary>Par case visee (cells) ou par point sur la ligne lanceur-cible (line).</summary>
        public string each;
        /// <summary>Ne garder qu'une case sur N (cells).</summary>
        public int every;
    }

    /// <summary>Recette scriptee d'un sort : etapes d'incantation, d'impact, de statut, de declenchement et
    /// de reaction.</summary>
    [Serializable]
    public sealed class SpellVfxScript
    {
        public int id;
        public bool gather;
        public bool quietHit;
        /// <summary>Delai avant l'impact, en secondes (0 = deduit des projectiles).</summary>
        public float land;
        public SpellVfxStep[] cast;
        public SpellVfxStep[] hit;
        public SpellVfxStep[] status;
        public SpellVfxStep[] trigger;
        public SpellVfxStep[] react;
    }

    [Serializable]
    internal sealed class SpellVfxScriptFile
    {
        public SpellVfxScript[] scripts;
    }

    /// <summary>Contexte d'interpretation d'un script (ancres, geometrie, couleurs de la recette).</summary>
    internal sealed class ScriptCtx
    {
        /// <summary>
        /// Parent for every spawned effect. Exec checks it again at run time because delayed
        /// instances may fire after the object is destroyed, and Unity's == null is true for
        /// destroyed objects.
        /// </summary>
        public Transform Fx;
        public SpellVfxRecipe R;
        public Vector3 CasterGround;
        public float CasterHeight;
        public Vector3 AimGround;
        public MMO.Shared.World.GridPoint CasterCell;
        public MMO.Shared.World.GridPoint AimCell;
        /// <summary>
        /// Only contexts built from real grid cells set this. Without it, each=cells steps fall
        /// back to the repetition path.
        /// </summary>
        public bool HasCells;

        public ScriptCtx(
            Transform fx,
            SpellVfxRecipe r,
            Vector3 casterPos,
            float casterHeight,
            Vector3 aimPos,
            MMO.Shared.World.GridPoint casterCell,
            MMO.Shared.World.GridPoint aimCell)
        {
            Fx = fx; R = r;
            CasterGround = casterPos; CasterHeight = casterHeight;
            AimGround = aimPos;
            CasterCell = casterCell; AimCell = aimCell;
            HasCells = true;
        }

        /// <summary>Contexte d'impact : lanceur et cible ramenes au sol sous le point de coup.</summary>
        public static ScriptCtx ForHit(Transform fx, SpellVfxRecipe r, Vector3 chest)
        {
            // Both ends sit on one point just above the ground, so Flat falls back to world
            // forward and "mid" equals the aim chest.
            Vector3 feet = new Vector3(chest.x, 0.02f, chest.z);
            // Un contexte d'impact n'a pas de cellules lanceur/cible reelles : HasCells reste faux pour
            // qu'une etape each=cells ne parte pas de cellules (0,0) fabriquees.
            return new ScriptCtx(fx, r, feet, 1.8f, feet, default, default) { HasCells = false };
        }

        /// <summary>Contexte centre sur des pieds (statut, declenchement).</summary>
        public static ScriptCtx ForFeet(Transform fx, SpellVfxRecipe r, Vector3 feet, float height)
        {
            // A non-positive height falls back to 1.8, the same default used for hits.
            return new ScriptCtx(fx, r, feet, height <= 0f ? 1.8f : height, feet, default, default) { HasCells = false };
        }

        /// <summary>
        /// Scales with the caster: a height of 1.8 puts the chest 1.08 above the feet.
        /// </summary>
        public Vector3 Chest => CasterGround + Vector3.up * CasterHeight * 0.6f;
        /// <summary>
        /// Fixed at 0.6 above the aim point because the target's height is not known here.
        /// </summary>
        public Vector3 AimChest => AimGround + Vector3.up * 0.6f;

        /// <summary>Position d'une ancre ; 'aim' et toute ancre inconnue donnent le sol vise.</summary>
        public Vector3 Point(string anchor)
        {
            // A null anchor, "aim" and any unknown anchor all give the aim ground raised 0.05.
            // This is why a step without "to" still gets a valid q.
            switch (anchor)
            {
                case "caster": return CasterGround + Vector3.up * 0.05f;
                case "chest": return Chest;
                case "head": return CasterGround + Vector3.up * CasterHeight;
                case "aimchest": return AimChest;
                case "aimhead": return AimGround + Vector3.up * CasterHeight;
                case "mid": return (Chest + AimChest) * 0.5f;
                default: return AimGround + Vector3.up * 0.05f;
            }
        }

        /// <summary>Direction horizontale unitaire, lanceur vers cible.</summary>
        public Vector3 Flat()
        {
            Vector3 d = AimGround - CasterGround;
            d.y = 0f;
            // Below 0.1 units of horizontal separation the direction would be unreliable, so world
            // forward is used instead.
            return d.sqrMagnitude < 0.01f ? Vector3.forward : d.normalized;
        }
    }

    /// <summary>Interpreteur des scripts de sorts : incantation, impact, statut, declenchement et reaction.</summary>
    public static class SpellVfxScripts
    {
        // Plafond d'instances par lecture de script.
        private const int MaxScheduledPerRun = 160;

        /// <summary>
        /// Lazily filled by Find, cleared by ResetStatics, replaced by SetEntriesForTests.
        /// </summary>
        private static Dictionary<int, SpellVfxScript> _scripts;
        /// <summary>
        /// Position of the last status actually played, compared with new status calls within the
        /// 0.6 s window.
        /// </summary>
        private static Vector3 _lastStatusPos;

        /// <summary>Remet l'etat statique a zero au demarrage.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            // Runs at subsystem registration, so static state left from an earlier play session is
            // cleared and the next Find reloads the resource.
            _scripts = null;
            _lastStatusId = -1;
            _lastStatusTime = -10f;
            _lastReactId = -1;
            _lastReactTime = -10f;
        }

        public static Dictionary<int, SpellVfxScript> Parse(string json)
        {
            var entries = new Dictionary<int, SpellVfxScript>();
            if (string.IsNullOrWhiteSpace(json)) return entries;
            SpellVfxScriptFile file;
            // Malformed JSON is logged and yields an empty codex instead of an exception.
            try { file = JsonUtility.FromJson<SpellVfxScriptFile>(json); }
            catch (Exception ex)
            {
                Debug.LogWarning("[SpellVfxScripts] JSON illisible : " + ex.Message);
                return entries;
            }
            if (file?.scripts == null) return entries;
            foreach (var script in file.scripts)
            {
                if (script == null) continue;
                var errors = Validate(script);
                // A script with any validation error is dropped whole, not step by step. Unlike
                // the recipe catalog there is no id filter, and later duplicates replace earlier
                // ones.
                if (errors.Count == 0) entries[script.id] = script;
                else Debug.LogWarning("[SpellVfxScripts] script " + script.id + " ignoré : " + string.Join(" ; ", errors));
            }
            return entries;
        }

        /// <summary>Installe un codex sans passer par la ressource (tests).</summary>
        public static void SetEntriesForTests(Dictionary<int, SpellVfxScript> entries)
        {
            _scripts = entries;
        }

        public static SpellVfxScript Find(int spellId)
        {
            // The first call loads and caches. A missing asset caches an empty dictionary, and
            // later lookups just return null.
            if (_scripts == null)
            {
                var asset = Resources.Load<TextAsset>("Art/spellvfx-scripts");
                _scripts = Parse(asset != null ? asset.text : null);
            }
            return _scripts.TryGetValue(spellId, out var script) ? script : null;
        }

        // ------------------------------------------------------------------
        // Validation (generateur + chargement).

        public static List<string> Validate(SpellVfxScript script)
        {
            var errors = new List<string>();
            // Only the cast list accepts each=cells, because only a cast context carries real
            // caster and target cells.
            CheckList(script.cast, "cast", true, errors);
            CheckList(script.hit, "hit", false, errors);
            CheckList(script.status, "status", false, errors);
            CheckList(script.trigger, "trigger", false, errors);
            CheckList(script.react, "react", false, errors);
            // Caps land to 0..3 s, and 0 asks RunCast to derive the delay from projectiles.
            if (script.land < 0f || script.land > 3f) errors.Add("land hors de 0..3");
            return errors;
        }

        private static void CheckList(SpellVfxStep[] steps, string list, bool allowCells, List<string> errors)
        {
            if (steps == null) return;
            for (int i = 0; i < steps.Length; i++)
            {
                var step = steps[i];
                string where = list + "[" + i + "]";
                // A null step or unknown op records one error and skips the other checks for that
                // step. Array.IndexOf on a null op returns -1, so a missing op lands here too.
                if (step == null || Array.IndexOf(Ops, step.op) < 0) { errors.Add(where + " : op inconnue"); continue; }
                if (!string.IsNullOrEmpty(step.on) && Array.IndexOf(Anchors, step.on) < 0) errors.Add(where + " : ancre on inconnue");
                if (!string.IsNullOrEmpty(step.to) && Array.IndexOf(Anchors, step.to) < 0) errors.Add(where + " : ancre to inconnue");
                if (!string.IsNullOrEmpty(step.tex) && Array.IndexOf(Textures, step.tex) < 0) errors.Add(where + " : texture inconnue");
                // Reported in addition to the general "each" check below, so a non-cast list can
                // log two errors for one step.
                if (step.each == "cells" && !allowCells) errors.Add(where + " : each=cells réservé à cast");
                if (!string.IsNullOrEmpty(step.each) && step.each != "cells" && step.each != "line") errors.Add(where + " : each inconnu");
                // All checks share one message: at 0..3, sec 0..4, rep 0..24, n 0..60.
                if (step.at < 0f || step.at > 3f || step.sec < 0f || step.sec > 4f || step.rep < 0 || step.rep > 24 || step.n < 0 || step.n > 60)
                    errors.Add(where + " : valeur hors bornes");
                // These ops draw from one point to another. Without "to" they would silently aim
                // at the default aim-ground anchor.
                if ((step.op == "beam" || step.op == "bolt" || step.op == "projectile" || (step.op == "sprite" && step.move))
                    && string.IsNullOrEmpty(step.to))
                    errors.Add(where + " : to obligatoire");
            }
        }

        /// <summary>Joue l'incantation ; renvoie le delai avant l'impact, en secondes.</summary>
        internal static float RunCast(SpellVfxScript script, ScriptCtx k)
        {
            float land = script.land;
            if (script.cast != null)
            {
                // One budget covers every step of the cast, so a large zone step can starve the
                // steps after it.
                int budget = MaxScheduledPerRun; // borne dure sur les etapes instanciees
                foreach (var step in script.cast)
                {
                    // When land is 0, the impact delay follows the latest projectile to arrive: a
                    // projectile at 0.2 s with sec 0.5 gives 0.7 s. A sec of 0 uses the 0.3 s
                    // default flight, and a sec below 0.05 counts as 0.05, so the impact never
                    // lands before the projectile is launched.
                    if (step.op == "projectile" && script.land <= 0f)
                        land = Mathf.Max(land, step.at + Mathf.Max(0.05f, Or(step.sec, 0.3f)));
                    Schedule(step, k, ref budget);
                }
            }
            // With land 0 and no projectile, the impact comes after 0.1 s.
            return land > 0f ? land : 0.1f;
        }

        internal static void RunHit(SpellVfxScript script, Transform fx, SpellVfxRecipe r, Vector3 pos, bool critical)
        {
            // A fresh context per hit means caster-relative anchors resolve around the hit point.
            Run(script.hit, ScriptCtx.ForHit(fx, r, pos));
        }

        internal static void RunTrigger(SpellVfxScript script, Transform fx, SpellVfxRecipe r, Vector3 pos)
        {
            Run(script.trigger, ScriptCtx.ForFeet(fx, r, pos, 1.8f));
        }

        internal static void RunStatus(SpellVfxScript script, Transform fx, SpellVfxRecipe r, Vector3 pos, float height, Transform follow = null)
        {
            // The stamps below are updated only when the status actually plays.
            if (script.status == null || script.status.Length == 0) return;
            // Le serveur rend un DoT en coups successifs sur une meme cible : une trainee applique en salve
            // ne doit pas empiler N vagues au meme point.
            if (_lastStatusId == script.id && Time.unscaledTime - _lastStatusTime < 0.6f
                && (pos - _lastStatusPos).sqrMagnitude < 0.25f) return;
            // A call is skipped only when all three match: the same script id, less than 0.6 s of
            // unscaled time and less than 0.5 units (squared 0.25) from the last one. Any other
            // script resets the window.
            _lastStatusId = script.id;
            _lastStatusTime = Time.unscaledTime;
            _lastStatusPos = pos;
            // L'effet est rattache a la cible suivie si elle est fournie.
            Run(script.status, ScriptCtx.ForFeet(follow != null ? follow : fx, r, pos, height));
        }

        /// <summary>Effet joue chez la victime, tourne vers l'attaquant.</summary>
        internal static void RunReact(
            SpellVfxScript script,
            Transform fx,
            SpellVfxRecipe r,
            Vector3 victimFeet,
            float height,
            Vector3 attackerFeet)
        {
            // A null fx is rejected here because Run would discard it anyway.
            if (script.react == null || script.react.Length == 0 || fx == null) return;
            // Une meme reaction a moins de 0,2 s d'intervalle n'est jouee qu'une fois.
            if (_lastReactId == script.id && Time.unscaledTime - _lastReactTime < 0.2f) return;
            _lastReactId = script.id;
            _lastReactTime = Time.unscaledTime;
            // Roles are swapped: the victim becomes the "caster" anchor and the attacker the aim.
            // Flat therefore points from the victim to the attacker, and "chest" means the
            // victim's chest.
            var k = new ScriptCtx(fx, r, victimFeet, height <= 0f ? 1.8f : height, attackerFeet, default, default) { HasCells = false };
            Run(script.react, k);
        }

        private static void Run(SpellVfxStep[] steps, ScriptCtx k)
        {
            if (steps == null || k.Fx == null) return;
            // Each run gets its own budget of 160 instances.
            int budget = MaxScheduledPerRun;
            foreach (var step in steps) Schedule(step, k, ref budget);
        }

        private static void Schedule(SpellVfxStep s, ScriptCtx k, ref int budget)
        {
            if (s == null || k.Fx == null) return;
            // Both anchors are resolved once, before expansion, so every instance of the step
            // shares the same start height and end point.
            Vector3 p = k.Point(s.on);
            Vector3 q = k.Point(s.to);
            // With cells mode requested but no cells in the context, execution falls through to
            // the repetition path below.
            if (s.each == "cells" && k.HasCells)
            {
                string shape = string.IsNullOrEmpty(k.R.shape) ? "circle" : k.R.shape;
                var cells = SpellVfxGeometry.Cells(shape, k.R.size > 0 ? k.R.size : 1, k.AimCell, k.CasterCell);
                // Cells are ordered by Manhattan distance from the target, or from the caster for
                // lines. The stagger then ripples outward from where the effect starts, and cells
                // at equal distance have no guaranteed order.
                MMO.Shared.World.GridPoint from = shape == "line" ? k.CasterCell : k.AimCell;
                cells.Sort((a, b) =>
                    (Mathf.Abs(a.X - from.X) + Mathf.Abs(a.Y - from.Y))
                        .CompareTo(Mathf.Abs(b.X - from.X) + Mathf.Abs(b.Y - from.Y)));
                // Plafond de cases selon la qualite des effets.
                int limit = Mathf.Min(cells.Count, EffectsQuality.MaxZoneCells);
                int stride = Mathf.Max(1, s.every);
                // With every=2, cells 0, 2, 4… are used.
                for (int i = 0; i < limit && budget > 0; i += stride)
                {
                    Vector3 centre = GridMath.CellToWorld((int)cells[i].X, (int)cells[i].Y);
                    // Puts the instance at the cell's world centre, at the height of the step's
                    // own anchor.
                    centre.y = p.y;
                    // Delay counts emitted instances, not cell indices. With every 2 and stagger
                    // 0.1, cells 0, 2 and 4 start at at, at + 0.1 and at + 0.2.
                    Fire(s, k, centre, q, s.at + s.stagger * (i / stride), i, ref budget);
                }
                return;
            }
            // A rep of 0 still plays once.
            int reps = Mathf.Max(1, s.rep);
            for (int i = 0; i < reps && budget > 0; i++)
            {
                Vector3 origin = p;
                if (s.ring > 0f)
                {
                    // Spreads instances evenly round the ring. Rep 4 with ring 1 puts them 1 unit
                    // out at 0°, 90°, 180° and 270°.
                    float angle = (float)i / reps * Mathf.PI * 2f;
                    origin += new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * s.ring;
                }
                else if (s.each == "line" && reps > 0)
                {
                    // Repartit les instances le long du segment lanceur-cible.
                    Vector3 from = k.CasterGround, to = k.AimGround;
                    // With one rep t is 0.5, the midpoint. With 4 reps t is 0.25, 0.5, 0.75 and 1,
                    // so the last instance sits on the target. The vertical term keeps the
                    // anchor's height above the caster ground.
                    origin = Vector3.Lerp(from, to, (i + 1f) / (reps + (reps > 1 ? 0f : 1f)))
                             + Vector3.up * (p.y - from.y);
                }
                Fire(s, k, origin, q, s.at + s.stagger * i, i, ref budget);
            }
        }

        private static void Fire(SpellVfxStep s, ScriptCtx k, Vector3 p, Vector3 q, float delay, int index, ref int budget)
        {
            // The budget is spent when an instance is scheduled, including delayed ones.
            budget--;
            // Near-zero delays run in the same frame. Others capture the context and run later
            // through VfxRunner.
            if (delay <= 0.001f) Exec(s, k, p, q, index);
            else VfxRunner.After(delay, () => Exec(s, k, p, q, index));
        }

        /// <summary>
        /// Zero or negative step values mean "use the default".
        /// </summary>
        private static float Or(float v, float fallback) { return v > 0f ? v : fallback; }

        private static Color Col(string key, SpellVfxRecipe r, Color fallback)
        {
            // Empty keys use the fallback passed in, and unparsable hex also falls back.
            switch (key)
            {
                case null: case "": return fallback;
                case "m": return r.Main;
                case "s": return r.Second;
                case "c": return r.Core;
                case "white": return Color.white;
                default: return SpellVfxRecipe.ParseHex(key, fallback);
            }
        }

        private static bool Decorative(float seconds)
        {
            // Asks the director for a slot lasting the effect plus 0.1 s. When it refuses, the
            // ground, pad, sprite or orbit step is skipped rather than delayed.
            return SpellVfxDirector.TryBeginDecorative(seconds + 0.1f);
        }

        /// <summary>Execute une etape a une position donnee.</summary>
        private static void Exec(SpellVfxStep s, ScriptCtx k, Vector3 p, Vector3 q, int index)
        {
            Transform fx = k.Fx;
            if (fx == null) return;
            var r = k.R;
            // Default slot colours: col gives Main, col2 gives Core and col3 gives Second.
            Color main = Col(s.col, r, r.Main);
            Color second = Col(s.col2, r, r.Core);
            Color third = Col(s.col3, r, r.Second);
            float mass = r.Mass;
            // Computed for every op because sparks, sprites and orbits orient themselves by it.
            Vector3 forward = k.Flat();
            switch (s.op)
            {
                case "glow": VfxParticles.Glow(fx, p, main, Or(s.size, 1.1f), Or(s.sec, 0.3f)); break;
                case "star": VfxParticles.StarFlash(fx, p, main, Or(s.size, 1.2f), Or(s.sec, 0.25f)); break;
                case "sparks":
                    // An absent or unknown dir gives a zero vector and no preferred direction.
                    Vector3 sparkDir = s.dir == "up" ? Vector3.up
                        : s.dir == "fwd" ? forward : s.dir == "back" ? -forward : Vector3.zero;
                    VfxParticles.Sparks(fx, p, sparkDir, main, second,
                        s.n > 0 ? s.n : Mathf.RoundToInt(8f * mass), Or(s.speed, 3f), Or(s.sec, 0.4f),
                        string.IsNullOrEmpty(s.col3) ? null : (Color?)third);
                    break;
                case "puff": VfxParticles.Puff(fx, p, main, s.n > 0 ? s.n : 6, Or(s.rad, 0.3f), Or(s.sec, 0.5f), s.h > 0f ? s.h : 0.1f); break;
                case "wave": VfxParticles.Wave(fx, p, main, Or(s.rad, 0.9f), Or(s.sec, 0.45f)); break;
                case "pad":
                    if (!Decorative(Or(s.sec, 0.9f))) break;
                    VfxParticles.Pad(fx, p, main, Or(s.size, 1.4f), Or(s.sec, 0.9f));
                    break;
                // Rises unless dir is "down".
                case "column": VfxParticles.Column(fx, p, main, second, Or(s.rad, 0.35f), Or(s.h, 1.5f), Or(s.sec, 0.5f), s.n > 0 ? s.n : 14, s.dir != "down"); break;
                case "motes": VfxParticles.Motes(fx, p, main, second, Or(s.rad, 0.5f), s.n > 0 ? s.n : 12, Or(s.sec, 0.9f)); break;
                // ---- Eclairs ---------------------------------------------------------
                case "beam": VfxParticles.Beam(fx, p, q, main, Or(s.size, 0.3f), Or(s.sec, 0.3f)); break;
                // Defaults to 8 segments unless n is at least 2.
                case "bolt": VfxParticles.Lightning(fx, p, q, main, second, Or(s.size, 0.2f), Or(s.sec, 0.3f), s.n > 1 ? s.n : 8, s.h > 0f ? s.h : 0.35f); break;
                case "light": VfxParticles.FlashLight(fx, p, main, Or(s.size, 1.5f), Or(s.rad, 3.5f), Or(s.sec, 0.3f)); break;
                // ---- Geometrie de domaine ---------------------------------------------
                case "debris": VfxParticles.Debris(fx, p, r.Flavor, main, second, s.n > 0 ? s.n : 8, Or(s.speed, 2.6f), Or(s.sec, 0.7f)); break;
                // Flattened onto the ground just above y 0 whatever the anchor height.
                case "scorch": VfxParticles.Scorch(fx, new Vector3(p.x, 0.02f, p.z), Or(s.size, 1.2f), Or(s.sec, 2f)); break;
                case "sprite":
                {
                    if (!Decorative(Or(s.sec, 0.8f))) break;
                    VfxTex tex = ParseTex(s.tex);
                    bool flat = s.dir == "flat";
                    // A moving sprite faces along its travel. A static one faces along
                    // caster-to-target, and a zero heading falls back to that too.
                    Vector3 heading = s.move ? q - p : forward;
                    heading.y = 0f;
                    if (heading.sqrMagnitude < 0.0001f) heading = forward;
                    // With face set, roll is offset by the heading angle: heading +X adds 0°, and
                    // heading +Z adds −90°.
                    float rot = s.roll + (s.face ? -Mathf.Atan2(heading.z, heading.x) * Mathf.Rad2Deg : 0f);
                    float size = Or(s.size, 1f);
                    // Moving sprites travel by the offset to q. Static ones rise by h, and an h of
                    // 0 keeps them in place.
                    Vector3 dest = s.move ? q - p : Vector3.up * s.h;
                    VfxSprite.Spawn(fx, p, tex, main, size, Or(s.size2, size), Or(s.sec, 0.8f), flat, rot, s.spin, dest);
                    break;
                }
                case "orbit":
                    if (!Decorative(Or(s.sec, 1f))) break;
                    // The orbiters are solid only when dir is "solid".
                    VfxElements.Orbiters(fx, p, ParseTex(s.tex), main, second, s.n > 0 ? s.n : 4, Or(s.rad, 0.6f), Or(s.sec, 1.5f), Or(s.speed, 2f), Or(s.size, 0.2f), s.dir != "solid");
                    break;
                case "flames": VfxElements.Flames(fx, p, r, s.n > 0 ? s.n : 10, Or(s.rad, 0.4f), Or(s.sec, 0.6f)); break;
                case "embers": VfxElements.Embers(fx, p, r, s.n > 0 ? s.n : 10, Or(s.rad, 0.4f), Or(s.sec, 0.8f)); break;
                case "drops": VfxElements.Drops(fx, p, r, s.n > 0 ? s.n : 10, Or(s.speed, 2.5f), Or(s.sec, 0.7f), Or(s.rad, 0.3f)); break;
                case "swirl": VfxElements.Swirl(fx, p, r, Or(s.rad, 0.8f), Or(s.sec, 0.8f), s.n > 0 ? s.n : 14, s.h > 0f ? s.h : 0.6f); break;
                case "dust": VfxElements.DustRing(fx, p, main, Or(s.rad, 0.8f), s.n > 0 ? s.n : 10); break;
                case "rays": VfxElements.Rays(fx, p, r, Or(s.size, 1.6f), Or(s.sec, 0.5f)); break;
                // Anneau au sol.
                case "ground":
                    if (!Decorative(Or(s.sec, 1f))) break;
                    VfxElements.Ground(fx, r, p, Or(s.rad, 1f), Or(s.sec, 1f));
                    break;
                // ---- Trajectoire voyageuse (sort scripte) ------------------------------
                case "projectile":
                {
                    // Flight time defaults to 0.3 s, the same default RunCast uses to estimate the
                    // impact delay.
                    var head = VfxParticles.Head(fx, p, main, second, third,
                        Or(s.size, 0.25f), 0.35f, r.Element);
                    if (head != null)
                        VfxMover.Launch(head, p, q, Or(s.sec, 0.3f), s.arc, 0.5f);
                    break;
                }
                // Ignores the anchor position.
                case "shake": GameFeel.Shake(Or(s.size, 0.1f), Or(s.sec, 0.3f)); break;
            }
        }

        private static VfxTex ParseTex(string name)
        {
            // Exact-case enum match. An empty or unknown name falls back to Soft.
            return !string.IsNullOrEmpty(name) && Enum.TryParse(name, out VfxTex t) ? t : VfxTex.Soft;
        }

        /// <summary>
        /// Accepted op names. Each one has a branch in Exec.
        /// </summary>
        public static readonly string[] Ops =
        {
            "glow", "star", "sparks", "puff", "wave", "pad", "column", "motes", "beam", "bolt", "light", "debris", "scorch", "sprite", "orbit",
            "flames", "embers", "drops", "swirl", "dust", "rays", "ground", "projectile", "shake",
        };
        /// <summary>
        /// Accepted anchor names. Point handles each of them, with "aim" going through the default
        /// branch.
        /// </summary>
        public static readonly string[] Anchors = { "caster", "chest", "head", "aim", "aimchest", "aimhead", "mid" };
        /// <summary>
        /// Names of the texture enum, cased as Enum.TryParse needs them in ParseTex.
        /// </summary>
        public static readonly string[] Textures =
        {
            "Soft", "Ring", "Star", "Beam", "Crescent", "Rune",
            "Leaf", "Shard", "Smoke", "Hex", "Flame", "Drop", "Chevron", "Hawk",
        };

        // Dedoublonnage du statut (le serveur rend un DoT en coups successifs sur une meme cible).
        private static int _lastStatusId = -1;
        /// <summary>
        /// The −10 start value means the first call can never fall inside the time window.
        /// </summary>
        private static float _lastStatusTime = -10f;
        // Dedoublonnage de la reaction.
        private static int _lastReactId = -1;
        /// <summary>
        /// The reaction window is 0.2 s per script id, regardless of position.
        /// </summary>
        private static float _lastReactTime = -10f;
    }
}
