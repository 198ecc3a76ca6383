using Microsoft.Xna.Framework;

namespace XNAClient
{
#if WINDOWS || XBOX
	static class Program
	{
		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		static void Main(string[] args)
		{
			using (Game1 game = new Game1())
			{
				game.Components.Add(new VirtualGamePad(game));
				game.Run();
			}
		}


		static Vector2 GetPoint(float t, Vector2 p0, Vector2 p1, Vector2 p2, Vector2 p3)
		{
			float ax = 3 * (p1.X - p0.X);
			float ay = 3 * (p1.Y - p0.Y);
			float cx = 3 * (p2.X - p1.X) - ax;
			float cy = 3 * (p2.Y - p1.Y) - ay;
			float dx = p3.X - p0.X - ax - cx;
			float dy = p3.Y - p0.Y - ay - cy;

			float tCubed = t * t * t;
			float tSquared = t * t;

			float x = (dx * tCubed) + (cx * tSquared) + (ax * t) + p0.X;
			float y = (dy * tCubed) + (cy * tSquared) + (ay * t) + p0.Y;

			return (new Vector2(x, y));
		}
	}
#endif
}
