/*
 * A shape with corner radii on both axes and a Stroke brush, all held as plain stored values.
 */
using System.Windows.Controls;

namespace System.Windows.Shapes
{
    public class Rectangle : Shape
    {
        public float RadiusX
        {
            get;
            set;
        }
        public float RadiusY
        {
            get;
            set;
        }

        public Brush Stroke;
    }
}
