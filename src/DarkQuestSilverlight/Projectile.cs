/*
 * State of one projectile in flight: presentator, start and end cells, visual position, timing,
 * creator and target, and bounce limits and counts; BouncedTargets has no initializer, so it is
 * null until assigned.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace DarkQuestSilverlight
{
    public class Projectile
    {
        public MapobjectPresentator Presentator;
        public GridCell StartPosition;
        public Vector2 VisualPosition;
        public GridCell EndPosition;
        public float TimeCreated;
        public float TimeLength;
        public MapArea MapAreaRef;
        public MapObject Creator;
        public MapObject Target;
        public bool AllowDiagonalBounce;
        public int MaxBounces;
        public int Bounces;
        public List<MapObject> BouncedTargets;
    }
}
