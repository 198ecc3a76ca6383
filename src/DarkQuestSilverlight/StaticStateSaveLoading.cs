using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
#if !WINDOWS_PHONE
using System.IO.Compression;
#endif
using System.Threading;
using Microsoft.Xna.Framework;

using XNAClient;

namespace DarkQuestSilverlight
{
	public static class StateSaveLoading
	{
		static int FileVersion = 1;
		static StringBuilder TextBuilder = new StringBuilder(512000);
		static char[] CharTextBuilder = new char[512000];
		static byte[] TempVisibilityArray = new byte[1 * 1024 * 100];

		enum FileDataEnty : ushort
		{
			Unknown,
			FileVersion,
			XmlMap,
			MapAreas,
			MapArea,
			Visibility,
		}

		// Threaded
		static Thread AsyncSaveThread;
		static XmlData XmlRoot;
		static string SaveFileName;
		static Map Map;
		static object LockObject = new object();
		static AutoResetEvent _pauseEvent = new AutoResetEvent(false);
		public static bool IsSaving = false;
		
		// SPECIAL optimiszed map object element ids, match the element names in order ( "Id"(0), "Name"(1), etc
		enum MapObjectElementId : byte
		{
			Id,
			Name,
			Position,
			PixelOffset,
			TileIndex,
			DropId,
			LinkToObject,
			IsDead,
			IsCharmedThisTurn,
			IsBlindedThisTurn,
			Health,
			BlockMagicCharges,
			IsBlockingAttacksThisTurn,
			IsExitedDungeon,
			IsMonsterAwake,
			IsPowerUp,
			MovesRemaining,
			RetaliationBlade,
			ActionsRemaining,
			RenderAngle,
			Team,
			Gold,
			MovementPoolRemaining,
			HasTriggered,
			IsBroken,
			IsOpen,
			HasSearched,
			IsDisarmed,
			IsHidden,
			ScriptRefs,
			SkillIds,
			EndMapObject,
			Count,
		}
		static string[] GCMapObjectElementIdString = new string[(int)MapObjectElementId.Count];
		static string GCHelperTrue = "true";
		static string GCHelperFalse = "false";

		static string[] GCHelperNumbers = new string[1000];
		static string[] GCHelperNumbersNegative = new string[1000];

		static bool WriteToMapOnly;

		static StateSaveLoading()
		{
			AsyncSaveThread = new Thread(AsyncSaving);
			AsyncSaveThread.IsBackground = true;
			AsyncSaveThread.Start();

			for (int i = 0; i < 1000; ++i)
			{
				GCHelperNumbers[i] = i.ToString();
				GCHelperNumbersNegative[i] = ("-" + i.ToString());
			}

			for (int i = 0; i < GCMapObjectElementIdString.Length; ++i)
			{
				GCMapObjectElementIdString[i] = ((MapObjectElementId)i).ToString();
			}
		}

		public static void CopyIntoString(StringBuilder dest_string, char[] char_buffer, int length)
		{
			for (int i = 0; i < length; ++i)
			{
				char_buffer[i] = dest_string[i];
			}
		}

