/*
 * A container with a single child whose background, border brush, border thickness, corner radius
 * and padding are plain stored values.
 */
namespace System.Windows.Controls
{
    public class Border : FrameworkElement
    {
        /// <summary>
        /// Both alignments start as Stretch, so a caller must set them again to get any other
        /// placement.
        /// </summary>
        public Border()
        {
            HorizontalAlignment = HorizontalAlignment.Stretch;
            VerticalAlignment = VerticalAlignment.Stretch;
        }

        public Brush Background
        {
            get;
            set;
        }

        public Brush BorderBrush
        {
            get;
            set;
        }

        public Thickness BorderThickness
        {
            get;
            set;
        }

        public UIElement Child
        {
            get;
            set;
        }

        public CornerRadius CornerRadius
        {
            get;
            set;
        }

        public Thickness Padding
        {
            get;
            set;
        }
    }
}
