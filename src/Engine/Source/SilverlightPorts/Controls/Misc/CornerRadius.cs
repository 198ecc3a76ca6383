/*
 * Radii for a rectangle's four corners, either one value shared by all corners or four separate
 * values.
 */
namespace System.Windows.Controls
{
    public struct CornerRadius
    {
        public float BottomLeft;
        public float BottomRight;
        public float TopLeft;
        public float TopRight;

        public CornerRadius(float uniformRadius)
        {
            BottomLeft = uniformRadius;
            BottomRight = uniformRadius;
            TopLeft = uniformRadius;
            TopRight = uniformRadius;
        }
        /// <summary>
        /// The arguments run clockwise from top-left, unlike the field order, so (1,2,3,4) gives
        /// TopLeft 1, TopRight 2, BottomRight 3 and BottomLeft 4.
        /// </summary>
        public CornerRadius(float topLeft, float topRight, float bottomRight, float bottomLeft)
        {
            BottomLeft = bottomLeft;
            BottomRight = bottomRight;
            TopLeft = topLeft;
            TopRight = topRight;
        }
    }
}