		public static void AsyncSaving()
		{
			Thread.CurrentThread.SetProcessorAffinity(3);
			AppData.CurrentThreadId = ThreadId.Thread1;
			while (true)
			{
				if (Map == null)
				{
					_pauseEvent.WaitOne();
				}

				lock (LockObject)
				{
					try
					{
						WriteMapToTextBuilder(Map);

						Stream file = Game1.Singleton.GameStorage.CreateFile(SaveFileName);
						if (file != null)
						{
							using (BinaryWriter writer = new BinaryWriter(file))
							{
								writer.Write((ushort)FileDataEnty.FileVersion);
								writer.Write(FileVersion);

								CopyIntoString(TextBuilder, CharTextBuilder, TextBuilder.Length);
								writer.Write((ushort)FileDataEnty.XmlMap);
								writer.Write((int)TextBuilder.Length);
								writer.Write(CharTextBuilder, 0, TextBuilder.Length);

								writer.Write((ushort)FileDataEnty.MapAreas);
								int areaCount = Map.Areas.Count;
								writer.Write(areaCount);

								for (int y = 0; y < Map.Areas.Count; ++y)
								{
									writer.Write((ushort)FileDataEnty.MapArea);

									writer.Write((ushort)FileDataEnty.Visibility);
									writer.Write(Map.Areas[y].TilesDiscovered.Length);
									for (int z = 0; z < Map.Areas[y].TilesDiscovered.Length; ++z)
									{
										TempVisibilityArray[z] =
											(!Map.Areas[y].TilesDiscovered[z] ? (byte)0 : (byte)1);
									}
									writer.Write(TempVisibilityArray, 0, Map.Areas[y].TilesDiscovered.Length);
								}

								writer.Close();
							}
						}
					}
					catch (Exception)
					{
						// Just in case the thread is still running when the app closed
					}

					Map = null;
					IsSaving = false;
				}
			}
		}

		public static void SaveStaticObjects(Map map, string saveFileName)
		{
			StringBuilder staticObjectBuilder = new StringBuilder(100000);
			StringBuilder backupBuilder = TextBuilder;

			TextBuilder = staticObjectBuilder;

			for (int a = 0; a < map.Areas.Count; ++a)
			{
				if (a > 0)
				{
					staticObjectBuilder.Append(GCStaticAreaSeparator);
				}
				for (int o = 0; o < map.Areas[a].MapObjects.Count; ++o)
				{
					MapObject mapObject = map.Areas[a].MapObjects[o];
					if (mapObject.Type == MapObjectType.Wall ||
						mapObject.Type == 0 ||
						mapObject.Type == MapObjectType.Decoration)
					{
						WriteMapObject(mapObject);
					}
				}
			}

			char[] staticCharBuffer = new char[staticObjectBuilder.Length];
			CopyIntoString(staticObjectBuilder, staticCharBuffer, staticObjectBuilder.Length);

			Stream file = Game1.Singleton.GameStorage.CreateFile(saveFileName);
			if (file != null)
			{
				using (BinaryWriter writer = new BinaryWriter(file))
				{
					writer.Write(FileVersion);
					writer.Write((int)staticCharBuffer.Length);
					writer.Write(staticCharBuffer, 0, staticCharBuffer.Length);
				}

				TextBuilder = backupBuilder;
				file.Close();
			}
		}

		static void WriteMapToTextBuilder(Map map)
		{
			TextBuilder.Remove(0, TextBuilder.Length);

			HelperWriteXmlBegin("Map");
			for (int a = 0; a < map.XmlHeader.NameValues.Count; ++a)
			{
				HelperWriteXmlParameter(map.XmlHeader.NameValues[a].Name, map.XmlHeader.NameValues[a].Value);
			}
			HelperWriteXmlBeginChildren();
			for (int c = 0; c < map.Counters.Count; ++c)
			{
				HelperWriteXmlBegin("Counter");
				HelperWriteXmlParameter("Id", map.Counters[c].Id);
				HelperWriteXmlParameter("Value", map.Counters[c].Value);
				HelperWriteXmlBeginChildren();
				map.Counters[c].Script.Scripts.Write(TextBuilder);
				HelperWriteXmlClose(true, "Counter");
			}

			for (int r = 0; r < map.ScriptRefs.Count; ++r)
			{
				map.ScriptRefs[r].Write(TextBuilder);
			}

			HelperWriteXmlBegin("Areas");
			HelperWriteXmlBeginChildren();
			for (int areaIndex = 0; areaIndex < map.Areas.Count; ++areaIndex)
			{
				HelperWriteXmlBegin("Area");
				HelperWriteXmlBeginChildren();

				HelperWriteXmlBegin("MapObjects");
				HelperWriteXmlBeginChildren();
				for (int i = 0; i < map.Areas[areaIndex].MapObjects.Count; ++i)
				{
					MapObject mapObject = map.Areas[areaIndex].MapObjects[i];
					if (mapObject.Type != MapObjectType.Wall &&
						mapObject.Type != 0 &&
						mapObject.Type != MapObjectType.Decoration)
					{
						WriteMapObject(mapObject);
					}
				}
				HelperWriteXmlClose(true, "MapObjects");

				HelperWriteXmlClose(true, "Area");
			}
			HelperWriteXmlClose(true, "Areas");

			HelperWriteXmlClose(true, "Map");
			AppHelpers.ReportTimeLog("SAVE: ");
		}

