/*
 * Declares AppMessenger, a static hook class, and AppData, the static holder of app-wide state
 * that the gamepad UI classes read: the current GameSession, whose State and HeroTurnRef drive
 * gameplay input, and the GameSettings used to check options such as auto camera. Every field is
 * static, so all readers share one copy, apart from CurrentThreadId.
 */
using System.Collections.Generic;


namespace DarkQuestSilverlight
{
    public static class AppMessenger
    {
        public static void OnTileDiscovered(MapObject heroDiscovered, GridCell position)
        {
        }
    }
    public static class AppData
    {
        public static HardwareSettings SettingsId = HardwareSettings.PC;
        /// <summary>
        /// ThreadStatic gives each thread its own CurrentThreadId; since it has no initializer, it
        /// starts at the type's default value on every thread.
        /// </summary>
        [System.ThreadStatic]
        public static ThreadId CurrentThreadId;
        public static TemplateMonster Templates;
        public static bool IsViewingMap;
        public static List<MapObject> MonstersAIQueue = new List<MapObject>();
        public static MemoryPool<int> IntPool = new MemoryPool<int>(100);
        public static MemoryPool<Spell> SpellPool = new MemoryPool<Spell>(200);
        public static MemoryPool<Variables> VariablesPool = new MemoryPool<Variables>(1000);
        public static MemoryPool<List<Treasure>> TreasureListPool = new MemoryPool<List<Treasure>>(1000);
        public static AppState State = AppState.None;
        public static NetworkScript NetworkScript = new NetworkScriptXbox();
        public static GameSession Session;
        public static CutsceneId Cutscene = CutsceneId.None;
        public static DiceRoller DiceRoller = new DiceRoller();
		public static string SelectedAdventureToPlay;
        public static XmlData AdventureXml;
        public static CheckpointData Checkpoint;
        public static CheckpointExpansionPackData CheckpointExpansionPack;
        public static string CheckpointNewSave;
        public static GameSettings Settings = new GameSettings();
    }
}
