namespace DarkQuestSilverlight
{
	public static class AppConstants
	{
		public static int GridWidth = 70;
		public static int GridHeight = 70;

		// The update interval of movement.
		public static float MovementUpdateFrequency = 0.33f;

		public const int MaxInventoryItems = 6;
		public const int MaxSkillsPerHero = 5;

		// 3 dice sides could be added.
		public const int AttackDiceSides = 5;
		public const int DefenceDiceSides = 5;
		public const int MagicResistanceDiceSides = 10;
		public const int CriticalStrikeDiceSides = 10;
		/// <summary>
		/// Sides per die, e.g. a save against death rolls a 16-sided die.
		/// </summary>
		public const int SaveVsDeathDiceSides = 16;
		public const int SaveVsTrapDiceSides = 7;

		public const int MaxBeltItems = 6;
		public const int MaxEquipedItems = 5;
        public const bool TouchScreenSettingsEnabled = true;
        public const int MaxStackPerPower = 9;

        /// <summary>
        /// These are const, so their values are baked into any assembly that references them, and
        /// changing them needs a rebuild of those assemblies.
        /// </summary>
        public const bool IsExpansionPack = false;
        public const bool IsFreeVersion = false;

        // Needs to be for the fogofwar updates, the user has some control over it.
        public static bool UseLowResResources = false;
        public static bool UseVeryLowResResources = false;
        
        // The resolution is horrible on some screen options, as the scale is off.
        // Since the actual graphics designed were never changed in overall look the scale of the device can be corrected.
        public static float InterfaceScaleFactor = 0f;
        public static float InverseInterfaceScaleFactor = 0f;
	}
}
