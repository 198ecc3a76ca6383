/*
 * Holds the draw state of one textured sprite and turns it into four screen-space corner vertices.
 * CalculateFinalDrawCoordinates builds an axis-aligned rectangle from Width and Height, then
 * applies Scale and a rotation about a pivot, and moves it to its map position. It also clears
 * RenderingHasChanged. IsInsideScreen reads the vertices stored by that call, so it gives
 * meaningful results only after the coordinates have been calculated.
 */
using System.Collections.Generic;
using System;
using AdventureEditor;
using Microsoft.Xna.Framework;
using System.Windows.Controls;
using System.Windows;
using Color = System.Windows.Controls.Color;

namespace DarkQuestSilverlight
{
	public class MapobjectPresentator
	{
	    public bool RenderingHasChanged = true;

	    public List<MapobjectPresentator> DrawLayerRef;

	    public object SilverlightPresentator;
		public object TextureRef;
		public object Tag;

        public float Width;
        public float Height;

        // draw positions
        public float X;
        public float Y;
        public float Scale = 1;
        public float Opacity = 1;

        public float RotationAngle;

        public float RotationCenterX;
        public float RotationCenterY;

        public bool Visible;
        public bool Culled;

        public bool IsHighlighted = false;
        public Color HighlightedColor;

	    public object Effect;

	    /// <summary>
	    /// Corner order after calculation: 0 is the left edge at top-left Y plus height, 1 is the
	    /// top-left corner, 2 is the right edge at top-left Y, and 3 is the corner opposite 1.
	    /// </summary>
	    public Vector3[] DrawVertexPositions = new Vector3[4];


	    // draw tex coordinates
        public bool FlipX = false;
        public bool FlipY = false;

	

        /// <summary>
        /// The texture rectangle defaults to the full 0 to 1 range on both axes.
        /// </summary>
        public float TexCoordX = 0;
	    public float TexCoordY = 0;
        public float TexCoordZ = 1;
        public float TexCoordW = 1;

        public Color Color = Color.FromArgb(255,255,255,255);

	    public bool IsAtlas = false;

        /// <summary>
        /// Computes the axis-aligned bounds of the four vertices shifted by the scroll offset, then
        /// tests inclusive overlap with the screen, so a sprite that is only partly visible still
        /// counts as inside.
        /// </summary>
        public bool IsInsideScreen(float screenWidth, float screenHeight, float transformedMapScrollingX, float transformedMapScrollingY)
        {
            float minX = float.MaxValue, maxX = float.MinValue, minY = float.MaxValue, maxY = float.MinValue;
            for (int i = 0; i < this.DrawVertexPositions.Length; i++) {
                minX = Math.Min(minX, DrawVertexPositions[i].X + transformedMapScrollingX);
                maxX = Math.Max(maxX, DrawVertexPositions[i].X + transformedMapScrollingX);
                minY = Math.Min(minY, DrawVertexPositions[i].Y + transformedMapScrollingY);
                maxY = Math.Max(maxY, DrawVertexPositions[i].Y + transformedMapScrollingY);
            }

            return maxX >= 0 && minX <= screenWidth && maxY >= 0 && minY <= screenHeight;
        }

        public void CalculateFinalDrawCoordinates(float totalScaleFActor, float screenWidth, float screenHeight)
        {
            RenderingHasChanged = false;

            // simple rect

            float topLeftX = -(this.Width/2)*totalScaleFActor;
            float topLeftY = -(this.Height/2)*totalScaleFActor;

            float scaledWidth = this.Width*totalScaleFActor;
            float scaledHeight = this.Height*totalScaleFActor;
                

            DrawVertexPositions[0] = new Vector3(topLeftX,
                topLeftY + scaledHeight,
                0);
            DrawVertexPositions[1] = new Vector3(topLeftX,
                topLeftY,
                0);
            DrawVertexPositions[2] = new Vector3(topLeftX + scaledWidth
                , topLeftY,
                0);
            DrawVertexPositions[3] = new Vector3(topLeftX + scaledWidth
                , topLeftY + scaledHeight,
                0);

            // we rotate around center in two phases: first around local center of rect,
            // and then moved by how much the rect sits from the real location in the scene

            float mapPositionX = (this.X*totalScaleFActor) + (scaledWidth/2);
            float mapPositionY = (this.Y*totalScaleFActor) + (scaledHeight/2);


            // RotationAngle is stored in degrees.
            float rotationAngle = MathHelper.ToRadians(RotationAngle);


            for (int i = 0; i < DrawVertexPositions.Length; i++)
            {
                DrawVertexPositions[i].X *= Scale;
                DrawVertexPositions[i].Y *= Scale;

                // The pivot is placed at a fraction of the size measured from the top-left corner,
                // so RotationCenterX and RotationCenterY of 0.5 each rotate about the centre, and
                // 0 and 0 rotate about the top-left corner.
                float x  = DrawVertexPositions[i].X - topLeftX - (scaledWidth*RotationCenterX);
				float y  = DrawVertexPositions[i].Y - topLeftY - (scaledHeight * RotationCenterY);
				// Standard 2D rotation of the pivot-relative point.
				float rotX= x * (float)Math.Cos(rotationAngle) - y * (float)Math.Sin(rotationAngle);
				float rotY= x * (float)Math.Sin(rotationAngle) + y * (float)Math.Cos(rotationAngle);

                DrawVertexPositions[i].X = rotX + topLeftX + (scaledWidth * RotationCenterX);
                DrawVertexPositions[i].Y = rotY + topLeftY + (scaledHeight * RotationCenterY);

                DrawVertexPositions[i].X += mapPositionX;
                DrawVertexPositions[i].Y += mapPositionY;
            }
        }
    }

}
