/*
 * Blurs a texture in two passes, the second reading the first's output, and leaves the result in
 * BlurTarget. Each pass draws the source several times at whole-pixel offsets with additive
 * blending, and each copy is tinted by its normalized weight, so the copies sum to the blurred
 * image. Both targets are created once in the constructor at a fixed size and are released by
 * Dispose.
 */
using System;
using Microsoft.Xna.Framework.Graphics;

namespace Microsoft.Xna.Framework.Common
{
    /// <summary>
    /// Gaussian blur of a texture into a render target, done with SpriteBatch passes of the texture at offsets
    /// (one horizontal pass, one vertical pass), weighted by the gaussian of Theta.
    /// </summary>
    public class BlurEffect : IDisposable
    {
        private GraphicsDevice Device;
        private SpriteBatch Batch;
        private RenderTarget2D HorizontalTarget;
        private RenderTarget2D BlurTarget;
        /// <summary>
        /// A purely additive blend: each weighted draw adds to what earlier draws left, which is
        /// why each pass clears its target to transparent first.
        /// </summary>
        private static readonly BlendState AddWeighted = new BlendState
        {
            ColorSourceBlend = Blend.One, AlphaSourceBlend = Blend.One,
            ColorDestinationBlend = Blend.One, AlphaDestinationBlend = Blend.One
        };

        public float Theta = 1.0f;

        public Texture2D BluredTexture
        {
            get { return BlurTarget; }
        }

        public BlurEffect(int width, int height, SurfaceFormat format)
        {
            Device = XNAClient.Game1.Singleton.GraphicsDevice;
            Batch = new SpriteBatch(Device);
            HorizontalTarget = new RenderTarget2D(Device, width, height, false, format, DepthFormat.None);
            BlurTarget = new RenderTarget2D(Device, width, height, false, format, DepthFormat.None);
        }

        public void Blur(Texture2D source)
        {
            Pass(source, HorizontalTarget, new Vector2(1, 0));
            Pass(HorizontalTarget, BlurTarget, new Vector2(0, 1));
            // Restores the back buffer so that later drawing does not land in BlurTarget.
            Device.SetRenderTarget(null);
        }

        private void Pass(Texture2D source, RenderTarget2D target, Vector2 direction)
        {
            // The kernel reaches twice Theta on each side. Theta 1 gives radius 2: five taps
            // weighted about 0.14, 0.61, 1, 0.61, 0.14 before normalizing.
            int radius = (int)Math.Ceiling(Theta * 2);
            float[] weights = new float[radius * 2 + 1];
            float total = 0;
            for (int i = -radius; i <= radius; i++)
            {
                weights[i + radius] = (float)Math.Exp(-(i * i) / (2 * Theta * Theta));
                total += weights[i + radius];
            }

            Device.SetRenderTarget(target);
            Device.Clear(Color.Transparent);
            Batch.Begin(SpriteSortMode.Immediate, AddWeighted, SamplerState.LinearClamp, null, null);
            Rectangle destination = new Rectangle(0, 0, target.Width, target.Height);
            for (int i = -radius; i <= radius; i++)
            {
                Rectangle offset = destination;
                // Moving the destination rectangle, not the source, shifts each copy by i pixels
                // along the pass direction.
                offset.Offset((int)(direction.X * i), (int)(direction.Y * i));
                // Scaling Color.White by weight / total scales every channel, including alpha, and
                // the weights sum to 1.
                Batch.Draw(source, offset, Color.White * (weights[i + radius] / total));
            }
            Batch.End();
        }

        public void Dispose()
        {
            HorizontalTarget.Dispose();
            BlurTarget.Dispose();
            Batch.Dispose();
        }
    }
}
