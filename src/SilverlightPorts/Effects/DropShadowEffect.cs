/*
 * Shadow settings held as plain auto-properties. TextBlock checks only whether an Effect is
 * present and reads none of these values.
 */
namespace System.Windows.Media.Effects
{
    public sealed class DropShadowEffect : Effect
    {
        public double BlurRadius
        {
            get;
            set;
        }
        public Controls.Color Color
        {
            get;
            set;
        }
        public double Direction
        {
            get;
            set;
        }
        public double Opacity
        {
            get;
            set;
        }
        public double ShadowDepth
        {
            get;
            set;
        }
    }
}
