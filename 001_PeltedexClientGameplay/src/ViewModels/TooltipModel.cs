using System;
using System.Collections.Generic;

namespace Peltedex.Client.Gameplay.ViewModels
{
    /// <summary>One coloured stat row of an item tooltip (green "+3", red "-1", neutral when 0).</summary>
    public readonly struct TooltipDelta
    {
        public TooltipDelta(string text, int sign)
        {
            Text = text;
            // Sign picks the colour: positive is green, negative is red, and 0 is neutral.
            Sign = sign;
        }

        public string Text { get; }
        public int Sign { get; }
    }

    /// <summary>What an item tooltip shows.</summary>
    public sealed class TooltipModel
    {
        public TooltipModel(string title, string rarityClass, IReadOnlyList<string> lines)
        {
            Title = title;
            RarityClass = rarityClass;
            Lines = lines;
        }

        public string Title { get; }
        public string RarityClass { get; }
        public IReadOnlyList<string> Lines { get; }

        /// <summary>Icon key (server data id, layered icon path, or item/ stem); null → placeholder.</summary>
        public string IconKey { get; set; }

        /// <summary>Title of the equipped item this one is compared with, or null when not comparable.</summary>
        public string ComparedTo { get; set; }

        /// <summary>Stat rows "+3 Vitalité", "-1 PO" with their colour; empty when not comparable.</summary>
        public IReadOnlyList<TooltipDelta> Deltas { get; set; } = Array.Empty<TooltipDelta>();
    }
}
