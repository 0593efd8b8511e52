using System;
using System.Collections.Generic;
using UnityEngine;

namespace Peltedex.Client.Data
{
    /// <summary>Une classe jouable telle que l'écran de création et le monde la présentent.</summary>
    [Serializable]
    public sealed class ClassEntry
    {
        public string key = string.Empty;
        public string displayName = string.Empty;
        public string role = string.Empty;
        public string description = string.Empty;
        public Color tint = Color.gray;
    }

    /// <summary>Catalogue des classes jouables, asset sérialisé sur GameApp.</summary>
    [CreateAssetMenu(fileName = "ClassCatalog", menuName = "Peltedex/Class Catalog")]
    public sealed class ClassCatalog : ScriptableObject
    {
        [SerializeField] private List<ClassEntry> classes = new List<ClassEntry>();

        public IEnumerable<ClassEntry> Classes => classes;

        /// <summary>L'entrée de cette classe ; jamais null : une classe inconnue reçoit une entrée neutre à son nom.</summary>
        public ClassEntry GetOrFallback(string classId)
        {
            foreach (ClassEntry entry in classes)
            {
                if (entry != null && string.Equals(entry.key, classId, StringComparison.OrdinalIgnoreCase))
                {
                    return entry;
                }
            }
            return new ClassEntry { key = classId ?? string.Empty, displayName = classId ?? string.Empty };
        }
    }
}
