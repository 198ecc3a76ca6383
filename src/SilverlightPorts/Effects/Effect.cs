/*
 * Abstract base for visual effects; any non-null Effect makes TextBlock size its text with the
 * shadow flag set.
 */
namespace System.Windows.Media.Effects
{
    public abstract class Effect
    {
        protected Effect()
        {
        }
    }
}
