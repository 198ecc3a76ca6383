/*
 * Mutable state for the game session in progress, kept as public fields: combat and roll
 * bookkeeping, the active object and its movement path, dialogue playback, projectiles, spell
 * casting targets and party movement this turn. Every list field is created empty with the
 * instance, so code can add to it without a null check unless the field is later replaced.
 * HeroMovementData keeps a separate path, waypoint index and animation blend state for each moving
 * hero, and SpeechTextData pairs a speaker's name with a line.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace DarkQuestSilverlight
{
    public class GameSessionData
    {
        public bool BossDefeated;
        public string NextMap;
        public string NextArea;
        public string NextAdventure;
        public ScriptComponent Script;
        public AttributeTestId AttributeTest;
        public MapObject Attacker;
        public bool IsRetaliationAttack;
        public DamageType AttackDamageType;
        public InGameStateId StateOnAdvanceTurn;
        public bool IsDefaultAttack;
        public int AttackSkulls;
        public int AttackSkullsExtra;
        public float HourglassRotation;

        /// <summary>
        /// Rollers and RollNumbers, like Defenders and DefenseShields, are separate lists; nothing
        /// here keeps their lengths in step.
        /// </summary>
        public List<MapObject> Rollers = new List<MapObject>();
        public List<int> RollNumbers = new List<int>();

        public List<MapObject> Defenders = new List<MapObject>();
        public List<int> DefenseShields = new List<int>();

        public MapObject ActiveMapObject;
        public List<GridCell> ActiveMapObjectMovementPath = new List<GridCell>();

        public bool GameEnded;

        public bool ManualOverrideAllowStepToTrap;

        public MapObject NextCharacterTurn;
        public int MovementWaypointIndex;

        public bool IsHeroAIControlled;

        public List<Projectile> Projectiles = new List<Projectile>();

        public float TimeMovementOccured;

        /// <summary>
        /// Created once with the session data; TextTyper.Start resets all its typing state, so the
        /// same instance can serve each new line.
        /// </summary>
        public TextTyper TextTyper = new TextTyper();

        public float OpacityAnimation;
        public float OpacityAnimationSpeed;
        public int OpacityAnimationRounds;
        public MapObject OpacityAnimationMapObject;
        public int DialogueSpeechIndex;
        public List<SpeechTextData> DialogueSpeeches = new List<SpeechTextData>();
        public bool IsWaitingUserInputForNextDialogue;
        public bool SpeechStarted;
        public MapObject LastSpeaker;
        public GridCell MovementAnimationEndPoint;
        public GridCell MovementAnimationStartPoint;
        public float MovementAnimationBlend;
        public List<GridCell> LastPathHeroMoved = new List<GridCell>();
        public bool MovementAnimationIsEndAction;
        public bool SkipDialogue;
        public MapObject SwapCharacter;
        public GridCell SwapPosition;

        public SpecialPowerComponent SpellToCast;
        public ItemHolder SpellHolderToCast;
        public GridCell[] SpellTargets;
        public bool DialogueIsApproved;
        public MapObject HeroToBeAttackedByMonster;
        public List<MapObject> SelectedHeroes = new List<MapObject>();
        public List<HeroMovementData> HeroesMovingThisTurn = new List<HeroMovementData>();
        public int RollPickupNumber;
        public MapObject RollPickupObject;
        public MapObject RollPickupCharacter;
        public int PartyMovesMadeThisTurn;
    }

    public class HeroMovementData
    {
        public MapObject Hero;
        public List<GridCell> Path = new List<GridCell>();
        public int WaypointIndex;

        public GridCell MovementAnimationEndPoint;
        public GridCell MovementAnimationStartPoint;
        public float MovementAnimationBlend;
        public bool MovementAnimationIsEndAction;
    }

    /// <summary>
    /// The speaker is named by string, not held as a MapObject reference.
    /// </summary>
    public class SpeechTextData
    {
        public string MapObjectName;
        public string Text;
    }
}
