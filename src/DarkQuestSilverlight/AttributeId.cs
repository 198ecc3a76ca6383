/*
 * Lists the character attribute ids, with Count after the last of nine, and the four directions a
 * default weapon can face.
 */
using System.Windows.Controls;
using System.Windows;

namespace DarkQuestSilverlight
{   
    public enum AttributeId
    {
        Attack = 0,
        MinimumAttack,
        Defense, 
        MinimumDefense,
        Life,
        Movement,
        SaveVsDeath,
        SaveVsTraps,
        Mind,
        Count,
    }

    public enum DefaultWeaponDirection
    {
        Right,
        Left,
        Top,
        Bottom,
    }
}
