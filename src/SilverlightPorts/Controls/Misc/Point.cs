/*
 * A pair of float coordinates that the constructor sets together.
 */
namespace System.Windows.Controls
{
    public struct Point
    {
        public float X;
        public float Y;

        public Point(float x, float y)
        {
            X = x;
            Y = y;
        }
    }
}
