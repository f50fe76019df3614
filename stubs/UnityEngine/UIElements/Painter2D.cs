// Stand-in for UnityEngine.UIElements (not Unity's code): only what the project calls.
// Vector drawing is plain: Painter2D keeps its settings and counts path commands; nothing is drawn.
namespace UnityEngine.UIElements
{
    public enum LineJoin { Miter, Bevel, Round }
    public enum LineCap { Butt, Round }
    public enum ArcDirection { Clockwise, CounterClockwise }
    public enum FillRule { NonZero, OddEven }

    public partial class MeshGenerationContext
    {
        internal MeshGenerationContext(VisualElement element) { visualElement = element; painter2D = new Painter2D(); }
        public VisualElement visualElement { get; }
        public Painter2D painter2D { get; }
    }

    public partial class Painter2D : System.IDisposable
    {
        public float lineWidth { get; set; } = 1f;
        public Color strokeColor { get; set; } = Color.black;
        public Color fillColor { get; set; } = Color.black;
        public LineJoin lineJoin { get; set; }
        public LineCap lineCap { get; set; }
        public float miterLimit { get; set; } = 10f;
        /// <summary>How many path commands were given (the stand-in draws nothing).</summary>
        public int commandCount { get; private set; }

        public void Clear() => commandCount = 0;
        public void BeginPath() => commandCount++;
        public void ClosePath() => commandCount++;
        public void MoveTo(Vector2 pos) => commandCount++;
        public void LineTo(Vector2 pos) => commandCount++;
        public void ArcTo(Vector2 p1, Vector2 p2, float radius) => commandCount++;
        public void Arc(Vector2 center, float radius, Angle startAngle, Angle endAngle, ArcDirection direction = ArcDirection.Clockwise) => commandCount++;
        public void BezierCurveTo(Vector2 p1, Vector2 p2, Vector2 p3) => commandCount++;
        public void QuadraticCurveTo(Vector2 p1, Vector2 p2) => commandCount++;
        public void Stroke() => commandCount++;
        public void Fill(FillRule fillRule = FillRule.NonZero) => commandCount++;
        public void Dispose() { }
    }
}
