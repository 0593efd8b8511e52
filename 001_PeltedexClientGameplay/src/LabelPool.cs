/*
 * Recycles world labels across repeated drawing passes. A caller calls Begin, takes one label per
 * item from Next, then calls End. Labels from earlier passes are reused in the same order, and any
 * left over are hidden rather than destroyed. New labels come from the shared WorldLabels layer
 * with the pool's optional CSS class. Clear detaches every label from the hierarchy and empties
 * the pool.
 */
using System.Collections.Generic;
using Peltedex.Client.UI;
using UnityEngine.UIElements;

namespace Peltedex.Client.Gameplay
{
    /// <summary>
    /// Pool d'étiquettes par passe : <see cref="Begin"/>, puis <see cref="Next"/> par étiquette
    /// réutilisée ou créée, <see cref="End"/> masque les excédentaires.
    /// </summary>
    public sealed class LabelPool
    {
        private readonly WorldLabels _labels;
        private readonly string _cssClass;
        private readonly List<Label> _items = new List<Label>();
        /// <summary>
        /// Counts the labels handed out in the current pass, and is also the index of the next
        /// label to reuse.
        /// </summary>
        private int _used;

        public LabelPool(WorldLabels labels, string cssClass = null)
        {
            _labels = labels;
            _cssClass = cssClass;
        }

        public void Begin()
        {
            _used = 0;
        }

        public Label Next()
        {
            Label label;
            if (_used < _items.Count)
            {
                label = _items[_used];
            }
            else
            {
                label = _labels.Create(_cssClass);
                _items.Add(label);
            }
            _used++;
            // A reused label is made visible again because an earlier End may have hidden it.
            UiHelpers.SetVisible(label, true);
            return label;
        }

        public void End()
        {
            for (int i = _used; i < _items.Count; i++)
            {
                UiHelpers.SetVisible(_items[i], false);
            }
        }

        public void Clear()
        {
            foreach (Label item in _items)
            {
                item.RemoveFromHierarchy();
            }
            _items.Clear();
            _used = 0;
        }
    }
}
