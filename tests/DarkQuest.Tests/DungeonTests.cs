/*
 * Plays the first map of a new campaign to check the dungeon's rules. The constructor boots the
 * shared game, starts an empty save slot through the load fade, and waits until the first hero
 * stands on a map with no in-game action running. It then reseeds the session's Random so dice
 * rolls repeat from one run to the next. Tests act through PerformActionOnTile or pad presses and
 * wait for the session to go idle before they assert. Dispose returns to the main menu and deletes
 * the slot's files, so each test starts on a newly loaded map.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using DarkQuestSilverlight;
using DarkQuestSilverlight.Controls;
using Microsoft.Xna.Framework.Input;
using XNAClient;
using Xunit;

namespace DarkQuest.Tests
{
    [Collection("Game")]
    public class DungeonTests : IDisposable
    {
        private readonly GameFixture Fixture;
        /// <summary>
        /// The session's first hero, taken once the map has loaded.
        /// </summary>
        private MapObject Hero;

        // A new campaign's first map (DemoAdventure -> DemoMap), loaded through the fade as an empty save slot starts it.
        public DungeonTests(GameFixture fixture)
        {
            Fixture = fixture;
            Fixture.BootToMainMenu();
            // A null checkpoint plus a new-save file name is what the load treats as a fresh
            // campaign in slot file "checkpoint2.bin".
            AppData.Checkpoint = null;
            AppData.CheckpointNewSave = "checkpoint2.bin";
            App.Singleton.MainPage.TurntoBlack(4);
            PresentationData.State = PresentationStateId.FadeoutLoadGame;
            // Waits until the game state is reached, the first hero has a map area, and the
            // session is idle. It gives up after RunUntil's frame limit.
            RunUntil(() => AppData.State == AppState.Game && AppData.Session.HeroRefs.Count > 0 && AppData.Session.HeroRefs[0].MapAreaRef != null && Idle());
            Hero = AppData.Session.HeroRefs[0];
            // Reseeded after loading, so the load's own rolls do not change which numbers the
            // test's actions draw.
            AppData.Session.Random = new Random(3);
        }

        public void Dispose()
        {
            Fixture.QuitToMainMenu();
            CheckpointData.DeleteFile("checkpoint2.bin");
            // Removes the "_village" file that is written alongside the main checkpoint file.
            CheckpointData.DeleteFile("checkpoint2.bin_village");
        }

        private void RunUntil(Func<bool> done)
        {
            // Stops after 1500 frames without failing, so the assertions that follow decide the
            // outcome.
            for (int i = 0; i < 1500 && !done(); i++)
                Fixture.Frames(1);
        }

        private static bool Idle()
        {
            // The session counts as idle only when its in-game state is None, meaning no move,
            // turn or animation is running.
            return AppData.Session.State == InGameStateId.None;
        }

        // A click on a tile, then the hero's action and the monsters' turn run to their end.
        private void ActOn(GridCell cell)
        {
            AppFunctionsManager.PerformActionOnTile(Hero, cell, 0);
            // Two frames run first, giving the action time to move the session off None. Otherwise
            // Idle could already be true and RunUntil would return before the turn has played out.
            Fixture.Frames(2);
            RunUntil(Idle);
        }

        private static GameControl Hud
        {
            get { return VillageTests.Field<GameControl>(App.Singleton.MainPage, "GameControl"); }
        }

        // The hero set down on a cell, and what he sees from there discovered (monsters seen wake).
        private void PlaceHeroInView(GridCell cell)
        {
            Assert.True(AppSupportFunctions.AlterPosition(Hero, cell));
            AppFunctionsManager.ComputeHeroVisibility(Hero.MapAreaRef);
        }

        private MapObject Named(string name)
        {
            // Returns null when no object on the hero's map has that name.
            return Hero.MapAreaRef.MapObjects.Find(o => o.Name == name);
        }

        private bool Discovered(GridCell cell)
        {
            // TilesDiscovered is a flat array indexed by the cell's position relative to the map
            // area.
            return Hero.MapAreaRef.TilesDiscovered[AppHelpers.GetSingleMapRelativeIndex(cell, Hero.MapAreaRef)];
        }

        [Fact]
        public void ClickingAFloorTileWalksTheHeroThereUnderTheFog()
        {
            // Checks the fog at the start: the target cell is already discovered and a far cell is
            // not.
            Assert.True(Discovered(new GridCell(3, 4)));
            Assert.False(Discovered(new GridCell(12, 9)));

            ActOn(new GridCell(3, 4));

            Assert.Equal(new GridCell(3, 4), Hero.Position);
        }

        [Fact]
        public void GoldIsPickedUpAndTheOpenedDoorShowsTheHall()
        {
            ActOn(new GridCell(4, 2));
            Assert.True(AppData.Session.PartyGold > 0);

            MapObject door = Named("CellarDoor");
            // Clicks the door up to three times, each click run to idle, until the door reports
            // itself open.
            for (int i = 0; i < 3 && !door.IsOpen; i++)
                ActOn(door.Position);
            Assert.True(door.IsOpen);
            // A cell past the door becomes discovered once the door is open.
            Assert.True(Discovered(new GridCell(9, 3)));
        }

        [Fact]
        public void TheChestDropsItsCoinsAndStarAndTheSpearTrapStopsTheWalk()
        {
            MapObject chest = Named("Chest1");
            // The hero stands directly left of the chest, so the click on the chest opens it.
            PlaceHeroInView(chest.Position + new GridCell(-1, 0));
            ActOn(chest.Position);
            Assert.True(chest.IsOpen);
            // The chest's coins land at X 12 or more, and a star reward appears on the map.
            Assert.Contains(Hero.MapAreaRef.MapObjects, o => o.Id == "GoldCoins" && o.Position.X >= 12);
            Assert.Contains(Hero.MapAreaRef.MapObjects, o => o.Id == "StarReward");

            MapObject trap = Named("Trap1");
            // The hero stands one cell left of the trap and is sent two cells past it. The
            // assertion expects him to stop on the trap, lose one point of health, and leave the
            // trap revealed.
            Assert.True(AppSupportFunctions.AlterPosition(Hero, trap.Position + new GridCell(-1, 0)));
            AppData.Session.Random = new Random(1); // the spear's roll hits
            int life = Hero.Health;
            ActOn(trap.Position + new GridCell(2, 0));
            Assert.Equal((trap.Position, life - 1, false), (Hero.Position, Hero.Health, trap.IsHidden));
        }

        [Fact]
        public void TheTeleporterStepsTheHeroBesideItsTwin()
        {
            // Starting at (1,3), a click on the cellar teleporter should leave the hero one row
            // below the hall teleporter.
            Assert.True(AppSupportFunctions.AlterPosition(Hero, new GridCell(1, 3)));
            ActOn(Named("CellarTeleporter").Position);
            Assert.Equal(Named("HallTeleporter").Position + new GridCell(0, 1), Hero.Position);
        }

        [Fact]
        public void TheBookshelfIsSearchedOnce()
        {
            MapObject shelf = Named("Bookshelf1");
            Assert.True(AppSupportFunctions.AlterPosition(Hero, shelf.Position + new GridCell(-1, 0)));
            ActOn(shelf.Position);
            // This local only exists to fill the ref parameter. After one search, a second query
            // on the shelf reports no interaction.
            MapObject tile = null;
            Assert.Equal((true, TileInteractionId.None), (shelf.HasSearched, AppSupportFunctions.DetermineInteractionTypeWithTile(Hero, shelf.Position, ref tile)));
        }

        [Fact]
        public void TheWokenOrcMageShootsAtTheHero()
        {
            MapObject mage = Named("OrcMage1");
            // The hero is put three cells right of the mage, so the mage sees him and wakes.
            PlaceHeroInView(mage.Position + new GridCell(3, 0));
            int life = Hero.Health;
            bool shot = false;
            // Ends up to eight turns, stopping once health drops. Each turn waits for idle and a
            // new turn number, and the callback records whether a Projectiles state appeared in
            // any frame.
            for (int i = 0; i < 8 && Hero.Health == life; i++)
            {
                int turn = AppData.Session.Turn;
                AppFunctionsManager.EndofTurn(0);
                RunUntil(() =>
                {
                    shot |= AppData.Session.State == InGameStateId.Projectiles;
                    return Idle() && AppData.Session.Turn != turn;
                });
            }
            Assert.True(shot && Hero.Health < life);
        }

        [Fact]
        public void AttackingTheGoblinKillsIt()
        {
            MapObject goblin = Named("Goblin1");
            // The hero is placed where the goblin is in view, then attacks up to ten times until
            // it dies.
            PlaceHeroInView(new GridCell(11, 4));
            for (int i = 0; i < 10 && !goblin.IsDead; i++)
                ActOn(goblin.Position);
            Assert.True(goblin.IsDead);
        }

        [Fact]
        public void EndingTheTurnTurnsTheHourglassAndTheWokenGoblinAttacks()
        {
            PlaceHeroInView(new GridCell(11, 4));
            int life = Hero.Health;
            for (int i = 0; i < 10 && Hero.Health == life; i++)
            {
                int turn = AppData.Session.Turn;
                // Y ends the turn. Each press must advance the turn counter by exactly one, and
                // the loop stops once the woken goblin has done damage.
                Fixture.Press(Buttons.Y);
                RunUntil(() => Idle() && AppData.Session.Turn != turn);
                Assert.Equal(turn + 1, AppData.Session.Turn);
            }
            Assert.True(Hero.Health < life);
        }

        [Fact]
        public void TheElixirOnTheBeltHealsTheHero()
        {
            // Health is set to 1 so the heal is visible. X then A uses the belt's elixir, and the
            // elixir must then be gone from the hero's items.
            Hero.Health = 1;
            Fixture.Press(Buttons.X);
            Fixture.Press(Buttons.A);
            RunUntil(Idle);
            Assert.True(Hero.Health > 1);
            Assert.DoesNotContain(Hero.Items, item => item.Object.Id == "spellElixirLife");
        }

        [Fact]
        public void ALightningBoltFromTheBeltKillsThePickedGoblin()
        {
            // With the items cleared, the bolt created next is the only item the hero holds.
            Hero.Items.Clear();
            AppSupportFunctions.CreateHolderPower("spellLightingBolt", Hero); // as the magician sells it
            MapObject goblin = Named("Goblin1");
            PlaceHeroInView(goblin.Position + new GridCell(-3, 0));
            Fixture.Press(Buttons.LeftStick); // the camera on the hero
            // Sixty frames let the camera finish moving onto the hero before the belt opens.
            Fixture.Frames(60);

            Fixture.Press(Buttons.X);
            Fixture.Press(Buttons.A);
            // X then A on the bolt puts the HUD into target selection instead of casting at once.
            Assert.True(Hud.IsSelectingSpellTarget);
            MapControl map = VillageTests.Field<MapControl>(Hud, "MapControl");
            // Sets the map cursor directly to the goblin's cell, then confirms the target with A.
            map.MouseGridPosition = goblin.Position; // the cursor moved onto the goblin
            Fixture.Press(Buttons.A);
            RunUntil(() => Idle() && goblin.IsDead);
            Assert.True(goblin.IsDead);
        }

        [Fact]
        public void TakingTheStairsWinsTheMap()
        {
            MapObject stairs = Hero.MapAreaRef.MapObjects.Find(o => o.Type == MapObjectType.Stairs);
            Assert.True(AppSupportFunctions.AlterPosition(Hero, stairs.Position + new GridCell(-1, 0)));
            // Waits for VictoryScreen rather than Idle, because that state is not None and an idle
            // wait would run to the frame limit.
            AppFunctionsManager.PerformActionOnTile(Hero, stairs.Position, 0);
            RunUntil(() => AppData.Session.State == InGameStateId.VictoryScreen);
            Assert.Equal(InGameStateId.VictoryScreen, AppData.Session.State);
        }

        [Fact]
        public void TheF7CheatKillsThePartyAndLosesTheMap()
        {
            // The F7 key goes straight to the page's key handler, not through the pad.
            App.Singleton.MainPage.OnAppKeyDown(UnityEngine.KeyCode.F7);
            RunUntil(() => AppData.Session.State == InGameStateId.DeathGameOver);
            Assert.Equal(InGameStateId.DeathGameOver, AppData.Session.State);
        }

        [Fact]
        public void PauseOpensTheGameRules()
        {
            Fixture.Press(Buttons.Start);
            Assert.Same(GamepadUIPaused.Singleton, GamepadUI.ActiveUI);
            GamepadUI.ActiveUI.GamePadSelectedIndex = 5; // Game Rules
            Fixture.Press(Buttons.A);
            Assert.Same(GamepadUIViewGameRules.Singleton, GamepadUI.ActiveUI);
        }
    }
}
