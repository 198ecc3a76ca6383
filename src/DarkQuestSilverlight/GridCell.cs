/*
 * Integer grid coordinate used as a value: arithmetic, and equality and hashing by X and Y,
 * Euclidean distance, and an "x,y" text form that the string constructor reads back.
 */
using System;

namespace DarkQuestSilverlight
{
    public struct GridCell
    {
        public int X;
        public int Y;

        public static GridCell Zero = new GridCell(0, 0);

        public GridCell(int x, int y)
        {
            X = x;
            Y = y;
        }

        public GridCell(string value)
        {
            // Expects "x,y" as ToString writes it, e.g. " 3, 4" gives (3,4); any further parts are
            // ignored, and a missing comma throws.
            string[] parts = value.Split(',');
            X = int.Parse(parts[0].Trim());
            Y = int.Parse(parts[1].Trim());
        }

        public static float Distance(GridCell a, GridCell b)
        {
            float dx = a.X - b.X;
            float dy = a.Y - b.Y;
            // Straight-line distance as a float, e.g. 5 from (0,0) to (3,4); this is not the
            // number of grid steps.
            return (float)Math.Sqrt(dx * dx + dy * dy);
        }

        public static GridCell operator +(GridCell a, GridCell b)
        {
            return new GridCell(a.X + b.X, a.Y + b.Y);
        }

        public static GridCell operator -(GridCell a, GridCell b)
        {
            return new GridCell(a.X - b.X, a.Y - b.Y);
        }

        public static GridCell operator *(GridCell a, int factor)
        {
            return new GridCell(a.X * factor, a.Y * factor);
        }

        public static bool operator ==(GridCell a, GridCell b)
        {
            return a.X == b.X && a.Y == b.Y;
        }

        public static bool operator !=(GridCell a, GridCell b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            return obj is GridCell && this == (GridCell)obj;
        }

        public override int GetHashCode()
        {
            // Multiplying X by 397 before the xor keeps swapped cells apart: (1,2) hashes to 397 ^
            // 2 = 399 and (2,1) to 794 ^ 1 = 795.
            return (X * 397) ^ Y;
        }

        public override string ToString()
        {
            return X + "," + Y;
        }
    }
}
