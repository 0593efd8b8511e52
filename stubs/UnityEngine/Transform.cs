// Stand-in for the Unity engine (UnityEngine.dll): Transform position, rotation and scale, local and world (the hierarchy is in GameObject.cs).
namespace UnityEngine
{
    public enum Space
    {
        World,
        Self
    }

    public partial class Transform
    {
        Vector3 m_LocalPosition;
        Quaternion m_LocalRotation = Quaternion.identity;
        Vector3 m_LocalScale = Vector3.one;

        public Vector3 localPosition
        {
            get => m_LocalPosition;
            set => m_LocalPosition = value;
        }

        public Quaternion localRotation
        {
            get => m_LocalRotation;
            set => m_LocalRotation = value.normalized;
        }

        public Vector3 localScale
        {
            get => m_LocalScale;
            set => m_LocalScale = value;
        }

        public Vector3 localEulerAngles => m_LocalRotation.eulerAngles;

        public Vector3 position
        {
            get => parent == null ? m_LocalPosition : parent.TransformPoint(m_LocalPosition);
            set => m_LocalPosition = parent == null ? value : parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parent == null ? m_LocalRotation : parent.rotation * m_LocalRotation;
            set => m_LocalRotation = (parent == null ? value : Quaternion.Inverse(parent.rotation) * value).normalized;
        }

        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value);
        }

        /// <summary>The world scale, taken axis by axis (exact while no parent is both rotated and unevenly scaled).</summary>
        internal Vector3 lossyScale => parent == null ? m_LocalScale : Vector3.Scale(parent.lossyScale, m_LocalScale);

        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 right => rotation * Vector3.right;

        public Vector3 up => rotation * Vector3.up;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        /// <summary>A point of this transform's space in world space.</summary>
        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 inParent = m_LocalPosition + m_LocalRotation * Vector3.Scale(m_LocalScale, point);
            return parent == null ? inParent : parent.TransformPoint(inParent);
        }

        internal Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 inParent = parent == null ? point : parent.InverseTransformPoint(point);
            return Divide(Quaternion.Inverse(m_LocalRotation) * (inParent - m_LocalPosition), m_LocalScale);
        }

        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;

        public Vector3 InverseTransformVector(Vector3 vector)
        {
            Vector3 inParent = parent == null ? vector : parent.InverseTransformVector(vector);
            return Divide(Quaternion.Inverse(m_LocalRotation) * inParent, m_LocalScale);
        }

        /// <summary>A zero scale flattens its axis: that axis reads 0 instead of an infinity.</summary>
        static Vector3 Divide(Vector3 v, Vector3 scale) => new Vector3(
            scale.x != 0f ? v.x / scale.x : 0f,
            scale.y != 0f ? v.y / scale.y : 0f,
            scale.z != 0f ? v.z / scale.z : 0f);

        /// <summary>Turns by Euler angles, about the object's own axes or the world's.</summary>
        void Rotate(Vector3 eulers, Space relativeTo)
        {
            Quaternion turn = Quaternion.Euler(eulers);
            if (relativeTo == Space.Self)
            {
                localRotation = m_LocalRotation * turn;
            }
            else
            {
                rotation = turn * rotation;
            }
        }

        public void Rotate(float xAngle, float yAngle, float zAngle, Space relativeTo = Space.Self) =>
            Rotate(new Vector3(xAngle, yAngle, zAngle), relativeTo);

        /// <summary>Points forward at the world position, up leaning toward worldUp.</summary>
        void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            Vector3 toward = worldPosition - position;
            if (toward.sqrMagnitude > 0f)
            {
                rotation = Quaternion.LookRotation(toward, worldUp);
            }
        }

        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t != null; t = t.parent)
            {
                if (t == parent)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>The world pose, read before a change of parent that keeps it.</summary>
        internal (Vector3 Position, Quaternion Rotation, Vector3 Scale) WorldPose() => (position, rotation, lossyScale);

        /// <summary>Sets the local values so that the world pose is the one given, under the present parent.</summary>
        internal void RestoreWorldPose((Vector3 Position, Quaternion Rotation, Vector3 Scale) pose)
        {
            position = pose.Position;
            rotation = pose.Rotation;
            m_LocalScale = parent == null ? pose.Scale : Divide(pose.Scale, parent.lossyScale);
        }
    }
}
