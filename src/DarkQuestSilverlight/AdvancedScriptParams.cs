/*
 * Bundles the context a script run receives: who activated it, its target and last attacker, up to
 * three grid cells of interest, the map area, a spell, a region and a few integers. Each Create
 * overload fills one common combination of these and leaves every other field at its default
 * value. Because this is a struct, each assignment or argument pass copies it, so a callee that
 * changes a field does not change the caller's copy.
 */
using System;
using XNAClient;

namespace DarkQuestSilverlight
{
    public struct AdvancedScriptParams
    {
        /// <summary>
        /// Never assigned in the shown code, so it keeps the struct's default value with every
        /// field unset.
        /// </summary>
        public static AdvancedScriptParams Zero;
        public MapObject Activator;
        public MapObject LastAttacker;
        public MapObject Target;
        public GridCell PointofInterest0;
        public GridCell PointofInterest1;
        public GridCell PointofInterest2;
        public MapArea MapArea;
        public int SkillLevel;
        public Spell Spell;
        public MapRegion Region;
        public int Angle;
        public int SelectionIndex;

        public static AdvancedScriptParams Create(MapArea mapArea, MapObject activator, MapObject target)
        {
            AdvancedScriptParams aspm = new AdvancedScriptParams()
            {
                Activator = activator,
                Target = target,
                MapArea = mapArea
            };
            return aspm;
        }

        public static AdvancedScriptParams Create(MapArea mapArea, MapObject activator, GridCell poi)
        {
            AdvancedScriptParams aspm = new AdvancedScriptParams()
            {
                Activator = activator,
                PointofInterest0 = poi,
                MapArea = mapArea
            };
            return aspm;
        }

        public static AdvancedScriptParams Create(MapArea mapArea, MapObject activator, MapObject target, GridCell poi)
        {
            AdvancedScriptParams aspm = new AdvancedScriptParams()
            {
                Activator = activator,
                Target = target,
                PointofInterest0 = poi,
                MapArea = mapArea
            };
            return aspm;
        }

        public static AdvancedScriptParams Create(MapArea mapArea, MapObject activator, MapObject target, MapObject lastAttacker)
        {
            AdvancedScriptParams aspm = new AdvancedScriptParams()
            {
                Activator = activator,
                Target = target,
                LastAttacker = lastAttacker,
                MapArea = mapArea

            };
            return aspm;
        }

    }
}
