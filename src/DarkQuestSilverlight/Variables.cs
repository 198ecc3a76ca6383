/*
 * A general bag of slots: fixed numbers of object, string, int, byte, grid-cell and bool fields, a
 * time snapshot with a lifespan, a session mode id and a NextVariables link that can chain
 * instances.
 */
using Microsoft.Xna.Framework;

namespace DarkQuestSilverlight
{
    public class Variables
    {
        public object ObjectSlot1;
        public object ObjectSlot2;
        public object ObjectSlot3;
        public object ObjectSlot4;

        public string StringSlot1;
        public string StringSlot2;
        public string StringSlot3;

        public int Int1;
        public int Int2;
        public int Int3;

        public float TimeSnapshot = 0f;
        public float TimeSnapshotLifespan = 0f;

        public byte Byte1;
        public byte Byte2;
        public byte Byte3;
        public byte Byte4;

        public GridCell GridCellSlot1;
        public GridCell GridCellSlot2;
        public GridCell GridCellSlot3;
        public GridCell GridCellSlot4;

        public bool Bool1;
        public bool Bool2;

        public Variables NextVariables = null;

        public GameSessionModeId SessionId;

        /// <summary>
        /// Returns a new instance on every call, with all slots at their defaults and NextVariables
        /// null.
        /// </summary>
        public static Variables Create()
        {
            Variables variables = new Variables();
            return variables;
        }

        public static void Recycle(Variables variables)
        {

        }

    }
}
