/*
 * One class carries every kind of map object's data as public fields: its type, images for
 * different states, combat statistics, interaction and script references, per-turn flags and
 * rendering offsets. Beyond field initializers it has two behaviors: turning a grid position into
 * VisualPosition while flagging every attached presentator to redraw, and spending uses of
 * temporary stat effects. Each instance carries two ids, InstanceId from GameObject and
 * UniqueNetworkUid from a counter on GameSession.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace DarkQuestSilverlight
{

    /// <summary>
    /// Inherits the descriptive fields, InstanceId and component map from GameObject.
    /// </summary>
    public class MapObject : GameObject, IMovesRemaining
    {
        public XmlData XmlData;
        public MapobjectPresentator Presentator;
        public List<ScriptDynamicVariable> DynamicVariables;
        public bool Initialized;
        public string[] WatchList;
        public string[] InteractObjectsId;
        public int ItemsUsedThisTurn;
        public bool HasSearched;

        public MapObjectType Type;
        public string Information;
        public bool EditorOnly;
        public string Text;
        public bool IsTrigger;
        public string ScriptId;
        public bool HasTriggered;
        public bool IsExitedDungeon;
        public DamageType DamageType;

        /// <summary>
        /// Taken from a static counter on GameSession with post-increment, counted independently of
        /// the inherited InstanceId.
        /// </summary>
        public uint UniqueNetworkUid = GameSession.UniqueMultiplayerUidCounter++;
        public Vector2 RenderSize;
        public int RenderAngle;
        public string LinkToObject;
        public MapLayerId Layer;

        public bool IsSightBlocker;
        public bool IsPathBlocker;

        public MultiTreasure TreasureId;
        public string Team;
        public CharacterTypeId CharacterType;
        public int DeathPenaltyCounter;
        public TrapTypeId TrapType;

        public int AttackPower;
        public int DefensePower;

        public string DropId;
        public string[] SellList;
        public string[] SellListB;
        public string[] SellListC;

        public string[] RacialAbilities;
        /// <summary>
        /// Created empty per instance; array fields without an initializer, such as WatchList and
        /// SkillIds, stay null until assigned.
        /// </summary>
        public List<ScriptComponent> Subscribers = new List<ScriptComponent>();

        public string MapLink;
        public string DialogueText;
        public bool DialogueCompleted;
        public bool IsNameBarVisible;
        public bool IsInteract;
        public GridCell InteractFrom;
        public string InteractInfo;
        public string PrimaryPowerId;
        public string SecondaryPowerId;
        public ScriptComponent PrimaryPower;
        public ScriptComponent SecondaryPower;

        public string ImageTalk1;
        public string ImageTalk2;
        public bool SwapImageTalk;

        public DefaultWeaponDirection PrimaryWeaponDirection;
        public MapobjectPresentator PrimaryWeaponPresentator;
        public MapobjectPresentator PrimaryWeaponAttackPresentator;
        public MapobjectPresentator PrimaryShieldPresentator;

        public MapobjectPresentator[] SpellIconPresentators;
        public MapobjectPresentator[] HealthBarPresentators;
        public string InteractId;
        public int Charges;
        public string Tileset;
        public GridCell TileIndex;

        public string AtlasImage;
        public int AtlasWidth;
        public int AtlasHeight;

        public string Race;
        public string Class;
        public string AttackSound;
        public string[] ImageVariations;

        public string ImageBroken;
        public string ImageOpen;
        public string ImageHurt;
        public string ImageSuprised;
        public string ImageAttacking;
        public string ImageCastSpell;
        public string ImageDead;
        public string ImageUsed;
        public string ImageHappy;
        public string ImageUnhappy;
        public string ImageTriggered;
        public string ImageDisabled;

        public AttackType AttackType;
        public int AttackMinRange;
        public int AttackMaxRange;

        public int Attack;
        public int AttackMin;
        public int AttackMax;
        public int Defense;
        public int Life;
        public int Movement;
        public int SaveVsDeath;
        public int Regeneration;
        public int Dodge;
        public int CriticalStrike;
        public int ToHit;
        public int SaveVsMagic;
        public int SaveVsTraps;
        public int Mind;
        public string InnateAbilityId;
        public string[] SkillIds;
        public int ExperienceReward;

        public bool IsRollEvent;
        public bool IsHidden;
        public bool IsOpen;
        public bool IsBroken;
        public bool IsUsed;

        public int Experience;
        public int LevelRange;

        public string Tip;
        public GridCell Position;
        public GridCell LastPosition;
        public MapArea MapAreaRef;

        public int SkillPoints;
        public int MovesRemaining;
        /// <summary>
        /// Reads and writes the MovesRemaining field directly, with no range check.
        /// </summary>
        public int MovesRemainingProperty 
        { 
            get
            {
                return MovesRemaining;
            }
            set
            {
                MovesRemaining = value;
            }
        }

        public bool CanDetectTraps;
        public bool IsBlockingAttacksThisTurn;
        public int BlockMagicCharges;
        public bool IsCharmedThisTurn;
        public int ExtraAttackDamage;
        public bool IsBlindedThisTurn;

        public bool IsPowerUp;

        public float UnhappyTimer;
        public float HappyTimer;
        public float SuprisedTimer;
        public float HurtTimer;
        public float TalkTimer;
        public float AttackingTimer;

        public int ActionsRemaining;
        public bool IsMonsterAwake;
        public int MovementPoolRemaining;

        /// <summary>
        /// Created empty; UseTemporaryAttribute below is the only shown code that removes from it.
        /// </summary>
        public List<TemporaryStatEffectData> TemporaryStatEffects = new List<TemporaryStatEffectData>();
        /// <summary>
        /// Default footprint of one cell by one cell.
        /// </summary>
        public GridCell Size = new GridCell(1, 1);
        public Vector2 DrawOffset = new Vector2(0, 0);
        public Vector2 PixelOffset = new Vector2(0, 0);
        public GridCell RenderHotIndex = new GridCell(0, 0);
        public Vector2 RenderCenter = new Vector2(0.5f, 0.5f);

        /// <summary>
        /// Each map object owns its own talk updater, so timed dialogue on one character leaves the
        /// others untouched.
        /// </summary>
        public CharacterParallelTalkUpdater TalkUpdater = new CharacterParallelTalkUpdater();

        public bool RetaliationBlade;
        public int Gold;
        public bool IsDead;
        public bool IsDisarmed;
        public int Health;

        public string DataTable;
        public MapObject InteractableObject;
        public ItemComponent[] QuickItemRefs;
        public MapObject LastAttacker;
        public MapObject LastCastedSpellOnMe;
        public NpcInteractionId NpcInteractionMode;
        /// <summary>
        /// Every instance starts with these weapon, attack and shield image paths until they are
        /// reassigned.
        /// </summary>
        public string PrimaryWeapon = "../Content/Images/weaponBarbarianDefault.png";
        public string PrimaryWeaponAttack = "../Content/Images/weaponBarbarianAttackDefault.png";
        public string PrimaryShield = "../Content/Images/weaponMonsterShield.png";
        public List<string> InteractInteractOptions = new List<string>();
        public List<string> InteractItems = new List<string>();
        public string[] ScriptRefs;
        public int Fear = 1;
        public int Balance = 1;
        public int Luck = 1;
        public string DeathSound = "ORC-DEATH2";

        public string HurtSound = "";

        public int Level = 1;
        /// <summary>
        /// Inventory starts empty; each ItemHolder records its own slot and index.
        /// </summary>
        public List<ItemHolder> Items = new List<ItemHolder>();
        public float DeathCheatTimer = float.MaxValue;
        public float MagicResistCheatTimer = float.MaxValue;
        /// <summary>
        /// Fixed lengths of 2, 6 and 2; any index beyond these throws IndexOutOfRangeException.
        /// </summary>
        public int[] GeneralModifiers = new int[2];
        public int[] SelfRestrictions = new int[6];
        public int[] OthersRestrictions = new int[2];
        public List<Spell> SpellsWithEvents = new List<Spell>();
        public Vector2 VisualPosition;
        public float? OpacityAnimation;

        public bool IsHealthBarVisible = true;

        /// <summary>
        /// Converts the whole-cell Position into VisualPosition by scaling X by
        /// AppConstants.GridWidth and Y by AppConstants.GridHeight; Position (3, 2) gives (3 ×
        /// GridWidth, 2 × GridHeight). It then sets RenderingHasChanged on the main, weapon, attack
        /// and shield presentators when present, and on every element of the spell icon and health
        /// bar arrays.
        /// </summary>
        public void SetVisualPositionFromGridPosition()
        {
            VisualPosition = new Vector2(Position.X * AppConstants.GridWidth,
                                        Position.Y * AppConstants.GridHeight);

            if (Presentator != null)
                Presentator.RenderingHasChanged = true;
            if (PrimaryWeaponPresentator != null)
                PrimaryWeaponPresentator.RenderingHasChanged = true;
            if (PrimaryShieldPresentator != null)
                PrimaryShieldPresentator.RenderingHasChanged = true;
            if (PrimaryWeaponAttackPresentator != null)
                PrimaryWeaponAttackPresentator.RenderingHasChanged = true;
            if (SpellIconPresentators != null)
            {
                // The arrays are null-checked but their elements are not, so every element must be
                // non-null.
                for (int index = 0; index < SpellIconPresentators.Length; index++)
                    SpellIconPresentators[index].RenderingHasChanged = true;
            }

            if (HealthBarPresentators != null)
            {
                for (int index = 0; index < HealthBarPresentators.Length; index++)
                    HealthBarPresentators[index].RenderingHasChanged = true;
            }
        }

        /// <summary>
        /// Same steps from float coordinates, so an object can sit between cells; x = 2.5 gives 2.5
        /// × GridWidth, halfway between cells 2 and 3.
        /// </summary>
        public void SetVisualPositionFromGridPosition(float x, float y)
        {
            VisualPosition = new Vector2(x * AppConstants.GridWidth,
                                        y * AppConstants.GridHeight);

            if (Presentator != null)
                Presentator.RenderingHasChanged = true;
            if (PrimaryWeaponPresentator != null)
                PrimaryWeaponPresentator.RenderingHasChanged = true;
            if (PrimaryShieldPresentator != null)
                PrimaryShieldPresentator.RenderingHasChanged = true;
            if (PrimaryWeaponAttackPresentator != null)
                PrimaryWeaponAttackPresentator.RenderingHasChanged = true;
            if (SpellIconPresentators != null)
            {
                for (int index = 0; index < SpellIconPresentators.Length; index++)
                    SpellIconPresentators[index].RenderingHasChanged = true;
            }

            if (HealthBarPresentators != null)
            {
                for (int index = 0; index < HealthBarPresentators.Length; index++)
                    HealthBarPresentators[index].RenderingHasChanged = true;
            }
        }

        /// <summary>
        /// Spends one use of every temporary effect that matches both the attribute and the usage
        /// type, then drops those whose uses reach zero or less. Example: matching effects with 1
        /// and 3 uses end with the first removed and the second at 2; effects for other attributes
        /// or usages keep their counts.
        /// </summary>
        public void UseTemporaryAttribute(AttributeId id, TemporaryStatEffectUsageId usageType)
        {
            List<TemporaryStatEffectData> removeEffects = new List<TemporaryStatEffectData>();
            for (int index = 0; index < TemporaryStatEffects.Count; index++)
            {
                if (TemporaryStatEffects[index].AttributeId == id &&
                    TemporaryStatEffects[index].UsageId == usageType)
                {
                    TemporaryStatEffects[index].UsesRemaining--;
                    if (TemporaryStatEffects[index].UsesRemaining <= 0)
                    {
                        // Removal waits until after the loop, because removing inside the index
                        // loop would shift later items and skip one.
                        removeEffects.Add(TemporaryStatEffects[index]);
                    }
                }
            }

            for (int index = 0; index < removeEffects.Count; index++)
                TemporaryStatEffects.Remove(removeEffects[index]);
        }

        /// <summary>
        /// Returns DamageType unchanged; nothing here modifies it.
        /// </summary>
        public DamageType DamageTypeFinal
        {
            get
            {
                return DamageType;
            }
        }
    }
}
