/*
 * Drives the main menu with the virtual pad and checks which GamepadUI screen and menu state each
 * press leads to. Every test boots the shared game once and then quits to the main menu, so it
 * starts from the menu whatever the previous test left behind. Select reaches an item by pressing
 * Up five times and then Down. OpenSlots opens the campaign slots and moves to one of them.
 * SaveCheckpoint writes a save file directly, and DeleteSlot removes every file a slot can have,
 * so the slot tests start and end with known files on disk.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using DarkQuestSilverlight;
using DarkQuestSilverlight.Controls;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using XNAClient;
using Xunit;

namespace DarkQuest.Tests
{
    [Collection("Game")]
    public class MenuTests
    {
        private readonly GameFixture Fixture;

        public MenuTests(GameFixture fixture)
        {
            Fixture = fixture;
            Fixture.BootToMainMenu();
            // The quit restores the main menu even when the first boot happened in this
            // constructor.
            Fixture.QuitToMainMenu();
        }

        private static MainMenu Menu => Field<MainMenu>(App.Singleton.MainPage, "MainMenuControl");

        // A named element of a page (the generated fields are internal).
        private static T Field<T>(object page, string name)
        {
            // GetField returns null for an unknown name, and calling GetValue on that null throws
            // a NullReferenceException.
            return (T)page.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(page);
        }

        // Up to the top of the list, then down to the wanted item.
        private void Select(int index)
        {
            // Going by the tests, index 0 opens the campaign slots, 1 the pause-style options, 2
            // the credits and 3 the unlock item.
            for (int i = 0; i < 5; i++)
                Fixture.Press(Buttons.DPadUp);
            for (int i = 0; i < index; i++)
                Fixture.Press(Buttons.DPadDown);
        }

        private static void DeleteSlot(string file)
        {
            // A slot's files are its base name plus these suffixes. Deleting them all leaves the
            // slot empty.
            foreach (string suffix in new[] { "", "_state", "_village", "_state_static" })
                CheckpointData.DeleteFile(file + suffix);
        }

        // A one-hero party's checkpoint on the dungeon's first map.
        private static void SaveCheckpoint(string file)
        {
            // Replaces the session with a one-Barbarian party, so the saved checkpoint holds only
            // that hero.
            AppData.Session = new GameSession();
            AppData.Session.HeroRefs.Add(AppSupportFunctions.CreateHeroCharacter("Barbarian"));
            CheckpointData checkpoint = new CheckpointData();
            checkpoint.SaveFileName = file;
            checkpoint.AdventureId = "DemoAdventure.xml";
            checkpoint.MapAreaId = string.Empty;
            // Both saves are written. The deletion test later expects the base file and the
            // "_village" file to exist and then vanish.
            checkpoint.SaveToDisk();
            checkpoint.SaveToDiskAfterVillage();
        }

        private void OpenSlots(int slot)
        {
            // The slot menu is refreshed before Play is pressed. After the slide-in, the slot is
            // reached with that many Down presses from the first slot.
            Menu.UpdateSlotMenu();
            Select(0);
            Fixture.Press(Buttons.A);
            Assert.Same(GamepadUICampaignMenu.Singleton, GamepadUI.ActiveUI);
            Fixture.Frames(60); // the slots slide in
            for (int i = 0; i < slot; i++)
                Fixture.Press(Buttons.DPadDown);
        }

        private void RunUntilGame()
        {
            // Waits up to 900 frames until the game state is reached and the session has a map.
            for (int i = 0; i < 900 && (AppData.State != AppState.Game || AppData.Session.Map == null); i++)
                Fixture.Frames(1);
        }

        [Fact]
        public void PlayAndCreditsOpenAndBClosesThem()
        {
            Select(0);
            Fixture.Press(Buttons.A);
            Assert.Same(GamepadUICampaignMenu.Singleton, GamepadUI.ActiveUI);
            Assert.Equal(MainMenuStatusId.ContinueStartNewGame, Menu.MenuState);
            Fixture.Press(Buttons.B);
            Assert.Same(GamepadUIMainMenu.Singleton, GamepadUI.ActiveUI);
            Assert.Equal(MainMenuStatusId.DefaultButtons, Menu.MenuState);

            Select(2);
            Fixture.Press(Buttons.A);
            // The credits panel needs frames to open, and later to close, before its visibility is
            // checked.
            Fixture.Frames(30);
            Assert.Same(GamepadUICredits.Singleton, GamepadUI.ActiveUI);
            Assert.Equal(Visibility.Visible, Field<Grid>(Menu, "CreditsPanel").Visibility);
            Fixture.Press(Buttons.B);
            Fixture.Frames(60);
            Assert.Same(GamepadUIMainMenu.Singleton, GamepadUI.ActiveUI);
            Assert.Equal(Visibility.Collapsed, Field<Grid>(Menu, "CreditsPanel").Visibility);
        }

        [Fact]
        public void DownWhileTheSlotsAreStillHiddenKeepsTheMenu()
        {
            Menu.UpdateSlotMenu();
            Select(0);
            // A is held for two frames, then DPadDown replaces it with no release in between, then
            // both are released. The campaign menu must still be active afterwards.
            VirtualGamePad.Held = Buttons.A;
            Fixture.Frames(2);
            VirtualGamePad.Held = Buttons.DPadDown; // the slots have not slid in yet
            Fixture.Frames(2);
            VirtualGamePad.Held = 0;
            Fixture.Frames(60);
            Assert.Same(GamepadUICampaignMenu.Singleton, GamepadUI.ActiveUI);
        }

        [Fact]
        public void NewCampaignGoesThroughTheHeroIntroIntoTheGame()
        {
            // Slot index 2 uses file "checkpoint3.bin" (index 0 is checkpoint1, index 1
            // checkpoint2). Clearing it first makes A start a new campaign.
            DeleteSlot("checkpoint3.bin");
            try
            {
                OpenSlots(2);
                Fixture.Press(Buttons.A);
                // Waits up to 300 frames for the hero introduction cutscene.
                for (int i = 0; i < 300 && AppData.Cutscene != CutsceneId.HeroIntro; i++)
                    Fixture.Frames(1);
                Assert.Equal(CutsceneId.HeroIntro, AppData.Cutscene);
                Assert.Same(GamepadUIIntroduction.Singleton, GamepadUI.ActiveUI);
                App.Singleton.MainPage.InstantWhite();
                Fixture.Press(Buttons.A);
                RunUntilGame();
                Assert.Equal(AppState.Game, AppData.State);
                Assert.NotNull(AppData.Session.Map);
                // Entering the game writes both the slot's base file and its "_village" file.
                Assert.True(CheckpointData.FileExistsOnDisk("checkpoint3.bin"));
                Assert.True(CheckpointData.FileExistsOnDisk("checkpoint3.bin_village"));
            }
            finally
            {
                DeleteSlot("checkpoint3.bin");
            }
        }

        [Fact]
        public void DeletingASlotAsksFirstAndThenEmptiesIt()
        {
            SaveCheckpoint("checkpoint2.bin");
            OpenSlots(1);
            // The slot's grid is the parent of its text. Children[2] is visible while the slot
            // holds a save, and Children[1] takes its place once the slot is emptied.
            Grid slot = (Grid)Field<UIElement>(Menu, "ContinueGameText1").Parent;
            Assert.Equal(Visibility.Visible, slot.Children[2].Visibility);

            Fixture.Press(Buttons.X);
            Fixture.Frames(60);
            Assert.Same(GamepadUIConfirmDeleteMenu.Singleton, GamepadUI.ActiveUI);
            // B answers No, so the file must still exist.
            Fixture.Press(Buttons.B); // No
            Fixture.Frames(60);
            Assert.Same(GamepadUICampaignMenu.Singleton, GamepadUI.ActiveUI);
            Assert.True(CheckpointData.FileExistsOnDisk("checkpoint2.bin"));

            Fixture.Press(Buttons.DPadDown); // the slots come back with the first one selected
            Fixture.Press(Buttons.X);
            Fixture.Frames(60);
            // Right moves to Yes and A confirms. The menu returns to the slots with both files
            // gone.
            Fixture.Press(Buttons.DPadRight); // Yes
            Fixture.Press(Buttons.A);
            Assert.Same(GamepadUICampaignMenu.Singleton, GamepadUI.ActiveUI);
            Assert.False(CheckpointData.FileExistsOnDisk("checkpoint2.bin"));
            Assert.False(CheckpointData.FileExistsOnDisk("checkpoint2.bin_village"));
            Assert.Equal(Visibility.Collapsed, slot.Children[2].Visibility);
            Assert.Equal(Visibility.Visible, slot.Children[1].Visibility);
        }

        [Fact]
        public void SoundOptionIsSavedToSettings()
        {
            Select(1);
            Fixture.Press(Buttons.A);
            Assert.Same(GamepadUIPaused.Singleton, GamepadUI.ActiveUI);
            bool before = AppData.Settings.IsEnabled(GameSettingsOptionId.SoundFxEnabled);
            // A on the first option toggles sound effects.
            Fixture.Press(Buttons.A); // Sound
            try
            {
                // A new settings object loaded from disk proves that the toggle was saved, not
                // just changed in memory.
                AppData.Settings = new GameSettings();
                AppData.Settings.LoadFromDisk();
                Assert.Equal(!before, AppData.Settings.IsEnabled(GameSettingsOptionId.SoundFxEnabled));
            }
            finally
            {
                // Toggles the option back and leaves the options screen, even if the check above
                // failed.
                Fixture.Press(Buttons.A);
                Fixture.Press(Buttons.B);
            }
            // Checks the settings object that was reloaded from disk, which the second toggle has
            // now changed back.
            Assert.Equal(before, AppData.Settings.IsEnabled(GameSettingsOptionId.SoundFxEnabled));
            Assert.Same(GamepadUIMainMenu.Singleton, GamepadUI.ActiveUI);
        }

        [Fact]
        public void ContinuingASaveWithTheFullGameLoadsIt()
        {
            SaveCheckpoint("checkpoint1.bin");
            // Full-game mode lets the saved slot continue. Trial mode is restored afterwards,
            // because the unlock test requires it.
            Guide.IsTrialMode = false;
            try
            {
                OpenSlots(0);
                Fixture.Press(Buttons.A);
                RunUntilGame();
                Assert.Equal(AppState.Game, AppData.State);
                Assert.NotNull(AppData.Session.Map);
                Assert.Equal("checkpoint1.bin", AppData.Checkpoint.SaveFileName);
            }
            finally
            {
                Guide.IsTrialMode = true;
                DeleteSlot("checkpoint1.bin");
            }
        }

        [Fact]
        public void UnlockFullGameReachesTheMarketplaceRefusal()
        {
            Assert.True(Guide.IsTrialMode);
            Select(3);
            // Console output is captured only while A is pressed, and restored in finally even if
            // the press throws.
            TextWriter console = Console.Out;
            StringWriter captured = new StringWriter();
            Console.SetOut(captured);
            try
            {
                Fixture.Press(Buttons.A);
            }
            finally
            {
                Console.SetOut(console);
            }
            Assert.Contains("[Guide] No Purchase Rights", captured.ToString());
        }
    }
}
