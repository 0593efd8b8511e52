using System;
using UnityEngine;

namespace Peltedex.Client.Gameplay.Art
{
    // One entry of the monster source file; only the fields the FX mapping reads are declared, unknown
    // JSON keys are ignored by JsonUtility.
    [Serializable]
    public sealed class MonsterSourceFile { public MonsterSource[] monsters; }

    [Serializable]
    public sealed class MonsterSource
    {
        public int id;            // monster row id
        public string key;        // slugified monster name, the 3D registry key (e.g. "larve_bleue")
        public MonsterAttackSource[] attacks;
    }

    [Serializable]
    public sealed class MonsterAttackSource
    {
        public string key;        // slug of the attack, e.g. "larve_bleue_d_eau_4_pts"
        public int minRange;
        public int maxRange;
        public SpellEffectSource[] effects; // serialized in the same shape as SpellEffectEntry
    }

    // One monster attack becomes one virtual SpellFxEntry (ids in the 10000+ action-id band), so a
    // monster cast is rendered by the same machinery a player cast uses.
    public static class MonsterFx
    {
        public const int IdBase = 10000;

        public static int ActionId(int monsterId, int index)
        {
            // The id packs monster and attack index. Monster 12, attack 3 gives 10000 + 1200 + 3 =
            // 11203. An index of 100 or more collides with the next monster's ids.
            return IdBase + monsterId * 100 + index;
        }

        public static bool IsMonsterAction(int actionId)
        {
            // Any action id of 10000 or more is read as a monster action, so player action ids
            // must stay below IdBase.
            return actionId >= IdBase;
        }

        // The monster's most frequent damage element across its attacks, first-in-priority-order on
        // ties; "neutre" when it has no damage attack.
        public static string DominantElement(MonsterSource monster)
        {
            string dominant = "neutre";
            int best = 0;
            // The strict ">" keeps the earlier element on ties. With two "eau" and two "feu"
            // attacks, "feu" wins. Elements outside this list are never counted.
            string[] order = { "feu", "terre", "eau", "air", "lumiere" };
            if (monster == null || monster.attacks == null) return dominant;

            foreach (string element in order)
            {
                int count = 0;
                foreach (MonsterAttackSource attack in monster.attacks)
                {
                    if (FirstDamageElement(attack) == element) count++;
                }
                if (count > best)
                {
                    dominant = element;
                    best = count;
                }
            }
            return dominant;
        }

        static string FirstDamageElement(MonsterAttackSource attack)
        {
            if (attack == null || attack.effects == null) return null;
            foreach (SpellEffectSource effect in attack.effects)
            {
                // Only the first damage effect of each attack with a non-empty element counts
                // toward the dominant element.
                if (effect != null && effect.kind == "damage" && !string.IsNullOrEmpty(effect.element)) return effect.element;
            }
            return null;
        }

        // The FX mapping: anim Attack for a contact (single-cell) damaging hit, Cast otherwise; element from
        // the attack's damage effect (or a trap/glyph's inner damage), else "soin" for healing, "bouclier"
        // for defence, else the monster's dominant element; ranged for any ranged monster attack.
        public static SpellFxEntry Derive(MonsterSource monster, MonsterAttackSource attack, int index)
        {
            string element = null;
            bool hasDamage = false, support = false, defence = false, control = false;

            // attack and monster must not be null here, since both are dereferenced. Only effects
            // may be missing.
            if (attack.effects != null)
            {
                foreach (SpellEffectSource effect in attack.effects)
                {
                    if (effect == null) continue;
                    switch (effect.kind)
                    {
                        case "damage":
                            hasDamage = true;
                            // The first damage element wins. A later trap's inner damage cannot
                            // override it.
                            if (element == null && !string.IsNullOrEmpty(effect.element)) element = effect.element;
                            break;
                        // Displacement and drain effects count as damaging for the melee-animation
                        // rule, but they give no element.
                        case "push": case "pull": case "removeMovement": case "removeActionPoints": case "selfDestruct":
                            hasDamage = true;
                            break;
                        case "heal":
                            support = true;
                            break;
                        case "shield": case "elementalArmor": case "invulnerable": case "damageReductionPercent": case "reflectDamagePercent":
                            defence = true;
                            break;
                        case "trap": case "glyph":
                            control = true;
                            if (effect.effects != null)
                            {
                                foreach (SpellInnerEffectSource inner in effect.effects)
                                {
                                    if (inner != null && inner.kind == "damage" && element == null && !string.IsNullOrEmpty(inner.element)) element = inner.element;
                                }
                            }
                            break;
                        // Unknown kinds count as control, so they can still make a ranged attack
                        // ranged.
                        default:
                            control = true;
                            break;
                    }
                }
            }

            if (element == null)
            {
                // Healing takes precedence over defence when an attack has both and no damage
                // element.
                element = support ? "soin" : defence ? "bouclier" : DominantElement(monster);
            }

            return new SpellFxEntry
            {
                id = ActionId(monster.id, index),
                key = attack.key,
                anim = (hasDamage && attack.maxRange <= 1) ? "Attack" : "Cast",
                element = element,
                ranged = attack.maxRange > 1 && (hasDamage || support || defence || control)
            };
        }
    }
}
