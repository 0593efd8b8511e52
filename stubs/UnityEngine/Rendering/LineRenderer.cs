// Stand-in for the Unity engine (UnityEngine.dll): LineRenderer, its points and look kept as set (nothing drawn).
namespace UnityEngine
{
    public enum LineTextureMode
    {
        Stretch,
        Tile,
        DistributePerSegment,
        RepeatPerSegment
    }

    public sealed class LineRenderer : Renderer
    {
        Vector3[] m_Positions = new Vector3[2];

        public bool useWorldSpace { get; set; } = true;
        public int numCapVertices { get; set; }
        public LineTextureMode textureMode { get; set; }
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;

        /// <summary>Points kept when the count grows; new ones are at the origin.</summary>
        public int positionCount
        {
            get => m_Positions.Length;
            set => System.Array.Resize(ref m_Positions, System.Math.Max(0, value));
        }

        public void SetPosition(int index, Vector3 position) => m_Positions[index] = position;

        /// <summary>The box around the points, in world space.</summary>
        public override Bounds bounds
        {
            get
            {
                if (m_Positions.Length == 0)
                {
                    return new Bounds(transform.position, Vector3.zero);
                }
                Bounds b = new Bounds(World(m_Positions[0]), Vector3.zero);
                foreach (Vector3 p in m_Positions)
                {
                    b.Encapsulate(World(p));
                }
                return b;
            }
        }

        Vector3 World(Vector3 p) => useWorldSpace ? p : transform.TransformPoint(p);
    }
}
