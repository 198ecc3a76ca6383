using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using XNAClient;
using DarkQuestSilverlight;

namespace DarkQuestSilverlight
{
    public class CheckpointData
    {
        public List<CheckpointHeroData> Heroes = new List<CheckpointHeroData>();

        public string AdventureId;

        public string MapAreaId;

        public int Turn;

        public int Gold;

        public int MaxTurns;

        public bool IsInVillage;

        public string SaveFileName;

        public int Score;

        public int ProgressMeter;

        public int[] IntVariables = new int[3];
        public bool[] BoolVariables = new bool[2];
        public string[] StringVariables = new string[1];

        public CheckpointData()
        {
            for (int i = 0; i < StringVariables.Length; i++)
                StringVariables[i] = string.Empty;

            TutorialScrolled = true;
            TutorialHasClickedHourglass = true;
        }

        public bool TutorialHasSelectedWizard;
        public bool TutorialHasSelectedThief;
        public bool TutorialHasUsedTrigger;
        public bool TutorialHasUsedMoveFirsTime;
        public bool TutorialHasUsedOpenDoor;
        public bool TutorialHasUsedAttack;
        public bool TutorialHasSearch;
        public bool TutorialHasDiscoveredWeapon;
        public bool TutorialHasBreakedTreasure;
        public bool TutorialHasUsedElixir;
        public bool TutorialHasDisarmedTrap;
        public bool TutorialHasDetectedTraps;
        public bool TutorialHasCastedFirebolt;
        public bool TutorialHasOpenedChest;
        public bool TutorialHasUsedSecretPassage;

        public bool TutorialVillageBuyDetectTraps;
        public bool TutorialVillageBuyDisarmTraps;
        public bool TutorialVillageAcceptedMission;
        public bool TutorialVillageAcceptedAdvice;
        public bool TutorialScrolled;
        public bool TutorialHasClickedHourglass;

        public static Stream CreateFile(string filename)
        {
            return Game1.Singleton.GameStorage.CreateFile(filename);
        }

        public static void DeleteFile(string filename)
        {
            Game1.Singleton.GameStorage.DeleteFile(filename);
        }

        public static bool FileExistsOnDisk(string filename)
        {
            return Game1.Singleton.GameStorage.FileExists(filename);
        }

        public void SaveToDisk()
        {
#if !XBOX
            Game1.Singleton.GameStorage.ImmediateSave(GameStorage.FileType.Checkpoint, SaveFileName, this);
#else
            SaveLiveDataToVariables();
            Game1.Singleton.GameStorage.QueueSave(GameStorage.FileType.Checkpoint, SaveFileName, this);
#endif

        }

        public void SaveToDiskAfterVillage()
        {
#if !XBOX
            Game1.Singleton.GameStorage.ImmediateSave(GameStorage.FileType.Checkpoint, SaveFileName+"_village", this);
#else
            SaveLiveDataToVariables();
            Game1.Singleton.GameStorage.QueueSave(GameStorage.FileType.Checkpoint, SaveFileName + "_village", this);
#endif
        }

        public bool LoadFromDisk()
        {
            try
            {
                return Game1.Singleton.GameStorage.ImmediateLoad(GameStorage.FileType.Checkpoint, SaveFileName, this);
            }
            catch (Exception)
            {
            }
            return false;
        }

        public bool LoadFromDiskAfterVillage()
        {
            try
            {
                return Game1.Singleton.GameStorage.ImmediateLoad(GameStorage.FileType.Checkpoint, SaveFileName + "_village", this);
            }
            catch (Exception)
            {
            }
            return false;
        }


        public void SaveLiveDataToVariables()
        {
            MaxTurns = AppData.Session.MaxTurns;
            Turn = AppData.Session.Turn;
            Gold = AppData.Session.PartyGold;
            Score = AppData.Session.TotalScore;
            IntVariables[1] = AppData.Session.Azkallor.TimesIntervened;
            IntVariables[0] = AppData.Session.LuckyStarsFound;
            IntVariables[2] = AppData.Session.Score;

            Heroes.Clear();

            for (int i = 0; i < AppData.Session.HeroRefs.Count; i++)
            {
                CheckpointHeroData heroData = new CheckpointHeroData();
                heroData.Id = AppData.Session.HeroRefs[i].Id;
                heroData.Health = AppData.Session.HeroRefs[i].Health;
                heroData.IsDead = AppData.Session.HeroRefs[i].IsDead;
                heroData.IsHidden = AppData.Session.HeroRefs[i].IsHidden;

                for (int j = 0; j < AppData.Session.HeroRefs[i].Items.Count; j++)
                {
                    ItemHolder itemHolder = AppData.Session.HeroRefs[i].Items[j];
                    CheckpointItemData itemData = new CheckpointItemData();
                    itemData.Count = itemHolder.Stack;
                    itemData.Id = itemHolder.Object.Id;
                    itemData.Slot = itemHolder.Slot;
                    itemData.SlotIndex = itemHolder.Index;
                    heroData.Items.Add(itemData);
                }

                Heroes.Add(heroData);
            }
        }

