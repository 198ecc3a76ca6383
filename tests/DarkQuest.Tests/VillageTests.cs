/*
 * Drives the village cutscene to check buying, selling, resting at the tavern and taking the next
 * mission. EnterVillage puts a one-hero party with a chosen amount of gold into a new session. It
 * marks a checkpoint as in the village, loads the Village cutscene, runs two frames and clears the
 * black overlay. It then returns the page's CutsceneControl, read by reflection through Field. The
 * dialogue tests open an NPC conversation with UserInteractWithNPC and then click its first button
 * through OnTextButtonClick.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using DarkQuestSilverlight;
using DarkQuestSilverlight.Controls;
using Xunit;

namespace DarkQuest.Tests
{
    [Collection("Game")]
    public class VillageTests
    {
        private readonly GameFixture Fixture;

        public VillageTests(GameFixture fixture)
        {
            Fixture = fixture;
            Fixture.BootToMainMenu();
        }

        // In the village with a one-hero party and some gold, as AppFunctions.LoadGame leaves it.
        private CutsceneControl EnterVillage(int gold)
        {
            AppData.Session = new GameSession();
            MapObject barbarian = AppSupportFunctions.CreateHeroCharacter("Barbarian");
            AppData.Session.HeroRefs.Add(barbarian);
            AppData.Session.PartyGold = gold;
            // The village reads the save name and adventure from AppData.Checkpoint; the mission
            // test later reads checkpoint3.bin back from disk.
            AppData.Checkpoint = new CheckpointData();
            AppData.Checkpoint.SaveFileName = "checkpoint3.bin";
            AppData.Checkpoint.AdventureId = "DemoAdventure2.xml";
            AppData.Checkpoint.MapAreaId = string.Empty;
            AppData.Checkpoint.IsInVillage = true;
            AppFunctionsManager.LoadCutscene(CutsceneId.Village);
            Fixture.Frames(2);
            // The overlay is made fully transparent once the cutscene has had two frames to load.
            ClearBlackScreen();
            return Field<CutsceneControl>(App.Singleton.MainPage, "CutsceneControl");
        }

        // A named element of a page (the generated fields are internal).
        internal static T Field<T>(object page, string name)
        {
            // GetField returns null for an unknown name, which makes this throw
            // NullReferenceException, and a field of another type throws InvalidCastException.
            return (T)page.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(page);
        }

        private static void ClearBlackScreen()
        {
            Field<Grid>(App.Singleton.MainPage, "BlackScreen").Opacity = 0;
        }

        // The village's first dialogue button (accept / rest / browse).
        private static UIElement AcceptButton(CutsceneControl village)
        {
            // The first child of the acceptMissionButton grid is what receives the click.
            return Field<Grid>(village, "acceptMissionButton").Children[0];
        }

        [Fact]
        public void BuyingAndSellingMoveGoldAndItems()
        {
            EnterVillage(500);
            MapObject hero = AppData.Session.HeroRefs[0];
            GameObject potion = AppData.Templates.CreateGameObject("spellElixirLife");
            // The price is the template's SpecialPowerComponent gold; buying must take exactly
            // that, so 500 gold with a price p leaves 500 − p.
            int price = potion.GetComponent<SpecialPowerComponent>().Gold;

            AppFunctionsManager.PurchaseItem(hero, potion);
            Fixture.Frames(1);
            ItemHolder bought = hero.Items.Find(item => item.Object.Id == "spellElixirLife");
            Assert.NotNull(bought);
            Assert.Equal(500 - price, AppData.Session.PartyGold);

            AppFunctionsManager.SellItem(hero, bought);
            Fixture.Frames(1);
            Assert.DoesNotContain(bought, hero.Items);
            // Only the sale's direction is checked: gold must rise above the post-purchase total,
            // whatever the sell price is.
            Assert.True(AppData.Session.PartyGold > 500 - price);
        }

        [Fact]
        public void TavernRestHealsForItsPriceAndNotWithoutIt()
        {
            // With 150 gold the first rest leaves 10, so it costs 140, and the second rest,
            // unaffordable, must change neither gold nor health.
            CutsceneControl village = EnterVillage(150);
            MapObject hero = AppData.Session.HeroRefs[0];
            hero.Health = 1;

            village.UserInteractWithNPC(VillageNpcConversationId.Tavern);
            village.OnTextButtonClick(AcceptButton(village), null);
            Assert.Equal(10, AppData.Session.PartyGold);
            // Resting restores health from 1 by the hero's Life attribute value.
            Assert.Equal(1 + AppSupportFunctions.GetAttributeValueFromMapObject(AttributeId.Life, hero), hero.Health);

            hero.Health = 1;
            // Cleared again before the second visit, as after entering the village.
            ClearBlackScreen();
            village.UserInteractWithNPC(VillageNpcConversationId.Tavern);
            village.OnTextButtonClick(AcceptButton(village), null);
            Assert.Equal((10, 1), (AppData.Session.PartyGold, hero.Health));
        }

        [Fact]
        public void AcceptingTheNextMissionSavesAndLoadsTheNextAdventure()
        {
            CutsceneControl village = EnterVillage(0);
            village.UserInteractWithNPC(VillageNpcConversationId.Oldman);
            village.OnTextButtonClick(AcceptButton(village), null); // tell me about it
            village.OnTextButtonClick(AcceptButton(village), null); // I understand

            CheckpointData saved = new CheckpointData();
            saved.SaveFileName = "checkpoint3.bin";
            Assert.True(saved.LoadFromDisk());
            // Accepting must save progress 1, leave the village and keep DemoAdventure2.xml as the
            // adventure.
            Assert.Equal((1, false, "DemoAdventure2.xml"), (saved.ProgressMeter, saved.IsInVillage, saved.AdventureId));
            Assert.Equal(PresentationStateId.FadeoutLoadGame, PresentationData.State);

            // Waits up to 600 frames, stopping early once the app is in Game state with a map
            // built.
            for (int i = 0; i < 600 && (AppData.State != AppState.Game || AppData.Session.Map == null); i++)
            {
                Fixture.Frames(1);
            }
            Assert.Equal(AppState.Game, AppData.State);
            Assert.NotNull(AppData.Session.Map);
            Assert.Equal("Reach the stairs at the bottom of the dungeon.", AppData.AdventureXml.GetValue("Objective"));

            // Thirty more frames pass before the hero is expected to have been placed in a map
            // area.
            Fixture.Frames(30);
            MapObject hero = AppData.Session.HeroRefs[0];
            Assert.NotNull(hero.MapAreaRef);
            MapObject stairs = hero.MapAreaRef.MapObjects.Find(o => o.Type == MapObjectType.Stairs);
            // The loaded adventure must give the hero a path from its position to the stairs.
            Assert.Equal(FunctionResultId.Succesfull, AppSupportFunctions.FindAStarPathBetweenTiles(hero.MapAreaRef, hero, hero.Position, stairs.Position,
                false, 1000, true, true, out _, false, true));
            Fixture.QuitToMainMenu(); // the next test's fresh session must not meet this map's frames
        }
    }
}
