/*
 * Tests that game storage saves and restores play state. One test saves a checkpoint and reads it
 * back after storage is selected afresh. One saves a two-area map state and reloads it. One
 * continues a save in trial mode. The constructor boots the shared game fixture to the main menu
 * before each test, and each test replaces the static AppData.Session.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using DarkQuestSilverlight;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using XNAClient;
using Xunit;

namespace DarkQuest.Tests
{
    /// <summary>
    /// Placing the class in the "Game" collection makes xUnit share one GameFixture with the
    /// collection's other classes and run them one at a time, which matters because these tests
    /// overwrite static session state.
    /// </summary>
    [Collection("Game")]
    public class StorageTests
    {
        private readonly GameFixture Fixture;

        public StorageTests(GameFixture fixture)
        {
            Fixture = fixture;
            Fixture.BootToMainMenu();
        }

        // A one-hero party's checkpoint, saved as AppFunctions.LoadGame does for a new game.
        private static void SaveCheckpoint(string file)
        {
            // A new session keeps heroes and gold from earlier tests out of this checkpoint.
            AppData.Session = new GameSession();
            MapObject barbarian = AppSupportFunctions.CreateHeroCharacter("Barbarian");
            AppSupportFunctions.CreateHolderPower("spellElixirLife", barbarian);
            // Health 3 and gold 42 are distinctive values that the read-back test checks.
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
            // Three frames run before StorageSelected is checked, giving the selection time to
            // finish.
            Fixture.Frames(3);
            Assert.True(Fixture.Game.GameStorage.StorageSelected);

            CheckpointData read = new CheckpointData();
            read.SaveFileName = "checkpoint2.bin";
            Assert.True(read.LoadFromDisk());
            // Comparing tuples checks the adventure and the gold in one assertion.
            Assert.Equal(("DemoAdventure.xml", 42), (read.AdventureId, read.Gold));
            CheckpointHeroData hero = Assert.Single(read.Heroes);
            Assert.Equal(("Barbarian", 3), (hero.Id, hero.Health));
            // The elixir power created for the hero must come back in the belt slot.
            Assert.Contains(hero.Items, item => item.Id == "spellElixirLife" && item.Slot == EquipedSlot.Belt);
        }

        [Fact]
        public void ASavedMapStateLoadsEachAreaWithItsOwnWalls()
        {
            // East's walls at 5,5 and 7,6 span x 5 to 7 and y 5 to 6, so its bounds are expected
            // as X 5, Y 5, width 3, height 2.
            string xml = "<Map MapGenerationAlgorithm=\"Manual\"><Area Id=\"West\"><MapObject Id=\"DungeonWall\" Position=\"0,0\" /><MapObject Id=\"DungeonWall\" Position=\"1,0\" /></Area>" +
                "<Area Id=\"East\"><MapObject Id=\"DungeonWall\" Position=\"5,5\" /><MapObject Id=\"DungeonWall\" Position=\"7,6\" /></Area></Map>";
            var header = AppHelpers.LoadXmlDataFromFileContents(new MemoryStream(Encoding.UTF8.GetBytes(xml)));
            AppData.Session = new GameSession();
            Map map = AppSupportFunctions.CreateMap(header);
            map.XmlHeader = header;

            StateSaveLoading.SaveStaticObjects(map, "areas_state_static");
            StateSaveLoading.Save(map, "areas_state");
            // Polling IsSaving every 10 ms keeps Load from reading before the save has finished.
            while (StateSaveLoading.IsSaving)
            {
                Thread.Sleep(10);
            }
            StateSaveLoading.Load("areas_state", "areas_state_static");

            // Each area must hold only its own two walls after reloading.
            Assert.Equal(new[] { 2, 2 }, AppData.Session.Map.Areas.Select(area => area.MapObjects.Count(o => o.Type == MapObjectType.Wall)));
            Assert.Equal((5, 5, 3, 2), (AppData.Session.Map.Areas[1].X, AppData.Session.Map.Areas[1].Y, AppData.Session.Map.Areas[1].Width, AppData.Session.Map.Areas[1].Height));
        }

        [Fact]
        public void ContinuingASaveInTrialModeKeepsTheSave()
        {
            // The test relies on the fixture running in trial mode.
            Assert.True(Guide.IsTrialMode);
            SaveCheckpoint("checkpoint1.bin");
            Fixture.QuitToMainMenu();

            Fixture.Press(Buttons.A); // Play
            Assert.Same(GamepadUICampaignMenu.Singleton, GamepadUI.ActiveUI);
            // The slot is the grid holding the menu's first element, and its third child being
            // visible marks a saved game.
            Grid slot = (Grid)GamepadUICampaignMenu.Singleton.Elements[0].Parent;
            Assert.Equal(Visibility.Visible, slot.Children[2].Visibility); // shown as a saved game
            PresentationStateId before = PresentationData.State;
            Fixture.Press(Buttons.A); // the first slot: the trial box comes up and is dismissed

            Assert.True(CheckpointData.FileExistsOnDisk("checkpoint1.bin"));
            // An unchanged presentation state shows that pressing A neither loaded the save nor
            // began a new game.
            Assert.Equal(before, PresentationData.State); // neither loading the save nor starting afresh
            Assert.Same(GamepadUICampaignMenu.Singleton, GamepadUI.ActiveUI);
        }
    }
}
