/*
 * Darkens undiscovered map tiles with a blurred fog layer. FogOfWarTexture keeps a per-tile colour
 * buffer on the CPU, uploads it to a texture and blurs it into a target four times larger. It
 * re-uploads in PrepareForRender() only when Changed is set. FogOfWarTexture2 instead draws an
 * opaque black quad for each undiscovered tile of the current hero's map area into a
 * back-buffer-sized render target. It then blurs that into a smaller target and stretches the
 * result over the whole screen.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Common;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.GamerServices;
using XNAClient;
using DarkQuestSilverlight;
using Vector2 = Microsoft.Xna.Framework.Vector2;

namespace XNAClient
{
	public class FogofWar
	{
		public FogofWar()
		{
			
		}
	}
	
	public class FogOfWarTexture
	{
		public Texture2D m_OriginalTexture;

		private BlurEffect m_BlurEffect;

		/// <summary>
		/// Row-major, one packed colour per tile: tile (x, y) is at width * y + x, so (3, 2) in a
		/// 10-wide texture is entry 23.
		/// </summary>
		public uint[] m_WriteData;

		public Texture2D RenderTexture { get { return m_BlurEffect.BluredTexture; } }

		public bool Changed
		{
			get { return m_Changed; }
			set { m_Changed = value; }
		}

		/// <summary>
		/// Starts true so the PrepareForRender() call in the constructor uploads the initial
		/// buffer.
		/// </summary>
		private bool m_Changed = true;
		public FogOfWarTexture( int width, int height)
		{
			m_OriginalTexture = new Texture2D(Game1.Singleton.GraphicsDevice, width, height, false, SurfaceFormat.Color);
			m_BlurEffect = new BlurEffect(width * 4, height * 4, SurfaceFormat.Color);
			m_BlurEffect.Theta = 1.3f;
			m_WriteData = new uint[height * width];
            for (int q = 0; q < height; q++)
            {
                for (int q2 = 0; q2 < width; q2++)
                {
                    // Every entry starts as transparent black, so nothing is covered until fog is
                    // written into the buffer.
                    m_WriteData[width * q + q2] = new Color(0, 0, 0, 0).PackedValue;
                }
            }
			PrepareForRender();
		}
		/// <summary>
		/// Fields are nulled after disposal, so any later call on this object throws
		/// NullReferenceException.
		/// </summary>
		public void Dispose()
		{
			m_BlurEffect.Dispose(); m_BlurEffect = null;
			m_WriteData = null;
			m_OriginalTexture.Dispose(); m_OriginalTexture = null;
		}
        /// <summary>
        /// Uploads and blurs unconditionally, neither checking nor resetting Changed.
        /// </summary>
        public void Set()
        {
            m_OriginalTexture.SetData<uint>(m_WriteData);
			m_BlurEffect.Blur(m_OriginalTexture);
        }

        internal void PrepareForRender()
        {
            if (m_Changed)
			{	
			    m_OriginalTexture.SetData<uint>(m_WriteData);
			    m_BlurEffect.Blur(m_OriginalTexture);
			    m_Changed = false;
            }
        }
	}

    public class FogOfWarTexture2
    {
        public RenderTarget2D FogofWarGeometry;

        private BlurEffect m_BlurEffect;

        public Texture2D RenderTexture { get { return m_BlurEffect.BluredTexture; } }

        public FogOfWarTexture2(int width, int height)
        {
            FogofWarGeometry = new RenderTarget2D(Game1.Singleton.GraphicsDevice, Game1.Singleton.GraphicsDevice.PresentationParameters.BackBufferWidth, Game1.Singleton.GraphicsDevice.PresentationParameters.BackBufferHeight, false, SurfaceFormat.Color, DepthFormat.None);

            // The blur target is one sixth of the back-buffer width and one eighth of its height;
            // for an 800x480 back buffer that is 133x60.
            m_BlurEffect = new BlurEffect(Game1.Singleton.GraphicsDevice.PresentationParameters.BackBufferWidth / 6, Game1.Singleton.GraphicsDevice.PresentationParameters.BackBufferHeight / 8, SurfaceFormat.Color);
            m_BlurEffect.Theta = 1.3f;
        }

        public void Draw()
        {
            // Without a session or a hero whose turn it is, nothing is drawn and the render target
            // is left untouched.
            if (AppData.Session == null) return;
            if (AppData.Session.HeroTurnRef == null) return;

            Game1.Singleton.GraphicsDevice.SetRenderTarget(FogofWarGeometry);

            //Make everything black
            Game1.Singleton.GraphicsDevice.Clear(new Color(0, 0, 0, 0));

            int mw = AppData.Session.HeroTurnRef.MapAreaRef.Width;
            int gw = AppConstants.GridWidth;
            var tsw = System.Windows.Application.Current.ScaleFactor;

            int mh = AppData.Session.HeroTurnRef.MapAreaRef.Height;
            int gh = AppConstants.GridHeight;
            var tsh = System.Windows.Application.Current.ScaleFactor;

            // Screen origin of the hero's map area is the tile offset plus map scroll, times the
            // application scale factor. For area X 2, grid width 70, scroll X -30 and scale 1,
            // destinationX is (140 - 30) * 1 = 110, so tile column 3 starts at 110 + 210 = 320.
            float destinationX = (AppData.Session.HeroTurnRef.MapAreaRef.X * (gw) + (System.Windows.App.Singleton.MainPage.GameControl.MapControl.MapScrolling.X)) * System.Windows.Application.Current.ScaleFactor;
            float destinationY = (AppData.Session.HeroTurnRef.MapAreaRef.Y * (gh) + (System.Windows.App.Singleton.MainPage.GameControl.MapControl.MapScrolling.Y)) * System.Windows.Application.Current.ScaleFactor;

            // Discovered tiles stay transparent while undiscovered ones become opaque black; the
            // blur then softens the edges between them.
            Color c = new Color(0, 0, 0, 255);

            for (int y = 0; y < mh; y++)
            {
                for (int x = 0; x < mw; x++)
                {
                    // TilesDiscovered is row-major with the area width as stride.
                    if (!AppData.Session.HeroTurnRef.MapAreaRef.TilesDiscovered[mw * y + x])
                    {
                        Game1.Singleton.DrawUserPrimitive(destinationX + x * gw, destinationY + y * gh, gw, gh, Game1.Singleton.WhiteTexture, c, 0, Vector2.Zero, new Vector4(0, 0, 1, 1), Game1.Singleton.quadRenderEffect.Techniques["Default"], FogofWarGeometry.Width, FogofWarGeometry.Height);
                    }
                }
            }

            // Switching back to the back buffer must happen before the blurred texture is drawn,
            // or the final quad would land in FogofWarGeometry itself.
            Game1.Singleton.GraphicsDevice.SetRenderTarget(null);

            //Blur
            m_BlurEffect.Blur(FogofWarGeometry);
            Game1.Singleton.DrawUserPrimitive(0, 0, Game1.Singleton.GraphicsDevice.PresentationParameters.BackBufferWidth, Game1.Singleton.GraphicsDevice.PresentationParameters.BackBufferHeight, m_BlurEffect.BluredTexture, Color.White, 0, Vector2.Zero, new Vector4(0, 0, 1, 1), Game1.Singleton.quadRenderEffect.Techniques["Default"], Game1.Singleton.GraphicsDevice.PresentationParameters.BackBufferWidth, Game1.Singleton.GraphicsDevice.PresentationParameters.BackBufferHeight);

        }

        public void Dispose()
        {
            m_BlurEffect.Dispose(); m_BlurEffect = null;
        }
    }
}
