/*
 * Runs the real game in-process for the tests and drives it one frame at a time. GameFixture
 * builds a single Game1 with a VirtualGamePad component and points XDG_DATA_HOME at a temporary
 * directory. Each frame first pumps SDL's events through a private platform method, then calls
 * RunOneFrame. Button presses go through the static VirtualGamePad.Held for a fixed number of
 * frames. BootToMainMenu boots only once per fixture and keeps what that first boot reached,
 * because later tests move the shared game elsewhere. BootTests checks that those kept values show
 * the main menu with storage selected.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using DarkQuestSilverlight;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using XNAClient;
using Xunit;

// All tests share the game's static state (AppData, Game1.Singleton).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DarkQuest.Tests
{
    /// <summary>The process's one Game1, made as Program.Main does and driven frame by frame.</summary>
    public class GameFixture : IDisposable
    {
        public readonly Game1 Game;
        /// <summary>
        /// A fresh directory for each fixture, removed with everything in it by Dispose.
        /// </summary>
        public readonly string DataHome = Directory.CreateTempSubdirectory("darkquest-tests").FullName;
        /// <summary>
        /// Set by the first BootToMainMenu so that later calls return at once.
        /// </summary>
        public bool Booted;
        public AppState BootedState; // what the first boot reached (later tests move on)
        public GamepadUI BootedUI;

        public GameFixture()
        {
            // Set before Game1 is built, so anything the game resolves from XDG_DATA_HOME during
            // construction already points into the temporary directory.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
            Game = new Game1();
            Game.Components.Add(new VirtualGamePad(Game));
        }

        /// <summary>
        /// Reads the private SplashState field by reflection and turns its value into a string, so
        /// callers can compare it with names such as "Game" or "WaitPressStartGamepad".
        /// </summary>
        public string SplashState => typeof(Game1).GetField("SplashState", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Game).ToString();

        // RunOneFrame doesn't pump SDL's events (where MonoGame adds pads): pump them first, as Game.Run's loop does.
        public void Frames(int count)
        {
            object platform = typeof(Game).GetField("Platform", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Game);
            MethodInfo pump = platform.GetType().GetMethod("SdlRunLoop", BindingFlags.Instance | BindingFlags.NonPublic);
            for (int i = 0; i < count; i++)
            {
                // The SDL pump runs before every frame, so pad input set on VirtualGamePad is
                // picked up on the frame that follows.
                pump.Invoke(platform, null);
                Game.RunOneFrame();
            }
        }

        /// <summary>
        /// Holds the button for four frames, then releases it for four more. A later Press of the
        /// same button therefore starts with the button up, and the game sees a new press.
        /// </summary>
        public void Press(Buttons button)
        {
            VirtualGamePad.Held = button;
            Frames(4);
            VirtualGamePad.Held = 0;
            Frames(4);
        }

        // Back to the main menu as "Quit" does (restores the menu state, calls AppFunctionsManager.LoadMainMenu).
        public void QuitToMainMenu()
        {
            // Fades to black and sets the presentation state that loads the menu, as the game's
            // own Quit does.
            App.Singleton.MainPage.TurntoBlack(4);
            PresentationData.State = PresentationStateId.FadeoutLoadMenu;
            Grid blackScreen = (Grid)typeof(MainPage).GetField("BlackScreen", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(App.Singleton.MainPage);
            // Waits, for at most 900 frames, until the fade state has moved on and the black
            // screen is fully transparent again. Ten more frames then let the menu settle.
            for (int i = 0; i < 900 && (PresentationData.State == PresentationStateId.FadeoutLoadMenu || blackScreen.Opacity > 0); i++)
                Frames(1);
            Frames(10);
        }

        // START signs in, the next START takes the controller and storage.
        public void BootToMainMenu()
        {
            // Later calls do nothing, and BootedState and BootedUI keep the values from the first
            // boot.
            if (Booted)
                return;
            Booted = true;
            // Each pass through the loop costs eight frames when it presses START and one frame
            // otherwise, up to 200 passes. It stops once the splash reaches "Game".
            for (int i = 0; i < 200 && SplashState != "Game"; i++)
            {
                if (SplashState == "WaitPressStartGamepad")
                    Press(Buttons.Start);
                else
                    Frames(1);
            }
            // Thirty frames let the menu finish appearing before its state and active UI are
            // recorded.
            Frames(30);
            BootedState = AppData.State;
            BootedUI = GamepadUI.ActiveUI;
        }

        public void Dispose()
        {
            // The game is disposed before its data directory is deleted.
            Game.Dispose();
            Directory.Delete(DataHome, true);
        }
    }

    /// <summary>
    /// Every class marked [Collection("Game")] receives this one shared GameFixture instance.
    /// </summary>
    [CollectionDefinition("Game")]
    public class GameCollection : ICollectionFixture<GameFixture>
    {
    }

    [Collection("Game")]
    public class BootTests
    {
        private readonly GameFixture Fixture;

        public BootTests(GameFixture fixture)
        {
            Fixture = fixture;
        }

        [Fact]
        public void StartPressesBootToTheMainMenu()
        {
            Fixture.BootToMainMenu();

            Assert.Equal("Game", Fixture.SplashState);
            // Compares the recorded values rather than the live ones, because other tests may
            // already have left the main menu.
            Assert.Equal(AppState.MainMenu, Fixture.BootedState);
            Assert.Same(GamepadUIMainMenu.Singleton, Fixture.BootedUI);
            Assert.True(Fixture.Game.GameStorage.StorageSelected);
        }
    }
}
