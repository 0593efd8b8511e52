/*
 * Holds one atlas region together with a list of its nodes and counters the caller fills in: known
 * and total zones and the level span. ChipText turns these into the label shown for the region.
 */
using System.Collections.Generic;
using System.Globalization;
using MMO.Shared.Protocol;
using Peltedex.Client.Core;
using Peltedex.Client.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace Peltedex.Client.Gameplay
{
    /// <summary>
    /// Une région du monde, agrégée pour l'affichage de la carte.
    /// </summary>
    public sealed class RegionSummary
    {
        public RegionSummary(AtlasRegion region)
        {
            Region = region;
        }

        public AtlasRegion Region { get; }

        public List<AtlasNode> Visible { get; } = new List<AtlasNode>();

        public int Known { get; set; }
        public int Total { get; set; }
        public int LevelMin { get; set; }
        public int LevelMax { get; set; }

        public string ChipText
        {
            get
            {
                string name = Region != null ? Region.name : "?";
                // With LevelMin 3, LevelMax 7, Known 2 and Total 5 the chip reads "name · Niv. 3-7
                // · 2/5"; equal bounds show one level, LevelMax at or below zero drops the level
                // part, and a null region shows "?".
                string level = LevelMax <= 0
                    ? string.Empty
                    : (LevelMin == LevelMax
                        ? string.Format(CultureInfo.InvariantCulture, " · Niv. {0}", LevelMax)
                        : string.Format(CultureInfo.InvariantCulture, " · Niv. {0}-{1}", LevelMin, LevelMax));
                return name + level + string.Format(CultureInfo.InvariantCulture, " · {0}/{1}", Known, Total);
            }
        }
    }
}
