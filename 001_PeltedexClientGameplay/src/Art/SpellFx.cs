/*
 * Decides how a spell is shown: the animation the caster plays, the element whose color tints the
 * effect, and whether the effect travels to a distant target. Get reads entries from the
 * Art/spellfx text asset on its first call and caches them by spell id. It falls back to Default
 * when an id is absent, and SetEntriesForTests can replace that cache. Derive builds an entry from
 * a spell's list of effects, AnimOf maps an entry's anim string to ActorAnim, and ElementPalette
 * turns element strings into colors.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Peltedex.Client.Gameplay.Art
{
    // Entrée d'un sort : animation jouée sur le lanceur (Cast ou Attack), élément porté par l'effet
    // et portée à distance.
    [System.Serializable]
    public sealed class SpellFxEntry
    {
        public int id;
        public string key; // informatif
        /// <summary>
        /// AnimOf compares this to "Attack" ignoring case. Any other value, including null, plays
        /// Cast.
        /// </summary>
        public string anim;
        /// <summary>
        /// Passed to ElementPalette.ColorOf. An unknown element is drawn in the neutral color.
        /// </summary>
        public string element;
        public bool ranged;
    }

    [System.Serializable]
    public sealed class SpellFxFile
    {
        public SpellFxEntry[] spells;
    }

    // Description source d'un sort, d'où l'entrée d'effet peut être dérivée.
    [System.Serializable]
    public sealed class SpellSource
    {
        public int id;
        public string key;
        public int minRange;
        /// <summary>
        /// Derive reads only this bound. A value above 1 can make the entry ranged, and a damaging
        /// spell at 1 or less plays Attack.
        /// </summary>
        public int maxRange;
        public SpellEffectSource[] effects;
    }

    // Effet d'un sort ; pièges et glyphes portent des effets imbriqués.
    [System.Serializable]
    public sealed class SpellEffectSource
    {
        public string kind;
        public string element;
        /// <summary>
        /// Derive reads these only when kind is "trap" or "glyph".
        /// </summary>
        public SpellInnerEffectSource[] effects;
    }

    [System.Serializable]
    public sealed class SpellInnerEffectSource
    {
        public string kind;
        public string element;
    }

    [System.Serializable]
    public sealed class SpellSourceFile
    {
        public SpellSource[] spells;
    }

    // Éléments connus et leur couleur.
    public static class ElementPalette
    {
        public const string Neutral = "neutre";
        public const string Earth = "terre";
        public const string Fire = "feu";
        public const string Light = "lumiere";
        public const string Water = "eau";
        public const string Air = "air";
        public const string Heal = "soin";
        public const string Shield = "bouclier";

        /// <summary>
        /// Exact, case-sensitive match. Null, unknown strings and "neutre" all fall to
        /// NeutralColor.
        /// </summary>
        public static Color ColorOf(string element)
        {
            switch (element)
            {
                case Earth:
                    return EarthColor;
                case Fire:
                    return FireColor;
                case Light:
                    return LightColor;
                case Water:
                    return WaterColor;
                case Air:
                    return AirColor;
                case Heal:
                    return HealColor;
                case Shield:
                    return ShieldColor;
                default:
                    return NeutralColor;
            }
        }

        public static readonly Color NeutralColor = new Color32(242, 238, 228, 255);
        public static readonly Color EarthColor = new Color32(201, 138, 75, 255);
        public static readonly Color FireColor = new Color32(229, 96, 77, 255);
        public static readonly Color LightColor = new Color32(245, 199, 77, 255);
        public static readonly Color WaterColor = new Color32(63, 182, 217, 255);
        public static readonly Color AirColor = new Color32(201, 240, 220, 255);
        public static readonly Color HealColor = new Color32(108, 203, 159, 255);
        public static readonly Color ShieldColor = new Color32(76, 133, 235, 255);
    }

    public static class SpellFxCatalog
    {
        public const string Resource = "Art/spellfx";
        public const string AttackAnim = "Attack";
        public const string CastAnim = "Cast";

        /// <summary>
        /// Null until Get loads the asset or SetEntriesForTests fills it.
        /// </summary>
        private static Dictionary<int, SpellFxEntry> _entries;

        public static Dictionary<int, SpellFxEntry> Parse(string json)
        {
            var dict = new Dictionary<int, SpellFxEntry>();
            if (string.IsNullOrWhiteSpace(json))
            {
                return dict;
            }
            var file = JsonUtility.FromJson<SpellFxFile>(json);
            if (file == null || file.spells == null)
            {
                return dict;
            }
            foreach (var entry in file.spells)
            {
                // Ids of zero or below are dropped. For a duplicate id, the last entry wins.
                if (entry != null && entry.id > 0)
                {
                    dict[entry.id] = entry;
                }
            }
            return dict;
        }

        // Test seulement : injecte un catalogue sans passer par Resources.
        public static void SetEntriesForTests(Dictionary<int, SpellFxEntry> entries)
        {
            // Passing null makes the next Get load from the asset again.
            _entries = entries;
        }

        /// <summary>Entrée d'un sort ; repli par défaut si absente du catalogue.</summary>
        public static SpellFxEntry Get(int spellId, bool monster)
        {
            if (_entries == null)
            {
                var asset = Resources.Load<TextAsset>(Resource);
                // A missing asset gives Parse null, which yields an empty, non-null dictionary.
                // The load is not retried, and every id then gets Default.
                _entries = Parse(asset != null ? asset.text : null);
            }
            SpellFxEntry entry;
            // Default builds a new object on each call, with id 0 and a null key.
            return _entries.TryGetValue(spellId, out entry) ? entry : Default(monster);
        }

        // Repli : Attack pour un monstre, Cast sinon, élément neutre, au contact.
        public static SpellFxEntry Default(bool monster)
        {
            return new SpellFxEntry { anim = monster ? AttackAnim : CastAnim, element = ElementPalette.Neutral, ranged = false };
        }

        // Animation associée à une entrée : inconnue -> Cast.
        public static ActorAnim AnimOf(SpellFxEntry entry)
        {
            // A null entry also plays Cast.
            if (entry == null || !string.Equals(entry.anim, AttackAnim, StringComparison.OrdinalIgnoreCase))
            {
                return ActorAnim.Cast;
            }
            return ActorAnim.Attack;
        }

        // Dérive l'entrée d'effet d'un sort à partir de ses effets : premier élément de dégâts trouvé,
        // sinon soin, bouclier ou neutre.
        public static SpellFxEntry Derive(SpellSource spell)
        {
            // Holds the first non-empty damage element found, in list order, including damage
            // nested in traps and glyphs.
            string element = null;
            bool damages = false;
            bool heals = false;
            bool protects = false;
            bool other = false;
            if (spell.effects != null)
            {
                foreach (var effect in spell.effects)
                {
                    if (effect == null)
                    {
                        continue;
                    }
                    switch (effect.kind)
                    {
                        // Movement effects set no flag. A spell made only of these gets a neutral,
                        // non-ranged Cast entry, even when its maxRange is large.
                        case "swap":
                        case "gainMovement":
                        case "teleport":
                            break;
                        case "damage":
                            damages = true;
                            // The first element wins. For effects [damage "feu", damage "eau"],
                            // element stays "feu". A damage effect with no element sets damages
                            // but leaves element open for a later effect.
                            if (element == null && !string.IsNullOrEmpty(effect.element))
                            {
                                element = effect.element;
                            }
                            break;
                        case "heal":
                            heals = true;
                            break;
                        case "shield":
                        case "damageReductionPercent":
                        case "elementalArmor":
                        case "reflectDamagePercent":
                        case "invulnerable":
                            protects = true;
                            break;
                        case "trap":
                        case "glyph":
                            // Traps and glyphs count as "other", which lets a long-range spell be
                            // ranged. Nested damage does not set damages, so a trap that only
                            // deals damage still plays Cast.
                            other = true;
                            if (effect.effects != null)
                            {
                                foreach (var inner in effect.effects)
                                {
                                    if (inner == null)
                                    {
                                        continue;
                                    }
                                    // Only nested damage, shield and damageReductionPercent are
                                    // read. Nested heals and other kinds are ignored.
                                    if (inner.kind == "damage" && element == null && !string.IsNullOrEmpty(inner.element))
                                    {
                                        element = inner.element;
                                    }
                                    else if (inner.kind == "shield" || inner.kind == "damageReductionPercent")
                                    {
                                        protects = true;
                                    }
                                }
                            }
                            break;
                        default:
                            // Unlisted kinds still count toward ranged but choose no element.
                            other = true;
                            break;
                    }
                }
            }
            if (element == null)
            {
                // Heal outranks shield, which outranks neutral. A spell with heal and shield but
                // no damage element gets "soin".
                element = heals ? ElementPalette.Heal : protects ? ElementPalette.Shield : ElementPalette.Neutral;
            }
            // Attack needs damage and maxRange ≤ 1, and ranged needs maxRange > 1 with at least
            // one non-movement effect. Damage "feu" at maxRange 1 gives Attack, "feu", not ranged.
            // A lone trap at maxRange 5 gives Cast, "neutre", ranged.
            return new SpellFxEntry
            {
                id = spell.id,
                key = spell.key,
                anim = damages && spell.maxRange <= 1 ? AttackAnim : CastAnim,
                element = element,
                ranged = spell.maxRange > 1 && (damages || heals || protects || other)
            };
        }
    }
}
