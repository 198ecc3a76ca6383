/*
 * Holds a map object's signal state: a cycle count and its own sinus animator per instance.
 */
using CyroRix;

namespace DarkQuestSilverlight.Controls {
    public class AlphaSignalData {
        public MapObject MapObject;
        public int Cycle;

        public SmoothSinusAnimator Animator = new SmoothSinusAnimator();

        public AlphaSignalData() {
        }
    }
}
