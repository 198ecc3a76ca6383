using System;
using System.Collections.Generic;
using System.IO;

namespace DarkQuestSilverlight
{
    /// <summary>
    /// Holds the game data templates (Data*.xml): each top-level element is a template of type
    /// element name, found by its Id. Later loads take precedence over earlier ones.
    /// </summary>
    public class TemplateMonster
    {
        /// <summary>
        /// Templates are kept in load order, and FindTemplate relies on that order to decide which
        /// duplicate wins. The root element itself is not kept, and a null root adds nothing.
        /// </summary>
        List<XmlData> Templates = new List<XmlData>();

        public void Load(Stream stream)
        {
            XmlData root = AppHelpers.LoadXmlDataFromFileContents(stream);
            if (root != null)
            {
                Templates.AddRange(root.Children);
            }
        }

        public XmlData FindTemplate(string type, string id)
        {
            // Searches from the end so a template loaded later overrides an earlier one with the
            // same type and Id. Returns null when none matches.
            for (int i = Templates.Count - 1; i >= 0; i--)
            {
                if (Templates[i].Type == type && Templates[i].GetValue("Id") == id)
                {
                    return Templates[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Unlike FindTemplate, this returns every match in load order, including templates that a
        /// later load overrides.
        /// </summary>
        public List<XmlData> FindAllTypes(string type)
        {
            List<XmlData> list = new List<XmlData>();
            for (int i = 0; i < Templates.Count; i++)
            {
                if (Templates[i].Type == type)
                {
                    list.Add(Templates[i]);
                }
            }
            return list;
        }

        /// <summary>
        /// Builds a GameObject from its template; every child element names a component
        /// (SpecialPowerComponent, ItemComponent, VisualComponent, ScriptComponent) whose
        /// fields are set from the child's attributes. A ScriptComponent's events are its children.
        /// </summary>
        public GameObject CreateGameObject(string id)
        {
            XmlData template = FindTemplate("GameObject", id);
            if (template == null)
            {
                return null;
            }

            GameObject gameObject = new GameObject();
            SetTemplateValuesOnObject(gameObject, template);

            for (int i = 0; i < template.Children.Count; i++)
            {
                // Only element names that resolve in this namespace to a GameObjectComponent
                // subtype are used. Any other child is skipped without error.
                Type type = Type.GetType("DarkQuestSilverlight." + template.Children[i].Type);
                if (type == null || !typeof(GameObjectComponent).IsAssignableFrom(type))
                {
                    continue;
                }

                object component = gameObject.AddComponent(type);
                SetTemplateValuesOnObject(component, template.Children[i]);

                ScriptComponent script = component as ScriptComponent;
                if (script != null)
                {
                    // The whole child node becomes the script source, after its attributes have
                    // already been set as fields.
                    script.Scripts = template.Children[i];
                }
            }

            return gameObject;
        }

        public bool IsTemplateIdOfType(string id, string componentType)
        {
            XmlData template = FindTemplate("GameObject", id);
            return template != null && template.GetFirstChildType(componentType) != null;
        }

        /// <summary>
        /// Converts the children of a node into advanced scripts: the element name is the
        /// AdvancedScriptId, attributes are its values, "Variable" children its variables.
        /// </summary>
        public AdvancedScript[] CreateNestedScriptFromTemplate(XmlData data)
        {
            List<AdvancedScript> scripts = new List<AdvancedScript>();

            for (int i = 0; i < data.Children.Count; i++)
            {
                XmlData child = data.Children[i];
                // Variable elements are not scripts. They are gathered into the parent script's
                // Variables below.
                if (child.Type == "Variable")
                {
                    continue;
                }

                AdvancedScript script = new AdvancedScript();
                script.InnerData = child;
                // Matching is case-insensitive. An unknown name leaves Id at the enum's default
                // value.
                Enum.TryParse(child.Type, true, out script.Id);
                script.NameValues = child.NameValues.ToArray();

                List<ScriptVariable> variables = new List<ScriptVariable>();
                for (int j = 0; j < child.Children.Count; j++)
                {
                    if (child.Children[j].Type == "Variable")
                    {
                        variables.Add(new ScriptVariable()
                        {
                            Id = child.Children[j].GetValue("Id"),
                            Name = child.Children[j].GetValue("Name"),
                            Value = child.Children[j].GetValue("Value")
                        });
                    }
                }
                script.Variables = variables.ToArray();
                // Recurses, so script nesting follows the XML nesting to any depth.
                script.Subscripts = CreateNestedScriptFromTemplate(child);

                scripts.Add(script);
            }

            return scripts.ToArray();
        }

        /// <summary>
        /// Sets each public field of the target named by an attribute, converted to the field's type.
        /// Attributes that name no field are ignored.
        /// </summary>
        public void SetTemplateValuesOnObject(object target, XmlData data)
        {
            if (target == null || data == null)
            {
                return;
            }

            Type type = target.GetType();
            for (int i = 0; i < data.NameValues.Count; i++)
            {
                var field = type.GetField(data.NameValues[i].Name);
                // Only public instance fields that are writable are set. Properties, static fields
                // and readonly fields are never set from attributes.
                if (field == null || field.IsStatic || field.IsInitOnly)
                {
                    continue;
                }

                AppHelpers.SetVariableFromField(field, target, data.NameValues[i].Value);
            }
        }
    }
}
