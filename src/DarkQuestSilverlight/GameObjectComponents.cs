using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework.Storage;
using Microsoft.Xna.Framework.Input;

namespace DarkQuestSilverlight
{
    /// <summary>
    /// Base class for all game object components
    /// </summary>
    public class GameObjectComponent
    {
        /// <summary>
        /// back reference
        /// </summary>
        public GameObject Owner;
    }

    /// <summary>
    /// Base class for all special powers
    /// </summary>
    public class SpecialPowerComponent : GameObjectComponent
    {
        /// <summary>
        /// delegate that encapsulate a special power
        /// </summary>
        public SpellCastMethod Cast;
        /// <summary>
        /// how many charges
        /// </summary>
        public int Charges=1;
        /// <summary>
        /// can be cast with line of sight
        /// </summary>
        public bool LineofSight=true;
        /// <summary>
        /// minimum # of targets
        /// </summary>
        public int MinTargets;
        /// <summary>
        /// maximum # of targets
        /// </summary>
        public int MaxTargets;
        /// <summary>
        /// align of targets
        /// </summary>
        public TargetAlignmentId[] Alignment;
        /// <summary>
        /// targeted entities
        /// </summary>
        public TargetGroupId[] Targets;
        /// <summary>
        /// minimum range
        /// </summary>
        public int MinRange;
        /// <summary>
        /// maximum range
        /// </summary>
        public int MaxRange;
        /// <summary>
        /// can be used repeatedly
        /// </summary>
        public bool IsStackable;
        /// <summary>
        /// Defaults to 0. This is the power's own value, separate from ItemComponent.Gold.
        /// </summary>
        public int Gold;
        /// <summary>
        /// Defaults to false and is kept apart from MinRange and MaxRange, which stay 0 unless
        /// assigned.
        /// </summary>
        public bool MustBeInRange;
        /// <summary>
        /// Holds the enum's zero value until assigned.
        /// </summary>
        public SpecialPowerTypeId TypeId;
        /// <summary>
        /// Null until assigned.
        /// </summary>
        public string LearnHero;
        /// <summary>
        /// Defaults to false, unlike LineofSight and the targeting flags, so a power counts as a
        /// free action only when this is set.
        /// </summary>
        public bool IsFreeAction;
        /// <summary>
        /// Defaults to false and is a separate flag from IsStackable; setting one does not set the
        /// other.
        /// </summary>
        public bool IsBulk;
        /// <summary>
        /// if false over-rides character setting
        /// </summary>
        public bool CanTargetDiagonally = true;
        /// <summary>
        /// if false over-rides character setting
        /// </summary>
        public bool CanTargetAdjacent = true;
    }

    /// <summary>
    /// Represent a visual entity
    /// </summary>
    public class VisualComponent : GameObjectComponent
    {
        /// <summary>
        /// Name prefix for image family
        /// </summary>
        public string[] ImageVariations;
        /// <summary>
        /// Each of these state images defaults to null, and this class never fills them from
        /// ImageVariations.
        /// </summary>
        public string ImageBroken;
        public string ImageOpen;
        public string ImageHurt;
        public string ImageAttacking;
        public string ImageCastSpell;
        public string ImageDead;
        public string ImageUsed;
        public string ImageHappy;
        public string ImageTriggered;
        /// <summary>
        /// Location on the game grid
        /// </summary>
        public GridCell Position;
        /// <summary>
        /// Location on the game grid at last render
        /// </summary>
        public GridCell LastPosition;
        /// <summary>
        /// number of GridCells horizontal and vertical
        /// </summary>
        public GridCell Size = new GridCell(1, 1);
        /// <summary>
        /// hot corner in GridCell coordinates
        /// </summary>
        public GridCell RenderHotIndex = new GridCell(0, 0);
        /// <summary>
        /// hot cell in non-Grid coordinates (NOT PIXEL!)
        /// </summary>
        public Vector2 RenderCenter = new Vector2(0.5f, 0.5f);
        /// <summary>
        /// offset applied when drawing
        /// </summary>
        public Vector2 DrawOffset = new Vector2(0f, 0f);
    }

    /// <summary>
    /// Represents an item in the item database that is not a character
    /// </summary>
    public class ItemComponent : GameObjectComponent
    {
        /// <summary>
        /// weapon slot
        /// </summary>
        public ItemSlot Slot;
        /// <summary>
        /// id
        /// </summary>
        public string Id;
        /// <summary>
        /// Null until set and not derived from Id.
        /// </summary>
        public string Name;
        ///<summary>
        /// weapon type (for weapons)
        /// </summary>
        public DamageType Weapons;
        /// <summary>
        /// Null until set, like Name.
        /// </summary>
        public string Description;
        /// <summary>
        /// item gold value
        /// </summary>
        public int Gold;
        /// <summary>
        /// purchase cost for special credit store
        /// </summary>
        public int CreditsCost;
        /// <summary>
        /// via GetAttribute in GameObject
        /// </summary>
        public ValueModifier [] Attributes=new ValueModifier[9];
        /// <summary>
        /// how long it lasts
        /// </summary>
        public int Durability;
        /// <summary>
        /// for weapons and attacks
        /// </summary>
        public int DurabilityRemaining;
        /// <summary>
        /// only for weapons
        /// </summary>
        public bool DiagonalAttack;
        /// <summary>
        /// only for weapons
        /// </summary>
        public bool DiagonalMovement;
        /// <summary>
        /// only for weapons
        /// </summary>
        public int Range;
        /// <summary>
        /// skill from WeaponSkillDB
        /// </summary>
        public string SkillId;
        /// <summary>
        /// pointer to a clone
        /// </summary>
        public SpecialPowerComponent Skill;
        /// <summary>
        /// how many charges
        /// </summary>
        public int Charges;
        /// <summary>
        /// weapon or armor
        /// </summary>
        public ItemType Type;
    }
}
