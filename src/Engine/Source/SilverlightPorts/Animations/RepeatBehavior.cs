/*
 * Holds repeat settings as plain auto-properties with no logic. HasCount and HasDuration are set
 * independently of Count and Duration, and the static Forever stays at the default struct value
 * until it is assigned.
 */
using System;

namespace System.Windows.Media.Animation
{
    public struct RepeatBehavior
    {
        public float Count
        { 
            get ;
            set ;
        }
        
        public TimeSpan Duration
        { 
            get;
            set;
        }
        
        public static RepeatBehavior Forever
        { 
            get;
            set;
        }
        
        public bool HasCount
        { 
            get;
            set;
        }
        
        public bool HasDuration
        { 
            get;
            set;
        }
    }
}
