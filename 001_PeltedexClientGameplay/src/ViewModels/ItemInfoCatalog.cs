using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Peltedex.Client.Gameplay.ViewModels
{
    /// <summary>One item's info block, keyed by <c>ItemTemplateId</c>.</summary>
    [Serializable]
    public sealed class ItemInfoEntry
    {
        public int id;
        /// <summary>The flavor line — absent when the item has none.</summary>
        public string description;
        /// <summary>"2 minerai de fer + 1 eau douce" from the item's recipe — absent for kits.</summary>
        public string craft;
        /// <summary>Display names of the recipes that consume this item.</summary>
        public string[] usedIn;
        /// <summary>Display names of the monster groups dropping this item.</summary>
        public string[] droppedBy;
    }

    [Serializable]
    public sealed class ItemInfoFile
    {
        public ItemInfoEntry[] items;
    }

    /// <summary>
    /// The tooltip's info catalog, read from a bundled JSON resource.
    /// Pure data: list building and formatting are covered by tests without a running scene.
    /// </summary>
    public sealed class ItemInfoCatalog
    {
        /// <summary>Resources path of the bundled JSON (top-level <c>items</c> array).</summary>
        public const string Resource = "Items/item-info";

        /// <summary>Most names a "used in" / "dropped by" line lists before "… et N autres".</summary>
        public const int MaxListed = 4;

        private static ItemInfoCatalog _shared;

        private readonly Dictionary<int, ItemInfoEntry> _entries = new Dictionary<int, ItemInfoEntry>();

        /// <summary>Entries count (0 when the resource is missing — the tooltip stays as before).</summary>
        public int Count => _entries.Count;

        public static ItemInfoCatalog Parse(string json)
        {
            var catalog = new ItemInfoCatalog();
            if (string.IsNullOrWhiteSpace(json)) return catalog;
            // A blank resource or a null items array gives an empty catalog and no exception.
            foreach (var entry in JsonUtility.FromJson<ItemInfoFile>(json)?.items ?? Array.Empty<ItemInfoEntry>())
                if (entry != null && entry.id > 0) catalog._entries[entry.id] = entry; // latest duplicate wins
            return catalog;
        }

        /// <summary>Loaded once from Resources/<see cref="Resource"/>; empty when the asset is missing.</summary>
        public static ItemInfoCatalog Shared
        {
            get
            {
                // The load is lazy and cached; a missing asset caches an empty catalog and is not
                // retried.
                if (_shared == null)
                {
                    var asset = Resources.Load<TextAsset>(Resource);
                    _shared = Parse(asset != null ? asset.text : string.Empty);
                }

                return _shared;
            }
        }

        /// <summary>Test seam: install (or clear, with null) the process-wide catalog.</summary>
        public static void SetSharedForTests(ItemInfoCatalog catalog)
        {
            // Passing null makes the next Shared read load from Resources again.
            _shared = catalog;
        }

        public bool TryGet(int templateId, out ItemInfoEntry entry)
        {
            return _entries.TryGetValue(templateId, out entry);
        }

        /// <summary>
        /// The tooltip's info lines for a template: description, craft, used in, dropped by
        /// (in that order, each skipped when the field is empty).
        /// </summary>
        public List<string> Lines(int templateId)
        {
            var lines = new List<string>();
            // An unknown template gives no lines, so the tooltip keeps only its base content.
            if (!TryGet(templateId, out var entry)) return lines;
            if (!string.IsNullOrEmpty(entry.description)) lines.Add(entry.description);
            if (!string.IsNullOrEmpty(entry.craft)) lines.Add("Fabrication : " + entry.craft);
            if (entry.usedIn != null && entry.usedIn.Length > 0) lines.Add("Sert à fabriquer : " + Listed(entry.usedIn));
            if (entry.droppedBy != null && entry.droppedBy.Length > 0) lines.Add("Butin de : " + Listed(entry.droppedBy));
            return lines;
        }

        /// <summary>Up to <see cref="MaxListed"/> names, then "… et N autres"/"… et 1 autre".</summary>
        public static string Listed(string[] names)
        {
            // Four names or fewer are joined in full; six names list four, then "… et 2 autres".
            if (names.Length <= MaxListed) return string.Join(", ", names);
            int others = names.Length - MaxListed;
            return string.Join(", ", names, 0, MaxListed)
                   + " … et " + others.ToString(CultureInfo.InvariantCulture)
                   + (others == 1 ? " autre" : " autres");
        }
    }
}
