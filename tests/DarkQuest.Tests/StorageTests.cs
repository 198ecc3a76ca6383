/*
 * Checks that a party checkpoint survives being written to storage and read back, and that
 * declining to continue a save in trial mode leaves the file in place. The constructor boots the
 * shared game to the main menu before each test. SaveCheckpoint then builds a fresh one-hero
 * session in AppData.Session and writes it through CheckpointData.SaveToDisk. The first test
 * selects storage again and reads the file into a new CheckpointData. The second goes back to the
 * main menu and opens the first campaign slot with gamepad presses.
 */
using System.Windows;
using System.Windows.Controls;
using DarkQuestSilverlight;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using XNAClient;
using Xunit;

namespace DarkQuest.Tests
{
    [Collection("Game")]
    public class StorageTests
    {
        /// <summary>
        /// The xUnit "Game" collection fixture, shared by every test class in that collection; this
        /// class is built anew for each test.
        /// </summary>
        private readonly GameFixture Fixture;

        public StorageTests(GameFixture fixture)
        {
            Fixture = fixture;
            Fixture.BootToMainMenu();
        }

        // A one-hero party's checkpoint, saved as AppFunctions.LoadGame does for a new game.
        private static void SaveCheckpoint(string file)
        {
            AppData.Session = new GameSession();
            MapObject barbarian = AppSupportFunctions.CreateHeroCharacter("Barbarian");
            AppSupportFunctions.CreateHolderPower("spellElixirLife", barbarian);
            // Health 3 and gold 42 are chosen so the read-back assertions can tell saved values
            // from defaults.
            barbarian.Health = 3;
            AppData.Session.HeroRefs.Add(barbarian);
            AppData.Session.PartyGold = 42;
            CheckpointData checkpoint = new CheckpointData();
            checkpoint.SaveFileName = file;
            checkpoint.AdventureId = "DemoAdventure.xml";
            checkpoint.MapAreaId = string.Empty;
            checkpoint.SaveToDisk();
        }

        [Fact]
        public void SavedCheckpointIsReadBackFromANewContainer()
        {
            SaveCheckpoint("checkpoint2.bin");

            // Storage selected afresh as at the next start: no copy of the save left in memory.
            Fixture.Game.GameStorage = new GameStorage();
            Fixture.Game.GameStorage.SelectStorage();
            // Three frames let the new storage selection take effect before StorageSelected is
            // checked.
            Fixture.Frames(3);
            Assert.True(Fixture.Game.GameStorage.StorageSelected);

            CheckpointData read = new CheckpointData();
            read.SaveFileName = "checkpoint2.bin";
            Assert.True(read.LoadFromDisk());
            Assert.Equal(("DemoAdventure.xml", 42), (read.AdventureId, read.Gold));
            CheckpointHeroData hero = Assert.Single(read.Heroes);
            Assert.Equal(("Barbarian", 3), (hero.Id, hero.Health));
            // The elixir given in SaveCheckpoint must come back still in the belt slot.
            Assert.Contains(hero.Items, item => item.Id == "spellElixirLife" && item.Slot == EquipedSlot.Belt);
        }

        [Fact]
        public void ContinuingASaveInTrialModeKeepsTheSave()
        {
            // The test assumes the fixture runs in trial mode and fails at once otherwise.
            Assert.True(Guide.IsTrialMode);
            SaveCheckpoint("checkpoint1.bin");
            Fixture.QuitToMainMenu();

            Fixture.Press(Buttons.A); // Play
            Assert.Same(GamepadUICampaignMenu.Singleton, GamepadUI.ActiveUI);
            // The slot is the Grid that holds the menu's first element; its third child is visible
            // only for a slot with a save.
            Grid slot = (Grid)GamepadUICampaignMenu.Singleton.Elements[0].Parent;
            Assert.Equal(Visibility.Visible, slot.Children[2].Visibility); // shown as a saved game
            PresentationStateId before = PresentationData.State;
            Fixture.Press(Buttons.A); // the first slot: the trial box comes up and is dismissed

            Assert.True(CheckpointData.FileExistsOnDisk("checkpoint1.bin"));
            Assert.Equal(before, PresentationData.State); // neither loading the save nor starting afresh
            Assert.Same(GamepadUICampaignMenu.Singleton, GamepadUI.ActiveUI);
        }
    }
}
