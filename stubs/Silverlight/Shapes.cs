// Stand-in for the Silverlight runtime (System.Windows.Shapes): shapes that hold their brushes
// and points. Plain: nothing is drawn.
using System.Windows.Media;

namespace System.Windows.Shapes
{
    public class Shape : FrameworkElement
    {
        public Brush Fill { get; set; }
        public Brush Stroke { get; set; }
        public double StrokeThickness { get; set; }
    }

    public class Rectangle : Shape { }

    public class Ellipse : Shape { }

    public class Polygon : Shape
    {
        public PointCollection Points { get; set; } = new PointCollection();
    }
}