		public static void Save(Map map, string fileName)
		{
			lock (LockObject)
			{
				IsSaving = true;
				SaveFileName = fileName;
				Map = map;
				_pauseEvent.Set();
			}
		}

		static void WriteMapObject(MapObject mapObjectRef)
		{
			HelperWriteXmlBegin("MapObject");
			HelperWriteXmlParameter(GCMapObjectElementIdString[(int)MapObjectElementId.Name], mapObjectRef.Name);
			HelperWriteXmlParameter(GCMapObjectElementIdString[(int)MapObjectElementId.Id], mapObjectRef.Id);
			HelperWriteXmlParameter(GCMapObjectElementIdString[(int)MapObjectElementId.Position], mapObjectRef.Position);
			
			if (mapObjectRef.PixelOffset != Vector2.Zero)
			{
				HelperWriteXmlParameter(GCMapObjectElementIdString[(int)MapObjectElementId.PixelOffset], mapObjectRef.PixelOffset);
			}
			if (mapObjectRef.TileIndex != GridCell.Zero)
			{
				HelperWriteXmlParameter(GCMapObjectElementIdString[(int)MapObjectElementId.TileIndex], mapObjectRef.TileIndex);
			}

			if (mapObjectRef.DropId != null)
			{
				HelperWriteXmlParameter(GCMapObjectElementIdString[(int)MapObjectElementId.DropId], mapObjectRef.DropId);
			}
			if (mapObjectRef.LinkToObject != null)
			{
				HelperWriteXmlParameter(GCMapObjectElementIdString[(int)MapObjectElementId.LinkToObject], mapObjectRef.LinkToObject);
			}
			if (mapObjectRef.IsDead == true)
			{
				HelperWriteXmlParameter(GCMapObjectElementIdString[(int)MapObjectElementId.IsDead], mapObjectRef.IsDead);
			}

			if (mapObjectRef.IsCharmedThisTurn == true)
			{
				HelperWriteXmlParameter(GCMapObjectElementIdString[(int)MapObjectElementId.IsCharmedThisTurn], mapObjectRef.IsCharmedThisTurn);
			}
			if (mapObjectRef.IsBlindedThisTurn == true)
			{
				HelperWriteXmlParameter(GCMapObjectElementIdString[(int)MapObjectElementId.IsBlindedThisTurn], mapObjectRef.IsBlindedThisTurn);
			}
			if (mapObjectRef.Health != 0)
			{
				HelperWriteXmlParameter(GCMapObjectElementIdString[(int)MapObjectElementId.Health], mapObjectRef.Health);
			}

			if (mapObjectRef.BlockMagicCharges != 0)
			{
				HelperWriteXmlParameter(GCMapObjectElementIdString[(int)MapObjectElementId.BlockMagicCharges], mapObjectRef.BlockMagicCharges);
			}
			if (mapObjectRef.IsBlockingAttacksThisTurn == true)
			{
				HelperWriteXmlParameter(GCMapObjectElementIdString[(int)MapObjectElementId.IsBlockingAttacksThisTurn], mapObjectRef.IsBlockingAttacksThisTurn);
			}
			if (mapObjectRef.IsExitedDungeon == true)
			{
				HelperWriteXmlParameter(GCMapObjectElementIdString[(int)MapObjectElementId.IsExitedDungeon], mapObjectRef.IsExitedDungeon);
			}

			if (mapObjectRef.IsMonsterAwake == true)
			{
				HelperWriteXmlParameter(GCMapObjectElementIdString[(int)MapObjectElementId.IsMonsterAwake], mapObjectRef.IsMonsterAwake);
			}
			if (mapObjectRef.IsPowerUp == true)
			{
				HelperWriteXmlParameter(GCMapObjectElementIdString[(int)MapObjectElementId.IsPowerUp], mapObjectRef.IsPowerUp);
			}
			if (mapObjectRef.MovesRemaining != 0)
			{
				HelperWriteXmlParameter(GCMapObjectElementIdString[(int)MapObjectElementId.MovesRemaining], mapObjectRef.MovesRemaining);
			}
			if (mapObjectRef.RetaliationBlade == true)
			{
				HelperWriteXmlParameter(GCMapObjectElementIdString[(int)MapObjectElementId.RetaliationBlade], mapObjectRef.RetaliationBlade);
			}
			if (mapObjectRef.ActionsRemaining != 0)
			{
				HelperWriteXmlParameter(GCMapObjectElementIdString[(int)MapObjectElementId.ActionsRemaining], mapObjectRef.ActionsRemaining);
			}
			if (mapObjectRef.RenderAngle != 0)
			{
				HelperWriteXmlParameter(GCMapObjectElementIdString[(int)MapObjectElementId.RenderAngle], mapObjectRef.RenderAngle);
			}
			if (mapObjectRef.Team != null)
			{
				HelperWriteXmlParameter(GCMapObjectElementIdString[(int)MapObjectElementId.Team], mapObjectRef.Team);
			}
			if (mapObjectRef.Gold != 0)
			{
				HelperWriteXmlParameter(GCMapObjectElementIdString[(int)MapObjectElementId.Gold], mapObjectRef.Gold);
			}
			if (mapObjectRef.MovementPoolRemaining != 0)
			{
				HelperWriteXmlParameter(GCMapObjectElementIdString[(int)MapObjectElementId.MovementPoolRemaining], mapObjectRef.MovementPoolRemaining);
			}

			if (mapObjectRef.Type == MapObjectType.Trigger || mapObjectRef.Type == MapObjectType.ItemTrigger || mapObjectRef.Type == MapObjectType.ActivatePickup)
			{
				HelperWriteXmlParameter(GCMapObjectElementIdString[(int)MapObjectElementId.HasTriggered], mapObjectRef.HasTriggered);
			}
			if (mapObjectRef.Type == MapObjectType.BreakableTreasure)
			{
				HelperWriteXmlParameter(GCMapObjectElementIdString[(int)MapObjectElementId.IsBroken], mapObjectRef.IsBroken);
			}
			if (mapObjectRef.Type == MapObjectType.Chest || mapObjectRef.Type == MapObjectType.Door)
			{
				HelperWriteXmlParameter(GCMapObjectElementIdString[(int)MapObjectElementId.IsOpen], mapObjectRef.IsOpen);
			}
			if (mapObjectRef.Type == MapObjectType.Searchable)
			{
				HelperWriteXmlParameter(GCMapObjectElementIdString[(int)MapObjectElementId.HasSearched], mapObjectRef.HasSearched);
			}
			if (mapObjectRef.Type == MapObjectType.Trap)
			{
				HelperWriteXmlParameter(GCMapObjectElementIdString[(int)MapObjectElementId.IsDisarmed], mapObjectRef.IsDisarmed);
			}

			HelperWriteXmlParameter(GCMapObjectElementIdString[(int)MapObjectElementId.IsHidden], mapObjectRef.IsHidden);

			if (mapObjectRef.ScriptRefs != null && mapObjectRef.ScriptRefs.Length > 0)
			{
				TextBuilder.Append(GCMapObjectElementIdString[(int)MapObjectElementId.ScriptRefs]);
				TextBuilder.Append(GCHelperEqualsDiv);

				for (int i = 0; i < mapObjectRef.ScriptRefs.Length; ++i)
				{
					if (i > 0)
					{
						TextBuilder.Append(GCHelperComma);
					}

					TextBuilder.Append(mapObjectRef.ScriptRefs[i]);
				}

				TextBuilder.Append(GCHelperDiv);
			}

			if (mapObjectRef.Items != null && mapObjectRef.Items.Count > 0)
			{
				TextBuilder.Append(GCMapObjectElementIdString[(int)MapObjectElementId.SkillIds]);
				TextBuilder.Append(GCHelperEqualsDiv);

				string skillIds = "";
				for (int s = 0; s < mapObjectRef.Items.Count; ++s)
				{
					if (s > 0)
					{
						TextBuilder.Append(GCHelperComma);
					}

					for (int b = 0; b < mapObjectRef.Items[s].Stack; ++b)
					{
						if (b > 0)
						{
							TextBuilder.Append(GCHelperComma);
						}

						skillIds += TextBuilder.Append(mapObjectRef.Items[s].Object.Id);
					}
				}
				TextBuilder.Append(GCHelperDiv);
			}

			HelperWriteXmlClose(false, "MapObject");
		}

