
/// <summary>
/// SectorIndex3D flattens a server-sector coordinate with y varying fastest, then x, then z.
/// GainExperience adds the gain, then raises the level while experience reaches
/// CalculateNextLevelExperience (2(L−1)·7L, so 28 for level 2) and returns the levels gained.
/// </summary>
public static class SharedFunctions
{
	public static int SectorIndex3D(int x, int y, int z)
	{
		return (z * SharedAppConstants.ServerSectorSizeX + x) * SharedAppConstants.ServerSectorSizeY + y;
	}

	public static int GainExperience(ref int level, ref float experience, int xpgain)
	{
		experience += xpgain;
		int levelAmount = 0;

		while (experience >= CalculateNextLevelExperience(level + 1))
		{
			levelAmount++;
			level += 1;
		}

		return levelAmount;
	}

	public static int CalculateNextLevelExperience(int level)
	{
		int xpNeeded = (level - 1 + (level - 1)) * (7 * level);
		return xpNeeded;
	}
}
