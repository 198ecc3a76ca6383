/*
 * Stores a start point (X, Y) and an end point (EndX, EndY) as four public, mutable floats.
 */
using Microsoft.Xna.Framework;
using CyroRix;

namespace DarkQuestSilverlight.Controls {
    public struct TextureCoordinate {
        public float X;
        public float Y;
        public float EndX;
        public float EndY;

        /// <summary>
        /// Arguments map in order: xEnd to EndX, yEnd to EndY.
        /// </summary>
        public TextureCoordinate(float x, float y, float xEnd, float yEnd) {
            X = x;
            Y = y;
            EndX = xEnd;
            EndY = yEnd;
        }
    }
}
