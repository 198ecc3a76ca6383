/*
 * Rectangle of grid cells with a position, size, name, angle and a generated-before flag.
 */
using Microsoft.Xna.Framework;

namespace DarkQuestSilverlight
{
    public class MapRegion
    {
        public GridCell Position;
        public GridCell Size;
        public string Name;
        public bool HasBeenGeneratedBefore;
        public int Angle;
    }
}
