/*
 * Holds one parsed script node: an id, name/value pairs read by GetValue, nested subscripts
 * returned through the IScripts property, script variables and an XmlData payload.
 */
using System.Windows;
using Microsoft.Xna.Framework;

namespace DarkQuestSilverlight
{
    public class AdvancedScript : IScripts
    {
        public AdvancedScriptId Id;
        public NameValuePair[] NameValues;
        public AdvancedScript[] Subscripts;
        public ScriptVariable[] Variables;
        public XmlData InnerData;

        public AdvancedScript[] IScripts
        {
            get
            {
                return Subscripts;
            }
        }

        /// <summary>
        /// Searches in order and returns the first pair whose Name matches exactly
        /// (case-sensitive), or null when none does; NameValues must not be null.
        /// </summary>
        public string GetValue(string name)
        {
            for (int index = 0; index < NameValues.Length; index++)
            {
                if (NameValues[index].Name == name)
                    return NameValues[index].Value;
            }
            return null;
        }
    }
}
