/*
 * Treasure stores gold bounds and a trap for one treasure id; MultiTreasure parses and rebuilds
 * entries of the form id:chance% separated by semicolons.
 */
using System;

namespace DarkQuestSilverlight
{
    public class Treasure
    {
        public int Id;
        public int MinGold;
        public int MaxGold;
        public TrapTypeId Trap;
    }

    public class MultiTreasure
    {
        public int[] TreasureId;
        public int[] DropChance;

        public MultiTreasure(string text)
        {
            string[] splitted = text.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            TreasureId = new int[splitted.Length];
            DropChance = new int[splitted.Length];
            for (int index = 0; index < splitted.Length; index++)
            {
                string[] splittedColon = splitted[index].Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
                TreasureId[index] = int.Parse(splittedColon[0]);
                // The last character of the chance part is cut off unchecked as the '%';
                // "3:50%;7:10%" gives ids {3, 7} and chances {50, 10}, and empty entries from a
                // trailing ';' are skipped by the split.
                DropChance[index] = int.Parse(splittedColon[1].Substring(0, splittedColon[1].Length - 1));
            }
        }

        public override string ToString()
        {
            string str = "";
            for (int index = 0; index < TreasureId.Length; index++)
            {
                str += TreasureId[index].ToString() + ":" + DropChance[index].ToString() + "%";
                if (index < TreasureId.Length - 1)
                    str += ";";
            }
            return str;
        }
    }
}
