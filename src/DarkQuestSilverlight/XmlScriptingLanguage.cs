/*
 * Runs scripts stored as XmlData trees by calling methods of the running class through reflection.
 * The constructor indexes public methods by name. Execute walks each child through
 * RecursiveFunctionCall, which sends Function and ConditionalEntry nodes to ScriptFunction and
 * branches Roll nodes on a random number. ScriptFunction turns Variable children into arguments,
 * calls the named method and can keep the result under a RefAs name for SelectFromRefAs.
 * GetMethods also returns public static members, so scripts can name the static helpers.
 */
using System;
using System.Reflection;
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace DarkQuestSilverlight
{
	public class XmlScriptingLanguage
	{
		protected List<object> GlobalVariables = new List<object>();
		protected Dictionary<string, object> GlobalReferences = new Dictionary<string, object>();

		protected Dictionary<string, System.Reflection.MethodInfo> Methods = new Dictionary<string, MethodInfo>();

		public XmlScriptingLanguage()
		{
			Assembly assembly = this.GetType().Assembly;
			// GetType gives the runtime type, so a subclass's public methods are indexed too.
			Type type = this.GetType();

			if (type != null)
			{
				System.Reflection.MethodInfo[] methods = type.GetMethods();
				for (int i = 0; i < methods.Length; ++i)
				{
					// Keyed by plain name, so a script picks a method by name alone, never by
					// parameter types.
					Methods.Add(methods[i].Name, methods[i]);
				}
			}
		}

		public void Execute(XmlData xml)
		{
			for (int i = 0; i < xml.Children.Count; ++i)
			{
				RecursiveFunctionCall(xml.Children[i]);
			}
		}

		protected void RecursiveFunctionCall(XmlData function)
		{
			if (function.Type == "Function" || function.Type == "ConditionalEntry")
			{
				ScriptFunction(function);
			}

			// Roll draws 1 to Sides inclusive and runs every RollNumber child whose Min..Max holds
			// the draw; with Sides 6 and Min 1 Max 3, that child runs on 1, 2 or 3. A missing or
			// unparsable bound becomes 0, since TryParse overwrites the default 1.
			if (function.Type == "Roll")
			{
				string value = function.GetValue("Sides");
				if (value != null)
				{
					int intvalue = 0;
					if (Int32.TryParse(value, out intvalue))
					{
						int rolled = AppData.Session.Random.Next(1, intvalue + 1);

						for (int childIndex = 0; childIndex < function.Children.Count; ++childIndex)
						{
							if (function.Children[childIndex].Type == "RollNumber")
							{
								string minValue = function.Children[childIndex].GetValue("Min");
								string maxValue = function.Children[childIndex].GetValue("Max");
								int min = 1;
								int max = 1;
								int.TryParse(minValue, out min);
								int.TryParse(maxValue, out max);
								if (rolled >= min && rolled <= max)
								{
									RecursiveFunctionCall(function.Children[childIndex]);
								}
							}
						}
					}
				}
			}

			// ScriptFunction reads only Variable children, so this loop is what runs nested
			// Function and Roll nodes, after the node itself and in document order.
			for (int childIndex = 0; childIndex < function.Children.Count; ++childIndex)
			{
				if (function.Children[childIndex].Type == "Function" ||
					function.Children[childIndex].Type == "Roll")
				{
					RecursiveFunctionCall(function.Children[childIndex]);
				}
			}
		}

		protected object DataStructure(XmlData dataScriptFunction)
		{
			// Build the object
			object obj = Activator.CreateInstance(Type.GetType(dataScriptFunction.GetValue("Id")));

			List<object> variables = new List<object>();
			for (int i = 0; i < dataScriptFunction.Children.Count; ++i)
			{
				string name = dataScriptFunction.Children[i].GetValue("Id");
				string value = dataScriptFunction.Children[i].GetValue("Value");
				if (dataScriptFunction.Children[i].Type == "Variable")
				{
					if (value != null)
					{
						variables.Add(value);
					}
					else if (dataScriptFunction.Children[i].Children.Count > 0)
					{
						variables.Add(ScriptFunction(dataScriptFunction.Children[i].Children[0]));
					}
				}
			}

			// Fields are filled in GetFields order from the Variable children in document order,
			// each as its string form, so there must be a child for every public field.
			FieldInfo[] fieldInfo = obj.GetType().GetFields();
			for (int v = 0; v < fieldInfo.Length; ++v)
			{
				AppHelpers.SetVariableFromField(fieldInfo[v], obj, variables[v].ToString());
			}

			return obj;
		}

		protected object ScriptFunction(XmlData scriptFunction)
		{
			string name = scriptFunction.GetValue("Id");
			List<object> variables = new List<object>();
			for (int i = 0; i < scriptFunction.Children.Count; ++i)
			{
				string objectName = scriptFunction.Children[i].GetValue("Id");
				string value = scriptFunction.Children[i].GetValue("Value");
				string type = scriptFunction.Children[i].GetValue("Type");
				if (scriptFunction.Children[i].Type == "Variable")
				{
					// Each Variable yields one argument: a built DataStructure, the literal Value
					// string, or its first child's call result; a Variable with none of these adds
					// nothing.
					if (type == "DataStructure")
					{
						variables.Add(DataStructure(scriptFunction.Children[i].Children[0]));
					}
					else if (value != null)
					{
						variables.Add(value);
					}
					else if(scriptFunction.Children[i].Children.Count > 0)
					{
						variables.Add(ScriptFunction(scriptFunction.Children[i].Children[0]));
					}
				}
			}

			object obj = CallMethodFromName(name, variables);
			if (obj != null)
			{
				string refAs = scriptFunction.GetValue("RefAs");
				// Dictionary.Add throws on a repeated key, so each RefAs name is stored once per
				// instance.
				if (refAs != null)
				{
					GlobalReferences.Add(refAs, obj);
				}
			}

			return obj;
		}

		protected object CallMethodFromName(string name, List<object> parameters)
		{
			MethodInfo v = null;
			if (Methods.TryGetValue(name, out v))
			{
				// Arguments pass as built, so string literals bind only to string parameters; an
				// unknown name returns null without a call.
				if (parameters.Count > 0)
				{
					return v.Invoke(this, parameters.ToArray());
				}

				return v.Invoke(this, null);
			}

			return null;
		}

		public static Map LoadMapFromDisk(string mapId)
		{
			XmlData scriptHeader = AppHelpers.LoadMapFromPackagedContents(mapId);
			Map map = AppSupportFunctions.CreateMap(scriptHeader);
			map.XmlHeader = scriptHeader;
			map.Id = mapId;
			AppData.Session.Map = map;

			return map;
		}

		public static Map LoadMapFromGenerator(RandomGeneratorSettings settings)
		{
			XmlData scriptHeader = AppHelpers.CreateXmlMapFromRandomGenerator(AppData.Session.LevelGeneratorRandom, settings);
			Map map = AppSupportFunctions.CreateMap(scriptHeader);
			map.XmlHeader = scriptHeader;
			map.Id = null;
			AppData.Session.Map = map;

			return map;
		}

		public object SelectFromRefAs(string name)
		{
			object obj = null;
			GlobalReferences.TryGetValue(name, out obj);

			return obj;
		}

		public static int RandomValue(string min, string max)
		{
			// Next excludes its upper bound, hence +1: "2" and "5" give 2 to 5 inclusive.
			return AppData.Session.Random.Next(int.Parse(min), int.Parse(max)+1);
		}

		public static MapObject CreateHero(string id)
		{
			MapObject member = AppSupportFunctions.CreateHeroCharacter(id);
			AppData.Session.HeroRefs.Add(member);
			return member;
		}

		public static void JoinTeam(MapObject mapObject, string newTeam)
		{
			mapObject.Team = newTeam;
		}
	}
}
