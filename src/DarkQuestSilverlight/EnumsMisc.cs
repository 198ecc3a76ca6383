using System;
using System.Security;
using System.Xml.Serialization;

using System.Runtime.Serialization.Json;


namespace DarkQuestSilverlight
{   
    /// <summary>
    /// There is no None member. Monster is 0, so an unset or default CharacterTypeId reads as
    /// Monster.
    /// </summary>
    public enum CharacterTypeId
    {
        Monster,
        Hero,
        FriendlyHero,
        Neutral,
    }

    /// <summary>
    /// Default dice Ids to use
    /// </summary>
    public enum DiceRollId
    {
        None = 0,
        Jumb,
        Count,
    }

    public enum AudioStreamId
    {
        PrimaryMusic,
        SecondaryAmbient,
        SoundEffects,
        Count,
    }

    public enum AmbientMusicId
    {
        None = 0,

        Theme,
        Town,
        DungeonAmbient1,
        DungeonAmbient2,
        DungeonAmbient3,
        RandomDungeonAmbient,

        Count,
    }

    public enum AudioBankList
    {
        None = 0,
        Streaming,
        Soundeffects,

        Count,
    }

    public enum EquipedSlot
    {
        /// <summary>
        /// Head to Belt take 1 to 11 and are the character slots. Storage to Willpower take 12 to
        /// 16 and only mark UI targets. Count is 17.
        /// </summary>
        None = 0,

        // Only applicable for use of equipment on character
        Head,
        Neck,
        Torso,
        Legs,
        Feet,
        LeftHand,
        LeftFinger,
        RightHand,
        RightFinger,
        Inventory,
        Belt,

        // Used for UI element
        Storage,
        Blacksmith,
        Equipment,
        Determination,
        Willpower,
        Count,
    }

    /// <summary>
    /// Physical is 0 and so is the default value of a DamageType field.
    /// </summary>
    public enum DamageType
    {
        Physical,
        Magical,
        Chaotic,
        Lethal,
    }

    public enum AttackType
    {
        Melee,
        Ranged,
    }

    public enum AppState
    {
        None = 0,
        Splash,
        MainMenu,
        Game,
        Editor,
        Cutscene,
        Count,
    }

    public enum CutsceneId
    {
        None = 0,
        GameIntro,
        HeroIntro,
        ChooseWhoToBe,
        AzkallorDead,
        ScoreScreen,
        DeathScreen,
        TavernRest,
        StartTutorial,
        AfterTutorial,
        GameCompleted,
        MissionBriefing,
        AfterLongDayInDungeons,
        Village,
        FreeVersionCompleted,
    }

    public enum CutscenePhaseId
    {
        None = 0,
        Appearing,
        Playing,
        Fadingout,
    }

    public enum CutsceneCompletedNextStepId
    {
        None,
        GoToSplashScreen,
        GoToGame,
        PlayAnotherCutscene,
    }
}

/// <summary>
/// Values are explicit, so reordering members never renumbers them. Each result fits in one byte,
/// and Count is 10 including Unknown.
/// </summary>
public enum NetFunctionResultId : byte
{
    Unknown = 0,
    Succesfull = 1,
    AccountDoesNotExist = 2,
    AccountSuspended = 3,
    AlreadyExists = 4,
    SavingNotRequired = 5,
    SectorsAlreadyCreated = 6,
    Exception = 7, 
    AlreadyLoggedIn = 8,
    InventoryIsFull = 9,
    Count = 10,
}

public enum ItemStorageId : byte
{
    Inventory = 0,
    Belt = 1,
    CraftBox = 2,
}

public enum ChatMessageId
{
    Area = 0,
    SpecificPerson = 1,
    Guild = 2,
}

public enum GameItemId
{
    None = 0,
    Pickaxe,
    Axe,
    Torch,
    Block,
    Count,
}

/// <summary>
/// Byte-backed, so at most 256 materials fit. Count is 22 including None.
/// </summary>
public enum BlockMaterialId : byte
{
    None = 0,
    Stone,
    Dirt,
    Sand,
    Sandstone,
    Gravel,
    Clay,
    Obsidian,
    Snow,
    Cobblestone,
    MossStone,
    Ice,
    Bedrock,
    Wood,
    Leaves,
    Grass,
    Cactus,
    Pumpkin,
    TreeLeafs,
    TreeTrunk,
    Water,
    Lava,
    Count,
}

public enum BlockGeometryId : byte
{
    None = 0,
    Grass,
    Cube,
    WaterSurface,
    WaterCube,
    WaterFall,
    TriangledShapedCube,
    TriangleShapedCubeHalf,
    TriangleShapedCubeFromHalfToZero,
    HalfBottomFullTop,
    Count,
}

