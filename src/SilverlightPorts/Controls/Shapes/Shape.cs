/*
 * Base for drawable shapes with a fill brush and a stretch mode. At creation it sets both
 * alignments to Stretch, so a caller must reset them to get any other placement.
 */
using System.Windows.Controls;

namespace System.Windows.Shapes
{
    public class Shape : FrameworkElement
    {
        public Shape()
        {
            VerticalAlignment = VerticalAlignment.Stretch;
            HorizontalAlignment = HorizontalAlignment.Stretch;
        }

        public Brush Fill
        { 
            get;
            set;
        }

        public Stretch Stretch
        { 
            get;
            set;
        }
    }
}
