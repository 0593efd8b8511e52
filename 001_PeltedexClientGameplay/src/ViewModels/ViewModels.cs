/*
 * Declares immutable view-model values for UI panels. They cover a stat row with a stat id, name,
 * value and hint, and a titled, possibly locked group of spell-book entries. They also include a
 * variant-switch row carrying spell id, tier, option, display and button texts, and whether the
 * purchase is affordable.
 */
using System.Collections.Generic;
using MMO.Shared.Protocol;

namespace Peltedex.Client.Gameplay.ViewModels
{
    /// <summary>Ligne d'attribut : identifiant de stat, nom, valeur, indice.</summary>
    public readonly struct StatRow
    {
        /// <summary>
        /// The three-argument form delegates to the full constructor with an empty hint.
        /// </summary>
        public StatRow(byte stat, string name, int value)
            : this(stat, name, value, string.Empty)
        {
        }

        public StatRow(byte stat, string name, int value, string hint)
        {
            Stat = stat;
            Name = name;
            Value = value;
            // A null hint is stored as empty, so consumers can read Hint without a null check.
            Hint = hint ?? string.Empty;
        }

        public byte Stat { get; }
        public string Name { get; }
        public int Value { get; }
        public string Hint { get; }
    }

    /// <summary>Groupe de sorts titré, éventuellement verrouillé.</summary>
    public sealed class SpellGroup
    {
        public SpellGroup(string title, bool locked, IReadOnlyList<SpellBookEntry> entries)
        {
            Title = title;
            Locked = locked;
            // The entries list is stored as given, with no null check, so an empty or null list
            // passes through unchanged.
            Entries = entries;
        }

        public string Title { get; }
        public bool Locked { get; }
        public IReadOnlyList<SpellBookEntry> Entries { get; }
    }

    /// <summary>Ligne du panneau de variantes : effet aperçu pour le niveau courant + achat.</summary>
    public readonly struct VariantSwitchRow
    {
        public VariantSwitchRow(int spellId, byte tier, byte option, string text,
            string buttonText, bool canAfford)
        {
            SpellId = spellId;
            Tier = tier;
            Option = option;
            Text = text;
            ButtonText = buttonText;
            // CanAfford is computed by the caller; the row only carries it alongside the button
            // text.
            CanAfford = canAfford;
        }

        public int SpellId { get; }
        public byte Tier { get; }
        public byte Option { get; }
        public string Text { get; }
        public string ButtonText { get; }
        public bool CanAfford { get; }
    }
}
