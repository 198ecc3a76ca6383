/*
 * Thin wrappers that pass float math to XNA's MathHelper; Clamp writes its result back through the
 * ref argument, and the integer bounds are widened to float.
 */
using System;
using Microsoft.Xna.Framework;

namespace CyroRix
{
    public static class Helper
    {
        public static float Lerp(float from, float to, float amount)
        {
            return MathHelper.Lerp(from, to, amount);
        }

        public static void Clamp(ref float value, int min, int max)
        {
            value = MathHelper.Clamp(value, min, max);
        }

        public static float ToRadians(float degrees)
        {
            return MathHelper.ToRadians(degrees);
        }
    }
}
