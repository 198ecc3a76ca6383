/*
 * Runs a small XML-driven script language for one game object: an event name or counter value
 * selects entries in the Scripts tree, and each entry is walked into function calls that read or
 * change the game session, map and characters. RaiseEvent and OnCounterChanged are the entry
 * points. RecursiveFunctionCall walks Function, Roll and RollNumber nodes. ScriptFunction resolves
 * a node's Variable children into typed arguments through ScriptVariable and then dispatches on
 * the node's Id to one private action. Callers reset the shared per-activation state (Activator,
 * MapAreaRef, TargetLocations) with ClearValues before raising an event. Many actions hand off to
 * later game states by storing this component in AppData.Session.Data.Script.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Microsoft.Xna.Framework;
using DarkQuestSilverlight.Controls;

namespace DarkQuestSilverlight
{
    /// <summary>
    /// Interprets the script tree held in Scripts for the GameObject that owns the component. It
    /// keeps the context of the current activation in public fields, so a second activation started
    /// from outside replaces that context.
    /// </summary>
    public class ScriptComponent : GameObjectComponent
    {
        /// <summary>
        /// Target cells picked for the current activation, addressed by slot index through the
        /// SelectFromTarget* functions; slot 0 is also the facing direction for
        /// SelectFromActivatorForwardOffset. RaiseTrigger fills slot 0 with the trigger tile's
        /// position.
        /// </summary>
        public List<GridCell> TargetLocations = new List<GridCell>();
        /// <summary>
        /// Per-activation dictionary that ClearValues empties. It is a different store from the
        /// owner's DynamicVariables list that SelectFromDynamicVariable reads.
        /// </summary>
        public Dictionary<string, object> DynamicVariables = new Dictionary<string, object>();
        /// <summary>
        /// Root of the script tree. Its direct children are event entries matched by their Id
        /// attribute, or RollNumber entries matched against a counter value; RaiseEvent and
        /// OnCounterChanged read it without a null check.
        /// </summary>
        public XmlData Scripts;
        /// <summary>
        /// The object that set off the current activation. ScriptVariable resolves the value
        /// "Activator" to it, and RollDialogueResults overwrites it for each matching roller.
        /// </summary>
        public MapObject Activator;
        public MapArea MapAreaRef;

        /// <summary>
        /// Resets the activation context and must run before RaiseEvent or OnCounterChanged when a
        /// new activation starts, as IncreaseCounter and RaiseTrigger do. Scripts is left
        /// untouched, so one component can be reused for many activations.
        /// </summary>
        public void ClearValues(MapObject activator, MapArea area)
        {
            TargetLocations.Clear();
            Activator = activator;
            MapAreaRef = area;
            DynamicVariables.Clear();
        }

        /// <summary>
        /// Walks one script node depth-first. Function and ConditionalEntry nodes run through
        /// ScriptFunction first, a Roll node rolls a die and descends into the RollNumber children
        /// whose range holds the result, and then child Function and Roll nodes are walked in
        /// document order. Variable children are skipped here because ScriptFunction evaluates them
        /// as arguments.
        /// </summary>
        private void RecursiveFunctionCall(XmlData function)
        {
            if (function.Type == "ConditionalEntry")
            {
                ScriptFunction(function);
            }

            if (function.Type == "Function")
            {
                ScriptFunction(function);                
            }

            // A Roll node rolls once and may fire several RollNumber children. With Sides="6" and
            // a roll of 4, a child with Min=1 Max=3 is skipped and one with Min=4 Max=6 runs;
            // overlapping ranges would both run. A missing or non-numeric Sides skips the whole
            // roll.
            if (function.Type == "Roll")
            {
                string sides = function.GetValue("Sides");
                if (sides != null)
                {
                    int sidesValue = 0;
                    if (int.TryParse(sides, out sidesValue))
                    {
                        // Random.Next has an exclusive upper bound, so adding 1 gives the range
                        // 1..sides.
                        int number = AppData.Session.Random.Next(1, sidesValue + 1);

                        for (int i = 0; i < function.Children.Count; i++)
                        {
                            if (function.Children[i].Type == "RollNumber")
                            {
                                string min = function.Children[i].GetValue("Min");
                                string max = function.Children[i].GetValue("Max");

                                int minn = 1;
                                int maxx = 1;

                                // int.TryParse writes 0 to its out argument when parsing fails, so
                                // a missing Min or Max becomes 0 rather than keeping the initial
                                // 1.
                                int.TryParse(min, out minn);
                                int.TryParse(max, out maxx);

                                if (number >= minn && number <= maxx)
                                {
                                    RecursiveFunctionCall(function.Children[i]);
                                }
                            }
                        }
                    }
                }
            }

            // RandomEntry already ran its own child Functions inside ScriptFunction when its
            // chance succeeded. Stopping here keeps the loop below from running them a second time
            // regardless of the roll.
            if (function.Type == "Function" && function.GetValue("Id") == "RandomEntry")
            {
                return;
            }

            // Only Function and Roll children are descended into. RollNumber children are reached
            // through the Roll branch above or through RollDialogueResults, never directly, so
            // they are never run unconditionally.
            for (int i = 0; i < function.Children.Count; i++)
            {
                if (function.Children[i].Type == "Function" ||
                    function.Children[i].Type == "Roll")
                {
                    RecursiveFunctionCall(function.Children[i]);
                }
            }
        }

        /// <summary>
        /// Runs every top-level script entry whose Id equals the enum name, not just the first
        /// match. Each child of a matching entry goes through RecursiveFunctionCall in order.
        /// Compare functions call back into this method on the same component, so scripts can
        /// branch into OnCompareSuccess and OnCompareFailed entries.
        /// </summary>
        public void RaiseEvent(AdvancedScriptEventId eventId)
        {
            for (int i = 0; i < Scripts.Children.Count; i++)
            {
                if (Scripts.Children[i].GetValue("Id") == eventId.ToString())
                {
                    for (int j = 0; j < Scripts.Children[i].Children.Count; j++)
                    {
                        RecursiveFunctionCall(Scripts.Children[i].Children[j]);
                    }
                }
            }
        }

        /// <summary>
        /// Fires top-level RollNumber entries whose Min..Max range holds the counter's new value.
        /// With Min=3 Max=3 the entry runs only when the counter reaches exactly 3; a missing bound
        /// parses to 0 as in the Roll branch.
        /// </summary>
        public void OnCounterChanged(int newValue)
        {
            for (int i = 0; i < Scripts.Children.Count; i++)
            {
                if (Scripts.Children[i].Type == "RollNumber")
                {
                    string min = Scripts.Children[i].GetValue("Min");
                    string max = Scripts.Children[i].GetValue("Max");

                    int minn = 1;
                    int maxx = 1;

                    int.TryParse(min, out minn);
                    int.TryParse(max, out maxx);

                    if (newValue >= minn && newValue <= maxx)
                    {
                        RecursiveFunctionCall(Scripts.Children[i]);
                    }
                }
            }
        }        

        /// <summary>
        /// Turns one Variable node into a value. The keywords "Self" and "Activator" come first,
        /// then the result of the node's first child function, then the literal Value as a bool,
        /// then as an int, then as the raw string. For example "true" gives a bool, "12" gives an
        /// int 12 and "Goblin" stays a string; a missing Value with no child gives null.
        /// </summary>
        private object ScriptVariable(XmlData xml, string variableName, string variableValue)
        {
            if (variableValue == "Self")
            {
                return Owner;
            }

            if (variableValue == "Activator")
            {
                return Activator;
            }

            // Only the first child is evaluated, so a Variable that nests several functions uses
            // the result of the first one alone.
            if (xml.Children.Count > 0)
            {
                return ScriptFunction(xml.Children[0]);
            }

            if (variableValue != null)
            {
                int result = 0;

                bool resultBool = false;
                // The bool parse comes before the int parse, so "True" and "false" (in any case)
                // become bools and never strings.
                if (bool.TryParse(variableValue, out resultBool))
                {
                    return resultBool;
                }

                if (int.TryParse(variableValue, out result))
                {
                    return result;
                }

                return variableValue;
            }

            return null;
        }

        /// <summary>
        /// Gathers every Variable child into typed locals, then dispatches on the node's Id to one
        /// action or selector and returns that call's value. Unknown Ids, and actions with no
        /// result, return null. Locals that no Variable sets keep the defaults below, such as
        /// AttributeId.Count, which the attribute functions treat as no attribute.
        /// </summary>
        private object ScriptFunction(XmlData scriptFunction)
        {
            string scriptFunctionId = scriptFunction.GetValue("Id");

            MapObject charValue = null;
            MapObject mapObjectValue = null;
            MapObject attacker = null;
            MapObject defender = null;
            TargetAlignmentId[] targetAlignment = null;
            TargetGroupId[] targetGroup = null;

            int targetSlot = 0;
            int firstNum = 0;
            int secondNumber = 0;

            int entryChance = 0;

            int min = 0;
            int max = 0;

            AttributeId attributeId = AttributeId.Count;
            DamageType damageType = DamageType.Physical;
            int damageAmount = 0;
            
            GridCell position = new GridCell(0, 0);

            MapObject tile = null;

            string team = string.Empty;

            string powerId = string.Empty;
            
            int gold = 0;

            string name = string.Empty;
            string text = string.Empty;

            int amount = 0;

            string variableName = string.Empty;
            string variableValue = string.Empty;

            string scriptName = string.Empty;

            int length = 0;

            int winSides = 0;
            int count = 0;
            int sides = 0;
            bool allowDefenseRoll = false;

            MapObjectType entityType = MapObjectType.Floor;

            int offset = 0;

            object retval = null;

            object valueA = null;
            object valueB = null;

            TemporaryStatEffectUsageId usageId = TemporaryStatEffectUsageId.None;

            string characterId = string.Empty;

            bool successOrFail = false;

            int maxBounces = 0;
            bool allowDiagonals = false;

            // Each Variable child is matched by its Id attribute; an Id not listed below is
            // skipped. A later Variable with the same Id overwrites an earlier one.
            for (int i = 0; i < scriptFunction.Children.Count; i++)
            {
                if (scriptFunction.Children[i].Type != "Variable")
                {
                    continue;
                }

                string variable = scriptFunction.Children[i].GetValue("Id");
                string variableVal = scriptFunction.Children[i].GetValue("Value");

                // "character" is checked on its own, and the chain that follows starts at
                // "mapObject". For a "character" variable the chain is still evaluated, but no
                // other name matches it, so only charValue is set.
                if (variable == "character")
                {
                    charValue = ScriptVariable(scriptFunction.Children[i], variable, variableVal) as MapObject;
                }

                if (variable == "mapObject")
                {
                    mapObjectValue = ScriptVariable(scriptFunction.Children[i], variable, variableVal) as MapObject;
                }

                else if (variable == "attacker")
                {
                    attacker = ScriptVariable(scriptFunction.Children[i], variable, variableVal) as MapObject;
                }
                else if (variable == "defender")
                {
                    defender = ScriptVariable(scriptFunction.Children[i], variable, variableVal) as MapObject;
                }

                else if (variable == "valueA")
                {
                    valueA = ScriptVariable(scriptFunction.Children[i], variable, variableVal);
                }
                else if (variable == "valueB")
                {
                    valueB = ScriptVariable(scriptFunction.Children[i], variable, variableVal);
                }

                else if (variable == "targetGroup")
                {
                    // Target lists are comma- or space-separated enum names parsed
                    // case-insensitively; empty pieces from double separators are dropped.
                    // Enum.Parse throws on a name that is not defined, and a missing Value throws
                    // at Split.
                    string[] data = variableVal.Split(new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    targetGroup = new TargetGroupId[data.Length];
                    for (int j = 0; j < targetGroup.Length; j++)
                    {
                        targetGroup[j] = (TargetGroupId)Enum.Parse(typeof(TargetGroupId), data[j], true);
                    }
                }
                else if (variable == "targetAlignment")
                {
                    string[] data = variableVal.Split(new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    targetAlignment = new TargetAlignmentId[data.Length];
                    for (int j = 0; j < targetAlignment.Length; j++)
                    {
                        targetAlignment[j] = (TargetAlignmentId)Enum.Parse(typeof(TargetAlignmentId), data[j], true);
                    }
                }
                else if (variable == "targetSlot")
                {
                    // The (int) and (bool) casts unbox the value from ScriptVariable. The Value
                    // must therefore parse as that type, or the nested function must return it; a
                    // string or null result throws here.
                    targetSlot = (int)ScriptVariable(scriptFunction.Children[i], variable, variableVal);
                }

                else if (variable == "winSides")
                {
                    winSides = (int)ScriptVariable(scriptFunction.Children[i], variable, variableVal);
                }
                else if (variable == "count")
                {
                    count = (int)ScriptVariable(scriptFunction.Children[i], variable, variableVal);
                }

                else if (variable == "min")
                {
                    min = (int)ScriptVariable(scriptFunction.Children[i], variable, variableVal);
                }

                else if (variable == "length")
                {
                    length = (int)ScriptVariable(scriptFunction.Children[i], variable, variableVal);
                }

                else if (variable == "allowDefenseRoll")
                {
                    allowDefenseRoll = (bool)ScriptVariable(scriptFunction.Children[i], variable, variableVal);
                }

                else if (variable == "successOrFail")
                {
                    successOrFail = (bool)ScriptVariable(scriptFunction.Children[i], variable, variableVal);
                }

                else if (variable == "sides")
                {
                    sides = (int)ScriptVariable(scriptFunction.Children[i], variable, variableVal);
                }

                else if (variable == "offset")
                {
                    offset = (int)ScriptVariable(scriptFunction.Children[i], variable, variableVal);                    
                }

                else if (variable == "amount")
                {
                    amount = (int)ScriptVariable(scriptFunction.Children[i], variable, variableVal);
                }

                else if (variable == "max")
                {
                    max = (int)ScriptVariable(scriptFunction.Children[i], variable, variableVal);
                }
                else if (variable == "powerId")
                {
                    powerId = (string)ScriptVariable(scriptFunction.Children[i], variable, variableVal);
                }
                else if (variable == "characterId")
                {
                    characterId = (string)ScriptVariable(scriptFunction.Children[i], variable, variableVal);
                }

                else if (variable == "entryChance")
                {
                    entryChance = (int)ScriptVariable(scriptFunction.Children[i], variable, variableVal);
                }

                else if (variable == "firstNumber")
                {
                    firstNum = (int)ScriptVariable(scriptFunction.Children[i], variable, variableVal);
                }
                else if (variable == "secondNumber")
                {
                    secondNumber = (int)ScriptVariable(scriptFunction.Children[i], variable, variableVal);
                }
                else if (variable == "maxBounces")
                {
                    maxBounces = (int)ScriptVariable(scriptFunction.Children[i], variable, variableVal);
                }
                else if (variable == "allowDiagonals")
                {
                    allowDiagonals = (bool)ScriptVariable(scriptFunction.Children[i], variable, variableVal);                    
                }
                else if (variable == "gold")
                {
                    gold = (int)ScriptVariable(scriptFunction.Children[i], variable, variableVal);
                }
                else if (variable == "attributeId")
                {
                    // These enum variables are parsed straight from the literal Value, so unlike
                    // numeric variables they cannot come from a nested function.
                    attributeId = (AttributeId)Enum.Parse(typeof(AttributeId), variableVal, true);                    
                }
                else if (variable == "usageId")
                {
                    usageId = (TemporaryStatEffectUsageId)Enum.Parse(typeof(TemporaryStatEffectUsageId), variableVal, true);                    
                }
                else if (variable == "type")
                {
                    entityType = (MapObjectType)Enum.Parse(typeof(MapObjectType), variableVal, true);                    
                }
                else if (variable == "damageAmount")
                {
                    damageAmount = (int)ScriptVariable(scriptFunction.Children[i], variable, variableVal);                    
                }
                else if (variable == "damageType")
                {
                    damageType = (DamageType)Enum.Parse(typeof(DamageType), variableVal, true);                    
                }
                else if (variable == "position")
                {
                    // A position is either literal text handled by the GridCell string
                    // constructor, or the result of a nested function. A MapObject result gives
                    // its Position, and any other result is unboxed as a GridCell, so a null
                    // result from a selector throws at the cast.
                    if (scriptFunction.Children[i].Children.Count == 0)
                    {
                        // position defined by string value
                        position = new GridCell(variableVal);
                    }
                    else
                    {
                        // position is defined by another function and we need the result
                        object pos = ScriptVariable(scriptFunction.Children[i], variable, variableVal);
                        if (pos is MapObject)
                        {
                            position = (pos as MapObject).Position;
                        }
                        else
                        {
                            position = (GridCell)pos;
                        }
                    }
                }
                else if (variable == "tile")
                {
                    tile = ScriptVariable(scriptFunction.Children[i], variable, variableVal) as MapObject;
                }
                else if (variable == "team")
                {
                    team = (string)ScriptVariable(scriptFunction.Children[i], variable, variableVal);                    
                }
                else if (variable == "name")
                {
                    name = (string)ScriptVariable(scriptFunction.Children[i], variable, variableVal);                    
                }
                else if (variable == "text")
                {
                    text = (string)ScriptVariable(scriptFunction.Children[i], variable, variableVal);
                }
                else if (variable == "variableName")
                {
                    variableName = (string)ScriptVariable(scriptFunction.Children[i], variable, variableVal);
                }
                else if (variable == "variableValue")
                {
                    // variableValue keeps the raw string without the bool or int conversion,
                    // because SetVariableValue parses it itself.
                    variableValue = variableVal;
                }
                else if (variable == "scriptName")
                {
                    scriptName = (string)ScriptVariable(scriptFunction.Children[i], variable, variableVal); 
                }
            }

            //
            // functions
            //

            if (scriptFunctionId == "EndTurn")
            {
                EndTurn(charValue);
            }

            else if (scriptFunctionId == "Attack")
            {
                Attack(attacker);
            }
            else if (scriptFunctionId == "PickAttackTarget")
            {
                PickAttackTarget(charValue);
            }

            else if (scriptFunctionId == "SelectFromTargetGroupAlignmentSlot")
            {
                retval = SelectFromTargetGroupAlignmentSlot(targetGroup, targetAlignment, targetSlot);
            }
            else if (scriptFunctionId == "SelectFromTargetGroupSlot")
            {
                retval = SelectFromTargetGroupSlot(targetGroup, targetSlot);
            }
            else if (scriptFunctionId == "SelectFromTargetLocationSlot")
            {
                retval = SelectFromTargetLocationSlot(targetSlot);
            }

            else if (scriptFunctionId == "Multiply")
            {
                retval = Mulitply(firstNum, secondNumber);
            }
            else if (scriptFunctionId == "Add")
            {
                retval = Add(firstNum, secondNumber);
            }
            else if (scriptFunctionId == "Subtract")
            {
                retval = Subtract(firstNum, secondNumber);
            }
            else if (scriptFunctionId == "Divide")
            {
                retval = Divide(firstNum, secondNumber);
            }
            else if (scriptFunctionId == "SelectFromAttribute")
            {
                retval = SelectFromAttribute(attributeId, charValue);
            }

            else if (scriptFunctionId == "LaunchProjectile")
            {
                LaunchProjectile(damageType, damageAmount, attacker, defender);
            }
            else if (scriptFunctionId == "AlterPosition")
            {
                AlterPosition(charValue, tile);
            }

            else if (scriptFunctionId == "HeroismPotion")
            {
                HeroismPotion(charValue);
            }

            else if (scriptFunctionId == "RetaliationBlade")
            {
                RetaliationBlade(charValue);
            }

            else if (scriptFunctionId == "Disarm")
            {
                Disarm(tile);
            }

            else if (scriptFunctionId == "StartCutscene")
            {
                StartCutscene();
            }
            else if (scriptFunctionId == "EndCutscene")
            {
                EndCutscene();
            }

            else if (scriptFunctionId == "JoinTeam")
            {
                JoinTeam(charValue, team);
            }

            else if (scriptFunctionId == "Random")
            {
                // Random.Next excludes max, so min=1 and max=6 give 1..5. RandomValue below adds 1
                // to include max, but this branch does not call it.
                retval = AppData.Session.Random.Next(min, max);
            }
            else if (scriptFunctionId == "DropCoins")
            {
                DropCoins(gold, position);
            }
            else if (scriptFunctionId == "DropPower")
            {
                DropPower(powerId, position);
            }
            else if (scriptFunctionId == "DropItem")
            {
                DropItem(powerId, position);
            }

            else if (scriptFunctionId == "RandomEntry")
            {
                // RandomEntry receives the whole node so it can run the node's child Functions on
                // success; RecursiveFunctionCall stops there for the same reason.
                RandomEntry(entryChance, scriptFunction);
            }
            else if (scriptFunctionId == "SelectRandomVariableValue")
            {
                // Returns the raw Value string of one Variable child, picked at random. The loop
                // above has already evaluated those Variables, and any whose Id matches a known
                // name has set that local as well.
                retval = SelectRandomVariableValue(scriptFunction);
            }

            else if (scriptFunctionId == "AlterAttribute")
            {
                AlterAttribute(amount, attributeId, charValue);
            }
            else if (scriptFunctionId == "AlterHealth")
            {
                AlterHealth(amount, charValue);
            }
            else if (scriptFunctionId == "Damage")
            {
                Damage(damageAmount, damageType, attacker, defender, allowDefenseRoll);
            }

            else if (scriptFunctionId == "FindByName")
            {
                retval = FindByName(name);
            }

            else if (scriptFunctionId == "AlterTemporaryAttribute")
            {
                AlterTemporaryAttribute(amount, attributeId, charValue, length, usageId);
            }

            else if (scriptFunctionId == "BeginDialogue")
            {
                BeginDialogue();
            }
            else if (scriptFunctionId == "Speech")
            {
                Speech(name, text);
            }
            else if (scriptFunctionId == "CharacterTalk")
            {
                CharacterTalk(charValue, text);
            }

            else if (scriptFunctionId == "SetVariableValue")
            {
                SetVariableValue(mapObjectValue, variableName, variableValue);
            }

            else if (scriptFunctionId == "ExecuteScript")
            {
                ExecuteScript(scriptName);
            }

            else if (scriptFunctionId == "PlaySound")
            {
                PlaySound(name);
            }

            else if (scriptFunctionId == "SelectFromSelf")
            {
                retval = SelectFromSelf();
            }
            else if (scriptFunctionId == "SelectFromActivator")
            {
                retval = SelectFromActivator();
            }
            else if (scriptFunctionId == "SelectFromDefender")
            {
                retval = SelectFromDefender();
            }

            else if (scriptFunctionId == "RewardLuckyStar")
            {
                LuckyStarReward();
            }

            else if (scriptFunctionId == "PrintText")
            {
                PrintText(text);
            }
            else if (scriptFunctionId == "SkullText")
            {
                SkullText(text);
            }

            else if (scriptFunctionId == "Intervention")
            {
                Intervention(charValue);
            }
            else if (scriptFunctionId == "RollDialogue")
            {
                RollDialogue(charValue, sides);
            }
            else if (scriptFunctionId == "RollDialogueResults")
            {
                // Runs the RollNumber children against the rolls stored by an earlier
                // RollDialogue, with Activator switched to each matching roller.
                RollDialogueResults(scriptFunction);
            }
            else if (scriptFunctionId == "GainGold")
            {
                GainGold(amount, charValue);
            }

            else if (scriptFunctionId == "SingleRoll")
            {
                retval = SingleRoll(sides);
            }
            else if (scriptFunctionId == "DiceRoll")
            {
                retval = DiceRoll(winSides, sides, count);
            }

            else if (scriptFunctionId == "LaunchImpactProjectile")
            {
                LaunchImpactProjectile(attacker, defender);
            }

            else if (scriptFunctionId == "LaunchBounceProjectile")
            {
                LaunchBounceProjectile(attacker, defender, maxBounces, allowDiagonals);
            }

            else if (scriptFunctionId == "SelectFromActivatorForwardOffset")
            {
                retval = SelectFromActivatorForwardOffset(offset, entityType);
            }

            else if (scriptFunctionId == "RaiseTrigger")
            {
                RaiseTrigger(tile);
            }

            else if (scriptFunctionId == "AzkallorAmuse")
            {
                AzkallorAmuse();
            }

            else if (scriptFunctionId == "IncreaseCounter")
            {
                IncreaseCounter(name);
            }

            else if (scriptFunctionId == "CenterCamera")
            {
                CenterCamera(position);
            }

            else if (scriptFunctionId == "RevealRoom")
            {
                RevealRoom(position);
            }

            else if (scriptFunctionId == "GetName")
            {
                retval = GetName(mapObjectValue);
            }

            else if (scriptFunctionId == "CompareValues")
            {
                // Actions with no result leave retval null. The Is...ThisTurn and comparison
                // actions act through flags and events, not through the return value.
                CompareValues(valueA, valueB);
            }
            
            else if (scriptFunctionId == "CompareFunction")
            {
                CompareFunction(successOrFail);
            }

            else if (scriptFunctionId == "ShowUnhappy")
            {
                ShowUnhappy(charValue);
            }

            else if (scriptFunctionId == "ShowHappy")
            {
                ShowHappy(charValue);
            }

            else if (scriptFunctionId == "ShowAttack")
            {
                ShowAttack(charValue);
            }

            else if (scriptFunctionId == "FinalBossDefeated")
            {
                FinalBossDefeated();
            }

            else if (scriptFunctionId == "IsBlockingAttacksThisTurn")
            {
                IsBlockingAttacksThisTurn(charValue);
            }

            else if (scriptFunctionId == "IsBlockingMagicThisTurn")
            {
                IsBlockingMagicThisTurn(charValue);
            }
            else if (scriptFunctionId == "IsCharmedThisTurn")
            {
                IsCharmedThisTurn(charValue);
            }
            else if (scriptFunctionId == "IsBlindedThisTurn")
            {
                IsBlindedThisTurn(charValue);
            }
            else if (scriptFunctionId == "ShowSuprised")
            {
                ShowSuprised(charValue);
            }

            else if (scriptFunctionId == "UseWeapon")
            {
                UseWeapon(charValue);
            }
            
            else if (scriptFunctionId == "EndGame")
            {
                EndGame();
            }
            else if (scriptFunctionId == "PowerUp")
            {
                PowerUp(charValue);
            }
            else if (scriptFunctionId == "LearnPower")
            {
                LearnPower(powerId, charValue);
            }
            
            else if (scriptFunctionId == "SpawnCharacter")
            {
                SpawnCharacter(characterId, position);
            }

            else if (scriptFunctionId == "SpawnObjectOnTile")
            {
                SpawnObjectOnTile(name, tile);
            }

            else if (scriptFunctionId == "IsMapobjectEnemyWithTeam")
            {
                // The bool result is boxed into retval, so a CompareValues against a literal
                // "true" Variable (which ScriptVariable turns into a bool) can branch on it.
                retval = IsMapobjectEnemyWithTeam(mapObjectValue, team);
            }
            else if (scriptFunctionId == "SelfPosition")
            {
                retval = SelfPosition();
            }
            else if (scriptFunctionId == "SelectFromDynamicVariable")
            {
                retval = SelectFromDynamicVariable(name);
            }
            else if (scriptFunctionId == "SummonSphereOfJudgement")
            {
                retval = SummonSphereOfJudgement(charValue);
            }

            else if (scriptFunctionId == "PerformActionOnTile")
            {
                PerformActionOnTile(position);
            }
            else if (scriptFunctionId == "AlterMovementPool")
            {
                AlterMovementPool(charValue, amount);
            }

            else if (scriptFunctionId == "ExtraAttackDamage")
            {
                ExtraAttackDamage(charValue, amount);
            }

            // Only selector and arithmetic Ids set retval, so only they are useful as nested
            // functions inside a Variable.
            return retval;
        }

        /// <summary>
        /// Lets the activator act on a cell as a normal move would: the interaction type is worked
        /// out first, and the same target tile found there is then passed to the action.
        /// </summary>
        private void PerformActionOnTile(GridCell position)
        {
            MapObject targetTile = null;
            TileInteractionId interactionId = AppSupportFunctions.DetermineInteractionTypeWithTile(Activator, position, ref targetTile);
            
            AppSupportFunctions.PerformActionOnTile(Activator, position, targetTile, interactionId);
        }

        /// <summary>
        /// Adds amount to the remaining movement of this turn; a negative amount takes movement
        /// away, and no lower bound is applied here.
        /// </summary>
        private void AlterMovementPool(MapObject character, int amount)
        {
            if (character == null)
            {
                return;
            }

            character.MovementPoolRemaining += amount;            
        }

        /// <summary>
        /// Marks a room as seen, starting at the given map cell. The visited array has one entry
        /// per tile so the traversal helper can track the cells it has covered. The position is
        /// converted to area-relative coordinates, and the start cell is then set by hand as well.
        /// </summary>
        private void RevealRoom(GridCell position)
        {
            bool[] visited = new bool[MapAreaRef.Tiles.Length];

            GridCell testPos = AppHelpers.GetRelativePosition(position, MapAreaRef);

            AppSupportFunctions.TraverseVisibilityLoop(MapAreaRef, testPos, MapAreaRef.TilesVisible, MapAreaRef.TilesDiscovered, visited);

            // Tiles are stored row-major by area width; with Width 20, the relative cell (3,2) is
            // index 2*20+3 = 43.
            MapAreaRef.TilesDiscovered[testPos.Y * MapAreaRef.Width + testPos.X] = true;
            MapAreaRef.TilesVisible[testPos.Y * MapAreaRef.Width + testPos.X] = true;
        }

        /// <summary>
        /// Branches the script through RaiseEvent on this same component. Equality uses the boxed
        /// values, so int 3 equals int 3, but int 3 does not equal the string "3". valueA must not
        /// be null, or Equals throws.
        /// </summary>
        private void CompareValues(object valueA, object valueB)
        {
            if (valueA.Equals(valueB))
            {
                RaiseEvent(AdvancedScriptEventId.OnCompareSuccess);
            }
            else
            {
                RaiseEvent(AdvancedScriptEventId.OnCompareFailed);
            }
        }

        /// <summary>
        /// Branches on a bool that the script supplies directly, usually the result of a nested
        /// function.
        /// </summary>
        private void CompareFunction(bool successOrFail)
        {
            if (successOrFail)
            {
                RaiseEvent(AdvancedScriptEventId.OnCompareSuccess);
            }
            else
            {
                RaiseEvent(AdvancedScriptEventId.OnCompareFailed);
            }
        }

        private void PlaySound(string name)
        {
            AppAudio.PlaySfx(name);
        }

        private void CenterCamera(GridCell position)
        {
            App.Singleton.MainPage.GameControl.MapControl.CenterToObject(position, CenterAnimationId.Default);
        }

        /// <summary>
        /// Increments every map counter whose Id matches; no match does nothing. Each counter's own
        /// script component is reset with this activation's activator and area before
        /// OnCounterChanged, so its RollNumber entries see the new value and the current activator.
        /// </summary>
        private void IncreaseCounter(string name)
        {
            for (int i = 0; i < AppData.Session.Map.Counters.Count; i++)
            {
                if (AppData.Session.Map.Counters[i].Id == name)
                {
                    AppData.Session.Map.Counters[i].Value++;
                    AppData.Session.Map.Counters[i].Script.ClearValues(Activator, MapAreaRef);
                    AppData.Session.Map.Counters[i].Script.OnCounterChanged(AppData.Session.Map.Counters[i].Value);
                }
            }
        }

        /// <summary>
        /// Picks a random taunt unless a dialogue is running. Next(0,4) gives 0..3: 0 and 1 pick
        /// the two fixed lines, while 2 and 3 keep "Haha!", so it appears half the time.
        /// </summary>
        private void AzkallorAmuse()
        {
            if (AppData.Session.State == InGameStateId.Dialogue)
            {
                return;
            }

            string blurb = "Haha!";
            int rnd = AppData.Session.Random.Next(0, 4);
            if (rnd == 0)
            {
                blurb = "Pathetic!";
            }
            if (rnd == 1)
            {
                blurb = "Amusing!";
            }            
            
            AppData.Session.Azkallor.ParallelSpeech(blurb);
        }

        /// <summary>
        /// Pairs each roller with the roll at the same index, a pairing that RollDialogue keeps by
        /// filling both lists together. For each RollNumber range and each roller whose roll falls
        /// in it, Activator becomes that roller before the range's children run. Activator
        /// therefore still points at the last matching roller when this returns.
        /// </summary>
        private void RollDialogueResults(XmlData function)
        {
            for (int i = 0; i < function.Children.Count; i++)
            {
                if (function.Children[i].Type == "RollNumber")
                {
                    string min = function.Children[i].GetValue("Min");
                    string max = function.Children[i].GetValue("Max");

                    int minn = 1;
                    int maxx = 1;

                    int.TryParse(min, out minn);
                    int.TryParse(max, out maxx);

                    for (int j = 0; j < AppData.Session.Data.Rollers.Count; j++)
                    {
                        if (AppData.Session.Data.RollNumbers[j] >= minn && AppData.Session.Data.RollNumbers[j] <= maxx)
                        {
                            Activator = AppData.Session.Data.Rollers[j];
                            RecursiveFunctionCall(function.Children[i]);
                        }
                    }
                }
            }
        }

        private void FinalBossDefeated()
        {
            AppData.Session.Data.BossDefeated = true;
        }

        /// <summary>
        /// The character-flag actions below set a single flag or timer and quietly ignore a null
        /// character.
        /// </summary>
        private void PowerUp(MapObject character)
        {
            if (character == null)
            {
                return;
            }

            character.IsPowerUp = true;            
        }

        private void IsBlindedThisTurn(MapObject character)
        {
            if (character == null)
            {
                return;
            }

            character.IsBlindedThisTurn = true;
        }

        private void IsCharmedThisTurn(MapObject character)
        {
            if (character == null)
            {
                return;
            }

            character.IsCharmedThisTurn = true;
        }

        /// <summary>
        /// The extra skulls are session-wide, not per character; character only guards against
        /// null. Attack and the impact and bounce launchers reset the value to 0, so this must run
        /// after them in a script to take effect.
        /// </summary>
        private void ExtraAttackDamage(MapObject character, int amount)
        {
            if (character == null)
            {
                return;
            }

            AppData.Session.Data.AttackSkullsExtra += amount;
        }

        /// <summary>
        /// Unlike the other per-turn flags, magic blocking counts charges, so calling it twice
        /// stacks two blocks.
        /// </summary>
        private void IsBlockingMagicThisTurn(MapObject character)
        {
            if (character == null)
            {
                return;
            }

            character.BlockMagicCharges++;
        }

        private void IsBlockingAttacksThisTurn(MapObject character)
        {
            if (character == null)
            {
                return;
            }

            character.IsBlockingAttacksThisTurn = true;
        }

        /// <summary>
        /// The Show* actions arm a 1.2-second emote timer on the character; a repeated call
        /// restarts the timer and does not extend it.
        /// </summary>
        private void ShowSuprised(MapObject character)
        {
            if (character == null)
            {
                return;
            }

            character.SuprisedTimer = 1.2f;
        }

        private void ShowHappy(MapObject character)
        {
            if (character == null)
            {
                return;
            }

            character.HappyTimer = 1.2f;
        }

        private void ShowAttack(MapObject character)
        {
            if (character == null)
            {
                return;
            }

            character.AttackingTimer = 1.2f;
        }

        private void ShowUnhappy(MapObject character)
        {
            if (character == null)
            {
                return;
            }

            character.UnhappyTimer = 1.2f;
        }

        private void UseWeapon(MapObject character)
        {
        }

        /// <summary>
        /// Hands control to a custom intervention. Registering this component first lets the later
        /// intervention state call back into this script.
        /// </summary>
        private void Intervention(MapObject character)
        {
            AppData.Session.Data.Script = this;
            AppSupportFunctions.BeginAzkallorIntervention(character, AzkallorInterventionId.Custom);
        }

        /// <summary>
        /// Sets up a single-character roll for the Roll game state. Rollers and RollNumbers are
        /// cleared and refilled together so their indices match for RollDialogueResults. A sides
        /// value of 6 gives a roll of 1..6.
        /// </summary>
        private void RollDialogue(MapObject character, int sides)
        {
            AppData.Session.Data.Rollers.Clear();
            AppData.Session.Data.Rollers.Add(character);
            AppData.Session.Data.RollNumbers.Clear();
            AppData.Session.Data.Script = this;

            for (int i = 0; i < AppData.Session.Data.Rollers.Count; i++)
            {
                AppData.Session.Data.RollNumbers.Add(AppData.Session.Random.Next(1, sides + 1));                
            }

            AppData.Session.State = InGameStateId.Roll;
        }

        /// <summary>
        /// Floats text above the activator, or above the owner when there is no activator. An owner
        /// that is not a MapObject leaves the text at cell (0,0). With neither an activator nor an
        /// owner, nothing is shown.
        /// </summary>
        private void PrintText(string text)
        {
            GridCell g = new GridCell(0, 0);
            if (Activator != null)
            {
                g = Activator.Position;
            }
            else if (Owner != null)
            {
                MapObject mapObjOwner = Owner as MapObject;
                if (mapObjOwner != null)
                {
                    g = mapObjOwner.Position;
                }
            }
            else
            {
                return;
            }

            App.Singleton.MainPage.GameControl.MapControl.PlayNewTextEffect(text, g);
        }

        private void SkullText(string text)
        {
            AppData.Session.Azkallor.CustomSkullRollText = text;
        }

        /// <summary>
        /// Looks up a shared script template of kind "ScriptRef" by name and walks it with this
        /// component's current activation context; an unknown name does nothing.
        /// </summary>
        private void ExecuteScript(string scriptName)
        {
            XmlData scriptXml = AppData.Templates.FindTemplate("ScriptRef", scriptName);
            if (scriptXml != null)
            {
                RecursiveFunctionCall(scriptXml);
            }
        }

        private GameObject SelectFromSelf()
        {
            return Owner;
        }

        private GameObject SelectFromActivator()
        {
            return Activator;
        }

        /// <summary>
        /// Returns the first defender stored for the current attack, or null when none is stored.
        /// </summary>
        private GameObject SelectFromDefender()
        {
            if (AppData.Session.Data.Defenders.Count < 1)
            {
                return null;
            }

            return AppData.Session.Data.Defenders[0];
        }

        /// <summary>
        /// Finds an object a few cells ahead of the activator, in the direction of target slot 0,
        /// with each axis clamped to one step. With the activator at (5,5) and target (8,5), the
        /// direction (3,0) becomes (1,0), and offset 2 looks at (7,5). It needs TargetLocations to
        /// hold at least one cell and Activator to be set, and it returns the first object of the
        /// requested type on that cell or null.
        /// </summary>
        private GameObject SelectFromActivatorForwardOffset(int offset, MapObjectType type)
        {
            GridCell dir = TargetLocations[0] - Activator.Position;

            if (dir.X > 1) dir.X = 1;
            if (dir.Y > 1) dir.Y = 1;
            if (dir.X < -1) dir.X = -1;
            if (dir.Y < -1) dir.Y = -1;

            GridCell newPos = Activator.Position + dir * offset;

            List<MapObject> tiles = AppSupportFunctions.TilesAt(newPos, Activator.MapAreaRef);
            for (int i = 0; i < tiles.Count; i++)
            {
                if (tiles[i].Type == type)
                {
                    return tiles[i];
                }
            }

            return null;
        }

        /// <summary>
        /// Picks a hero for the skull-of-fate intervention and builds the table of outcomes it can
        /// get. An explicit character is used even when dead; otherwise hidden, exited and dead
        /// heroes are left out. It always returns null; the effect is the intervention and an added
        /// speech line. With no candidates, only InterventionHeroes is cleared.
        /// </summary>
        public static object SummonSphereOfJudgement(MapObject character)
        {
            AppData.Session.Azkallor.InterventionHeroes.Clear();

            List<MapObject> toTest = new List<MapObject>();

            if (character != null)
            {
                toTest.Add(character);
            }
            else
            {
                for (int i = 0; i < AppData.Session.HeroRefs.Count; i++)
                {
                    if (AppData.Session.HeroRefs[i].IsHidden ||
                        AppData.Session.HeroRefs[i].IsExitedDungeon ||
                        AppData.Session.HeroRefs[i].IsDead)
                    {
                        continue;
                    }

                    toTest.Add(AppData.Session.HeroRefs[i]);
                }
            }

            if (toTest.Count > 0)
            {
                MapObject selected = toTest[AppData.Session.Random.Next(0, toTest.Count)];

                AppData.Session.Azkallor.IntervetionTable.Clear();

                // The dead branch is reached only through an explicit character, because the hero
                // loop above skips dead heroes.
                if (selected.IsDead)
                {
                    AppData.Session.Azkallor.IntervetionTable.Add(AzkallorInterventionId.RiseDead);
                    AppData.Session.Azkallor.IntervetionTable.Add(AzkallorInterventionId.NothingHappens);                    
                }
                else
                {
                    AppData.Session.Azkallor.IntervetionTable.Add(AzkallorInterventionId.LoseGold);
                    AppData.Session.Azkallor.IntervetionTable.Add(AzkallorInterventionId.LoseTurn);
                    AppData.Session.Azkallor.IntervetionTable.Add(AzkallorInterventionId.LoseTurnActions);

                    // Health loss is offered only above 1 health and is listed twice. A hero at 3
                    // of 5 health gets six entries: the three loss entries, two Lose1Health and
                    // one Gain1HealthPoint.
                    if (selected.Health > 1)
                    {
                        AppData.Session.Azkallor.IntervetionTable.Add(AzkallorInterventionId.Lose1Health);
                        AppData.Session.Azkallor.IntervetionTable.Add(AzkallorInterventionId.Lose1Health);
                    }

                    int maxHealth = AppSupportFunctions.GetAttributeValueFromMapObject(AttributeId.Life, selected);
                    if (selected.Health < maxHealth)
                    {
                        AppData.Session.Azkallor.IntervetionTable.Add(AzkallorInterventionId.Gain1HealthPoint);
                    }
                }

                // The speech is added after the intervention begins, so it goes to the dialogue
                // list the intervention uses.
                AppSupportFunctions.BeginAzkallorIntervention(selected, AzkallorInterventionId.None);

                AppData.Session.Data.DialogueSpeeches.Add(new SpeechTextData() { MapObjectName = "Azkallor", Text = selected.Name + ", roll the skull of fate..."});
            }

            return null;
        }

        /// <summary>
        /// Reads a named value from the owner's DynamicVariables list and returns the first entry
        /// with that name. Null means that the owner is not a MapObject, that it has no list, or
        /// that no entry matches.
        /// </summary>
        private object SelectFromDynamicVariable(string name)
        {
            MapObject mapObj = (Owner as MapObject);
            if (mapObj == null)
            {
                return null;
            }

            if (mapObj.DynamicVariables == null)
            {
                return null;
            }

            for (int i = 0; i < mapObj.DynamicVariables.Count; i++)
            {
                if (mapObj.DynamicVariables[i].Name == name)
                {
                    return mapObj.DynamicVariables[i].Value;
                }
            }
            
            return null;
        }

        /// <summary>
        /// Sets one known boolean field on the object. bool.TryParse writes false on a parse
        /// failure, so a value such as "yes" clears the flag rather than leaving it unchanged.
        /// Unknown names do nothing.
        /// </summary>
        private void SetVariableValue(MapObject mapObject, string variableName, string variableValue)
        {
            if (mapObject == null)
            {
                return;
            }

            if (variableName == "IsOpen")
            {
                bool.TryParse(variableValue, out mapObject.IsOpen);
            }

            if (variableName == "HasSearched")
            {
                bool.TryParse(variableValue, out mapObject.HasSearched);
            }

            if (variableName == "IsHidden")
            {
                bool.TryParse(variableValue, out mapObject.IsHidden);
            }

            if (variableName == "IsBroken")
            {
                bool.TryParse(variableValue, out mapObject.IsBroken);
            }

            if (variableName == "IsDead")
            {
                bool.TryParse(variableValue, out mapObject.IsDead);
            }

            if (variableName == "IsDisarmed")
            {
                bool.TryParse(variableValue, out mapObject.IsDisarmed);
            }

            if (variableName == "IsMonsterAwake")
            {
                bool.TryParse(variableValue, out mapObject.IsMonsterAwake);
            }

            if (variableName == "HasTriggered")
            {
                bool.TryParse(variableValue, out mapObject.HasTriggered);
            }            
        }

        /// <summary>
        /// Starts a new dialogue: the speech list and read position are reset, and this component
        /// is registered for the dialogue state. Speech calls that follow in the same script add
        /// the lines in order.
        /// </summary>
        private void BeginDialogue()
        {
            AppData.Session.State = InGameStateId.Dialogue;
            AppData.Session.Data.DialogueSpeeches.Clear();
            AppData.Session.Data.DialogueSpeechIndex = 0;
            AppData.Session.Data.SpeechStarted = false;
            AppData.Session.Data.Script = this;
        }

        /// <summary>
        /// Adds a line to the current dialogue list without starting dialogue, so BeginDialogue
        /// should come first or earlier lines will remain.
        /// </summary>
        private void Speech(string speakerName, string text)
        {
            AppData.Session.Data.DialogueSpeeches.Add(new SpeechTextData()
            {
                MapObjectName = speakerName,
                Text = text
            });
        }

        private string GetName(MapObject mapObject)
        {
            if (mapObject == null)
            {
                return null;
            }

            return mapObject.Name;
        }

        /// <summary>
        /// Searches the whole map, not just this area, for an object with the given name; an empty
        /// name or a missing area gives null.
        /// </summary>
        private GameObject FindByName(string name)
        {
            if (name == null || name == string.Empty || MapAreaRef == null)
            {
                return null;
            }

            return AppHelpers.FindGlobalMapObjectWithName(MapAreaRef.MapRef, name);
        }

        private void StartCutscene()
        {
            AppData.Session.IsPlayingCutscene = true;
        }

        private void EndCutscene()
        {
            AppData.Session.IsPlayingCutscene = false;
        }

        /// <summary>
        /// Picks one Variable child with equal chance. With three Variables, Next(0,3) gives 0..2
        /// and the second pass returns the Value of the child at that index. With none, Next(0,0)
        /// returns 0, no child matches, and the result is null.
        /// </summary>
        private object SelectRandomVariableValue(XmlData functionXml)
        {
            int count = 0;

            for (int i = 0; i < functionXml.Children.Count; i++)
            {
                if (functionXml.Children[i].Type == "Variable")
                {
                    count++;
                }
            }

            int rnd = AppData.Session.Random.Next(0, count);

            count = 0;
            for (int i = 0; i < functionXml.Children.Count; i++)
            {
                if (functionXml.Children[i].Type == "Variable")
                {
                    if (rnd == count)
                    {
                        return functionXml.Children[i].GetValue("Value");
                    }

                    count++;
                }
            }

            return null;
        }

        private void EndGame()
        {
            AppData.Session.Data.GameEnded = true;
        }

        /// <summary>
        /// Rolls 1..100 and runs the node's child Functions when the roll is at most entryChance. A
        /// chance of 30 succeeds on rolls 1-30, so 30 percent of the time; 0 never runs and 100
        /// always does. Only direct Function children run, through ScriptFunction, so Roll children
        /// and Functions nested inside them are not walked.
        /// </summary>
        private void RandomEntry(int entryChance, XmlData functionXml)
        {
            int rnd = AppData.Session.Random.Next(1, 101);
            if (rnd <= entryChance)
            {
                for (int i = 0; i < functionXml.Children.Count; i++)
                {
                    if (functionXml.Children[i].Type == "Function")
                    {
                        ScriptFunction(functionXml.Children[i]);
                    }
                }
            }
        }

        /// <summary>
        /// Each star adds 400 points. The bonus of 1000 points, a sound and 200 party gold comes
        /// only when the count reaches exactly 3, so a fourth star does not repeat it. Every hero
        /// shows the happy emote.
        /// </summary>
        private void LuckyStarReward()
        {
            AppData.Session.Score += 400;
            AppData.Session.LuckyStarsFound++;
            
            App.Singleton.MainPage.GameControl.StarRewardScaleAnimator.Reset();
                        
            if (AppData.Session.LuckyStarsFound == 3)
            {
                AppData.Session.Score += 1000;
                AppAudio.PlaySfx("3stars1");
                AppData.Session.PartyGold += 200;
            }
                        
            for (int i = 0; i < AppData.Session.HeroRefs.Count; i++)
            {
                AppData.Session.HeroRefs[i].HappyTimer = 1.2f;
            }
        }

        private void RetaliationBlade(MapObject character)
        {
            if (character == null)
            {
                return;
            }

            character.RetaliationBlade = true;
        }

        private void HeroismPotion(MapObject character)
        {
            if (character == null)
            {
                return;
            }

            // Gives one extra action this turn by raising ActionsRemaining.
            character.ActionsRemaining++;
        }

        /// <summary>
        /// Reveals hidden, armed traps in a 15-by-15 square (radius 7) around the hero. A trap is
        /// revealed only on an already discovered tile in line of sight. When at least one is
        /// found, the hero speaks one of three random lines and the detection sound plays once.
        /// </summary>
        public static void DetectTraps(MapObject hero)
        {
            bool found = false;

            int radius = 7;

            for (int i = -radius; i <= radius; i++)
            {
                for (int j = -radius; j <= radius; j++)
                {
                    // The outer loop index is the row (Y) offset and the inner one the column (X)
                    // offset. Cells outside the area map to indices that the range check skips.
                    GridCell testPosition = new GridCell(hero.Position.X + j, hero.Position.Y + i);

                    int testIndex = AppHelpers.GetSingleMapRelativeIndex(testPosition, hero.MapAreaRef);
                    if (testIndex < 0 || testIndex >= hero.MapAreaRef.Tiles.Length)
                    {
                        continue;
                    }

                    if (!hero.MapAreaRef.TilesDiscovered[testIndex])
                    {
                        continue;
                    }

                    List<MapObject> tile = hero.MapAreaRef.Tiles[testIndex];
                    if (tile == null || tile.Count == 0)
                    {
                        continue;
                    }

                    for (int k = 0; k < tile.Count; k++)
                    {
                        if (tile[k].Type == MapObjectType.Trap &&
                            tile[k].IsHidden &&
                            !tile[k].IsDisarmed)
                        {
                            if (AppSupportFunctions.HasLineofSight(hero.Position, testPosition, hero.MapAreaRef))
                            {
                                // got one!
                                tile[k].IsHidden = false;

                                App.Singleton.MainPage.GameControl.MapControl.SignalAlpha(tile[k]);

                                found = true;
                            }
                        }
                    }
                }
            }

            if (found)
            {
                int rnd = AppData.Session.Random.Next(0, 3);
                if (rnd == 0)
                {
                    CharacterTalk(hero, "A trap has been found!");
                }
                else if (rnd == 1)
                {
                    CharacterTalk(hero, "Carefull, there is a trap ahead!");
                }
                else if (rnd == 2)
                {
                    CharacterTalk(hero, "Another trap on our path!");
                }

                AppAudio.PlaySfx(SoundId.TrapDetected);
            }
        }

        /// <summary>
        /// Fires the OnTrigger event of the script attached to the given tile. That script is reset
        /// with this activator and the activator's area, and the tile position is put in its slot 0
        /// so functions there can target it. Activator must be set, because its area is read
        /// without a check.
        /// </summary>
        private void RaiseTrigger(MapObject tile)
        {
            if (tile == null)
            {
                return;
            }

            ScriptComponent triggerScript = tile.GetComponent<ScriptComponent>();
            if (triggerScript != null)
            {
                triggerScript.ClearValues(Activator, Activator.MapAreaRef);
                triggerScript.TargetLocations.Add(tile.Position);
                triggerScript.RaiseEvent(AdvancedScriptEventId.OnTrigger);
            }
        }

        private void Disarm(MapObject tile)
        {
            if (tile == null)
            {
                return;
            }

            tile.IsDisarmed = true;
        }

        /// <summary>
        /// Moves the character to the tile's cell. The grid position is changed first, so the
        /// visual position and the hero visibility pass then read the new cell.
        /// </summary>
        private void AlterPosition(MapObject character, MapObject newTile)
        {
            if (character == null)
            {
                return;
            }

            if (newTile == null)
            {
                return;
            }

            AppSupportFunctions.AlterPosition(character, newTile.Position);
            character.SetVisualPositionFromGridPosition();
            AppFunctionsManager.ComputeHeroVisibility(character.MapAreaRef);
        }

        /// <summary>
        /// Reads the stored base value of an attribute, without the adjustments that
        /// GetAttributeValueFromMapObject may apply. Attributes not listed, such as SaveVsTraps,
        /// read as 0.
        /// </summary>
        private int ReadBaseAttribute(AttributeId attributeId, MapObject character)
        {
            if (character == null)
            {
                return 0;
            }

            if (attributeId == AttributeId.Attack)
            {
                return character.Attack;
            }
            if (attributeId == AttributeId.Defense)
            {
                return character.Defense;
            }
            if (attributeId == AttributeId.Life)
            {
                return character.Life;
            }
            if (attributeId == AttributeId.Mind)
            {
                return character.Mind;
            }
            if (attributeId == AttributeId.SaveVsDeath)
            {
                return character.SaveVsDeath;
            }
            if (attributeId == AttributeId.Movement)
            {
                return character.Movement;
            }

            return 0;
        }

        /// <summary>
        /// Gold goes to the shared party purse, not to the character, which only has to be
        /// non-null. The sign is written for gains: 25 shows "+25 gold", while -25 and 0 show "-25
        /// gold" and "0 gold". The text appears over the activator, not over the character.
        /// </summary>
        private void GainGold(int amount, MapObject character)
        {
            if (character == null)
            {
                return;
            }

            AppData.Session.PartyGold += amount;

            if (amount > 0)
            {
                PrintText("+" + amount + " gold");
            }
            else
            {
                PrintText(amount + " gold");
            }
        }

        /// <summary>
        /// Adds a temporary stat change that lasts for length uses of the given usage kind. The
        /// owner of this script is recorded as its source.
        /// </summary>
        private void AlterTemporaryAttribute(int amount, AttributeId attributeId, MapObject character, int length, TemporaryStatEffectUsageId usageId)
        {
            if (character == null)
            {
                return;
            }

            TemporaryStatEffectData newData = new TemporaryStatEffectData();
            newData.Amount = amount;
            newData.AttributeId = attributeId;
            newData.ScriptOwner = Owner;
            newData.UsesRemaining = length;
            newData.UsageId = usageId;

            character.TemporaryStatEffects.Add(newData);
        }

        /// <summary>
        /// Shows a floating speech line for the character. The updater is registered with the
        /// update manager only when it is idle, so it is never added twice, and a new line replaces
        /// the current one. The timer is 1 second plus 0.05 per character: 20 characters last 2
        /// seconds.
        /// </summary>
        public static void CharacterTalk(MapObject character, string text)
        {
            CharacterParallelTalkUpdater updater = character.TalkUpdater;
            if (updater.IsUpdating == false)
            {
                AppFunctionsManager.AddComponentUpdate(updater);
            }

            updater.IsUpdating = true;
            updater.Character = character;
            updater.Text = text;
            updater.Timer = 1.0f + (float)text.Length * (float)0.05f;
        }

        /// <summary>
        /// Same as CharacterTalk but 0.9 seconds per character, so 20 characters last 19 seconds.
        /// </summary>
        public static void CharacterTalkLongSpeech(MapObject character, string text)
        {
            CharacterParallelTalkUpdater updater = character.TalkUpdater;
            if (updater.IsUpdating == false)
            {
                AppFunctionsManager.AddComponentUpdate(updater);
            }

            updater.IsUpdating = true;
            updater.Character = character;
            updater.Text = text;
            updater.Timer = 1.0f + (float)text.Length * (float)0.90f;
        }

        /// <summary>
        /// Applies damage through the shared damage routine, which returns the damage actually
        /// dealt and is told whether a defense roll is allowed. A null or already dead defender is
        /// skipped. The hurt text and the 0.75-second hurt timer appear only when some damage
        /// landed while DeathCheatTimer is above 0.
        /// </summary>
        public static void Damage(int amount, DamageType damageType, MapObject attacker, MapObject defender, bool allowDefenseRoll)
        {
            if (defender == null)
            {
                return;
            }

            if (defender.IsDead)
            {
                return;
            }

            int damageDealt = AppSupportFunctions.ReceiveDamage(attacker, defender, amount, damageType, allowDefenseRoll);

            if (damageDealt > 0 && defender.DeathCheatTimer > 0.0f)
            {
                App.Singleton.MainPage.GameControl.MapControl.PlayNewTextEffect(string.Format("-{0} health!", amount), defender.Position);
                defender.HurtTimer = 0.75f;
            }
        }

        /// <summary>
        /// Changes health and clamps it to the effective Life value before the death check. At 4 of
        /// 6, +5 gives 9 and clamps to 6, while -5 gives -1 and kills the character with no killer
        /// passed. Health is not clamped from below.
        /// </summary>
        private void AlterHealth(int amount, MapObject character)
        {
            if (character == null)
            {
                return;
            }

            character.Health = character.Health + amount;

            int maxHealth = AppSupportFunctions.GetAttributeValueFromMapObject(AttributeId.Life, character);
            if (character.Health > maxHealth)
            {
                character.Health = maxHealth;
            }

            if (character.Health <= 0)
            {
                AppSupportFunctions.KillCharacter(character, null);
            }
        }

        /// <summary>
        /// Permanently shifts one base attribute by amount. AttributeId.Count, the default when no
        /// attributeId Variable is given, and attributes not listed change nothing.
        /// </summary>
        private void AlterAttribute(int amount, AttributeId attributeId, MapObject character)
        {
            if (character == null)
            {
                return;
            }

            if (attributeId == AttributeId.Count)
            {
                return;
            }

            if (attributeId == AttributeId.Attack)
            {
                character.Attack += amount;
                return;
            }
            if (attributeId == AttributeId.Defense)
            {
                character.Defense += amount;
                return;
            }
            if (attributeId == AttributeId.Life)
            {
                character.Life += amount;
                return;
            }
            if (attributeId == AttributeId.SaveVsTraps)
            {
                character.SaveVsTraps += amount;
                return;
            }
            if (attributeId == AttributeId.Mind)
            {
                character.Mind += amount;
                return;
            }
            if (attributeId == AttributeId.Movement)
            {
                character.Movement += amount;
                return;
            }
            if (attributeId == AttributeId.SaveVsDeath)
            {
                character.SaveVsDeath += amount;
                return;
            }
        }

        /// <summary>
        /// Returns the effective attribute value from the shared helper, or 0 for a null character
        /// or for AttributeId.Count.
        /// </summary>
        private int SelectFromAttribute(AttributeId attributeId, MapObject character)
        {
            if (character == null)
            {
                return 0;
            }

            if (attributeId == AttributeId.Count)
            {
                return 0;
            }

            return AppSupportFunctions.GetAttributeValueFromMapObject(attributeId, character);
        }

        /// <summary>
        /// Looks for a valid target on the cell in the given slot, filtered by both group and
        /// alignment from the activator's point of view. A missing filter or a slot at or beyond
        /// the number of target locations gives null.
        /// </summary>
        private MapObject SelectFromTargetGroupAlignmentSlot(TargetGroupId[] groupId, TargetAlignmentId[] alignmentId, int slot)
        {
            if (groupId == null)
            {
                return null;
            }

            if (alignmentId == null)
            {
                return null;
            }

            if (TargetLocations.Count <= slot)
            {
                return null;
            }

            MapObject target = null;
            AppSupportFunctions.GetValidTargetFromTile(Activator, TargetLocations[slot], MapAreaRef, alignmentId, groupId, out target);

            return target;
        }

        private MapObject SelectFromTargetGroupSlot(TargetGroupId[] targetGroup, int slot)
        {
            if (targetGroup == null)
            {
                return null;
            }

            if (TargetLocations.Count <= slot)
            {
                return null;
            }

            MapObject defender;
            // Null is passed for alignment, so only the group filter applies.
            AppSupportFunctions.GetValidTargetFromTile(Activator, TargetLocations[slot], MapAreaRef, null, targetGroup, out defender);

            return defender;
        }

        /// <summary>
        /// A slot without a target location gives cell (0,0), which cannot be told apart from a
        /// real target at the origin.
        /// </summary>
        private GridCell SelectFromTargetLocationSlot(int slot)
        {
            if (TargetLocations.Count <= slot)
            {
                return new GridCell(0, 0);
            }

            return TargetLocations[slot];
        }

        private int Mulitply(int firstNumber, int secondNumber)
        {
            return firstNumber * secondNumber;
        }

        private int Add(int firstNumber, int secondNumber)
        {
            return firstNumber + secondNumber;
        }

        private int Subtract(int firstNumber, int secondNumber)
        {
            return firstNumber - secondNumber;
        }

        /// <summary>
        /// Integer division truncates toward zero, so 7/2 is 3 and -7/2 is -3. secondNumber must be
        /// nonzero, or the division throws.
        /// </summary>
        private int Divide(int firstNumber, int secondNumber)
        {
            return firstNumber / secondNumber;
        }

        /// <summary>
        /// Starts a projectile that may bounce between targets. Session data for the projectile
        /// state is set (attacker, a single defender, this script, a non-default attack, extra
        /// skulls reset to 0) before the launch. The returned projectile is then given a zero
        /// bounce count, the diagonal rule and a bounced-targets list holding the first defender.
        /// </summary>
        public void LaunchBounceProjectile(MapObject attacker, MapObject defender, int maxBounces, bool allowDiagonals)
        {
            if (attacker == null)
            {
                return;
            }

            if (defender == null)
            {
                return;
            }

            AppData.Session.State = InGameStateId.Projectiles;
            AppData.Session.Data.Defenders.Clear();
            AppData.Session.Data.Attacker = attacker;
            AppData.Session.Data.Script = this;
            AppData.Session.Data.IsDefaultAttack = false;
            AppData.Session.Data.AttackSkullsExtra = 0;
            AppData.Session.Data.Defenders.Add(defender);            
            
            Projectile newProj = AppSupportFunctions.LaunchProjectile(attacker.Position, defender.Position, attacker, defender, MapAreaRef, maxBounces);
            newProj.Bounces = 0;            
            newProj.AllowDiagonalBounce = allowDiagonals;
            newProj.BouncedTargets = new List<MapObject>();
            newProj.BouncedTargets.Add(defender);
        }

        /// <summary>
        /// Same setup as the bounce launcher with a bounce limit of 0 and no extra projectile
        /// setup.
        /// </summary>
        public void LaunchImpactProjectile(MapObject attacker, MapObject defender)
        {
            if (attacker == null)
            {
                return;
            }

            if (defender == null)
            {
                return;
            }

            AppData.Session.State = InGameStateId.Projectiles;
            AppData.Session.Data.Defenders.Clear();
            AppData.Session.Data.Attacker = attacker;
            AppData.Session.Data.Script = this;
            AppData.Session.Data.IsDefaultAttack = false;
            AppData.Session.Data.Defenders.Add(defender);
            AppData.Session.Data.AttackSkullsExtra = 0;
            
            AppSupportFunctions.LaunchProjectile(attacker.Position, defender.Position, attacker, defender, MapAreaRef, 0);
        }

        /// <summary>
        /// Only prepares session data for the projectile state (damage type, attacker, one
        /// defender, this script); no projectile object is created here.
        /// </summary>
        public void LaunchProjectile(DamageType damageType, int damageAmount, MapObject attacker, MapObject defender)
        {
            if (attacker == null)
            {
                return;
            }

            if (defender == null)
            {
                return;
            }

            AppData.Session.Data.Defenders.Clear();
            AppData.Session.State = InGameStateId.Projectiles;
            AppData.Session.Data.AttackDamageType = damageType;
            AppData.Session.Data.Attacker = attacker;
            AppData.Session.Data.Defenders.Add(defender);
            AppData.Session.Data.Script = this;
        }

        /// <summary>
        /// Owner must be a MapObject, or the cast gives null and reading Position throws.
        /// </summary>
        public GridCell SelfPosition()
        {
            return (Owner as MapObject).Position;
        }

        /// <summary>
        /// Starts a default attack. The defender list is cleared and extra skulls reset, so
        /// PickAttackTarget and ExtraAttackDamage must come after this call in the script.
        /// </summary>
        public void Attack(MapObject attacker)
        {
            if (attacker == null)
            {
                return;
            }

            AppData.Session.State = InGameStateId.BattleAttack;
            AppData.Session.Data.Attacker = attacker;
            AppData.Session.Data.AttackDamageType = attacker.DamageType;
            AppData.Session.Data.AttackSkullsExtra = 0;

            AppData.Session.Data.IsDefaultAttack = true;
            AppData.Session.Data.Defenders.Clear();
        }

        /// <summary>
        /// Adds one defender to the current attack; calling it several times gives several
        /// defenders.
        /// </summary>
        public void PickAttackTarget(MapObject defender)
        {
            if (defender == null)
            {
                return;
            }

            AppData.Session.Data.Defenders.Add(defender);
        }

        /// <summary>
        /// The arguments are passed to RollDice in the order count, winSides, sides, which differs
        /// from this method's own order.
        /// </summary>
        public int DiceRoll(int winSides, int sides, int count)
        {
            return AppData.Session.RollDice(count, winSides, sides);
        }

        public int SingleRoll(int sides)
        {
            return AppData.Session.Random.Next(1, sides + 1);
        }

        /// <summary>
        /// Inclusive on both ends: min=1 and max=6 give 1..6.
        /// </summary>
        public int RandomValue(int min, int max)
        {
            return AppData.Session.Random.Next(min, max + 1);
        }

        /// <summary>
        /// Drops a gold pickup on the first free tile found around the position; when none is free,
        /// nothing is dropped.
        /// </summary>
        public void DropCoins(int gold, GridCell position)
        {
            // find first non-occupied tile
            GridCell newPosition = position;

            if (AppSupportFunctions.FindEmptyTileAroundPosition(position, MapAreaRef, ref newPosition))
            {
                MapObject coin = new MapObject();
                coin.Type = MapObjectType.Pickup;
                coin.Description = "You can use gold in the village to buy new items and potions.";
                coin.Image = "../Content/Images/goldCoins.png";
                coin.Gold = gold;
                coin.Id = "GoldCoins";
                coin.Layer = MapLayerId.LootGold;
                coin.DisplayName = gold + " gold";
                // Next(0,5) gives 0..4, so the coins are turned by 0, 90, 180, 270 or 360 degrees.
                coin.RenderAngle = AppData.Session.Random.Next(0, 5) * 90;

                // Position and area are set before the visual sync and the tile-index lookup,
                // because both read them from the coin. The coin is then added to the area's
                // object list, to its tile bucket and to the map control, in that order.
                coin.Position = newPosition;
                coin.MapAreaRef = MapAreaRef;
                coin.SetVisualPositionFromGridPosition();

                MapAreaRef.MapObjects.Add(coin);
                MapAreaRef.Tiles[AppHelpers.GetSingleMapRelativeIndex(coin)].Add(coin);
                App.Singleton.MainPage.GameControl.MapControl.OnCreateMapObject(coin);
            }
        }

        public void LearnPower(string powerId, MapObject character)
        {
            AppSupportFunctions.CreateHolderPower(powerId, character);
        }

        /// <summary>
        /// Builds the object from a template on a free tile near the position, gives it its script
        /// component and shows it; when no free tile is found, nothing is created. DropPower
        /// follows the same steps.
        /// </summary>
        public void DropItem(string powerId, GridCell position)
        {
            GridCell newPosition = position;

            // find first non-occupied tile
            if (AppSupportFunctions.FindEmptyTileAroundPosition(position, MapAreaRef, ref newPosition))
            {                
                MapObject power = AppSupportFunctions.CreateMapObjectFromTemplate(powerId, MapAreaRef, newPosition);
                AppSupportFunctions.CreateScriptRefComponent(power, power.MapAreaRef.MapRef);
                
                App.Singleton.MainPage.GameControl.MapControl.OnCreateMapObject(power);
            }
        }

        /// <summary>
        /// Spawns at the exact cell without looking for a free tile. The new character gets full
        /// moves, one action, health equal to its effective Life and an awake state, so it can act
        /// at once.
        /// </summary>
        public void SpawnCharacter(string characterId, GridCell position)
        {
            MapObject newMapObject = AppSupportFunctions.CreateMapObjectFromTemplate(characterId, MapAreaRef, position);
            AppSupportFunctions.CreateScriptRefComponent(newMapObject, newMapObject.MapAreaRef.MapRef);
            newMapObject.MovesRemaining = newMapObject.Movement;
            newMapObject.ActionsRemaining = 1;
            newMapObject.Health = AppSupportFunctions.GetAttributeValueFromMapObject(AttributeId.Life, newMapObject);
            newMapObject.IsMonsterAwake = true;
            App.Singleton.MainPage.GameControl.MapControl.OnCreateMapObject(newMapObject);
        }

        /// <summary>
        /// Like SpawnCharacter, but at the tile's position and with the template named by name; a
        /// null tile does nothing.
        /// </summary>
        public void SpawnObjectOnTile(string name, MapObject tile)
        {
            if (tile == null)
            {
                return;
            }

            MapObject newMapObject = AppSupportFunctions.CreateMapObjectFromTemplate(name, MapAreaRef, tile.Position);
            AppSupportFunctions.CreateScriptRefComponent(newMapObject, newMapObject.MapAreaRef.MapRef);
            newMapObject.MovesRemaining = newMapObject.Movement;
            newMapObject.ActionsRemaining = 1;
            newMapObject.Health = AppSupportFunctions.GetAttributeValueFromMapObject(AttributeId.Life, newMapObject);
            newMapObject.IsMonsterAwake = true;
            App.Singleton.MainPage.GameControl.MapControl.OnCreateMapObject(newMapObject);
        }

        public void DropPower(string powerId, GridCell position)
        {
            GridCell newPosition = position;

            // find first non-occupied tile
            if (AppSupportFunctions.FindEmptyTileAroundPosition(position, MapAreaRef, ref newPosition))
            {
                MapObject power = AppSupportFunctions.CreateMapObjectFromTemplate(powerId, MapAreaRef, newPosition);
                AppSupportFunctions.CreateScriptRefComponent(power, power.MapAreaRef.MapRef);

                App.Singleton.MainPage.GameControl.MapControl.OnCreateMapObject(power);
            }
        }

        /// <summary>
        /// Hands the turn to the given object by setting the next character and switching to the
        /// change-turn state.
        /// </summary>
        private void Activate(MapObject mapObject)
        {
            if (mapObject == null)
            {
                return;
            }

            AppData.Session.State = InGameStateId.ChangeCharacterTurn;
            AppData.Session.Data.NextCharacterTurn = mapObject;            
        }

        /// <summary>
        /// A null object counts as not an enemy.
        /// </summary>
        private bool IsMapobjectEnemyWithTeam(MapObject mapObject, string newTeam)
        {
            if (mapObject == null)
            {
                return false;
            }

            return AppSupportFunctions.AreEnemies(mapObject.Team, newTeam);
        }

        /// <summary>
        /// Moves an object to a new team. It is dropped from HeroRefs when leaving "HeroesA", and
        /// it is added back, with hero visibility recomputed, only when some hero already in
        /// HeroRefs has the new team. When HeroRefs is empty, or no hero shares the team, the
        /// object stays out of the list.
        /// </summary>
        private void JoinTeam(MapObject mapObject, string newTeam)
        {
            if (mapObject == null)
            {
                return;
            }

            if (mapObject.Team == "HeroesA")
            {
                AppData.Session.HeroRefs.Remove(mapObject);
            }

            mapObject.Team = newTeam;

            for (int i = 0; i < AppData.Session.HeroRefs.Count; i++)
            {
                if (mapObject.Team == AppData.Session.HeroRefs[i].Team)
                {
                    AppData.Session.HeroRefs.Add(mapObject);
                    AppFunctionsManager.ComputeHeroVisibility(mapObject.MapAreaRef);
                    return;
                }
            }
        }

        private void GainItem(MapObject mapObject, string itemId)
        {

        }

        private void GainPower(MapObject mapObject, string powerId)
        {

        }

        /// <summary>
        /// Adds gold to the shared party purse; the object only has to be non-null.
        /// </summary>
        private void AlterGold(MapObject mapObject, int gold)
        {
            if (mapObject == null)
            {
                return;
            }

            AppData.Session.PartyGold += gold;
        }

        private void AlterAttribute(MapObject mapObject, AttributeId attributeId, int amount)
        {

        }

        /// <summary>
        /// Spends an action point and then marks the character as having made its move, in that
        /// order.
        /// </summary>
        private void EndTurn(MapObject character)
        {
            if (character == null)
            {
                return;
            }

            AppSupportFunctions.ReduceActionPoint(character);
            AppSupportFunctions.CharacterHasMadeHisMove(character);
        }
    }
}
