/*
 * Float 2D point mirroring XNA's Vector2, with implicit conversions in both directions so it can
 * be passed to XNA calls. It also adds a culture-independent "x,y" string constructor and exact
 * componentwise equality.
 */
using System;
using System.Globalization;

namespace DarkQuestSilverlight
{
    public struct Vector2
    {
        public float X;
        public float Y;

        public static Vector2 Zero = new Vector2(0f, 0f);

        public Vector2(float x, float y)
        {
            X = x;
            Y = y;
        }

        public Vector2(int x, int y) : this((float)x, (float)y)
        {
        }

        public Vector2(double x, double y) : this((float)x, (float)y)
        {
        }

        public Vector2(string value)
        {
            string[] parts = value.Split(',');
            // The invariant culture makes "1.5,2" read the same on machines whose decimal
            // separator is a comma.
            X = float.Parse(parts[0].Trim(), CultureInfo.InvariantCulture);
            Y = float.Parse(parts[1].Trim(), CultureInfo.InvariantCulture);
        }

        public static float Distance(Vector2 a, Vector2 b)
        {
            // Both arguments convert implicitly to the XNA type, whose Distance computes the
            // result.
            return Microsoft.Xna.Framework.Vector2.Distance(a, b);
        }

        public static Vector2 operator *(Vector2 a, float factor)
        {
            return new Vector2(a.X * factor, a.Y * factor);
        }

        public static bool operator ==(Vector2 a, Vector2 b)
        {
            // Exact float comparison: values that should match but come from different arithmetic
            // can compare unequal.
            return a.X == b.X && a.Y == b.Y;
        }

        public static bool operator !=(Vector2 a, Vector2 b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            return obj is Vector2 && this == (Vector2)obj;
        }

        public override int GetHashCode()
        {
            return X.GetHashCode() ^ Y.GetHashCode();
        }

        public static implicit operator Microsoft.Xna.Framework.Vector2(Vector2 v)
        {
            return new Microsoft.Xna.Framework.Vector2(v.X, v.Y);
        }

        public static implicit operator Vector2(Microsoft.Xna.Framework.Vector2 v)
        {
            return new Vector2(v.X, v.Y);
        }
    }
}
