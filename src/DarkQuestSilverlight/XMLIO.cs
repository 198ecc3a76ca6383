/*
 * Holds a tree of typed nodes with name/value attributes, converts it to and from a binary form,
 * and writes it as XML-like text. Lookups by name or type ignore case and return the first match.
 * AddXmlWithId walks the whole subtree depth-first, collecting nodes whose Id value equals the
 * given id. Read and Write(BinaryWriter) use the same layout: type, attribute count, each name and
 * value, child count, then each child recursively.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Text;
using System.IO;

namespace DarkQuestSilverlight
{
    public class XmlData
    {
        public string Type;
        public List<NameValuePair> NameValues = new List<NameValuePair>(); 
        public List<XmlData> Children = new List<XmlData>();
        public XmlData Parent;
        public XmlData Root;

        /// <summary>
        /// Removes only the first entry whose name matches regardless of case. Later duplicates
        /// stay, and no match leaves the list unchanged.
        /// </summary>
        public void Remove(string name)
        {
            name = name.ToLower();
            for (int i = 0; i < NameValues.Count; i++ )
            {
                if (NameValues[i].Name.ToLower() == name)
                {
                    NameValues.RemoveAt(i);
                    break;
                }
            }
        }

        /// <summary>
        /// Pre-order: a node is added before its descendants. The id comparison is case-sensitive,
        /// and a node without an Id yields null, which matches only a null id.
        /// </summary>
        public void AddXmlWithId(string id, List<XmlData> xmlList)
        {
            string valueId = GetValue("Id");

            if (valueId == id)
                xmlList.Add(this);

            for (int i = 0; i < Children.Count; i++)
                Children[i].AddXmlWithId(id, xmlList);
        }

        /// <summary>
        /// Returns the first child whose Type matches regardless of case, or null when none does.
        /// </summary>
        public XmlData GetFirstChildType(string type)
        {
            type = type.ToLower();
            for (int i = 0; i < Children.Count; i++)
            {
                if (Children[i].Type.ToLower() == type)
                    return Children[i];
            }

            return null;
        }

        /// <summary>
        /// Returns null when the name is absent, which callers can tell apart from an empty value.
        /// </summary>
        public string GetValue(string name)
        {
            name = name.ToLower();
            for (int i = 0; i < NameValues.Count; i++)
            {
                if (NameValues[i].Name.ToLower() == name)
                {
                    return NameValues[i].Value;
                }
            }

            return null;
        }
        

        /// <summary>
        /// Appends to the existing NameValues and Children, so reading into a fresh node rebuilds
        /// the written tree exactly. Parent and Root are not set on the nodes created here.
        /// </summary>
        public void Read(BinaryReader reader)
        {
            Type = reader.ReadString();

            // The count drives the loop, so a count of zero or less reads no attributes.
            int length = reader.ReadInt32();

            for (int i = 0; i < length; i++)
            {
                string name = reader.ReadString();
                string value = reader.ReadString();
                NameValues.Add(new NameValuePair(name, value));
            }

            int childCount = reader.ReadInt32();

            for (int i = 0; i < childCount; i++)
            {
                XmlData xmlNode = new XmlData();
                xmlNode.Read(reader);
                Children.Add(xmlNode);
            }
        }

        /// <summary>
        /// Writes the layout that Read expects. Strings use BinaryWriter's length-prefixed form,
        /// which ReadString reads back.
        /// </summary>
        public void Write(BinaryWriter writer)
        {
            writer.Write(Type);
            writer.Write(NameValues.Count);
            for (int i = 0; i < NameValues.Count; i++)
            {
                writer.Write(NameValues[i].Name);
                writer.Write(NameValues[i].Value);
            }

            writer.Write(Children.Count);

            if (Children.Count > 0)
            {
                for (int i = 0; i < Children.Count; i++)
                {
                    Children[i].Write(writer);
                }
            }
        }

        /// <summary>
        /// Attributes are written in list order, each followed by a space. Childless nodes close
        /// with " /&gt;", for example Type "Item" with Id=5 gives &lt;Item Id="5"  /&gt; after a
        /// "\n\r\t" prefix. Nodes with children nest them and end with "&lt;/Type&gt;".
        /// </summary>
        public void Write(StringBuilder textBuilder)
        {
            textBuilder.Append("\n\r\t");
            textBuilder.Append("<");
            textBuilder.Append(Type);
            textBuilder.Append(" ");

            for (int i = 0; i < NameValues.Count; i++)
            {
                textBuilder.Append(NameValues[i].Name);
                textBuilder.Append("=\"");
                textBuilder.Append(NameValues[i].Value);
                textBuilder.Append("\" ");
            }

            if (Children.Count > 0)
            {
                textBuilder.Append(" >");

                for (int i = 0; i < Children.Count; i++)
                {
                    Children[i].Write(textBuilder);
                }

                textBuilder.Append("\n\r</");
                textBuilder.Append(Type);
                textBuilder.Append(">");
            }
            else
            {
                textBuilder.Append(" />");
            }
        }
    }
}
