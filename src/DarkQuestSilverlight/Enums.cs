/*
 * Declares the game's shared vocabulary as enums, a few small value structs, and one piece of
 * global mutable state, PresentationData.State. Most enums take implicit values that start at 0
 * and follow declaration order. As a result, the first member is what a zero-initialized field or
 * default(...) yields, and a trailing Count member equals the number of members declared before
 * it. Because the values are positional, inserting or reordering members renumbers every later
 * member. The lower part declares alignment, visibility, brush, text, command, input-delegate and
 * animation types inside the System.Windows, System.Windows.Controls and
 * System.Windows.Media.Animation namespaces, so code that imports those namespaces can name them
 * directly.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

using DarkQuestSilverlight;
using DarkQuestSilverlight.Controls;

namespace DarkQuestSilverlight
{
    #region ===== Enums (Alphabetical order) =====

    /// <summary>
    /// Backed by byte, so every value occupies one byte and must stay within 0–255. The members
    /// here use 0 through 16.
    /// </summary>
    public enum FunctionResultId : byte
    {
        /// <summary>
        /// Unknown is 0, so a zero-initialized or default FunctionResultId reads as Unknown, not as
        /// Succesfull (1). A result that was never assigned is therefore never mistaken for
        /// success.
        /// </summary>
        Unknown,
        
        // Do not modify order yet

        Succesfull,
        AccountDoesNotExist,

        AccountSuspended,

        AlreadyExists,
        SavingNotRequired,
        SectorsAlreadyCreated,
        Exception,
        AlreadyLoggedIn,
        InventoryIsFull,
        PathfinderSearchLimitReached,
        PathBetweenPointsIsNotWalkable,
        IsRestricted,
        NotEnoughGold,
        NotEnoughSpaceInBelt,
        YouCantEquipInThisSlot,

        /// <summary>
        /// Count is 16, exactly the number of members above it, because the implicit values run 0,
        /// 1, 2 … 15 without gaps. Adding a member before Count raises it by one.
        /// </summary>
        Count,
    }

    /// <summary>
    /// Values are implicit and positional: None is 0, FindAStarPathBetweenTiles is 1 and Count is
    /// 60. Inserting a member above an entry shifts that entry and every one below it. Any command
    /// that is stored or compared by its number would then decode as a different command.
    /// </summary>
    public enum GameCommandId
    {
        None,

        //========= 
        //========= Do not modify order yet
        //========= 
        FindAStarPathBetweenTiles, // ClientThread1: Two nodes return a A* path
        ComputeHeroVisibility, // ClientThread3: Create Color mask for layer fog based on character position in current map
        ConnectOnline,
        LoadTemplates, // ClientThread2: Load Templates from attacked resource manager
        LoadGame,
        LoadXmlGame, // Actions: Load game coodinates and sessions

        EnterDungeons,

        LoadEditor,
        LoadMainMenu,
        ReturnLastCheckpoint,
        TeleporterActivated,

        IncreaseSkill,
        DiceRoll,
        GainPartyExperience,

        LoadAndPlayEditorMap,

        GainPartyGold,
        LoadMatchmaker,

        LoadSplash,// Splash State XBOX

        ComputeMonsterAI,
        CreateRandomMap,


        TransferHeroFromMapToAnother, // Used for add or remove previous

        CreateMapObjectFromTemplate, // Used only when templates are loaded done

        PerformActionOnTile,
        LeaveTavernAndStartAdventure,

        ContinueDialogue,

        RollSkull,

        MoveMonsterInMap,
        MoveCharacterInMap,

        PrepareToPlay,

        CompleteCharacterTurn,
        EndofTurn,

        CreateMonsterMovementFromAStarResult, // Used for convert a* string to movements list

        InteractWithNpc,
        OnSpellEvent,

        LoadCutscene,
        PlayerTurnCompleted,

        AttackCharacter,

        LearnSkill,

        SellItem,
        PurchaseItem,
        StopInteracting,

        DiscoverTreasure,
        ChangeMap,
        ChangeCharacter,

        ClearTile,

        ManipulateInventoryItem,
        CraftItem,

        TrapActivated,

        KillUnit,

        DestroyMapObject,
        ActivateSkill,
        TavernRest,

        DeactivateSkill,

        CastSpell,

        UseBeltItem,

        DiscardEquipment,// ClientThread2: Discard an item

        SkipDialogue,
        UseItem,


        PlayerLeftGame,
        /// <summary>
        /// Count is 60 and equals the number of members before it, None included, so it is one more
        /// than the number of real commands.
        /// </summary>
        Count,
    }

    /// <summary>
    /// The only member, Azkalor, is 0, so an unset GameEventId field already reads as Azkalor.
    /// </summary>
    public enum GameEventId
    {
        Azkalor,
    }

    /// <summary>
    /// This enum is used for activate one interface or multiple
    /// If a new player join map interface while buying changes to none this player will buy the same good!
    /// </summary>
    public enum GameInterfaceId
    {
        /// <summary>
        /// None is 0, the value any unset GameInterfaceId field holds.
        /// </summary>
        None,
        NpcInteraction,
        CharacterSheet,
    }

    public enum GameSessionModeId
    {
        Singleplayer,
        Multiplayer
    }
	
	/// <summary>
	/// Byte-backed with no Count member. The 14 options take values 0 through 13, so a loop over
	/// them has to use the last member or an explicit count of 14.
	/// </summary>
	public enum GameSettingsOptionId : byte
    {
        MusicEnabled,
        SoundFxEnabled,
        AutofollowEnabled,
        VisitedTwitter,
        VisitedFacebook,
        VisitedSyrivio,
        AutoCamera,
        ShowPathBeforeMoving,
        ShowPathRadius,
        MusicAndSound,
        MouseControl,
        EasyCombatAssist,
        AdvancedCombatAspects,
        MouseHoverInformation,
    }
    
	/// <summary>
	/// The explicit int base is the same as the default underlying type. Dodge is 0, CriticalStrike
	/// is 1 and Count is 2.
	/// </summary>
	public enum GeneralModifierId : int
    {
        Dodge,
        CriticalStrike,
        Count,
    }


    public enum HardwareSettings
    {
        PC,
        IPad,
        IPhone,
        Xbox,
    }

    /// <summary>
    /// Numbering starts at 1, so default(HeuristicFormula) is 0 and matches no named member. A
    /// field left unset holds no valid formula, and a switch over these members falls through to
    /// its default branch for it.
    /// </summary>
    public enum HeuristicFormula
    {
        Manhattan = 1,
        MaxDXDY = 2,
        DiagonalShortCut = 3,
        Euclidean = 4,
        EuclideanNoSQR = 5,
        Custom1 = 6
    }

    /// <summary>
    /// None (0) is the value of an unset state.
    /// </summary>
    public enum InGameStateId
    {
        None,

        PlayersPlaying,
        BeginMonstersTurn,
        CalculateNextMonsterAI,
        MoveAIHero,
        MoveMonster,

        ScrollToPointofIntrest,
        MoveHero,

        MoveHeroAsGroup,
        MoveHeroAsGroupAnimation,

        MoveHeroBacktrackBegin,
        MoveHeroBacktrack,

        MoveObjectAnimationBacktrack,
        MoveObjectAnimation,

        GameEvent,

        FadingIn, // When a new map starts fadein

        Dialogue,

        AzkallorInterventionFadeIn,
        AzkallorIntervention,
        AzkallorInterventionRollSkull,
        AzkallorInterventionRollSkullProccessingResults,

        TimeIsUp,
        RestartArea,

        ShowNewArea,
        ShowNewAreaCompleted,

        BattleAttack,

        BeginSpellSession,
        EndSpellSession,

        Roll,

        BeginMinions,
        EndMinions,

        Projectiles,

        UseWeapon,

        BattleDefend,

        BattleResult,
        BattleShowHurt,

        ChangeCharacterTurn,

        RotateHourglassAndBeginNewTurn,

        BeginDeathGameOver,
        DeathGameOver,

        LoadCheckpoint,

        CompletedSuccesfully,

        RollSkullEvent,
        RollSkullEventCompleted,

        VictoryScreen,

        BeginCompanions,

        FinalBossDefeated,
        
        /// <summary>
        /// Nothing is 47 and is distinct from None (0), so a check against one of them does not
        /// match the other.
        /// </summary>
        Nothing,
    }

    #region ItemData
    /// <summary>
    /// None is 0; Head through Finger take 1 to 8.
    /// </summary>
    public enum ItemSlot
    {
        None,
        Head,
        Neck,
        Torso,
        Legs,
        Feet,
        OneHand,
        TwoHand,
        Finger,

        Unknown,
        
        /// <summary>
        /// Count is 10 and includes None (0) and Unknown (9), so it is two more than the number of
        /// wearable slots.
        /// </summary>
        Count
    }

    public enum ItemTargetSourceId
    {
        AutoTarget,
        UserSelection,
        LastAttacker,
    }

    public enum ItemType
    {
        Equipment,
        Determination,
        Willpower,
    }
    #endregion

    #region Main menu related
    public enum MainMenuButtonId
    {
        Campgain,
        LocalMultiplayer,
        Online,
        Leaderboards,
        Options,
        Credits,
        LoginService,
        CancelLoginService,

        ExitGame,
    }

    #endregion

    public enum MapGenerationAlgorithmId
    {
        Manual,
        InterconnectedRooms, // Does not work
    }

    /// <summary>
    /// Values run from None at 0 to Count at 20; for example, Units is 11 and Fog is 14.
    /// DrawLayerId takes its numbers from these members, so reordering this list also renumbers
    /// DrawLayerId.
    /// </summary>
    public enum MapLayerId
    {
        None,

        FloorAtlas,

        Floor,      

        MovementOverlayCanvas,
        SpellOverlayCanvas,
        MovementOverlayDots,

        GroundDebris, // Static map

        Wall,
        SpecialBeforeUnits,

        Loot, // Dynamic map
        LootGold, // Dynamic map

        Units, // Used for draw cheracters from current map

        SpecialAfterUnits,
        Special,

        Fog, // Static map
        Shields,
        Weapons,
        Effects,
        Healthbars,
        Edit, // Not available for display

        Count,
    }

    // MapControl's names for the layers Game1 draws by MapLayerId.
    public enum DrawLayerId
    {
        /// <summary>
        /// Each member takes the number of the MapLayerId it names, so a cast between the two enums
        /// keeps the layer. For example, (MapLayerId)DrawLayerId.Characters is Units (11). None,
        /// MovementOverlayDots, Shields, Weapons and Count have no counterpart here, so casting
        /// MovementOverlayDots (5) gives an unnamed DrawLayerId value.
        /// </summary>
        FloorShared = MapLayerId.FloorAtlas,
        Floors = MapLayerId.Floor,
        OverlayShared = MapLayerId.MovementOverlayCanvas,
        OverlayShared2 = MapLayerId.SpellOverlayCanvas,
        Debris = MapLayerId.GroundDebris,
        Walls = MapLayerId.Wall,
        SpecialBeforeObject = MapLayerId.SpecialBeforeUnits,
        Loots = MapLayerId.Loot,
        LootGold = MapLayerId.LootGold,
        Characters = MapLayerId.Units,
        SpecialAfterObject = MapLayerId.SpecialAfterUnits,
        Specials = MapLayerId.Special,
        Fog = MapLayerId.Fog,
        Effects = MapLayerId.Effects,
        HealthBars = MapLayerId.Healthbars,
        Edit = MapLayerId.Edit,
    }

    public enum UnitInterfaceChildren
    {
        Damage,
        Evade,
    }

    /// <summary>
    /// Floor is 0, so a zero-initialized MapObjectType reads as Floor.
    /// </summary>
    public enum MapObjectType
    {
        Floor,//NONE! its just the ground
        FallingFloor,
        Door,
        Wall,
        Stairs,
        StairsVillage,
        Decoration,
        Trap,
        Chest,//Tavern npcs, Merchants, Blacksmiths, Trainers.
        Character,//Heroes and monsters.
        HiddenTreasure,
        Teleporter,
        BreakableTreasure,
        Sign,
        Pickup,
        Special,

        ActivatePickup, // Only need activation to be picked-up

        PointofIntrestWalk,
        PointofIntrestInteract,

        ChangeArea,
        Searchable,
        Trigger,
        ItemTrigger,

        Spell,
    }

    public enum MessageBoxId
    {
        None,
        ConfirmExitWindows,

        /// <summary>
        /// Count is 2 and counts None along with ConfirmExitWindows.
        /// </summary>
        Count,
    }

    /// <summary>
    /// Multiplayer version must require to start the same NPC INTERACTIONS
    /// </summary>
    public enum NPCInteractionId
    {
        /// <summary>
        /// This name differs from NpcInteractionId only by letter case, which C# treats as two
        /// separate types. A cast between the two maps members by number, not by name.
        /// </summary>
        None,
        LearnSkills,
        StorageRoom,
        CraftItem,
        RepairItem,
        BuyGoods,
        SellGoods,
        RegistarChangeCharacter,

        /// <summary>
        /// Count is 8, None included.
        /// </summary>
        Count,
    }

    public enum NetworkStatusId
    {
        NotConnected,
        Connecting,
        ConnectionFailed,
        Reconnecting,
        Connected,
    }

    /// <summary>
    /// If any function is called make sure NpcInteractionId lines up with this order
    /// </summary>
    public enum NpcInteractionId
    {
        None,

        Buying,
        Selling,
        Repairing,
        Talking,
        Menu,
    }

    public enum OthersRestrictionsId
    {
        HostileActions,
        HostileSpells,
        /// <summary>
        /// Count is 2, the number of restriction kinds above it.
        /// </summary>
        Count
    }

    /// <summary>
    /// A struct holding only an array reference: copying a PacketData copies the reference, so both
    /// copies see the same bytes. A default instance has Bytes set to null.
    /// </summary>
    public struct PacketData
    {
        public byte[] Bytes;
    }

    public enum PartyExperienceAdvacementId
    {
        Party,
        Indivintual,
    }

    public enum PartyGoldAdvacementId
    {
        Party,
        Indivintual,
    }

    /// <summary>
    /// A value type, so reading an element out of an array gives a copy, and changing a field of
    /// that copy leaves the array element unchanged. The ushort fields hold 0–65535 and the byte
    /// field holds 0–255.
    /// </summary>
    public struct PathFinderNodeFast
    {
        public int F;
        public int G;
        public ushort PX;
        public ushort PY;
        public byte Status;
    }

    /// <summary>
    /// Each value is a distinct power of two from 1 to 32, so the values can be combined with
    /// bitwise OR into a single number no larger than 63, which still fits in a byte. Without a
    /// [Flags] attribute, ToString prints such a combination as a plain number.
    /// </summary>
    public enum PathFinderNodeType
    {
        Start = 1,
        End = 2,
        Open = 4,
        Close = 8,
        Current = 16,
        Path = 32
    }

    public enum PenaltyModifierId
    {
        Damage,
    }

    public enum PositionModifierId
    {
        None,
        Pushback,
        InstantMove,

        /// <summary>
        /// Count is 3 and includes None.
        /// </summary>
        Count,
    }

    /// <summary>
    /// The one static field here is shared by all code in the program. Because static fields start
    /// zeroed, State begins as PresentationStateId.None until something assigns it.
    /// </summary>
    public static class PresentationData
    {
        public static PresentationStateId State;
    }

    /// <summary>
    /// Used for keep track what is going on in presentation layer so we can prevent errors
    /// </summary>
    public enum PresentationStateId
    {
        None,

        BeginFadeToLoadMissionBrief,
        LoadMissionBrief,

        FadeoutBlack,

        FadeoutLoadExpansionPackVillage,

        FadeoutLoadIntro,

        FadeoutLoadGameFromAfterVillage,

        FadeoutLoadGame,
        FadeoutLoadXmlGame,

        FadeoutLoadXmlGameMultiplayer,
        FadeOutLoadGameReplay,

        FadeoutLoadMenu,
        FadeOutExit,

        LoadGameFromMenu
    }

    /// <summary>
    /// Void is set to 0 explicitly, so it is the default value, and Wall through StartLocation
    /// continue at 1 through 7.
    /// </summary>
    public enum RandomTileId
    {
        Void = 0,
        Wall,
        Floor,
        Door,
        StairsEntrance,
        StairsExit,
        Monster,
        StartLocation,
    }

    public enum RoomSideId
    {
        Top,
        Right,
        Left,
        Bottom,
    }

    /// <summary>
    /// A default instance has both Name and Value null, not empty strings.
    /// </summary>
    public struct ScriptDynamicVariable
    {
        public string Name;
        public string Value;
    }

    public enum SelfRestrictionId
    {
        Movement,
        Attacking,
        Defending,
        Resistance,
        CastSpells,
        /// <summary>
        /// All is 5, an ordinary value rather than a combination of the members above it, so a test
        /// against one restriction does not match All.
        /// </summary>
        All,
        /// <summary>
        /// Count is 6 and counts All as well.
        /// </summary>
        Count,
    }

    public enum SkillType
    {
        SupportSpell,
        Ability,
    }

    public enum SoundId
    {
        None,

        InterfaceClick,
        InterfaceClickNormal,

        CharacterMovement,

        EndofTurn,

        SkullClick,

        StoneTrigger,

        DoorOpen,

        AzkallorIntervention,
        AzkallorInterventionAmbient,
        AzkallorInterventionSpecial,

        Search,


        MonsterMaleDeath,
        MonsterHurt,

        MonsterAttack,
        BarbarianAttack,

        HitShield,
        Miss,

        PickupGold,
        PickupItem,
        CheatDeath,

        ChestOpen,

        Tick,

        BarrelBreak,

        LevelComplete,

        MagicResisted,

        TrapDetected,
        TrapDisarmSuccess,
        TrapDisarmFail,
        TrapDamage,

        Victory,
        Defeat,
        
        /// <summary>
        /// Count is 32 and includes None, so it is one more than the number of playable sounds.
        /// </summary>
        Count,
    }

    public enum SoundState
    {
        Unknown,
        FadeoutStop,
        FadinginStart,
        Playing
    }
	
	public enum SpecialPowerTypeId
    {
        Spell,
        Equipment,
    }

    public enum SpellActionId
    {
        Attack,
        CastSpell,
        Kill,
        Move,
    }

    public enum SpellCastMethod
    {
        Instant, // No need target
        AcquireTarget,
        NoUse,
    }

    public enum SpellMultiplierId
    {
        None,
        HeroLevel,
        SkillLevel,
        Mind,
    }

    public enum SpellPhase
    {
        None,

        DoingMagic, // Calculate damage, show cast projectile

        Completed, //Or miss target
        
    }

    public enum SpellTargetSourceId
    {
        UserSelection,
        LastAttacker,
    }

    public enum SpellTargetType
    {
        Self,
        Friendly,
        Enemy,
        Tile,
    }

    public enum SubGameEventId
    {
        None,
        AzkallorEnterDungeon,
    }

    public enum TargetAlignmentId
    {
        Any,
        Enemies,
        Allies,
        Neutral,
    }

    public enum TargetGroupId
    {
        Self, // Self
        Character, // Character
        Corpse, // Corpse

        Door,
        Wall,
        Pickup,
        EmptyFloor,
        Trap,
    }

    public enum TargetId
    {
        None,

        Self,
        LastAttacker,
        Caster,
        FirstItem,
        FirstTarget,
        RandomNearbyTarget,
        ClosestEnemy,
        Tile,
        Trap,
        Enemy,
        Friendly,
        MultipleNeighborEnemies,
        AllTargets,
    }

    public enum TemporaryStatEffectUsageId
    {
        None,
        OnSpellCast,
        OnAttributeUsage,
        OnEndofTurn,
    }

    public enum ThreadId
    {
        MainThread,
        Thread1,
        Thread2,
        Thread3,
        
        /// <summary>
        /// Count is 4 and includes MainThread along with the three numbered threads.
        /// </summary>
        Count
    }

    public enum TileInteractionId
    {
        None,
        OpenChest,
        OpenDoor,
        InteractWithNpc,
        ChangeCharacter, // Will only be triggered when other player commands
        CastSpell,
        Attack,
        Pickup,
        ActivatePickup,
        ActivateTeleporter,
        BreakTreasure,
        EnterStairs,
        ReturnVillage,
        DisarmTrap,
        Interact,

        InteractWithInventory, // Only used in inventory

        Search,
        Jumb,       //south-north
        DoNothing,
    };

    public enum TrapTypeId
    {
        None,
        Spear,
        Pits,  //UNUSED
        Deephole,
        Labyrinth, //UNUSED
        WonderingMonster,
        Arrow, //UNUSED
        AreaExplosion,
        FallingRocks,

        /// <summary>
        /// Count is 9 and counts None and the entries commented as unused.
        /// </summary>
        Count
    }

    /// <summary>
    /// Byte-backed; the values run 0 to 11, Count included.
    /// </summary>
    public enum TutorialEncyclopediaId : byte
    {
        None,
        Controls, // Everything must be colored red with color #882222
        Attack,
        Defending,
        ResistingMagic,// Skull icon required
        Health,
        EndofTurn, // Skull icon required
        SkullofFate, // Hourglass icon will be required for highlight
        AdviceTime,
        AdviceStrategy,
        AdviceSkipTurn,// Hourglass icon required

        Count,
    }

    public enum ValueModifierId
    {
        Additive,
        Percentage,
    }

    #endregion
}

namespace DarkQuestSilverlight.Controls
{
    public enum CenterAnimationId
    {
        None,
        Default,
        DefaultSlower,
        Slow,
        MediumFast,
        Fast,
        VeryFast,
        UltraFast,
    }

    public enum EditorActionId
    {
        Select,
        Clear,
        Create,
        LinkOneWay,
        LinkTwoWay,
        AutogenArea,
        Move,
        Wall,
        Floor,
        Falling,
        Room,
        Door,

        /// <summary>
        /// Count is 12, one per editor action above it.
        /// </summary>
        Count,
    }

    public enum LiveXmlRunColorFamily
    {
        Red,
        StartEnd,
        VariableName,
        VariableValue,
        Seperator,
        Object,
    }

    public enum MainMenuStatusId
    {
        None,
        DefaultButtons,
        ContinueStartNewGame,
        SelectMultiplayerMode,
        SelectMapType,
        ConnectingToServer,
        LookingForGame,
        ConnectionAccepted,
        LogingInToServer,
        LoginAccepted,
        LoginFailed,
        ConnectionFailed,
        FAndCloseNetwork,
        GameFoundGetReady,
        DisconnectAndCloseNetwork,
        ConfirmDeleteSave,
    }
    
    /// <summary>
    /// A struct, so assigning it copies all three fields. A default instance has Index 0.
    /// </summary>
    public struct NiceEquipmentData
    {
        public Border Border;
        public EquipedSlot Slot;
        public int Index;
    }

    public enum VillageNpcConversationId
    {
        None,
        Oldman,
        OldmanNextMission,
        Tavern,
        Blacksmith,
        Magician,
        Alchemist,
    }

    public enum VillageTutorialPointer
    {
        None,
        Oldman,
        Magician,
        ActionButton,
        AdviceButton,
        SpellDisarmTraps,
        HeroDwarf,
        BuyItem,
    }
}

namespace System.Windows
{
    public enum HorizontalAlignment
    {
        Left,
        Center,
        Right,
        Stretch,
    }

    public enum VerticalAlignment
    {
        Top,
        Center,
        Bottom,
        Stretch,
    }

    public enum Visibility
    {
        /// <summary>
        /// Visible is 0, so the default Visibility is Visible.
        /// </summary>
        Visible,
        Collapsed
    }
}

namespace System.Windows.Controls
{
    public enum AlignmentX
    {
        Left = 0,
        Center = 1,
        Right = 2
    }
    public enum AlignmentY
    {
        Top = 0,
        Center = 1,
        Bottom = 2
    }

    [Flags]
    public enum BitmapCreateOptions
    {
        /// <summary>
        /// DelayCreation is 2 and IgnoreImageCache is 8, so both together give 10. Bits 1 and 4
        /// have no named member.
        /// </summary>
        None = 0,
        DelayCreation = 2,
        IgnoreImageCache = 8
    }

    public enum BrushMappingMode
    {
        Absolute,
        RelativeToBoundingBox
    }

    public enum ClickMode
    {
        Release,
        Press,
        Hover
    }

    public enum ColorInterpolationMode
    {
        ScRgbLinearInterpolation,
        SRgbLinearInterpolation
    }

    public enum EngineFontType
    {
        Normal,
        TextEffect,
        OrangeFont
    }

    public enum FlowDirection
    {
        LeftToRight,
        RightToLeft
    }

    public enum GradientSpreadMethod
    {
        Pad,
        Reflect,
        Repeat
    }

    public interface ICommand
    {
        event EventHandler CanExecuteChanged;
        bool CanExecute(object parameter);
        void Execute(object parameter);
    }

    public delegate void KeyEventHandler(object sender, KeyEventArgs e);

    public enum LogicalDirection
    {
        Backward, 
        Forward
    }

    public delegate void MouseButtonEventHandler(object sender, MouseButtonEventArgs e);

    public delegate void MouseEventHandler(object sender, MouseEventArgs e);

    public delegate void MouseWheelEventHandler(object sender, MouseWheelEventArgs e);

    public delegate void OnBeginTextInput(object sender);

    public delegate void OnEndTextInput(object sender);

    public enum Orientation
    {
        Vertical,
        Horizontal
    }

    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

    public enum ScrollBarVisibility
    {
        Disabled,
        Auto,
        Hidden,
        Visible
    }

    public enum Stretch
    {
        None,
        Fill,
        Uniform,
        UniformToFill
    }

    public enum TextAlignment
    {
        /// <summary>
        /// Center is 0 here, so default(TextAlignment) is Center rather than Left.
        /// </summary>
        Center,
        Left,
        Right,
        Justify
    }

    public enum TextWrapping
    {
        /// <summary>
        /// Numbering starts at 1 (NoWrap) and Wrap follows at 2, so a zero-initialized TextWrapping
        /// matches neither member.
        /// </summary>
        NoWrap = 1,
        Wrap
    }
}

namespace System.Windows.Media.Animation
{
    public enum FillBehavior
    {
        /// <summary>
        /// HoldEnd is 0 and is therefore the default FillBehavior.
        /// </summary>
        HoldEnd,
        Stop
    }
}

namespace XNAClient
{
	public enum SplashStateId
    {
        /// <summary>
        /// DrawOnce is 0 and is therefore the value of an unset SplashStateId.
        /// </summary>
        DrawOnce,

        Loading,


        WaitPressStartGamepad,// Fonts are loaded, integrate a press start button state

        FirstUpdateAfterLoading, // Reset content that cannot be lost
        
        FadingOut,

        FadingInMenu,

        Game,

        FadeOutLoadingEnterPressStart,
    }
}