		static char GCStaticAreaSeparator = '\0';
		static string GCHelperEqualsDiv = "=\"";
		static string GCHelperComma = ", ";
		static string GCHelperDiv = "\" ";
		static void WriteGCNumber(int value)
		{
			if (value >= 0 && value < GCHelperNumbers.Length)
			{
				TextBuilder.Append(GCHelperNumbers[value]);
			}
			else if (value < 0 && value > -GCHelperNumbersNegative.Length)
			{
				TextBuilder.Append(GCHelperNumbersNegative[-value]);
			}
			else
			{
				TextBuilder.Append(value);
			}
		}

		static string TESTSTRING = "HELLO";
		static void HelperWriteXmlParameter(string id, string value)
		{
			TextBuilder.Append(id);
			TextBuilder.Append(GCHelperEqualsDiv);
			TextBuilder.Append(value);
			TextBuilder.Append(GCHelperDiv);
		}

		static void HelperWriteXmlParameter(string id, int value)
		{
			TextBuilder.Append(id);
			TextBuilder.Append(GCHelperEqualsDiv);
			WriteGCNumber(value);
			TextBuilder.Append(GCHelperDiv);
		}

		static void HelperWriteXmlParameter(string id, bool value)
		{
			TextBuilder.Append(id);
			TextBuilder.Append(GCHelperEqualsDiv);
			if (value)
			{
				TextBuilder.Append(GCHelperTrue);
			}
			else
			{
				TextBuilder.Append(GCHelperFalse);
			}
			TextBuilder.Append(GCHelperDiv);
		}

