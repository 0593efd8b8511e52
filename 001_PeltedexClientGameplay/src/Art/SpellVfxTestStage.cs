/*
 * Builds an 11 × 11 checkered floor, a caster and a target capsule facing each other on row 5, and
 * an empty parent that receives every effect. It then frames the camera on the four corner cells
 * and loads the stage recipes sorted by id. Play hands the recipe to SpellVfxDirector.Cast. For
 * offensive kinds it then queues the hit and the camera shake after the duration Cast returns.
 * OnGUI lists one button per recipe, a quality cycle and a "play all" that runs the recipes in
 * order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Peltedex.Client.Gameplay.Art;
using UnityEngine;

namespace Peltedex.Client.Gameplay.Art
{
    /// <summary>
    /// Banc d'essai autonome des effets de sorts. Un clic rejoue
    /// n'importe lequel des effets : aucun serveur, aucun combat. Les deux
    /// silhouettes restent fixes et face à face sur la même rangée — c'est
    /// ce qui permet de juger si la visée atteint bien sa cible et si l'impact
    /// est à la bonne hauteur.
    /// Le niveau de qualité se règle ici aussi.
    /// </summary>
    public sealed class SpellVfxTestStage : MonoBehaviour
    {
        /// <summary>
        /// Grid cells: both capsules stand on Row, the caster in column CasterX and the target in
        /// column TargetX.
        /// </summary>
        private const int CasterX = 2, TargetX = 7, Row = 5;
        private readonly List<SpellVfxRecipe> _recipes = new List<SpellVfxRecipe>();
        private Transform _fx;
        private Vector2 _scroll;
        private string _last = "—";
        /// <summary>
        /// Blocks a second PlayAll while one is running.
        /// </summary>
        private bool _playingAll;

        private void Start()
        {
            for (var x = 0; x < 11; x++)
            {
                for (var y = 0; y < 11; y++)
                {
                    var tile = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    tile.name = "Case " + x + "," + y;
                    tile.transform.SetParent(transform, false);
                    // The cube is 0.1 thick and lowered by 0.05, so its top face is level with the
                    // cell's height returned by CellToWorld.
                    tile.transform.position = GridMath.CellToWorld(x, y) + new Vector3(0f, -0.05f, 0f);
                    tile.transform.localScale = new Vector3(0.98f, 0.1f, 0.98f);
                    // The collider is removed so that nothing on the stage has physics.
                    Destroy(tile.GetComponent<Collider>());
                    tile.GetComponent<Renderer>().material.color = (x + y) % 2 == 0
                        ? new Color(0.30f, 0.32f, 0.36f)
                        : new Color(0.24f, 0.26f, 0.30f);
                }
            }

            Dummy("Lanceur", CasterX, new Color(0.35f, 0.55f, 0.95f), 1.8f);
            Dummy("Cible", TargetX, new Color(0.85f, 0.30f, 0.25f), 1.7f);

            _fx = new GameObject("Effets").transform;
            _fx.SetParent(transform, false);

            var cells = new List<Vector3>();
            // The step of 10 keeps only columns and rows 0 and 10, which are the four corners of
            // the grid.
            for (var x = 0; x < 11; x += 10)
            {
                for (var y = 0; y < 11; y += 10)
                {
                    cells.Add(GridMath.CellToWorld(x, y));
                }
            }

            var rig = FindAnyObjectByType<IsoCameraRig>();
            // Without an IsoCameraRig in the scene, the camera is not reframed.
            if (rig != null)
            {
                rig.Frame(cells);
            }

            // Copied into a list so the recipes can be sorted. The buttons and PlayAll follow this
            // id order.
            var all = new List<SpellVfxRecipe>(SpellVfxCatalog.ParseAllForStage());
            all.Sort((a, b) => a.id.CompareTo(b.id));
            _recipes.AddRange(all);
        }

        private void Dummy(string label, int cellX, Color color, float height)
        {
            var root = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            root.name = label;
            root.transform.SetParent(transform, false);
            // The Unity capsule is 2 units tall, so a Y scale of height/2 gives the requested
            // height. Lifting by half that height puts the base on the cell.
            root.transform.position = GridMath.CellToWorld(cellX, Row) + new Vector3(0f, height * 0.5f, 0f);
            root.transform.localScale = new Vector3(0.6f, height * 0.5f, 0.6f);
            Destroy(root.GetComponent<Collider>());
            root.GetComponent<Renderer>().material.color = color;
        }

        /// <summary>
        /// Les formes qui frappent la cible : seules celles-ci rejouent un
        /// impact sur la silhouette d'en face.
        /// </summary>
        private static bool Offensive(SpellVfxArchetype kind)
        {
            // The enum's zero value, default(SpellVfxArchetype), also counts as offensive.
            return kind == SpellVfxArchetype.Melee
                || kind == default(SpellVfxArchetype)
                || kind == SpellVfxArchetype.Projectile
                || kind == SpellVfxArchetype.Ray
                || kind == SpellVfxArchetype.Pull
                || kind == SpellVfxArchetype.Zone
                || kind == SpellVfxArchetype.Ultimate;
        }

        private static bool OnSelf(SpellVfxArchetype kind)
        {
            // These kinds are aimed at the caster's own cell instead of the target's.
            return kind == SpellVfxArchetype.Buff
                || kind == SpellVfxArchetype.Protect
                || kind == SpellVfxArchetype.Invuln
                || kind == SpellVfxArchetype.Reflect;
        }

        public void Play(SpellVfxRecipe recipe)
        {
            _last = recipe.id + " · " + recipe.name;
            var kind = recipe.Archetype;
            var target = OnSelf(kind) ? CasterX : TargetX;

            var caster = GridMath.CellToWorld(CasterX, Row);
            var aim = GridMath.CellToWorld(target, Row);
            // Cast gets the world positions and the grid cells. The 1.8 passed in matches the
            // caster capsule's height.
            var seconds = SpellVfxDirector.Cast(_fx, recipe, caster, 1.8f, aim,
                new MMO.Shared.World.GridPoint(CasterX, Row),
                new MMO.Shared.World.GridPoint(target, Row));

            // Any kind outside the Offensive list stops here with no hit and no shake.
            if (!Offensive(kind)) return;
            // The hit always lands on the target capsule, 0.95 above its cell, after the number of
            // seconds Cast returned. It is never critical.
            var hitAt = GridMath.CellToWorld(TargetX, Row) + new Vector3(0f, 0.95f, 0f);
            VfxRunner.After(seconds, () =>
            {
                SpellVfxDirector.Hit(_fx, recipe, hitAt, false, false, false);
                GameFeel.Shake(GameFeel.ShakeAmplitude(recipe.weight, false), 0.25f);
            });
        }

        private IEnumerator PlayAll()
        {
            _playingAll = true;
            foreach (var recipe in _recipes)
            {
                // Per-recipe buttons keep working during this loop, so their effects can overlap.
                Play(recipe);
                // Assez pour laisser mourir l'effet avant de passer au
                // suivant.
                yield return new WaitForSeconds(Mathf.Max(2.2f, recipe.Seconds + 1.4f));
            }
            _playingAll = false;
        }

        private void OnGUI()
        {
            // An 8-pixel margin on every side, so the panel height is the screen height minus 16.
            GUILayout.BeginArea(new Rect(8f, 8f, 330f, Screen.height - 16f), GUI.skin.box);
            GUILayout.Label("Effets de sorts — " + _recipes.Count + " fiches. Dernier : " + _last);

            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Niveau : " + EffectsQuality.Label(EffectsQuality.Level)))
            {
                // Cycles to the next quality level. Particle counts requested after the change go
                // through EffectsQuality.Count at that level.
                EffectsQuality.Set(EffectsQuality.Next(EffectsQuality.Level));
            }
            // The button is still drawn during a run, but the !_playingAll check ignores its
            // click.
            if (GUILayout.Button(_playingAll ? "En cours…" : "Tout jouer") && !_playingAll)
            {
                StartCoroutine(PlayAll());
            }
            GUILayout.EndHorizontal();

            _scroll = GUILayout.BeginScrollView(_scroll);
            foreach (var recipe in _recipes)
            {
                if (GUILayout.Button(recipe.id + " · " + recipe.name + "  (" + recipe.arch + ", " + recipe.weight + ")", GUILayout.Height(24f)))
                {
                    Play(recipe);
                }
            }

            GUILayout.EndScrollView();
            GUILayout.EndArea();
        }
    }
}