/// <summary>
/// The names match the last four BlockGeometryId members but the values differ. TriangledShapedCube
/// is 1 here and 6 there, so a plain cast between the two enums does not map matching names.
/// </summary>
public enum RecipeId
{
    None = 0,
    TriangledShapedCube,
    TriangleShapedCubeHalf,
    TriangleShapedCubeFromHalfToZero,
    HalfBottomFullTop,
    Count,
}

public enum PacketId
{
    None = 0,
    Echo,
    HelloWorld,
    LoginDetails,
    LoginReply,
    Error,
    Chat,
    FindGame,                                                                // a client wants to play/join/create a game
    StartGame,
    OnPlayerIssuedCommand,
    ConnectedAccepted,
    PlayerLeftGame,
    PlayerEndTurn,
    RollSkull,
    CastSpell,
    StartGameIOS,
    Count,
    /// <summary>
    /// Count is 16, but ChangeCharacter and AliveBeep follow it as 17 and 18, so adding a packet
    /// above Count also renumbers these two.
    /// </summary>
    ChangeCharacter,
    AliveBeep,       
}

namespace DarkQuestSilverlight
{
    /// <summary>
    /// Lists of default checkpoint bools
    /// If you increase the lists, the ID values before new Ids will carry over or get destroyed when the new parameter exceeds the previous ids
    /// But for existing ids, the new value will be read, so if somethnig gets added this wont be a problem
    /// </summary>
    public enum CheckpointDataStringId : ushort
    {        
        TutorialHasSelectedWizard = 0,       // The name of the wizard hero the player has chosen for the first time
        Count,
    }

    

    public enum CheckpointDataBoolId : ushort
    {
        /// <summary>
        /// Explicit values keep each id fixed as members are added. New ids go before Count, which
        /// must stay one above the highest id.
        /// </summary>
        TutorialHasSelectedWizard = 0,       // True if the player has begun the tutorial with the wizard, meaning no choice and others playable
        TutorialHasSelectedThief = 1,
        Count,
    }

    public enum CheckpointDataIntId : ushort
    {
        LuckyStarReward = 0,
        AzkallorInterventions = 1,     // See AzkallorInterventionId enum for details.
        LevelScore = 2,
        Count,
    }

    /// <summary>
    /// Lists of default checkpoint bools
    /// If you increase the lists, the ID values before new Ids will carry over or get destroyed when the new parameter exceeds the previous ids
    /// But for existing ids, the new value will be read, so if somethnig gets added this wont be a problem
    /// </summary>
    public enum CheckpointExpansionPackDataStringId : ushort
    {        
        TutorialHasSelectedWizard = 0,       // The name of the wizard hero the player has chosen for the first time
        Count,
    }

    public enum CheckpointExpansionPackDataBoolId : ushort
    {
        TutorialHasSelectedWizard = 0,       // True if the player has begun the tutorial with the wizard, meaning no choice and others playable
        TutorialHasSelectedThief = 1,
        Count,
    }

    public enum CheckpointExpansionPackDataIntId : ushort
    {
        LuckyStarReward = 0,
        AzkallorInterventions = 1,     // See AzkallorInterventionId enum for details.
        LevelScore = 2,
        /// <summary>
        /// Gold appears only in the expansion-pack list, so its Count is 4 against 3 in
        /// CheckpointDataIntId.
        /// </summary>
        Gold = 3,
        Count,
    }

    public enum ConditionId
    {
        Boolean = 0,
        Integer,
        IncrementalString,       
    }

    public enum CommandType
    {
        Frame = 0,
        Manual,
        RunAtIntervals,
        CountdownTimer,
        Count,
    }

    /// <summary>
    /// An enum of advanced scripts. These scripts control events, method calling, parenting, attachments, etc.
    /// </summary>
    public enum AdvancedScriptId
    {        
        None = 0,
        // These control events and control flow
        Event,
        // Actions that happen during combat or something else
        Projectile,
        FindTarget,
        AttributeModifier,
        Modifier,
        Damage,
        TargetSelfRestriction,
        TargetOthersRestriction,
        Action,
        DropItem,
        Disarm,
        Search,        
        Cutscene,
        ActivateTrigger,
        PositionModifier,
        CreateMapObject,
        SetCondition,
        PenaltyModifier,
        Destroy,
        Create,
        Text,
        Experience,
        Gold,
        // Combat checks
        Check,      // Where advanced script carry out branches that decide to fire different events, based on conditions
        Heal,
        Autogenerate,
        ConditionalSpawn,
        InterfaceInteract,

        /// <summary>
        /// Count is 29 including None. The group comments do not break the numbering, so members
        /// form one unbroken sequence.
        /// </summary>
        Count,
    }

    public enum AttributeTestId
    {
        Luck,
        Fear,
        Balance,
    }
}
