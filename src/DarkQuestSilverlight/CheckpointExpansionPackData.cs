/*
 * Holds a checkpoint snapshot of the party and serializes it to a binary file.
 * SaveLiveDataToVariables() copies session state into Heroes and IntVariables. SaveToDisk() then
 * writes a version int, the heroes with their items, and three length-prefixed arrays of ints,
 * bools and strings. LoadFromDisk() reads the same fields back in the same order. The path-based
 * overloads open a FileStream on SaveFileName and delegate to the stream overloads.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using XNAClient;
using DarkQuestSilverlight;

namespace DarkQuestSilverlight
{
	/// <summary>
	/// One inventory entry: item id, stack count, and the slot kind and position it occupied.
	/// </summary>
	public class CheckpointExpansionPackItemData
	{
		public string Id;
		public int Count;
		public EquipedSlot Slot;
		public int SlotIndex;
	}

	public class CheckpointExpansionPackHeroData
	{
		public string Id;
		public int Health;
		public int Level;
		public int Experience;
		public List<CheckpointExpansionPackItemData> Items = new List<CheckpointExpansionPackItemData>();
	}

	public class CheckpointExpansionPackData
	{
		public string SaveFileName;
		public readonly int FileVersion = 1;
		/// <summary>
		/// Slots are addressed by casting CheckpointExpansionPackDataIntId values, so the length of
		/// 4 must cover every id used in SaveLiveDataToVariables().
		/// </summary>
		public int[] IntVariables = new int[4];
		public bool[] BoolVariables = new bool[2];
		public string[] StringVariables = new string[1];
		public List<CheckpointExpansionPackHeroData> Heroes = new List<CheckpointExpansionPackHeroData>();

		public CheckpointExpansionPackData(string saveFileName) : this()
		{
			SaveFileName = saveFileName;
		}

		/// <summary>
		/// StringVariables gets empty strings because BinaryWriter.Write(string) throws on null; a
		/// fresh instance can therefore be saved without setting them.
		/// </summary>
		public CheckpointExpansionPackData()
		{
			for (int i = 0; i < StringVariables.Length; i++)
				StringVariables[i] = string.Empty;
		}

		public static void DeleteFile(string filename)
		{
			if (System.IO.File.Exists(filename))
				System.IO.File.Delete(filename);
		}

		public static bool FileExistsOnDisk(string filename)
		{
			return System.IO.File.Exists(filename);
		}

		public void SaveToDisk()
		{
			// FileMode.Create truncates an existing file; unlike LoadFromDisk(), errors here are
			// not caught.
			using (System.IO.FileStream fs = new System.IO.FileStream(SaveFileName, System.IO.FileMode.Create))
			{
				SaveToDisk(fs);
			}
		}

		/// <summary>
		/// Any failure, from a missing file to a truncated or malformed stream, is reported as
		/// false instead of thrown.
		/// </summary>
		public bool LoadFromDisk()
		{
			try
			{
				using (System.IO.FileStream fs = new System.IO.FileStream(SaveFileName, System.IO.FileMode.Open))
				{
					LoadFromDisk(fs);
				}
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}
		public void SaveLiveDataToVariables()
		{
			IntVariables[(int)CheckpointExpansionPackDataIntId.AzkallorInterventions] = AppData.Session.Azkallor.TimesIntervened;
			IntVariables[(int)CheckpointExpansionPackDataIntId.LuckyStarReward] = AppData.Session.LuckyStarsFound;
			IntVariables[(int)CheckpointExpansionPackDataIntId.LevelScore] = AppData.Session.Score;
			IntVariables[(int)CheckpointExpansionPackDataIntId.Gold] = AppData.Session.PartyGold;

			// Clearing first makes repeated calls replace the snapshot instead of appending
			// duplicate heroes.
			Heroes.Clear();
			for (int i = 0; i < AppData.Session.HeroRefs.Count; i++)
			{
				CheckpointExpansionPackHeroData newHero = new CheckpointExpansionPackHeroData();
				newHero.Id = AppData.Session.HeroRefs[i].Id;
				newHero.Health = AppData.Session.HeroRefs[i].Health;

				for (int q = 0; q < AppData.Session.HeroRefs[i].Items.Count; q++)
				{
					ItemHolder sourceItem = AppData.Session.HeroRefs[i].Items[q];
					CheckpointExpansionPackItemData item = new CheckpointExpansionPackItemData();
					item.Count = sourceItem.Stack;
					item.Id = sourceItem.Object.Id;
					item.Slot = sourceItem.Slot;
					item.SlotIndex = sourceItem.Index;

					newHero.Items.Add(item);
				}

				Heroes.Add(newHero);
			}
		}


		public void SaveToDisk(System.IO.Stream stream)
		{
			// Disposing the BinaryWriter also closes the stream passed in, so the caller cannot
			// reuse it afterwards.
			using (System.IO.BinaryWriter writer = new System.IO.BinaryWriter(stream))
			{
				writer.Write(FileVersion);

				// Write heros
				writer.Write((int)Heroes.Count);
				for (int i = 0; i < Heroes.Count; i++)
				{
					// BinaryWriter writes strings with a length prefix, which is the form
					// ReadString() in LoadFromDisk() expects.
					writer.Write(Heroes[i].Id);

					// Character vital information.
					writer.Write(Heroes[i].Health);

					// Character inventory
					writer.Write(Heroes[i].Items.Count);
					for (int q = 0; q < Heroes[i].Items.Count; q++)
					{
						writer.Write(Heroes[i].Items[q].Id);
						writer.Write((int)Heroes[i].Items[q].Slot);
						writer.Write(Heroes[i].Items[q].SlotIndex);
						writer.Write(Heroes[i].Items[q].Count);
					}
				}
				// Each array's length is written before its values so the reader knows how many
				// entries follow.
				writer.Write(IntVariables.Length);
				for (int i = 0; i < IntVariables.Length; i++)
					writer.Write(IntVariables[i]);

				writer.Write(BoolVariables.Length);
				for (int i = 0; i < BoolVariables.Length; i++)
					writer.Write(BoolVariables[i]);

				writer.Write(StringVariables.Length);
				for (int i = 0; i < StringVariables.Length; i++)
					writer.Write(StringVariables[i]);
			}
		}



		public void LoadFromDisk(System.IO.Stream stream)
		{
			// Heroes is cleared before reading, so a read that throws partway leaves it holding
			// only the heroes read so far.
			Heroes.Clear();

			using (System.IO.BinaryReader reader = new System.IO.BinaryReader(stream))
			{
				// The version value does not affect how the rest is parsed.
				int version = reader.ReadInt32();

				int heroCount = reader.ReadInt32();
				for (int i = 0; i < heroCount; i++)
				{
					CheckpointExpansionPackHeroData newHero = new CheckpointExpansionPackHeroData();
					newHero.Id = reader.ReadString();
					newHero.Health = reader.ReadInt32();
					int itemCount = reader.ReadInt32();
					for (int q = 0; q < itemCount; q++)
					{
						CheckpointExpansionPackItemData item = new CheckpointExpansionPackItemData();
						item.Id = reader.ReadString();
						item.Slot = (EquipedSlot)reader.ReadInt32();
						item.SlotIndex = reader.ReadInt32();
						item.Count = reader.ReadInt32();
						newHero.Items.Add(item);
					}

					Heroes.Add(newHero);
				}

				// Variables
				int varsCount = reader.ReadInt32();
				// Counts come from the file, but the arrays keep their constructed sizes; a count
				// above 4, 2 or 1 throws IndexOutOfRangeException, which the path-based
				// LoadFromDisk() turns into false.
				for (int i = 0; i < varsCount; i++)
					IntVariables[i] = reader.ReadInt32();

				varsCount = reader.ReadInt32();
				for (int i = 0; i < varsCount; i++)
					BoolVariables[i] = reader.ReadBoolean();

				varsCount = reader.ReadInt32();
				for (int i = 0; i < varsCount; i++)
					StringVariables[i] = reader.ReadString();
			}
		}
	}
}
