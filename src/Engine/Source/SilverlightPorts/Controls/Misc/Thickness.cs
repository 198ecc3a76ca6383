/*
 * Four edge lengths for padding and borders, built either uniformly or per edge, and scalable by a
 * factor.
 */
namespace System.Windows.Controls
{
    public struct Thickness
    {
        public float Bottom;
        public float Left;
        public float Right;
        public float Top;
        public Thickness(float uniformLength)
        {
            Bottom = uniformLength;
            Left = uniformLength;
            Right = uniformLength;
            Top = uniformLength;
        }
        /// <summary>
        /// The parameters go left, top, right, bottom, so new Thickness(1,2,3,4) gives Left 1, Top
        /// 2, Right 3 and Bottom 4.
        /// </summary>
        public Thickness(float left, float top, float right, float bottom)
        {
            Bottom = bottom;
            Left = left;
            Right = right;
            Top = top;
        }
        /// <summary>
        /// This works on the copy passed in by value, so the caller's Thickness is unchanged;
        /// (1,2,3,4) * 2 yields (2,4,6,8).
        /// </summary>
        public static Thickness operator *(Thickness thickness, float factor)
        {
            thickness.Bottom *= factor;
            thickness.Left *= factor;
            thickness.Right *= factor;
            thickness.Top *= factor;

            return thickness;
        }
        
    }
}
