// Stand-in for UnityEngine.UIElements (not Unity's code): only what the project calls.
// Vector drawing is plain: Painter2D keeps its settings; nothing is drawn.
namespace UnityEngine.UIElements
{
    /// <summary>
    /// Only Round is declared in these two enums. Unity's LineJoin also has Miter and Bevel, and
    /// its LineCap also has Butt.
    /// </summary>
    public enum LineJoin { Round = 2 }
    public enum LineCap { Round = 1 }
    public enum ArcDirection { Clockwise, CounterClockwise }

    public partial class MeshGenerationContext
    {
        public Painter2D painter2D { get; } = new Painter2D();
    }

    public partial class Painter2D : System.IDisposable
    {
        public float lineWidth { get; set; } = 1f;
        public Color strokeColor { get; set; } = Color.black;
        public Color fillColor { get; set; } = Color.black;
        public LineJoin lineJoin { get; set; }
        public LineCap lineCap { get; set; }

        public void BeginPath() { }
        public void ClosePath() { }
        public void MoveTo(Vector2 pos) { }
        public void LineTo(Vector2 pos) { }
        public void Arc(Vector2 center, float radius, Angle startAngle, Angle endAngle, ArcDirection direction = ArcDirection.Clockwise) { }
        public void BezierCurveTo(Vector2 p1, Vector2 p2, Vector2 p3) { }
        public void Stroke() { }
        public void Fill() { }
        public void Dispose() { }
    }
}
