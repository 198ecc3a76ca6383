/*
 * Value types for numbers that are either additive or percentages, whose text forms mark
 * percentages with a trailing '%', plus Spell, a game object holding its targets, items,
 * subscribers, caster and scripts per event.
 */
using System.Collections.Generic;
using XNAClient;

namespace DarkQuestSilverlight
{
    public struct ValueModifier
    {
        public int Value;
        public ValueModifierId Id;

        public ValueModifier(int value, ValueModifierId id)
        {
            this.Value = value;
            this.Id = id;
        }

        /// <summary>
        /// Parses "25%" into 25 as a percentage and "-3" into -3 as additive; int.Parse throws on
        /// non-numeric text, and an empty string throws IndexOutOfRangeException when the last
        /// character is read.
        /// </summary>
        public ValueModifier(string value)
        {
            if (value[value.Length - 1] == '%')
            {
                Value = int.Parse(value.Remove(value.Length - 1));
                Id = ValueModifierId.Percentage;
            }
            else
            {
                Value = int.Parse(value);
                Id = ValueModifierId.Additive;
            }
        }

        public ValueModifier(int value)
        {
            Value = value;
            Id = ValueModifierId.Additive;
        }

        /// <summary>
        /// Inverse of the string constructor, so "25%" parses and prints back the same.
        /// </summary>
        public override string ToString()
        {
            if (Id == ValueModifierId.Percentage)
                return Value.ToString() + "%";
            else
                return Value.ToString();
        }
    }

    public struct DoubleValueModifier
    {
        public int ValueA;
        public int ValueB;
        public ValueModifierId Modifier;

        public DoubleValueModifier(int valueA, int valueB, ValueModifierId id)
        {
            this.ValueA = valueA;
            this.ValueB = valueB;
            this.Modifier = id;
        }

        public DoubleValueModifier(int valueA, int valueB)
        {
            this.ValueA = valueA;
            this.ValueB = valueB;
            this.Modifier = ValueModifierId.Additive;
        }

        /// <summary>
        /// One modifier covers both values: (5, 10, Percentage) prints "5%, 10%".
        /// </summary>
        public override string ToString()
        {
            if (Modifier == ValueModifierId.Percentage)
                return ValueA.ToString() + "%, " + ValueB.ToString() + "%";
            else
                return ValueA.ToString() + ", " + ValueB.ToString();
        }
    }

    public struct DoubleValue
    {
        public int ValueA;
        public int ValueB;

        public DoubleValue(int valueA, int valueB)
        {
            this.ValueA = valueA;
            this.ValueB = valueB;
        }

        public override string ToString()
        {
            return ValueA.ToString() + ", " + ValueB.ToString();
        }
    }

    public class Spell : GameObject
    {
        public int Level;
        public List<MapObject> Targets = new List<MapObject>();
        /// <summary>
        /// 34 event slots, each null until given its own array of scripts.
        /// </summary>
        public AdvancedScript[][] PerEventScripts = new AdvancedScript[34][];
        public List<ItemComponent> Items = new List<ItemComponent>();
        public int TurnCreated;
        public List<MapObject> Subscribers = new List<MapObject>();
        public MapObject Caster;
        public Map MapRef;
        public GridCell TargetedLocation;
        public SpellCastMethod CastMethod;
        /// <summary>
        /// AdvancedScript as shown defines no equality override, so keys match by object reference,
        /// not by Id.
        /// </summary>
        public Dictionary<AdvancedScript, List<MapObject>> MapObjectsAffected = new Dictionary<AdvancedScript, List<MapObject>>();
    }
}
