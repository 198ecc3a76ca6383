
/// <summary>
/// Holds values shared across the program: server sectors measure 16 by 128 by 16 and client
/// sectors 16 by 16 by 16, alongside height limits, slot counts, stack size and player dimensions.
/// </summary>
public static class SharedAppConstants
{
	public const int ServerSectorSizeX = 16;
	public const int ServerSectorSizeY = 128;
	public const int ServerSectorSizeZ = 16;

	public const int ClientSectorSizeX = 16;
	public const int ClientSectorSizeY = 16;
	public const int ClientSectorSizeZ = 16;

	public const int SeaLevel = 32;
	public const int MaxHeight = 128;
	
	public const float AliveBeepIntervals = 2f;

	public static int BeltSlots = 9;
	public static int InventorySlots = 36;
	public static int CraftSlots = 9;

	public static int MaxStack = 64;
	public static float PlayerHeight = 2.0f;
	public static float PlayerRadius = 0.40f;
}
