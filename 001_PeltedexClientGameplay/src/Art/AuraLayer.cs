/*
 * Mutable struct grouping a name, position offset, rotation and a PartSpec.
 */
using UnityEngine;

namespace Peltedex.Client.Gameplay.Art
{
    internal struct AuraLayer
    {
        public string Name;
        public Vector3 Offset;
        public Quaternion Rotation;
        public PartSpec Spec;
    }
}
