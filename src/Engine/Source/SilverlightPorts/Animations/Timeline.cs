/*
 * Base for animation timelines. It holds start offset, duration, fill, repeat, speed and
 * auto-reverse as plain auto-properties that Storyboard inherits. BeginTime is nullable, so null
 * is distinct from a zero offset, and only Timeline itself can invoke Completed because it is a
 * field-like event.
 */
using System;

namespace System.Windows.Media.Animation
{
    public abstract class Timeline
    {
        protected Timeline()
        {
        }

        public bool AutoReverse
        { 
            get ; 
            set ;
        }
        
        public TimeSpan? BeginTime
        { 
            get ; 
            set ; 
        }

        public Controls.Duration Duration
        {
            get;
            set;
        }

        public FillBehavior FillBehavior
        {
            get;
            set;
        }

        public RepeatBehavior RepeatBehavior
        {
            get;
            set;
        }

        public float SpeedRatio
        {
            get;
            set;
        }

        public event EventHandler Completed;
    }
}