        public void SaveToDisk(Stream stream)
        {
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write(3); // version 3

                writer.Write(AdventureId);
                writer.Write("MapId");
                writer.Write(MapAreaId);

                writer.Write(Turn);
                writer.Write(MaxTurns);
                writer.Write(IsInVillage);

                writer.Write(Gold);
                writer.Write(Score);
                writer.Write(ProgressMeter);

                writer.Write(Heroes.Count);

                for (int i = 0; i < Heroes.Count; i++)
                {
                    writer.Write(Heroes[i].Id);
                    writer.Write(Heroes[i].Health);
                    writer.Write(Heroes[i].IsDead);
                    writer.Write(Heroes[i].IsHidden);

                    writer.Write(Heroes[i].Items.Count);

                    for (int j = 0; j < Heroes[i].Items.Count; j++)
                    {
                        writer.Write(Heroes[i].Items[j].Id);
                        writer.Write((int)Heroes[i].Items[j].Slot);
                        writer.Write(Heroes[i].Items[j].SlotIndex);
                        writer.Write(Heroes[i].Items[j].Count);
                    }
                }

                // tutorial data
                writer.Write(TutorialScrolled);
                writer.Write(TutorialHasBreakedTreasure);
                writer.Write(TutorialHasCastedFirebolt);
                writer.Write(TutorialHasDetectedTraps);
                writer.Write(TutorialHasDisarmedTrap);
                writer.Write(TutorialHasDiscoveredWeapon);
                writer.Write(TutorialHasSearch);
                writer.Write(TutorialHasSelectedThief);
                writer.Write(TutorialHasSelectedWizard);
                writer.Write(TutorialHasUsedAttack);
                writer.Write(TutorialHasUsedElixir);
                writer.Write(TutorialHasUsedMoveFirsTime);
                writer.Write(TutorialHasUsedOpenDoor);
                writer.Write(TutorialHasUsedTrigger);
                writer.Write(TutorialHasUsedSecretPassage);
                writer.Write(TutorialHasOpenedChest);

                writer.Write(TutorialVillageBuyDetectTraps);
                writer.Write(TutorialVillageBuyDisarmTraps);
                writer.Write(TutorialVillageAcceptedMission);
                writer.Write(TutorialVillageAcceptedAdvice);
                writer.Write(TutorialHasClickedHourglass);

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

        public void LoadFromDisk(Stream stream)
        {
            Heroes.Clear();

            using (BinaryReader reader = new BinaryReader(stream))
            {
                int version = reader.ReadInt32();

                AdventureId = reader.ReadString();
                string temp = reader.ReadString();
                MapAreaId = reader.ReadString();

                Turn = reader.ReadInt32();
                MaxTurns = reader.ReadInt32();
                IsInVillage = reader.ReadBoolean();

                Gold = reader.ReadInt32();
                Score = reader.ReadInt32();
                ProgressMeter = reader.ReadInt32();

                int count = reader.ReadInt32();

                for (int i = 0; i < count; i++)
                {
                    CheckpointHeroData heroData = new CheckpointHeroData();
                    heroData.Id = reader.ReadString();
                    heroData.Health = reader.ReadInt32();
                    heroData.IsDead = reader.ReadBoolean();
                    heroData.IsHidden = reader.ReadBoolean();

                    int itemCount = reader.ReadInt32();

                    for (int j = 0; j < itemCount; j++)
                    {
                        CheckpointItemData itemData = new CheckpointItemData();
                        itemData.Id = reader.ReadString();
                        itemData.Slot = (EquipedSlot)reader.ReadInt32();
                        itemData.SlotIndex = reader.ReadInt32();
                        itemData.Count = reader.ReadInt32();
                        heroData.Items.Add(itemData);
                    }

                    Heroes.Add(heroData);
                }

                TutorialScrolled = reader.ReadBoolean();
                TutorialHasBreakedTreasure = reader.ReadBoolean();
                TutorialHasCastedFirebolt = reader.ReadBoolean();
                TutorialHasDetectedTraps = reader.ReadBoolean();
                TutorialHasDisarmedTrap = reader.ReadBoolean();
                TutorialHasDiscoveredWeapon = reader.ReadBoolean();
                TutorialHasSearch = reader.ReadBoolean();
                TutorialHasSelectedThief = reader.ReadBoolean();
                TutorialHasSelectedWizard = reader.ReadBoolean();
                TutorialHasUsedAttack = reader.ReadBoolean();
                TutorialHasUsedElixir = reader.ReadBoolean();
                TutorialHasUsedMoveFirsTime = reader.ReadBoolean();
                TutorialHasUsedOpenDoor = reader.ReadBoolean();
                TutorialHasUsedTrigger = reader.ReadBoolean();
                TutorialHasUsedSecretPassage = reader.ReadBoolean();
                TutorialHasOpenedChest = reader.ReadBoolean();

                TutorialVillageBuyDetectTraps = reader.ReadBoolean();
                TutorialVillageBuyDisarmTraps = reader.ReadBoolean();
                TutorialVillageAcceptedMission = reader.ReadBoolean();
                TutorialVillageAcceptedAdvice = reader.ReadBoolean();
                TutorialHasClickedHourglass = reader.ReadBoolean();

                if (version == 1)
                {
                    int length = reader.ReadInt32();

                    for (int i = 0; i < length; i++)
                    {
                        reader.ReadByte();
                    }

                    length = reader.ReadInt32();

                    for (int i = 0; i < length; i++)
                    {
                        reader.ReadByte();
                    }
                }

                if (version == 3)
                {
                    int length = reader.ReadInt32();

                    for (int i = 0; i < length; i++)
                        IntVariables[i] = reader.ReadInt32();

                    length = reader.ReadInt32();

                    for (int i = 0; i < length; i++)
                        BoolVariables[i] = reader.ReadBoolean();

                    length = reader.ReadInt32();

                    for (int i = 0; i < length; i++)
                        StringVariables[i] = reader.ReadString();
                }

                // Always should be set, but are saved for backwards compatiblity
                TutorialScrolled = true;
                TutorialHasClickedHourglass = true;
            }
        }
    }

    public class CheckpointHeroData
    {
        public string Id;
        public int Health;
        public bool IsDead;
        public bool IsHidden;

        public List<CheckpointItemData> Items = new List<CheckpointItemData>();
    }
}
