using System.Runtime.Serialization.Json;

/// <summary>
/// Holds the random dungeon generator's tuning values as public fields with defaults, so an
/// instance left unchanged uses them.
/// </summary>
public class RandomGeneratorSettings
{
    public bool HasFinalBigBoss = true;
    public bool HasExitRoom = true;
    public float StuckDoorsToFloorTilesRatioPer100Floors = 1;
    // Constraints for rooms and corridors
    public int ExitsPerRoomCorridorMin = 1;
    public int ExitsPerRoomCorridorMax = 1;         // Has to be above 0 at least
    public int MinRoomSize = 1;
    public int MaxroomSize = 5;
    // Amount of space surrounding by floors for attached rooms
    public int MinAttachedRoomSize = 1;
    public int MaxAttachedRoomSize = 9;
    // Ratio to spawn special rooms, attached to a main room
    public int AttachedRoomRatio = 20;              // 1 in every X rooms can spawn an attached room
    public int TrapsRatio = 7;                      // how many traps are spawned
    public int DungeonLength = 10;  
}
