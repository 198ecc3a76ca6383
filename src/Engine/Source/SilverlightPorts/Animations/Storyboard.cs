/*
 * Adds playback calls to the timing settings inherited from Timeline. None of these methods holds
 * or changes any state, so calling them in any order has no effect. GetCurrentTime reports
 * TimeSpan.Zero whatever has been called before it.
 */
using System;

namespace System.Windows.Media.Animation
{
    public sealed class Storyboard : Timeline
    {
        public Storyboard()
        {
        }

        public void Begin()
        {
        }

        public TimeSpan GetCurrentTime()
        {
            return TimeSpan.Zero;
        }

        public static string GetTargetName(Timeline element)
        {
            return "";
        }

        public void Pause()
        {
        }

        public void Resume()
        {
        }

        public void Seek(TimeSpan offset)
        {
        }

        public void SkipToFill()
        {
        }

        public void Stop()
        {
        }
}
}
