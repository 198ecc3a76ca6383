/*
 * A brush that paints one Color; the parameterless constructor leaves Color unset.
 */
namespace System.Windows.Controls
{
    public sealed class SolidColorBrush : Brush
    {
        public Color Color;

        public SolidColorBrush()
        {
        }

        public SolidColorBrush(Color color)
        {
            Color = color;
        }
    }
}
