/*
 * A duration held as plain auto-properties. Automatic and Forever equal the default struct until
 * assigned, and HasTimeSpan is set independently of TimeSpan.
 */
using System;

namespace System.Windows.Controls
{
    public struct Duration
    {
        public static Duration Automatic
        { 
            get ; 
            set ; 
        }
        public static Duration Forever
        { 
            get ; 
            set ; 
        }
        public bool HasTimeSpan
        { 
            get ; 
            set ; 
        }
        public TimeSpan TimeSpan
        { 
            get ; 
            set ; 
        }
    }
}
