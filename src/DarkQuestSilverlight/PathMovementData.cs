/*
 * Pairs a unit with its grid-cell path and an index into it.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace DarkQuestSilverlight
{
    public class PathMovementData
    {
        public MapObject Unit;
        public List<GridCell> Path;
        public int CurrentPoint;
    }
}