		static void HelperWriteXmlParameter(string id, GridCell value)
		{
			TextBuilder.Append(id);
			TextBuilder.Append(GCHelperEqualsDiv);
			WriteGCNumber(value.X);
			TextBuilder.Append(GCHelperComma);
			WriteGCNumber(value.Y);
			TextBuilder.Append(GCHelperDiv);
		}

		static void HelperWriteXmlParameter(string id, Vector2 value)
		{
			TextBuilder.Append(id);
			TextBuilder.Append(GCHelperEqualsDiv);
			TextBuilder.Append(value.X);
			TextBuilder.Append(GCHelperComma);
			TextBuilder.Append(value.Y);
			TextBuilder.Append(GCHelperDiv);
		}

		static void HelperWriteXmlBeginChildren()
		{
			TextBuilder.Append(">");
		}

		static void HelperWriteXmlClose(bool hasChildren, string xmlType)
		{
			if (hasChildren)
			{
				TextBuilder.Append("\n\r</");
				TextBuilder.Append(xmlType);
				TextBuilder.Append(">");
			}
			else
			{
				TextBuilder.Append(" />");
			}
		}

		static void HelperWriteXmlBegin(string xmlType)
		{
			TextBuilder.Append("\n\r	");
			TextBuilder.Append("<");
			TextBuilder.Append(xmlType);
			TextBuilder.Append(" ");
		}


