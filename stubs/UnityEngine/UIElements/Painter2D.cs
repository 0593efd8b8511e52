// Stand-in for the Unity engine (UnityEngine.UIElementsModule): MeshGenerationContext and the Painter2D vector API of
// generateVisualContent. The pen settings are kept; the path calls draw nothing.
namespace UnityEngine.UIElements
{
    public enum LineJoin
    {
        Miter = 0,
        Bevel = 1,
        Round = 2
    }

    public enum LineCap
    {
        Butt = 0,
        Round = 1
    }

    public enum ArcDirection
    {
        Clockwise = 0,
        CounterClockwise = 1
    }

    public struct Angle
    {
        public Angle(float value) => this.value = value;

        /// <summary>In degrees.</summary>
        public float value { get; set; }

        public static Angle Degrees(float value) => new Angle(value);

        /// <summary>
        /// Only degrees are held here, so ToDegrees returns the value as it is; Unity's Angle also
        /// keeps a unit, such as radians or turns, and converts from it.
        /// </summary>
        public float ToDegrees() => value;
    }

    /// <summary>What generateVisualContent receives: the element being repainted and its painter.</summary>
    public class MeshGenerationContext
    {
        internal MeshGenerationContext(VisualElement element)
        {
            visualElement = element;
            painter2D = new Painter2D();
        }

        public VisualElement visualElement { get; }

        public Painter2D painter2D { get; }
    }

    public class Painter2D
    {
        public float lineWidth { get; set; } = 1f;

        public Color strokeColor { get; set; } = Color.black;

        public Color fillColor { get; set; } = Color.white;

        public LineJoin lineJoin { get; set; }

        public LineCap lineCap { get; set; }

        public void BeginPath()
        {
        }

        public void ClosePath()
        {
        }

        public void MoveTo(Vector2 pos)
        {
        }

        public void LineTo(Vector2 pos)
        {
        }

        public void Arc(Vector2 center, float radius, Angle startAngle, Angle endAngle, ArcDirection direction = ArcDirection.Clockwise)
        {
        }

        public void BezierCurveTo(Vector2 p1, Vector2 p2, Vector2 p3)
        {
        }

        public void Fill()
        {
        }

        public void Stroke()
        {
        }
    }
}
