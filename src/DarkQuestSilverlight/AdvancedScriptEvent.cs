using System;

namespace DarkQuestSilverlight
{
    /// <summary>
    /// Events are attached to an actor or object, containing one or more advanced scripts
    /// </summary>
    public enum AdvancedScriptEventId
    {        
        /// <summary>
        /// Members after None take implicit sequential values, so inserting or reordering one
        /// renumbers every member below it.
        /// </summary>
        None = 0,
        Casted,             // Projectile spell was casted
        OnRollCompleted,    // Dice or Jumble roll is completed
        OnAfterAttacked,
        OnChanged,
        // Attack events for an actor object
        OnBeforeAttacked,
        OnImpact,           // Used to calculate damage at spell collision point
        OnAfterMyAttack,
        OnBeforeMyAttack,
        OnKill,
        OnDeath,
        OnMove,
        OnMeet,             // When a charcter is adjacent to another one
        OnCompareSuccess, 
        OnCompareFailed,
        OnMoveFailed,
        OnEnterVoid,
        OnConditionsSuccess,    // Conditions are met and criteria are acceptable
        OnConditionsFail,       // Conditions failed and criteria isnt acceptable
        Opened,                 // A container or door has been opened
        OnHeroEnter,            // Hero has entered a tile that has an object on top of it - walked onto it
        OnHeroInteract,         // Hero interacted with the object (manually pressed the object)
        OnSearch,               // Hero has searched or explored the object (like in random dungeons)
        OnStart,                // Beginning: start of cutscene, battle, conversation, turn
        OnEnd,                  // Ending: end of cutscene, battle, conversation, turn
        OnTileEnter,            // Moved on top of another obect
        OnTileLeave,            // Left an object
        OnCreate,               // created by another object
        OnInterfaceInteract,    // Triggerd by interface commands
        OnInteract,             // Hero interacted with the object (manually pressed the object)
        OnExplored,             // Explored using a scroll
        OnTrigger,              // External Object Trigger event
        OnEndDialogue,          // Event triggered when dialogue to finish
        SkullRollCompleted,     // Event that adds dice roll to the scripting system
        /// <summary>
        /// Count is 34 and includes None, so an array of length Count can be indexed by any event
        /// id. New events belong above it.
        /// </summary>
        Count,
    }
}