		public static void Load(string fileName, string staticFile)
		{
			List<byte[]> fileVisibilityList = new List<byte[]>();
			Stream file = Game1.Singleton.GameStorage.OpenFile(fileName);
			using (BinaryReader reader = new BinaryReader(file))
			{
				while (reader.BaseStream.Position < reader.BaseStream.Length)
				{
					FileDataEnty enty = (FileDataEnty)reader.ReadUInt16();
					switch (enty)
					{
						case FileDataEnty.FileVersion:
							{
								reader.ReadInt32();
							} break;

						case FileDataEnty.XmlMap:
							{
								// Must load the static map objects first and then merge it with the
								// dynamic/state map objects 
								int dataSize = (int)reader.ReadInt32();
								char[] dataChars = reader.ReadChars(dataSize);

								Stream staticFileStream = Game1.Singleton.GameStorage.OpenFile(staticFile);
								char[] staticDataChars;
								using (BinaryReader tempReader = new BinaryReader(staticFileStream))
								{
									tempReader.ReadInt32();

									int staticDataSize = (int)tempReader.ReadInt32();
									staticDataChars = tempReader.ReadChars(staticDataSize);
								}
								staticFileStream.Close();

								StringBuilder stateDataBuilder = new StringBuilder(dataChars.Length + staticDataChars.Length);
								stateDataBuilder.Append(dataChars);

								string[] staticAreaStrings = new string(staticDataChars).Split(GCStaticAreaSeparator);
								int staticAreaIndex = 0;
								string searchString = "<MapObjects >";
								for (int d = 0; d < stateDataBuilder.Length - searchString.Length; ++d)
								{
									bool bFound = true;
									for (int s = 0; s < searchString.Length; ++s)
									{
										if (stateDataBuilder[d + s] != searchString[s])
										{
											bFound = false;
											break;
										}
									}
									if (bFound == true)
									{
										stateDataBuilder.Insert(d + searchString.Length, staticAreaStrings[staticAreaIndex]);
										++staticAreaIndex;
										if (staticAreaIndex == staticAreaStrings.Length)
										{
											break;
										}
									}
								}

								char[] mergedDataChars = new char[stateDataBuilder.Length];
								CopyIntoString(stateDataBuilder, mergedDataChars, stateDataBuilder.Length);
								MemoryStream memStream = new MemoryStream(mergedDataChars.Length);
								BinaryWriter tempWriter = new BinaryWriter(memStream);
								tempWriter.Write(mergedDataChars);
								memStream.Position = 0;

								XmlData scriptHeader = AppHelpers.LoadXmlDataFromFileContents(memStream);
								Map map = AppSupportFunctions.CreateMap(scriptHeader);
								map.XmlHeader = scriptHeader;
								AppData.Session.Map = map;
							} break;

						case FileDataEnty.MapAreas:
							{
								int areaCount = reader.ReadInt32();
							} break;

						case FileDataEnty.Visibility:
							{
								int visibilityCount = reader.ReadInt32();
								byte[] visible = reader.ReadBytes(visibilityCount);
								fileVisibilityList.Add(visible);
							} break;
					}
				}

				for (int a = 0; a < AppData.Session.Map.Areas.Count; ++a)
				{
					for (int s = 0; s < AppData.Session.Map.Areas[a].TilesDiscovered.Length; ++s)
					{
						AppData.Session.Map.Areas[a].TilesDiscovered[s] =
							fileVisibilityList[a][s] == 0 ? false : true;
					}
				}
			}
			file.Close();
		}
	}
}
