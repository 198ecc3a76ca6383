/*
 * Keeps the enabled options as a list of GameSettingsOptionId values, starting from a fixed
 * default set, and lets callers enable, toggle and query them. The parameterless load and save go
 * through the game's storage object by file type and name, while the stream overloads hold the
 * binary layout: a 32-bit version of 3, a one-byte count, then one byte per option.
 */
using System;
using System.Collections.Generic;
using XNAClient;

namespace DarkQuestSilverlight
{
    public class GameSettings
    {
        private List<GameSettingsOptionId> Flags = new List<GameSettingsOptionId>();

        public GameSettings()
        {
            SetDefaultSettings();
        }

        public void SetDefaultSettings()
        {
            // Clearing first makes this a full reset rather than a merge.
            Flags.Clear();
            Flags.Add(GameSettingsOptionId.MusicAndSound);
            Flags.Add(GameSettingsOptionId.MouseControl);
            Flags.Add(GameSettingsOptionId.EasyCombatAssist);
            Flags.Add(GameSettingsOptionId.AdvancedCombatAspects);
            Flags.Add(GameSettingsOptionId.MouseHoverInformation);
        }

        public void Enable(GameSettingsOptionId id)
        {
            // Skipping duplicates means one ToggleSetting removal turns the option fully off.
            if (Flags.Contains(id) == false)
                Flags.Add(id);
        }

        public bool IsEnabled(GameSettingsOptionId id)
        {
            if (Flags.Contains(id))
                return true;
            return false;
        }

        public void ToggleSetting(GameSettingsOptionId id)
        {
            if (Flags.Contains(id))
                Flags.Remove(id);
            else
                Flags.Add(id);
        }

        public string GetSaveFilePath()
        {
            string filename = "settings.bin";
            return filename;
        }

        public void SaveToDisk()
        {
            Game1.Singleton.GameStorage.ImmediateSave(GameStorage.FileType.Settings, GetSaveFilePath(), null);
        }

        public void LoadFromDisk()
        {
            Game1.Singleton.GameStorage.ImmediateLoad(GameStorage.FileType.Settings, GetSaveFilePath(), null);
        }

        public void SaveToDisk(System.IO.Stream stream)
        {
            using (System.IO.BinaryWriter writer = new System.IO.BinaryWriter(stream))
            {
                writer.Write(3);
                // Count and each option are written as single bytes, so only up to 255 options
                // with values 0 to 255 round-trip unchanged.
                writer.Write((byte)Flags.Count);
                for (int index = 0; index < Flags.Count; index++)
                    writer.Write((byte)Flags[index]);
            }
        }

        public void LoadFromDisk(System.IO.Stream stream)
        {
            Flags.Clear();
            try
            {
                using (System.IO.BinaryReader reader = new System.IO.BinaryReader(stream))
                {
                    int savedVersion = reader.ReadInt32();

                    // Any other version falls back to the defaults; a read error such as a
                    // truncated stream reaches the catch, which calls the parameterless SaveToDisk
                    // while Flags holds whatever was read before the error.
                    if (savedVersion == 3)
                    {
                        byte count = reader.ReadByte();
                        for (int index = 0; index < count; index++)
                        {
                            Flags.Add((GameSettingsOptionId)reader.ReadByte());
                        }
                    }
                    else
                        SetDefaultSettings();
                }
            }
            catch (Exception)
            {
                this.SaveToDisk();
            }
        }
    }
}
