using System;
using System.Collections.Generic;
using UnityEngine;

namespace Peltedex.Client.Gameplay {
    /// Spreads overlapping screen labels apart. Labels are taken top to bottom;
    /// one that overlaps a label placed before it is pushed down to sit Gap
    /// below it, never more than MaxShift in all.
    public static class LabelSpread {
        public const float MaxShift = 48f;
        public const float Gap = 1f;
        public const float Tolerance = 1.5f;

        /// The downward shift of each rect, in the order given.
        public static float[] Resolve(IList<Rect> rects) {
            // An empty list returns an empty array, and one label is never moved.
            int count = rects.Count;
            float[] shifts = new float[count];
            int[] order = new int[count];
            for (int i = 0; i < count; i++) {
                order[i] = i;
            }
            // Sorted by top edge, with the index breaking ties, so equal tops resolve in a stable
            // order.
            Array.Sort(order, (a, b) => {
                int byY = rects[a].y.CompareTo(rects[b].y);
                return byY != 0 ? byY : a.CompareTo(b);
            });
            for (int n = 1; n < count; n++) {
                int index = order[n];
                Rect moved = Shifted(rects, shifts, index);
                // Each label is tested against every label placed before it at its shifted
                // position, so pushes can cascade down a column.
                for (int m = 0; m < n; m++) {
                    Rect placed = Shifted(rects, shifts, order[m]);
                    float overlapX = Mathf.Min(moved.xMax, placed.xMax) - Mathf.Max(moved.xMin, placed.xMin);
                    float overlapY = Mathf.Min(moved.yMax, placed.yMax) - Mathf.Max(moved.yMin, placed.yMin);
                    // Overlaps of 1.5px or less on either axis are ignored, so labels that only
                    // touch stay put.
                    if (overlapX > Tolerance && overlapY > Tolerance) {
                        float push = placed.yMax + Gap - moved.yMin;
                        // The push never moves a label up, and the total shift is capped, so
                        // labels can still overlap after 48px.
                        float before = shifts[index];
                        shifts[index] = Mathf.Min(MaxShift, shifts[index] + Mathf.Max(0f, push));
                        moved = Shifted(rects, shifts, index);
                        if (shifts[index] > before) {
                            m = -1;
                        }
                    }
                }
            }
            return shifts;
        }

        static Rect Shifted(IList<Rect> rects, float[] shifts, int index) {
            Rect rect = rects[index];
            rect.y += shifts[index];
            return rect;
        }
    }
}
