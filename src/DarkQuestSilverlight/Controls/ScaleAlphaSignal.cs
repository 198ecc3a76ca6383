/*
 * Holds a map object's current scale and whether that scale is rising.
 */
using CyroRix;

namespace DarkQuestSilverlight.Controls {
    public class ScaleSignalData {
        public MapObject MapObject;
        public float Scale;
        public bool IsScalingUp;
        
        public ScaleSignalData() {
            // Each new instance starts at scale 1, set to scale up.
            Scale = 1;
            IsScalingUp = true;
        }
    }
}
