/*
 * Hosts the XNA game loop for the client: it boots the shared UI and game code, forwards mouse,
 * keyboard and gamepad input to it, and renders the UI tree and the map as textured quads. Draw
 * runs the boot sequence as a small state machine. It shows a logo, calls LoadEverything on the
 * next frame, fades, waits for a signed-in player to press Start and pick storage, and only then
 * lets Update feed input and game logic to the UI. Rendering walks the UI tree in DrawElement and
 * draws map layers from quad trees in DrawLayer, which batches atlas layers between
 * BeginAtlasRendering and EndAtlasRendering. The fog of war is a half-tile vertex grid whose
 * alphas fade as tiles are discovered, and it is drawn last. The draw helpers share static vertex
 * arrays and the scroll offset fields that Draw refreshes, so each call overwrites what the
 * previous one left.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using DarkQuestSilverlight;
using DarkQuestSilverlight.Controls;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Storage;
using Color = Microsoft.Xna.Framework.Color;
using Vector2 = Microsoft.Xna.Framework.Vector2;
using Vector3 = Microsoft.Xna.Framework.Vector3;
using Vector4 = Microsoft.Xna.Framework.Vector4;
using Rectangle = Microsoft.Xna.Framework.Rectangle;

namespace XNAClient
{
    /// <summary>
    /// This is the main type for your game
    /// </summary>
    public class Game1 : Microsoft.Xna.Framework.Game
    {
        /// <summary>
        /// Assigned in the constructor so UI and gameplay code can reach the running game and its
        /// draw helpers; it holds the last Game1 constructed.
        /// </summary>
        public static Game1 Singleton;

        /// <summary>
        /// Owns device creation; the constructor sets its preferred back buffer options, and the
        /// draw helpers take the device from it.
        /// </summary>
        public GraphicsDeviceManager graphics;
        public SpriteBatch spriteBatch;
        /// <summary>
        /// Fallback texture for untextured quads, solid rectangles, border strips and the
        /// full-screen fade overlay; it is loaded in Initialize, so it exists before the first
        /// Draw.
        /// </summary>
        public Texture2D WhiteTexture;

        //CustomFont defines a bitmap font, this one is a font with shadow
        public static CustomFont FontNoShadow;
        /// <summary>
        /// Every font is built in LoadEverything and stays null until that runs in the Loading
        /// splash state, so no text can be drawn before then.
        /// </summary>
        public static CustomFont FontNoShadowItalic;
        public static CustomFont Font;
        public static CustomFont FontUnderline;

        public static CustomFont FontItalic;
        public static CustomFont TextEffect;
        public static CustomFont FontOrange;
        /// <summary>
        /// Player indices currently signed in, kept in step by the SignedIn and SignedOut handlers;
        /// the press-Start screen only claims a controller whose index is listed here.
        /// </summary>
        private List<PlayerIndex> SignedInGamers = new List<PlayerIndex>();

        /// <summary>
        /// Custom effect used for almost every quad, loaded in LoadContent; the draw helpers switch
        /// to BasicEffect only when it is null.
        /// </summary>
        public Effect quadRenderEffect;
        public BasicEffect BasicEffect;

        public bool HasLoaded = false;

        //This state is for the initial loading and
        //Fade out animation after press START
        public Texture2D SplashCompany = null;
        /// <summary>
        /// Splash images are loaded in Initialize so the first frames can show them while the heavy
        /// loading in LoadEverything is still pending.
        /// </summary>
        public Texture2D SplashGame = null;
        public Texture2D SplashSyriVioLogo = null;

        private int DrawCounter = 0;
        private float LastTimeDraw = 0;
        private const double TimerDelay = 170;
        /// <summary>
        /// Current step of the boot sequence. Draw advances it, and Update reads it to decide
        /// whether input and game logic run. It starts at DrawOnce so the first frame shows the
        /// logo before the blocking load.
        /// </summary>
        private SplashStateId SplashState = SplashStateId.DrawOnce;

        /// <summary>
        /// Opacity of the black overlay, from 0 (transparent) to 1 (black). It is shared across
        /// splash states, so the value one fade ends with is the value the next one starts from.
        /// </summary>
        private float FadeAlpha = 0.0f;
        private float SplashCompanyTimer = 2;
        /// <summary>
        /// Kept as a StringBuilder because the CustomFont measuring and drawing calls take one; the
        /// same instance is reused every frame.
        /// </summary>
        private StringBuilder pressStartContinueString = new StringBuilder("Press START to continue");

        //Gamepad
        public GamepadController Gamepad;

        /// <summary>
        /// Created once a controller has been claimed on the press-Start screen and null before
        /// that, which is why Update and the sign-out handler check it.
        /// </summary>
        public GameStorage GameStorage;

        //Mouse states
        private double LastTimeMouseLeftUp = 0;
        /// <summary>
        /// Previous-frame mouse state; button edges and wheel changes are found by comparing the
        /// current state against it.
        /// </summary>
        private MouseState lastMouseStateBefore, lastMouseState;
        /// <summary>
        /// Previous-frame keyboard state, diffed against the current one to raise key-down and
        /// key-up events.
        /// </summary>
        private KeyboardState lastKeyboardState;

        //Transformed scrolling in map control property
        public float RenderMapScrollingTransformedX = 0;
        /// <summary>
        /// Map scroll offset in screen pixels (map scrolling times ScaleFactor). Draw refreshes it
        /// in the Game state, and it is added to every map quad and fog vertex drawn that frame.
        /// </summary>
        public float RenderMapScrollingTransformedY = 0;

        private float CameraShakeSpeed = 0;
        private DarkQuestSilverlight.Vector2 CameraShakeDirection;
        private float CameraShakeDistance = 0;
        private DarkQuestSilverlight.Vector2 CameraShakePosition;

        /// <summary>
        /// Zoom step changed by the mouse wheel; level 0 maps to a layer scale of 0.714 and level 1
        /// to 1.0.
        /// </summary>
        public int ZoomLevel = 1;

        /// <summary>
        /// Seconds left until BlinkTrueFalse flips. It is reset to 0.8 on each flip, so the prompt
        /// is shown for 0.8 seconds and hidden for 0.8 seconds.
        /// </summary>
        float ShowPressStartCountdown = 0.0f;
        public bool BlinkTrueFalse = false;

        /// <summary>
        /// Current and previous pad states for the four players, indexed by the PlayerIndex value.
        /// Draw fills both so that Start can be detected on the frame it is released.
        /// </summary>
        GamePadState[] GamePadStatesPerPlayer = new GamePadState[4];
        GamePadState[] GamePadLastStatesPerPlayer = new GamePadState[4];

		

        public Game1()
        {
            {
                // Set first so the event handlers and helpers created below can already reach the
                // game through the static field.
                Game1.Singleton = this;
                this.graphics = new GraphicsDeviceManager(this);
                Content.RootDirectory = "Content";

                // Starts from the desktop display mode; the fixed size assigned further down
                // replaces these values.
                float screenWidth = GraphicsAdapter.DefaultAdapter.CurrentDisplayMode.Width;
                float screenHeight = GraphicsAdapter.DefaultAdapter.CurrentDisplayMode.Height;
                graphics.PreferredBackBufferWidth = (int)screenWidth;
                graphics.PreferredBackBufferHeight = (int)screenHeight;
    
                // No depth buffer is requested; every quad in this class is drawn at z = 0 in
                // painter's order.
                this.graphics.PreferredDepthStencilFormat = DepthFormat.None;
                this.graphics.SynchronizeWithVerticalRetrace = true;

                // Only asks for multisampling here; the actual sample count of 4 is set in
                // graphics_PreparingDeviceSettings when the device is created.
                graphics.PreferMultiSampling = true;
                
                // With a debugger attached the game runs windowed at 1024x768 (768 × 4 / 3);
                // otherwise it goes full screen.
                if (Debugger.IsAttached)
                {
                    this.graphics.IsFullScreen = false;
                    graphics.PreferredBackBufferHeight = 768;
                    graphics.PreferredBackBufferWidth = (int)((float)graphics.PreferredBackBufferHeight * 4.0f / 3.0f);
                }
                else
                {
                    this.graphics.IsFullScreen = true;
                }

                
                // Whatever the branches above chose, the back buffer ends up 1280x720, the same
                // 720-pixel reference height SetScreenDimensions scales the UI against.
                this.graphics.PreferredBackBufferWidth = 1280;
                this.graphics.PreferredBackBufferHeight = 720;

                // The gamer services component must be registered for Guide, sign-in events and
                // SignedInGamer lookups to work.
                this.Components.Add(new Microsoft.Xna.Framework.GamerServices.GamerServicesComponent(this));
                // Selects the Xbox settings profile for the shared game code before any settings
                // are loaded from disk.
                AppData.SettingsId = HardwareSettings.Xbox;

                // Sign-in changes keep SignedInGamers in step and refresh the save-slot menu; a
                // sign-out can also close the open storage.
                Microsoft.Xna.Framework.GamerServices.SignedInGamer.SignedIn += new EventHandler<SignedInEventArgs>(SignedInGamer_SignedIn);
                Microsoft.Xna.Framework.GamerServices.SignedInGamer.SignedOut += new EventHandler<SignedOutEventArgs>(SignedInGamer_SignedOut);

                // Hooked before the device exists so the multisample and render-target settings
                // apply at creation and on every reset.
                graphics.PreparingDeviceSettings += new EventHandler<PreparingDeviceSettingsEventArgs>(graphics_PreparingDeviceSettings);
                
                this.IsMouseVisible = true;
                Window.Title = "Dark Quest";

                // Content is loaded relative to the title root, so every asset path in this class
                // starts with the Content folder itself, and the "Content" root set above no
                // longer applies.
                this.Content.RootDirectory = ""; //Hack: Overwrite content directory to folder "Content" in root
            }
        }



        /// <summary>
        /// Returns true only when a gamer is signed in on that controller, is signed in to Live and
        /// holds the purchase-content privilege; if any of these is missing it returns false.
        /// </summary>
        public static bool CanBuyGame( PlayerIndex player)
        {
            var user = SignedInGamer.SignedInGamers[player];
            if (user == null)
            {
                return false;
            }
            if (!user.IsSignedInToLive)
            {
                return false;
            }
            return user.Privileges.AllowPurchaseContent;
        }

        /// <summary>
        /// Does nothing outside trial mode. Otherwise it opens the marketplace for a player who may
        /// buy, or shows an error box to one who may not.
        /// </summary>
        public void ShowBuyGame(PlayerIndex playerIndex)
        {
            if (!Guide.IsTrialMode)
            {
                return;
            }

            // Blocks the calling thread, polling every 40 ms, until no Guide screen is open,
            // because the Guide shows only one screen at a time.
            while (Guide.IsVisible) //wait for the XBOX messages to stop
            {
                System.Threading.Thread.Sleep(40);
            }

            if (CanBuyGame(playerIndex))
            {
                try
                {
                    // If another Guide screen opens between the wait and this call, the exception
                    // is swallowed and the offer is simply not shown.
                    Guide.ShowMarketplace(playerIndex);
                }
                catch (Microsoft.Xna.Framework.GamerServices.GuideAlreadyVisibleException)
                {

                }
                return;
            }
			
			// Asynchronous message box with a single OK button and no callback, so the method
			// returns without waiting for the player to dismiss it.
			Guide.BeginShowMessageBox("No Purchase Rights", 
				"The gamer associated with this controller is either not signed in or does not have purchase rights.",
                new string[]{"OK"},
                0,
                MessageBoxIcon.Error,
                null,
                null); 
        }

        /// <summary>
        /// Records the new player and refreshes the save-slot menu if the UI already exists. Before
        /// LoadEverything the App chain is null and the refresh is skipped. Failures in the refresh
        /// are caught so they do not escape the event handler.
        /// </summary>
        void SignedInGamer_SignedIn(object sender, SignedInEventArgs e)
        {
            this.SignedInGamers.Add(e.Gamer.PlayerIndex);
            try
            {
                if (App.Singleton != null &&
                    App.Singleton.MainPage != null &&
                    App.Singleton.MainPage.MainMenuControl != null)
                {
                    App.Singleton.MainPage.MainMenuControl.UpdateSlotMenu();
                }
            }
            catch (Exception)
            {
                //ignore this
            }
        }

        /// <summary>
        /// Removes the player and closes the storage opened for the claimed controller when that
        /// controller's player signs out. Then it refreshes the slot menu if the UI exists.
        /// </summary>
        void SignedInGamer_SignedOut(object sender, SignedOutEventArgs e)
        {
            this.SignedInGamers.Remove(e.Gamer.PlayerIndex);
            if (this.Gamepad != null && this.GameStorage != null &&
                this.Gamepad.Index == e.Gamer.PlayerIndex)
            {
                this.GameStorage.CloseStorage();
            }

            if (App.Singleton != null &&
                App.Singleton.MainPage != null &&
                App.Singleton.MainPage.MainMenuControl != null)
            {
                App.Singleton.MainPage.MainMenuControl.UpdateSlotMenu();
            }
        }

        /// <summary>
        /// Runs when the device is created or reset. It turns on 4x multisampling and
        /// PreserveContents, so the back buffer keeps its contents when render targets switch
        /// instead of being discarded.
        /// </summary>
        void graphics_PreparingDeviceSettings(object sender, PreparingDeviceSettingsEventArgs e)
        {
            e.GraphicsDeviceInformation.PresentationParameters.MultiSampleCount = 4;
            e.GraphicsDeviceInformation.PresentationParameters.RenderTargetUsage = RenderTargetUsage.PreserveContents;
        }

        /// <summary>
        /// Allows the game to perform any initialization it needs to before starting to run.
        /// This is where it can query for any required services and load any non-graphic
        /// related content.  Calling base.Initialize will enumerate through any components
        /// and initialize them as well.
        /// </summary>
        protected override void Initialize()
        {
            // Only the splash images and the white texture load here; the heavy content waits for
            // LoadEverything, so the logo can be on screen first.
            SplashCompany = Content.Load<Texture2D>(@"Content\companyLogo");
            SplashGame = Content.Load<Texture2D>(@"Content\images\interface\cg");
			SplashSyriVioLogo = Content.Load<Texture2D>(@"Content\images\interface\brainLogo128");
			
            WhiteTexture = Content.Load<Texture2D>(@"Content\White");

            // Prefills the batch index buffer. Quad k uses vertices 4k to 4k+3 as the triangles
            // (4k, 4k+1, 4k+2) and (4k+2, 4k+3, 4k), the same winding as ib; for k = 1 that gives
            // 4,5,6,6,7,4. The 6000 entries cover 1000 quads, matching the 4000 batched vertices.
            int iQuad = 0;
            for (int i = 0; i < batchedIndexBuffer.Length; i += 6)
            {
                batchedIndexBuffer[i] = (short)(iQuad);
                batchedIndexBuffer[i + 1] = (short)(iQuad + 1);
                batchedIndexBuffer[i + 2] = (short)(iQuad + 2);

                batchedIndexBuffer[i + 3] = (short)(iQuad + 2);
                batchedIndexBuffer[i + 4] = (short)(iQuad + 3);
                batchedIndexBuffer[i + 5] = (short)(iQuad);

                iQuad += 4;
            }




            // base.Initialize initializes the registered components and then calls LoadContent,
            // which loads quadRenderEffect before the first Draw.
            base.Initialize();
        }

        /// <summary>
        /// Loads fonts, game data templates and the UI, then creates the gamepad screen singletons.
        /// It runs synchronously from Draw in the Loading splash state, one frame after the logo
        /// was first drawn, so the logo stays on screen while it blocks.
        /// </summary>
        void LoadEverything()
        {
            // Each CustomFont pairs a glyph texture with a second render texture, both loaded by
            // name from the Content folder.
            Font = new CustomFont(Content.Load<Texture2D>(@"Content\MyriadProBold30Texture"),
                                  Content.Load<Texture2D>(@"Content\RenderMyriadProBold30Texture"));

            FontNoShadowItalic = new CustomFont(
            Content.Load<Texture2D>(@"Content\MyriadProBold30ItalicNoShadow"),
            Content.Load<Texture2D>(@"Content\RenderMyriadProBold30ItalicNoShadow"));

            FontNoShadow = new CustomFont(Content.Load<Texture2D>(@"Content\MyriadProBold30NoShadow"),
                                  Content.Load<Texture2D>(@"Content\RenderMyriadProBold30NoShadow"));

            FontItalic = new CustomFont(Content.Load<Texture2D>(@"Content\MyriadProBold30Italic"),
                                         Content.Load<Texture2D>(@"Content\RenderMyriadProBold30Italic"));

            FontUnderline = new CustomFont(Content.Load<Texture2D>(@"Content\MyriadProBold30Underline"),
                                           Content.Load<Texture2D>(@"Content\RenderMyriadProBold30Underline"));

            TextEffect = new CustomFont(Content.Load<Texture2D>(@"Content\TextEffectFont"),
                                         Content.Load<Texture2D>(@"Content\TextEffectFonRender"));

            FontOrange = new CustomFont(Content.Load<Texture2D>(@"Content\OrangeFont"),
                                         Content.Load<Texture2D>(@"Content\OrangeFontRender"));
            // Per-glyph size adjustments for the orange font; the values are handed to CustomFont
            // as they stand.
            FontOrange.FixSizeLeft('c', 5);
            FontOrange.FixSizeLeft('e', 3);
            FontOrange.FixSizeRight('r', 2); 
            FontOrange.FixSizeLeft('u', 2);

            // BasicEffect is the fallback the draw helpers use when quadRenderEffect is null; it
            // needs the graphics device, which exists by the time Draw calls this method.
            BasicEffect = new BasicEffect(GraphicsDevice);

            // Spacing adjustments per font, set after construction so they are in place before any
            // text is measured or drawn.
            FontNoShadowItalic.CharacterWidthFlatSpaceFactor = -1;
            FontUnderline.CharacterWidthFlatSpaceFactor = -7;
            Font.CharacterWidthFlatSpaceFactor = -7;
            FontItalic.CharacterWidthFlatSpaceFactor = -7.1f;
            TextEffect.CharacterWidthFlatSpaceFactor = -12.5f;
            FontOrange.CharacterWidthFlatSpaceFactor = -22.5f;
            FontItalic.LineHeightFactor = 0.8f;



            #region Load templates

            // All five XML files are fed into the same TemplateMonster one after another, in array
            // order, and the combined result becomes the global AppData.Templates.
            TemplateMonster tem = new TemplateMonster();

            string[] str = new string[5]
                {
                    "Data.xml",
                    "DataPowers.xml",
                    "DataItems.xml",
                    "DataScripts.xml",
                    "DataPowersExpansion.xml"
                };

            string prefix = @"Content\";
            for(int i = 0; i < str.Length; i++)
            {
                // TitleContainer opens files relative to the title; each stream is closed right
                // after its Load call.
                Stream s = TitleContainer.OpenStream(prefix + str[i]);
                tem.Load(s);
                s.Close();
            }
            AppData.Templates = tem;
            #endregion

            // Creates the UI application and the App object. App.Singleton.MainPage must exist
            // before SetScreenDimensions and the main menu load below, because both read it.
            Application.Current = new Application();
            App.Singleton = new App();



            Application.Current.RootVisual = App.Singleton.MainPage;
            // Sizes the UI root to the back buffer before the main menu is loaded into it.
            this.SetScreenDimensions();


            AppFunctionsManager.LoadMainMenu();

            Texture2D wall_tile5 = null;

            // Cached under the exact key DrawFogofWar looks up. The fog is drawn only when that
            // lookup succeeds, so the two strings must stay identical.
            wall_tile5 = Game1.Singleton.Content.Load<Texture2D>("Content/Images/Tilesets/blueDungeon/wall_tile5");
            PresentatorHelpers.TextureCache.Add("../Content/Images/Tilesets/blueDungeon/wall_tile5.png",
                                               wall_tile5);

            // One instance of each gamepad screen is stored in its static Singleton field, so
            // gamepad code can reach any screen after loading.
            GamepadUIMainMenu.Singleton = new GamepadUIMainMenu();
            GamepadUICampaignMenu.Singleton = new GamepadUICampaignMenu();
            GamepadUIIntroduction.Singleton = new GamepadUIIntroduction();
            GamepadUIGameplay.Singleton = new GamepadUIGameplay();
            GamepadUIVillage.Singleton = new GamepadUIVillage();
            GamepadUIOutro.Singleton = new GamepadUIOutro();
            GamepadUIPaused.Singleton = new GamepadUIPaused();
            GamepadUIVictoryMenu.Singleton = new GamepadUIVictoryMenu();
            GamepadUIDefeatMenu.Singleton = new GamepadUIDefeatMenu();
            GamepadUIVillageBuyItemConfirm.Singleton = new GamepadUIVillageBuyItemConfirm();
            GamepadUIVillageConversation.Singleton = new GamepadUIVillageConversation();
            GamepadUIVillageShopping.Singleton = new GamepadUIVillageShopping();
            GamepadUIConfirmDeleteMenu.Singleton = new GamepadUIConfirmDeleteMenu();
            GamepadUICredits.Singleton = new GamepadUICredits();
            GamepadUIViewGameRules.Singleton = new GamepadUIViewGameRules();
        }

        /// <summary>
        /// Keeps the UI root the same size as the back buffer and derives the global UI scale from
        /// its height. LoadEverything calls it once, and Update calls it every active frame. The
        /// costly re-transform runs only when the root's size differed from the back buffer.
        /// </summary>
        private void SetScreenDimensions()
        {
            int backBufferWidth = graphics.GraphicsDevice.PresentationParameters.BackBufferWidth;
            int backBufferHeight = graphics.GraphicsDevice.PresentationParameters.BackBufferHeight;

            bool changeDimensions = false;
            //Check for changes in Window
            UserControl main = App.Singleton.MainPage;
            // A size change is detected before the root is overwritten below, because afterwards
            // the two sizes always match.
            if (main.Width != backBufferWidth ||
                main.Height != backBufferHeight)
            {
                changeDimensions = true;
            }

            // The root covers the whole buffer from (0, 0); auto sizing is turned off so the fixed
            // width and height set next stick.
            main.ScreenCoordinates = new ScreenCoordinates(0, 0, backBufferWidth, backBufferHeight);

            main.AutoHeight = false;
            main.AutoWidth = false;

            main.Width = main.ScreenCoordinates.Width;
            main.Height = main.ScreenCoordinates.Height;
            main.RestrictedWidth = main.ScreenCoordinates.Width;
            main.RestrictedHeight = main.ScreenCoordinates.Height;

            //Calculate screen dimensions and aspect ratio relative to desktop screen dimensions
            //These values will be used later on to guarantee that eg. a ui.Width = 100 will be
            //equal to exactly 10% of the window width
            //e.g. Standard reference values of UI Width and UI Height are 1280 * 720

            Application.Current.ScreenWidth = main.ScreenCoordinates.Width;
            Application.Current.ScreenHeight = main.ScreenCoordinates.Height;
            Application.Current.ScaleFactor = 1.0f;
            // UI sizes are authored for a 720-pixel-high screen. A 1080-high buffer gives
            // ScaleFactor 1.5 and ScaleFactorReverse about 0.667, while a 720-high buffer gives 1
            // and 1.
            Application.Current.ScaleFactor = ((float)Application.Current.ScreenHeight / 720f);
            Application.Current.ScaleFactorReverse = (720.0f / (float)Application.Current.ScreenHeight);

            // Only on a size change are all UI elements re-transformed to the new buffer and the
            // game control told it has finished loading.
            if (changeDimensions)
            {
                Application.Current.Transform(backBufferWidth, backBufferHeight);

                App.Singleton.MainPage.GameControl.OnFinishedLoading();
            }
        }

        /// <summary>
        /// LoadContent will be called once per game and is the place to load
        /// all of your content.
        /// </summary>
        protected override void LoadContent()
        {
            // Create a new SpriteBatch, which can be used to draw textures.
            spriteBatch = new SpriteBatch(GraphicsDevice);

            // Loaded during base.Initialize, so the effect exists before the first Draw sets its
            // parameters.
            quadRenderEffect = Content.Load<Effect>(@"Content\QuadEffect");
        }

        /// <summary>
        /// UnloadContent will be called once per game and is the place to unload
        /// all content.
        /// </summary>
        protected override void UnloadContent()
        {
        }

        /// <summary>
        /// Allows the game to run logic such as updating the world,
        /// checking for collisions, gathering input, and playing audio.
        /// </summary>
        /// <param name="gameTime">Provides a snapshot of timing values.</param>
        protected override void Update(GameTime gameTime)
        {
            // Runs in every splash state, so the press-Start prompt blinks before the game starts:
            // the flag flips each time 0.8 seconds have elapsed.
            this.ShowPressStartCountdown -= (float)gameTime.ElapsedGameTime.TotalSeconds;
            if (this.ShowPressStartCountdown <= 0.0f)
            {
                this.BlinkTrueFalse = !this.BlinkTrueFalse;
                this.ShowPressStartCountdown = 0.8f;
            }

            //Only update game if user has pressed START
            if (this.SplashState == SplashStateId.Game ||
                this.SplashState == SplashStateId.FirstUpdateAfterLoading ||
                this.SplashState == SplashStateId.FadingInMenu ||
                this.SplashState == SplashStateId.FadingOut)
            {

                //Elapsed time for Shaders
                App.Singleton.mTotalSecondsElapsed = (float)gameTime.TotalGameTime.TotalSeconds;

                //If the Application is running then read input and stuff...

                if (this.IsActive)
                {
                    // Input and resizing are handled only while the window is active and the
                    // splash state has reached the game or one of its fade states. The game-logic
                    // updates further down still run when the window is inactive.
                    this.SetScreenDimensions();

                    // The tooltip flag is cleared before input and UI updates, so it ends the
                    // frame true only if something sets it again this frame; last frame's value is
                    // kept for comparison.
                    App.Singleton.MainPage.TooltipVisibilityLastFrame = App.Singleton.MainPage.IsTooltipVisible;
                    App.Singleton.MainPage.IsTooltipVisible = false;

                    //Update Gamepad input if plugged in
                    if (this.Gamepad != null)
                    {
                        // The controller is polled only once a player has claimed it on the
                        // press-Start screen; the active gamepad screen then turns its buttons
                        // into UI actions.
                        this.Gamepad.Update();

                        if (GamepadUI.ActiveUI != null)
                        {
                            GamepadUI.ActiveUI.ProccessButtonInputs(this.Gamepad,
                                (float)gameTime.ElapsedGameTime.TotalSeconds,
                                (float)gameTime.TotalGameTime.TotalSeconds);
                        }
                    }
                    //Gamepad UIs process their own input
                    if (GamepadUI.ActiveUI != null)
                    {
                        // The active gamepad screen updates every frame, even when no controller
                        // has been claimed.
                        GamepadUI.ActiveUI.Update((float)gameTime.ElapsedGameTime.TotalSeconds, (float)gameTime.TotalGameTime.TotalSeconds);
                    }

                    //Update mouse input
                    MouseState mouseStateNow = Mouse.GetState();
                    // Edges, not levels: a left press counts only on the frame the button goes
                    // from released to pressed, so holding the button does not click again.
                    bool didClickLeftButtonDown = false;

                    if (mouseStateNow.LeftButton == ButtonState.Pressed &&
                        this.lastMouseState.LeftButton == ButtonState.Released)
                    {
                        didClickLeftButtonDown = true;
                    }

                    // Set on the frame the left button goes from pressed to released.
                    bool didMouseButtonOnePressOrRelease = false;
                    bool didMouseDoubleClick = false;
                    if (mouseStateNow.LeftButton == ButtonState.Released && this.lastMouseState.LeftButton == ButtonState.Pressed)
                    {
                        didMouseButtonOnePressOrRelease = true;
                    }

                    // Right-button press and release are edge-detected the same way as the left
                    // button.
                    bool didRightClickDown = false;
                    bool didRightClickUp = false;
                    if (mouseStateNow.RightButton == ButtonState.Pressed && this.lastMouseState.RightButton == ButtonState.Released)
                    {
                        didRightClickDown = true;
                    }
                    if (mouseStateNow.RightButton == ButtonState.Released && this.lastMouseState.RightButton == ButtonState.Pressed)
                    {
                        didRightClickUp = true;
                    }

                    //Mouse wheel event
                    if (mouseStateNow.ScrollWheelValue != this.lastMouseState.ScrollWheelValue)
                    {
                        // Any wheel change moves the zoom by one step. A positive or zero delta
                        // zooms in, a negative one zooms out, and the level is clamped at 0 from
                        // below.
                        if (mouseStateNow.ScrollWheelValue - this.lastMouseState.ScrollWheelValue >= 0)
                        {
                            this.ZoomLevel++;
                        }
                        else
                        {
                            this.ZoomLevel--;
                        }

                        if (this.ZoomLevel <= 0)
                        {
                            this.ZoomLevel = 0;
                        }

                        //We only have 2 zoom levels so far
                        if (this.ZoomLevel == 0)
                        {
                            // Only levels 0 and 1 set a scale (0.714 and 1.0); any other level
                            // leaves the current scale unchanged.
                            App.Singleton.MainPage.GameControl.MapControl.LayerContainer.Scale = 0.714f;
                        }
                        if (this.ZoomLevel == 1)
                        {
                            App.Singleton.MainPage.GameControl.MapControl.LayerContainer.Scale = 1.0f;
                        }

                        //Recalculate the new position / scrolling offset
                        App.Singleton.MainPage.GameControl.MapControl.EnsureOutofBounds();
                    }

                    // Passes the current and previous cursor positions, together with the edge
                    // flags, to the UI layer, which handles hit-testing and clicks.
                    Application.Current.ProccessMouseInput(mouseStateNow.X, mouseStateNow.Y,
                        lastMouseState.X, lastMouseState.Y, didClickLeftButtonDown, didMouseButtonOnePressOrRelease,
                        didRightClickDown, didRightClickUp, didMouseDoubleClick);

                    // Stored only while the window is active, so after focus returns the first
                    // comparison is made against the state from before focus was lost.
                    this.lastMouseState = mouseStateNow;

                    //Parse and handle the KEYBOARD input:
                    KeyboardState keyboardStateNow = Keyboard.GetState();

                    Keys[] pressedKeys = new Keys[0], oldpressedKeys = new Keys[0];

                    // Key changes come from diffing two pressed-key arrays. Keys pressed now but
                    // not last frame raise key-down, and keys pressed last frame but not now raise
                    // key-up.
                    pressedKeys = keyboardStateNow.GetPressedKeys();
                    oldpressedKeys = this.lastKeyboardState.GetPressedKeys();
                    this.lastKeyboardState = keyboardStateNow;

                    for (int j = 0; j < pressedKeys.Length; j++)
                    {
                        Keys k = pressedKeys[j];

                        bool receivedNewKey = true;

                        for (int i = 0; i < oldpressedKeys.Length; i++)
                        {
                            if (k == oldpressedKeys[i])
                            {
                                receivedNewKey = false;
                                break;
                            }
                        }

                        //Run key down event
                        if (receivedNewKey)
                        {

                            try
                            {
                                // XNA key names are mapped to KeyCode values by case-insensitive
                                // name. A key with no matching name makes Enum.Parse throw and is
                                // skipped.
                                Application.Current.ProccessOnKeyDown((UnityEngine.KeyCode)Enum.Parse(typeof(UnityEngine.KeyCode), k.ToString(), true));
                            }
                            catch (Exception)
                            {
                                //ignore keys without a KeyCode equivalent
                            }
                        }
                    }

                    for (int j = 0; j < oldpressedKeys.Length; j++)
                    {
                        Keys k = oldpressedKeys[j];

                        bool receivedNewKey = true;

                        for (int i = 0; i < pressedKeys.Length; i++)
                        {
                            if (k == pressedKeys[i])
                            {
                                receivedNewKey = false;
                                break;
                            }
                        }

                        //Run key up event
                        if (receivedNewKey)
                        {
                            try
                            {
                                // Released keys go through the same name mapping; unmatched keys
                                // are skipped.
                                Application.Current.ProccessOnKeyUp((UnityEngine.KeyCode)Enum.Parse(typeof(UnityEngine.KeyCode), k.ToString(), true));
                            }
                            catch (Exception)
                            {
                                //ignore keys without a KeyCode equivalent
                            }
                        }
                    }
                }

                {
                    // These updates run every frame in the gated states, even when the window is
                    // inactive: game logic, UI visuals, presentation state, then a layout
                    // transform to the current back buffer size.
                    TimeSpan z = gameTime.ElapsedGameTime;
                    AppFunctionsManager.Update((float)z.TotalSeconds, (float)gameTime.TotalGameTime.TotalSeconds);
                    ((MainPage)Application.Current.RootVisual).UpdateVisuals((float)gameTime.ElapsedGameTime.TotalSeconds, (float)gameTime.TotalGameTime.TotalSeconds);

                    TimeSpan z1 = gameTime.ElapsedGameTime;
                    PresentatorFunctions.UpdatePresentationState((float)z1.TotalSeconds, (float)gameTime.TotalGameTime.TotalSeconds);

                    Application.Current.Transform(this.GraphicsDevice.PresentationParameters.BackBufferWidth,
                                                  this.graphics.GraphicsDevice.PresentationParameters.BackBufferHeight);
                }
            }

            // Audio and storage update in every splash state, including the press-Start screen,
            // where storage selection happens.
            AppAudio.Update(gameTime);

            if (this.GameStorage != null)
            {
                this.GameStorage.Update(gameTime);
            }
            base.Update(gameTime);
        }

        /// <summary>
        /// Fills the buffer with black and centres a square logo whose side is 95% of the buffer
        /// height. At 1280x720 the side is 684, drawn at x 298 and y 18.
        /// </summary>
        private void DrawSplashCompany()
        {
            float Proportion = 0.95f;

            float height = this.GraphicsDevice.PresentationParameters.BackBufferHeight * Proportion;
            float width = height; //square image

            float x = (this.GraphicsDevice.PresentationParameters.BackBufferWidth - width) / 2;
            float y = (this.GraphicsDevice.PresentationParameters.BackBufferHeight - height) / 2;

            this.DrawUserPrimitive(0, 0,
                                    this.GraphicsDevice.PresentationParameters.BackBufferWidth,
                                    this.GraphicsDevice.PresentationParameters.BackBufferHeight,
                                    this.WhiteTexture, new Color(0, 0, 0, 255), 0, Vector2.Zero,
                                    new Vector4(0, 0, 1, 1), null);

            this.DrawUserPrimitive(x, y, width, height,
                                   SplashCompany, Color.White, 0, Vector2.Zero,
                                   new Vector4(0, 0, 1, 1), null);


        }
        /// <summary>
        /// Draws the title image across the full width from the top, as a square whose side is the
        /// buffer width. On the press-Start screen it also draws the blinking prompt.
        /// </summary>
        private void DrawSplashGame(GameTime time)
        {
            // UI scale relative to the 720-pixel reference height, the same rule
            // SetScreenDimensions uses.
            float scaleFactor = (float)(this.GraphicsDevice.PresentationParameters.BackBufferHeight) / 720.0f;

            float height = this.GraphicsDevice.PresentationParameters.BackBufferWidth;
            float width = this.GraphicsDevice.PresentationParameters.BackBufferWidth;

            float x = (this.GraphicsDevice.PresentationParameters.BackBufferWidth - width) / 2;
            float y = 0.0f;

            this.DrawUserPrimitive(x, y, width, height,
                                   this.SplashGame, Color.White, 0, Vector2.Zero,
                                   new Vector4(0, 0, 1, 1), null);

            if (this.SplashState == SplashStateId.WaitPressStartGamepad)
            {
                if (this.BlinkTrueFalse)
                {
                    CustomFont font = Game1.FontOrange;

                    // The prompt is drawn at 75% of the UI scale, centred horizontally from its
                    // measured width and placed at 75% of the buffer height. At 720 pixels high
                    // that is scale 0.75 and y 540.
                    scaleFactor *= 0.75f;

                    this.GraphicsDevice.BlendState = BlendState.NonPremultiplied;
                    DarkQuestSilverlight.Vector2 dims = font.MeasureString(this.pressStartContinueString);
                    dims *= scaleFactor;
                    font.DrawString(this.pressStartContinueString, (this.GraphicsDevice.PresentationParameters.BackBufferWidth - (float)dims.X) / 2.0f, (float)(this.GraphicsDevice.PresentationParameters.BackBufferHeight * 0.75f), Color.White, scaleFactor, 0, 0, null);
                }
            }

        }

        protected override void Draw(GameTime gameTime)
        {
            // Pads are polled here rather than in Update because the press-Start logic runs in
            // Draw; the previous state lets Start count on the frame it is released.
            for (int i = 0; i < this.GamePadStatesPerPlayer.Length; i++)
            {
                this.GamePadLastStatesPerPlayer[i] = this.GamePadStatesPerPlayer[i];
                this.GamePadStatesPerPlayer[i] = GamePad.GetState((PlayerIndex)i);
            }

            // The quad effect receives the buffer size every frame, so a resize is picked up
            // without reloading the effect.
            this.quadRenderEffect.Parameters["backBufferWidth"].SetValue(GraphicsDevice.PresentationParameters.BackBufferWidth);
            this.quadRenderEffect.Parameters["backBufferHeight"].SetValue(GraphicsDevice.PresentationParameters.BackBufferHeight);
            this.quadRenderEffect.Parameters["halfPixelWidth"].SetValue(1 / GraphicsDevice.PresentationParameters.BackBufferWidth);
            this.quadRenderEffect.Parameters["halfPixelHeight"].SetValue(1 / GraphicsDevice.PresentationParameters.BackBufferHeight);

            // Clears to black and sets non-premultiplied blending, which matches the
            // straight-alpha colours BuildColor produces.
            GraphicsDevice.Clear(Color.Black);

            this.GraphicsDevice.BlendState = BlendState.NonPremultiplied;

            switch (this.SplashState)
            {
                // The first frame only draws the logo; loading waits for the next frame so the
                // logo has been presented before LoadEverything blocks.
                case SplashStateId.DrawOnce:

                    DrawSplashCompany();
                    this.SplashState = SplashStateId.Loading;
                    break;

                case SplashStateId.Loading:

                    // Loads everything, draws the logo again for this frame, starts the theme
                    // music and moves on to the fade.
                    this.LoadEverything();
                    DrawSplashCompany();
                    this.SplashState = SplashStateId.FadeOutLoadingEnterPressStart;

                    AppAudio.PlayMusicTrack(AmbientMusicId.Theme);
                    break;

                case SplashStateId.FadeOutLoadingEnterPressStart:

                    DrawSplashCompany();

                    // Fades to black over 1.4 seconds. FadeAlpha rises by elapsed/1.4 each frame,
                    // so at 60 frames per second it takes about 84 frames.
                    this.FadeAlpha += (float)gameTime.ElapsedGameTime.TotalSeconds / 1.4f;
                    if (this.FadeAlpha >= 1.0f)
                    {
                        this.FadeAlpha = 1.0f;
                        this.SplashState = SplashStateId.WaitPressStartGamepad;
                    }
                    
                    this.DrawBlackScreenWithAlpha(this.FadeAlpha);

                    break;

                // Fades the black overlay out over one second while waiting for Start. With no
                // controller claimed, Start released on any of the four pads claims it if that
                // player is signed in; otherwise the sign-in screen opens. The pads are checked in
                // index order, and the first match wins.
                case SplashStateId.WaitPressStartGamepad:

                    this.FadeAlpha -= (float)gameTime.ElapsedGameTime.TotalSeconds * 1.0f;
                    if (this.FadeAlpha <= 0.0f)
                    {
                        this.FadeAlpha = 0.0f;
                    }
                    

                    if (this.Gamepad == null)
                    {
                        if(this.GamePadStatesPerPlayer[0].Buttons.Start == ButtonState.Released &&
                            this.GamePadLastStatesPerPlayer[0].Buttons.Start == ButtonState.Pressed)
                        {
                            // A pad whose player is not signed in cannot be claimed. The Guide
                            // sign-in with one pane opens instead, unless a Guide screen is
                            // already visible.
                            if (this.SignedInGamers.Contains(PlayerIndex.One))
                            {
                                this.Gamepad = new GamepadController(PlayerIndex.One);
                            }
                            else if(!Guide.IsVisible)
                            {
                                Guide.ShowSignIn(1, false);
                            }
                        }
                        else if (this.GamePadStatesPerPlayer[1].Buttons.Start == ButtonState.Released &&
                            this.GamePadLastStatesPerPlayer[1].Buttons.Start == ButtonState.Pressed)
                        {
                            if (this.SignedInGamers.Contains(PlayerIndex.Two))
                            {
                                this.Gamepad = new GamepadController(PlayerIndex.Two);
                            }
                            else if (!Guide.IsVisible)
                            {
                                Guide.ShowSignIn(1, false);
                            }
                        }
                        else if (this.GamePadStatesPerPlayer[2].Buttons.Start == ButtonState.Released &&
                            this.GamePadLastStatesPerPlayer[2].Buttons.Start == ButtonState.Pressed)
                        {
                            if (this.SignedInGamers.Contains(PlayerIndex.Three))
                            {
                                this.Gamepad = new GamepadController(PlayerIndex.Three);
                            }
                            else if (!Guide.IsVisible)
                            {
                                Guide.ShowSignIn(1, false);
                            }
                        }
                        else if (this.GamePadStatesPerPlayer[3].Buttons.Start == ButtonState.Released &&
                            this.GamePadLastStatesPerPlayer[3].Buttons.Start == ButtonState.Pressed)
                        {
                            if (this.SignedInGamers.Contains(PlayerIndex.Four))
                            {
                                this.Gamepad = new GamepadController(PlayerIndex.Four);
                            }
                            else if (!Guide.IsVisible)
                            {
                                Guide.ShowSignIn(1, false);
                            }
                        }
                    }
                    else
                    {
                        // With a controller claimed, storage selection starts once. When the
                        // player has picked a device, settings load and the state moves on, so
                        // Update starts feeding input from the next frame.
                        this.Gamepad.Update();
                        if (this.GameStorage == null)
                        {
                            this.GameStorage = new GameStorage();
                            this.GameStorage.SelectStorage();
                        }
                        else if (this.GameStorage.StorageSelected)
                        {
                            // Settings can only be read once storage is selected; the sound and
                            // music switches are then synced to them.
                            AppData.Settings.LoadFromDisk();
                            App.Singleton.MainPage.UpdateSoundMusicOnOff();

                            this.SplashState = SplashStateId.FirstUpdateAfterLoading;
                        }
                        else
                        {
                            // While storage is still unselected and no Guide screen is open, Start
                            // on the claimed pad reopens storage selection. Start on any pad can
                            // also re-claim the controller for that player.
                            if (!Guide.IsVisible)
                            {
                                if (this.Gamepad.IsButtonPressedOnce(Buttons.Start))
                                {
                                    this.GameStorage.SelectStorage();
                                    
                                }
                                else
                                {
                                    if (this.GamePadStatesPerPlayer[0].Buttons.Start == ButtonState.Released &&
                                        this.GamePadLastStatesPerPlayer[0].Buttons.Start == ButtonState.Pressed)
                                    {
                                        if (this.SignedInGamers.Contains(PlayerIndex.One))
                                        {
                                            this.Gamepad = new GamepadController(PlayerIndex.One);
                                        }
                                        else if (!Guide.IsVisible)
                                        {
                                            Guide.ShowSignIn(1, false);
                                        }
                                    }
                                    else if (this.GamePadStatesPerPlayer[1].Buttons.Start == ButtonState.Released &&
                                        this.GamePadLastStatesPerPlayer[1].Buttons.Start == ButtonState.Pressed)
                                    {
                                        if (this.SignedInGamers.Contains(PlayerIndex.Two))
                                        {
                                            this.Gamepad = new GamepadController(PlayerIndex.Two);
                                        }
                                        else if (!Guide.IsVisible)
                                        {
                                            Guide.ShowSignIn(1, false);
                                        }
                                    }
                                    else if (this.GamePadStatesPerPlayer[2].Buttons.Start == ButtonState.Released &&
                                        this.GamePadLastStatesPerPlayer[2].Buttons.Start == ButtonState.Pressed)
                                    {
                                        if (this.SignedInGamers.Contains(PlayerIndex.Three))
                                        {
                                            this.Gamepad = new GamepadController(PlayerIndex.Three);
                                        }
                                        else if (!Guide.IsVisible)
                                        {
                                            Guide.ShowSignIn(1, false);
                                        }
                                    }
                                    else if (this.GamePadStatesPerPlayer[3].Buttons.Start == ButtonState.Released &&
                                        this.GamePadLastStatesPerPlayer[3].Buttons.Start == ButtonState.Pressed)
                                    {
                                        if (this.SignedInGamers.Contains(PlayerIndex.Four))
                                        {
                                            this.Gamepad = new GamepadController(PlayerIndex.Four);
                                        }
                                        else if (!Guide.IsVisible)
                                        {
                                            Guide.ShowSignIn(1, false);
                                        }
                                    }
                                }
                                
                            }
                        }
                    }
                    
                    // The title image and prompt are drawn under the fading black overlay.
                    this.DrawSplashGame(gameTime);
                    this.DrawBlackScreenWithAlpha(this.FadeAlpha);
                    break;

                // Draws the UI tree once, then the title image on top of it for this frame, and
                // switches the main menu to its default buttons before entering the Game state.
                case SplashStateId.FirstUpdateAfterLoading:

                    DrawElement((float)gameTime.ElapsedGameTime.TotalSeconds, Application.Current.RootVisual, 1.0f);

                    this.DrawSplashGame(gameTime);

                    this.SplashState = SplashStateId.Game;

                    App.Singleton.MainPage.MainMenuControl.MenuState = MainMenuStatusId.DefaultButtons;

                    break;

                // Fades the title image to black over 1.4 seconds, then switches to the menu
                // fade-in and sets the default menu buttons.
                case SplashStateId.FadingOut:

                    DrawSplashGame(gameTime);

                    this.FadeAlpha += (float)gameTime.ElapsedGameTime.TotalSeconds / 1.4f;
                    if (this.FadeAlpha >= 1.0f)
                    {
                        this.FadeAlpha = 1.0f;
                        this.SplashState = SplashStateId.FadingInMenu;
                        App.Singleton.MainPage.MainMenuControl.MenuState = MainMenuStatusId.DefaultButtons;
                    }
                    this.DrawBlackScreenWithAlpha(this.FadeAlpha);

                    break;

                // Draws the UI and lifts the black overlay over 2 seconds, because alpha falls by
                // elapsed/2 each frame; at zero the state becomes Game.
                case SplashStateId.FadingInMenu:
                    DrawElement((float)gameTime.ElapsedGameTime.TotalSeconds, Application.Current.RootVisual, 1.0f);

                    this.FadeAlpha -= (float)gameTime.ElapsedGameTime.TotalSeconds / 2.0f;
                    if (this.FadeAlpha <= 0.0f)
                    {
                        this.FadeAlpha = 0.0f;
                        this.SplashState = SplashStateId.Game;
                    }
                    this.DrawBlackScreenWithAlpha(this.FadeAlpha);
                    break;

                // The scaled map scroll must be stored before DrawElement, because DrawLayer, the
                // precalculated quads and the fog all add it to their positions. The other states
                // draw with whatever value was last stored.
                case SplashStateId.Game:

                    this.RenderMapScrollingTransformedX = App.Singleton.MainPage.GameControl.MapControl.MapScrolling.X * Application.Current.ScaleFactor;
                    this.RenderMapScrollingTransformedY = App.Singleton.MainPage.GameControl.MapControl.MapScrolling.Y * Application.Current.ScaleFactor;

                    DrawElement((float)gameTime.ElapsedGameTime.TotalSeconds, Application.Current.RootVisual, 1.0f);

                    break;
            }
            
            base.Draw(gameTime);
        }

        /// <summary>
        /// Covers the whole buffer with black at the given opacity through SpriteBatch, so an alpha
        /// of 0.5 becomes byte 127. The splash states clamp FadeAlpha to 0..1 before passing it.
        /// </summary>
        private void DrawBlackScreenWithAlpha(float alpha)
        {
            spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.NonPremultiplied);
            spriteBatch.Draw(WhiteTexture,
                             new Rectangle(0, 0,
                                      this.GraphicsDevice.PresentationParameters.BackBufferWidth,
                                      this.GraphicsDevice.PresentationParameters.BackBufferHeight),
                             new Color(0, 0, 0, (int)((byte)(255*alpha))));

            spriteBatch.End();
        }
#region Draw Code
        
        /// <summary>
        /// Converts a UI colour to XNA and multiplies its alpha by an opacity. For example, A = 200
        /// with opacity 0.5 gives 0.5 × 200/255 × 255 ≈ 100. RGB is kept as is, not premultiplied,
        /// to suit the NonPremultiplied blend state.
        /// </summary>
        public Microsoft.Xna.Framework.Color BuildColor(System.Windows.Controls.Color color, float opacity)
        {
            Microsoft.Xna.Framework.Color col = System.Windows.Controls.Color.ToXnaColor(color);
            Microsoft.Xna.Framework.Color xnaColor = new Color((int)col.R, (int)col.G, (int)col.B, (int)(byte)(opacity * ((float)color.A / 255.0f) * 255));
            return xnaColor;
        }

        /// <summary>
        /// Same alpha rule for a colour that is already in XNA form.
        /// </summary>
        public Microsoft.Xna.Framework.Color BuildColor(Microsoft.Xna.Framework.Color color, float opacity)
        {
            Microsoft.Xna.Framework.Color xnaColor = new Color((int)color.R, (int)color.G, (int)color.B, (int)(byte)(opacity * ((float)color.A / 255.0f) * 255));
            return xnaColor;
        }

        /// <summary>
        /// Draws one map layer from a quad-tree node, then recurses into the node's children with
        /// the same layer. When presentationList is null, it draws only the given presentators list
        /// and does not recurse. A node not visible this frame is skipped together with its whole
        /// subtree.
        /// </summary>
        public void DrawLayer(MapLayerId layerId, QuadTreePresentationList presentationList, List<MapobjectPresentator> presentators)
        {

            if (presentationList != null && !presentationList.IsVisibleThisFrame)
            {
                return;
            }

            int screenWidth = this.GraphicsDevice.PresentationParameters.BackBufferWidth;
            int screenHeight = this.GraphicsDevice.PresentationParameters.BackBufferHeight;

            // Without an explicit list, the node's own list for this layer is used.
            if (presentators == null)
            {
                presentators = presentationList.DrawLayers[(int)layerId];
            }

            //if we are reusing the same texture for the whole layer, we can evaluate the Draw call in batch
            bool renderAswholeAtlas = false;

            bool useAlphaMaterial;
            // These layers share one atlas texture. Their quads are appended to the batch buffers
            // and sent in a single draw at the end; an empty list skips batching.
            if (layerId == MapLayerId.Wall ||
                layerId == MapLayerId.FloorAtlas ||
                layerId == MapLayerId.MovementOverlayCanvas ||
                layerId == MapLayerId.SpellOverlayCanvas ||
                layerId == MapLayerId.GroundDebris ||
                layerId == MapLayerId.Healthbars)
            {
                if (presentators.Count > 0)
                {
                    useAlphaMaterial = false;

                    if (layerId == MapLayerId.MovementOverlayCanvas ||
                       layerId == MapLayerId.SpellOverlayCanvas ||
                       layerId == MapLayerId.GroundDebris ||
                       layerId == MapLayerId.LootGold)
                    {
                        useAlphaMaterial = true;
                    }
                    // Binds the layer's atlas texture once. Between here and EndAtlasRendering no
                    // other helper may apply the effect, or the batch would draw with the wrong
                    // texture.
                    this.BeginAtlasRendering((Texture2D)QuadTreePresentationList.DrawLayerAtlas[(int)layerId],
                        useAlphaMaterial,
                        null);
                    renderAswholeAtlas = true;
                }
            }
            //render the whole QuadtreeList
            //render specific Layer
            Vector4 texCoords = new Vector4(0, 0, 1, 1);

            MapobjectPresentator presentator = null;
            for (int i = 0; i < presentators.Count; i++)
            {
                presentator = presentators[i];

                // Hidden, culled and fully transparent presentators are skipped and add nothing to
                // the batch.
                if (presentator.Visible && !presentator.Culled)
                {
                    if (presentator.Opacity <= 0.0f)
                    {
                        continue;
                    }

                    // texCoords holds (u0, v0, u1, v1), the presentator's rectangle inside its
                    // texture.
                    texCoords.X = presentator.TexCoordX;
                    texCoords.Y = presentator.TexCoordY;
                    texCoords.Z = presentator.TexCoordZ;
                    texCoords.W = presentator.TexCoordW;

                    // Flipping replaces that rectangle with the full 0..1 range reversed, so a
                    // flipped presentator samples its whole texture mirrored.
                    if (presentator.FlipX)
                    {
                        texCoords.X = 1;
                        texCoords.Z = 0;
                    }

                    if (presentator.FlipY)
                    {
                        texCoords.Y = 1;
                        texCoords.W = 0;
                    }

                    // The glow is drawn only for fully opaque presentators and never while
                    // batching, because DrawUserPrimitive applies its own texture and technique
                    // and would replace the atlas binding mid-batch. The glow quad is 2 pixels
                    // larger per side, scaled by ScaleFactor, and drawn before the presentator so
                    // it lies underneath.
                    if (presentator.IsHighlighted && presentator.Opacity >= 1.0f && !renderAswholeAtlas)
                    {

                        int highlightExpand = 2;

                        float expandX = highlightExpand * Application.Current.ScaleFactor;
                        float expandY = highlightExpand * Application.Current.ScaleFactor;

                        float opacity = presentator.HighlightedColor.A * presentator.Opacity;

                        Color color = new Color((int)((byte)presentator.HighlightedColor.R), (int)((byte)presentator.HighlightedColor.G),
                                                (int)((byte)presentator.HighlightedColor.B), (int)((byte)opacity));
                        this.DrawUserPrimitive(
                                               (presentator).X * Application.Current.ScaleFactor - expandX + this.RenderMapScrollingTransformedX,
                                               (presentator).Y * Application.Current.ScaleFactor - expandX + this.RenderMapScrollingTransformedY,
                                               (presentator).Width * Application.Current.ScaleFactor + expandX * 2,
                                               (presentator).Height * Application.Current.ScaleFactor + expandY * 2,
                                                (Texture2D)(presentator).TextureRef, color,
                                                (presentator).RotationAngle, new Vector2((presentator).RotationCenterX, (presentator).RotationCenterY),
                                                new Vector4(0, 0, 1, 1),
                                                this.quadRenderEffect.Techniques["OutlineGlow"]);
                    }

                    // Uses the presentator's precalculated corner positions. In batching mode this
                    // only appends a quad; otherwise it draws immediately.
                    this.DrawUserPrimitivePrecalculated(presentator,
                        (Texture2D)presentator.TextureRef,
                        this.BuildColor(presentator.Color, presentator.Opacity), texCoords,
                                          null, screenWidth, screenHeight, renderAswholeAtlas);

                }
            }


            // Flushes this node's batch before the children are drawn; each child node starts and
            // flushes its own batch in the recursive call.
            if (renderAswholeAtlas)
            {
                this.EndAtlasRendering();
            }


            // Child nodes are drawn with the same layer id, after their parent, so they appear on
            // top of it.
            if (presentationList != null && presentationList.Children != null)
            {
                for (int i = 0; i < presentationList.Children.Length; i++)
                {
                    this.DrawLayer(layerId, presentationList.Children[i], null);
                }

            }
        }

        /// <summary>
        /// Recursively draws a UI element and its descendants in tree order, multiplying opacity
        /// down the tree. Map layer controls are recognised by identity, and their contents are
        /// drawn from the map's quad tree before the element's own visuals. The fog layer stops the
        /// recursion once the fog is drawn.
        /// </summary>
        public void DrawElement(float timeElapsed, UIElement element, float parentAlpha)
        {

            // A collapsed or culled element is skipped together with all its descendants.
            if (element.Visibility == Visibility.Collapsed)
            {
                return;
            }

            if (element.Culled)
            {
                return;
            }
            //Deferred layer draws


            if (element == App.Singleton.MainPage.GameControl.MapControl.EditLayer)
            {
                // Each map layer control stands for one MapLayerId. The quad tree holds the actual
                // sprites, so they are drawn at the point where the tree walk reaches that
                // control, which fixes their order against the surrounding UI.
                this.DrawLayer(MapLayerId.Edit, App.Singleton.MainPage.GameControl.MapControl.QuadTreePresentation, null);
            }
            if (element == App.Singleton.MainPage.GameControl.MapControl.EffectsLayer)
            {
                this.DrawLayer(MapLayerId.Effects, App.Singleton.MainPage.GameControl.MapControl.QuadTreePresentation, null);
            }
            if (element == App.Singleton.MainPage.GameControl.MapControl.FloorAtlasLayer)
            {
                this.DrawLayer(MapLayerId.FloorAtlas, App.Singleton.MainPage.GameControl.MapControl.QuadTreePresentation, null);
            }

            if (element == App.Singleton.MainPage.GameControl.MapControl.FloorLayer)
            {
                this.DrawLayer(MapLayerId.Floor, App.Singleton.MainPage.GameControl.MapControl.QuadTreePresentation, null);
            }

            if (element == App.Singleton.MainPage.GameControl.MapControl.WallLayer)
            {
                this.DrawLayer(MapLayerId.Wall, App.Singleton.MainPage.GameControl.MapControl.QuadTreePresentation, null);
            }

            if (element == App.Singleton.MainPage.GameControl.MapControl.MovementOverlayCanvas)
            {
                // The movement overlay control draws three static lists in order, each on top of
                // the previous one: dots, movement overlay, then spell overlay.
                this.DrawLayer(MapLayerId.MovementOverlayDots, null, QuadTreePresentationList.MovementOverlayLayerDots);
                this.DrawLayer(MapLayerId.MovementOverlayCanvas, null, QuadTreePresentationList.MovementOverlayLayer);
                this.DrawLayer(MapLayerId.SpellOverlayCanvas, null, QuadTreePresentationList.SpellOverlayLayer);
            }

            if (element == App.Singleton.MainPage.GameControl.MapControl.HealthbarLayer)
            {
                this.DrawLayer(MapLayerId.Healthbars, App.Singleton.MainPage.GameControl.MapControl.QuadTreePresentation, null);
            }

            if (element == App.Singleton.MainPage.GameControl.MapControl.FogLayer)
            {
                // Fog sprites from the quad tree are drawn here; the fog-of-war grid follows
                // further down for the same control.
                this.DrawLayer(MapLayerId.Fog, App.Singleton.MainPage.GameControl.MapControl.QuadTreePresentation, null);
            }

            if (element == App.Singleton.MainPage.GameControl.MapControl.GroundDebrisLayer)
            {
                this.DrawLayer(MapLayerId.GroundDebris, App.Singleton.MainPage.GameControl.MapControl.QuadTreePresentation, null);
            }

            if (element == App.Singleton.MainPage.GameControl.MapControl.SpecialLayer)
            {
                this.DrawLayer(MapLayerId.Special, App.Singleton.MainPage.GameControl.MapControl.QuadTreePresentation, null);
            }

            if (element == App.Singleton.MainPage.GameControl.MapControl.LootLayer)
            {
                this.DrawLayer(MapLayerId.Loot, App.Singleton.MainPage.GameControl.MapControl.QuadTreePresentation, null);

            }
            if (element == App.Singleton.MainPage.GameControl.MapControl.LootGoldLayer)
            {
                this.DrawLayer(MapLayerId.LootGold, App.Singleton.MainPage.GameControl.MapControl.QuadTreePresentation, null);
            }

            if (element == App.Singleton.MainPage.GameControl.MapControl.SpecialAfterUnits)
            {
                this.DrawLayer(MapLayerId.SpecialAfterUnits, App.Singleton.MainPage.GameControl.MapControl.QuadTreePresentation, null);
            }

            if (element == App.Singleton.MainPage.GameControl.MapControl.SpecialBeforeUnits)
            {
                this.DrawLayer(MapLayerId.SpecialBeforeUnits, App.Singleton.MainPage.GameControl.MapControl.QuadTreePresentation, null);
            }
            if (element == App.Singleton.MainPage.GameControl.MapControl.UnitsLayer)
            {
                this.DrawLayer(MapLayerId.Units, App.Singleton.MainPage.GameControl.MapControl.QuadTreePresentation, null);
            }
            if (element == App.Singleton.MainPage.GameControl.MapControl.WeaponsLayer)
            {
                this.DrawLayer(MapLayerId.Weapons, App.Singleton.MainPage.GameControl.MapControl.QuadTreePresentation, null);
            }
            if (element == App.Singleton.MainPage.GameControl.MapControl.ShieldsLayer)
            {
                this.DrawLayer(MapLayerId.Shields, App.Singleton.MainPage.GameControl.MapControl.QuadTreePresentation, null);
            }
            //! Fog of war has to be rendered last
            if (element == App.Singleton.MainPage.GameControl.MapControl.FogLayer)
            {
                // Draws the fog grid over everything drawn so far and returns, so the fog
                // control's own background and children are never drawn.
                DrawFogofWar(timeElapsed, this.GraphicsDevice.PresentationParameters.BackBufferWidth,
                                          this.GraphicsDevice.PresentationParameters.BackBufferHeight);
                return;
            }


            // The type checks below are independent: an element that matches several of these
            // types is drawn by each matching block.
            Image imageItem = element as Image;
            if (imageItem != null)
            {
                // Image textures come from the shared cache, keyed by the source URI string.
                Texture2D imageSourceTexture = WhiteTexture;

                PresentatorHelpers.TextureCache.TryGetValue(imageItem.Source.UriSource.OriginalString, out imageSourceTexture);

                Vector4 texCoords = new Vector4(0, 0, 1, 1);

                // Flipping swaps the ends of the 0..1 texture range, mirroring the image within
                // its rectangle.
                if (imageItem.FlipX)
                {
                    texCoords.X = 1;
                    texCoords.Z = 0;
                }
                if (imageItem.FlipY)
                {
                    texCoords.Y = 1;
                    texCoords.W = 0;
                }

                // The glow is drawn first with the OutlineGlow technique, 2 unscaled pixels larger
                // on each side, so the image covers its centre. It appears only at full effective
                // opacity.
                if (imageItem.IsHighlighted && imageItem.Opacity * parentAlpha >= 1.0f)
                {

                    float expandX = 2;
                    float expandY = 2;

                    float opacity = imageItem.Opacity * parentAlpha * ((float)imageItem.HighlightedColor.A / 255.0f);

                    Color color = new Color(imageItem.HighlightedColor.R / 255.0f, imageItem.HighlightedColor.G / 255.0f, imageItem.HighlightedColor.B / 255.0f, opacity);
                    this.DrawUserPrimitive(
                                           imageItem.ScreenCoordinates.X  - expandX,
                                           imageItem.ScreenCoordinates.Y  - expandX,
                                           imageItem.ScreenCoordinates.Width + expandX * 2,
                                           imageItem.ScreenCoordinates.Height + expandY * 2,
                                            imageSourceTexture, color,
                                            imageItem.RotationAngle,
                                            new Vector2(imageItem.RotationCenterX,
                                                imageItem.RotationCenterY),
                                            texCoords,
                                            quadRenderEffect.Techniques["OutlineGlow"]);
                }

                // The image itself is drawn with a white tint whose alpha is its own opacity times
                // the inherited one.
                this.DrawUserPrimitive(
                                       imageItem.ScreenCoordinates.X,
                                       imageItem.ScreenCoordinates.Y,
                                       imageItem.ScreenCoordinates.Width,
                                       imageItem.ScreenCoordinates.Height,
                                        imageSourceTexture,
                                        BuildColor(Microsoft.Xna.Framework.Color.White, imageItem.Opacity * parentAlpha),
                                        imageItem.RotationAngle,
                                        new Vector2(imageItem.RotationCenterX,
                                            imageItem.RotationCenterY),
                                        texCoords,
                                        null);

            }

            System.Windows.Shapes.Rectangle rectItem = element as System.Windows.Shapes.Rectangle;
            if (rectItem != null)
            {
                // Rectangles fill their screen area with their Fill brush at the combined opacity.
                this.DrawBackground(rectItem.ScreenCoordinates, rectItem.Fill, rectItem.Opacity * parentAlpha,
                                    0, Vector2.Zero, null);
            }

            Panel panelItem = element as Panel;
            if (panelItem != null)
            {
                // Only a panel with a background draws one. The highlight colour is premixed with
                // the effective opacity here, and DrawBackground applies it only if the background
                // ends up fully opaque.
                if (panelItem.Background != null)
                {

                    float opacity = panelItem.Opacity * parentAlpha * ((float)panelItem.HighlightedColor.A / 255.0f);

                    Color color = new Color(panelItem.HighlightedColor.R / 255.0f, panelItem.HighlightedColor.G / 255.0f, panelItem.HighlightedColor.B / 255.0f, opacity);
                    this.DrawBackground(panelItem.ScreenCoordinates, panelItem.Background, panelItem.Opacity * parentAlpha, 0,
                                        Vector2.Zero, null, 
                                        this.GraphicsDevice.PresentationParameters.BackBufferWidth,
                                        this.GraphicsDevice.PresentationParameters.BackBufferHeight, panelItem.IsHighlighted,
                                        color);
                }

                // Children receive this panel's opacity times the inherited one, so a panel at 0.5
                // inside a parent at 0.5 passes 0.25.
                for (int i = 0; i < panelItem.Children.Count; i++)
                {
                    if (panelItem.Children[i].Visibility != Visibility.Collapsed)
                    {
                        this.DrawElement(timeElapsed, panelItem.Children[i], panelItem.Opacity * parentAlpha);
                    }
                }
            }

            Border borderItem = element as Border;
            if (borderItem != null)
            {
                // A solid border brush draws four strips: top, left, right and bottom. For a
                // 100x50 border at (10,20) with thickness 2, the strips are (10,20,100,2),
                // (10,20,2,50), (108,20,2,50) and (10,68,100,2).
                if (borderItem.BorderBrush != null)
                {
                    SolidColorBrush scb = borderItem.BorderBrush as SolidColorBrush;
                    if (scb != null)
                    {
                        this.DrawRectangle(borderItem.ScreenCoordinates.X, borderItem.ScreenCoordinates.Y,
                                           borderItem.ScreenCoordinates.Width, borderItem.BorderThickness.Top, scb.Color, borderItem.Opacity);

                        this.DrawRectangle(borderItem.ScreenCoordinates.X, borderItem.ScreenCoordinates.Y,
                                           borderItem.BorderThickness.Left, borderItem.ScreenCoordinates.Height, scb.Color, borderItem.Opacity);

                        this.DrawRectangle(borderItem.ScreenCoordinates.X + borderItem.ScreenCoordinates.Width - borderItem.BorderThickness.Right, borderItem.ScreenCoordinates.Y,
                                          borderItem.BorderThickness.Right, borderItem.ScreenCoordinates.Height, scb.Color, borderItem.Opacity);

                        this.DrawRectangle(borderItem.ScreenCoordinates.X, borderItem.ScreenCoordinates.Y + borderItem.ScreenCoordinates.Height - borderItem.BorderThickness.Bottom,
                                          borderItem.ScreenCoordinates.Width, borderItem.BorderThickness.Bottom, scb.Color, borderItem.Opacity);

                    }
                }
                if (borderItem.Background != null)
                {
                    // The highlight colour replaces white only for a fully opaque border;
                    // DrawBackground then uses it for the glow around the background.
                    Microsoft.Xna.Framework.Color color = Microsoft.Xna.Framework.Color.White;
                    if (borderItem.IsHighlighted && borderItem.Opacity >= 1.0f)
                    {
                        color.R = (byte)borderItem.HighlightedColor.R;
                        color.G = (byte)borderItem.HighlightedColor.G;
                        color.B = (byte)borderItem.HighlightedColor.B;
                        color.A = (byte)borderItem.HighlightedColor.A;
                    }

                    this.DrawBackground(borderItem.ScreenCoordinates, borderItem.Background, borderItem.Opacity * parentAlpha,
                                        borderItem.RotationAngle, new Vector2(borderItem.RotationCenterX, borderItem.RotationCenterY), null, 
                        this.GraphicsDevice.PresentationParameters.BackBufferWidth,
                                        this.GraphicsDevice.PresentationParameters.BackBufferHeight, borderItem.IsHighlighted, color);
                }

                // The single child inherits the border's opacity times the inherited one.
                if (borderItem.Child != null)
                {
                    this.DrawElement(timeElapsed, borderItem.Child, borderItem.Opacity * parentAlpha);
                }
            }

            TextBlock tbItem = element as TextBlock;
            if (tbItem != null)
            {
                // Text draws at its screen position with its formatted scale and combined opacity;
                // font selection and the glow are handled in DrawText.
                this.DrawText(tbItem.ScreenCoordinates.X, tbItem.ScreenCoordinates.Y, tbItem.StringBuilder,
                              tbItem.Foreground, tbItem.FormatedScale, tbItem.Opacity * parentAlpha, tbItem.FontType,
                              tbItem.IsShadow, tbItem.IsItalic, tbItem.IsUnderline, tbItem.IsHighlighted, tbItem.HighlightedColor);
            }

            UserControl userControlItem = element as UserControl;
            if (userControlItem != null)
            {
                // A user control draws only its Content, at its own opacity times the inherited
                // one.
                this.DrawElement(timeElapsed, userControlItem.Content, userControlItem.Opacity * parentAlpha);
            }


        }

        /// <summary>
        /// Shorthand for a background without highlight, sized to the current back buffer.
        /// </summary>
        private void DrawBackground(ScreenCoordinates coordinates, Brush brush, float alpha, float rotation, Microsoft.Xna.Framework.Vector2 rotationCenter, EffectTechnique technique)
        {
            this.DrawBackground(coordinates, brush, alpha, rotation, rotationCenter, 
                technique, this.GraphicsDevice.PresentationParameters.BackBufferWidth,
                this.GraphicsDevice.PresentationParameters.BackBufferHeight, false,
                Microsoft.Xna.Framework.Color.White);
        }
        /// <summary>
        /// Fills a rectangle with a brush. A solid brush tints the white texture, and an image
        /// brush supplies a cached texture. Any other brush draws plain white, and an image brush
        /// with no source draws nothing.
        /// </summary>
        private void DrawBackground(ScreenCoordinates coordinates, Brush brush, float alpha, float rotation, Microsoft.Xna.Framework.Vector2 rotationCenter, EffectTechnique technique, int backBufferWidth, int backBufferHeight, bool isHighlight, Microsoft.Xna.Framework.Color highlightColor)
        {
            Texture2D imageSourceTexture = WhiteTexture;
            System.Windows.Controls.Color colorc = System.Windows.Controls.Color.FromArgb(255, 255, 255, 255);

            SolidColorBrush scb = brush as SolidColorBrush;
            if (scb != null)
            {
                colorc = scb.Color;
            }

            ImageBrush itemBrush = brush as ImageBrush;
            float factorW = 0;
            float factorH = 0;
            float factorW2 = 1;
            float factorH2 = 1;


            if (itemBrush != null)
            {
                if (itemBrush.ImageSource == null)
                {
                    return;
                }

                // TryGetValue writes null on a miss, so the white texture is restored explicitly.
                if (!PresentatorHelpers.TextureCache.TryGetValue(itemBrush.ImageSource.UriSource.OriginalString, out imageSourceTexture))
                {
                    imageSourceTexture = WhiteTexture;
                }

                // A tiled image brush maps one texture pixel to one screen unit. u runs from
                // TileOffsetX·w/tw to (TileOffsetX+1)·w/tw, so a 256-wide area with a 64-wide
                // texture and offset 0 gives u from 0 to 4. Stretch.Fill resets the range to 0..1.
                factorW = (float)itemBrush.TileOffsetX * (coordinates.Width / (float)imageSourceTexture.Width);
                factorH = (float)itemBrush.TileOffsetY * (coordinates.Height / (float)imageSourceTexture.Height);

                factorW2 = ((float)itemBrush.TileOffsetX + 1) * (coordinates.Width / (float)imageSourceTexture.Width);
                factorH2 = ((float)itemBrush.TileOffsetY + 1) * (coordinates.Height / (float)imageSourceTexture.Height);

                if (itemBrush.Stretch == Stretch.Fill)
                {
                    factorW = 0;
                    factorH = 0;
                    factorW2 = 1;
                    factorH2 = 1;
                }
            }

            Microsoft.Xna.Framework.Color color = this.BuildColor(colorc, alpha);
            // The glow is drawn only when the combined fill alpha is 255. Its alpha is the fill
            // alpha times the highlight's own, so a highlight with A 128 gives 128.
            if (isHighlight && color.A >= 255)
            {

                float expandX = 2;
                float expandY = 2;

                highlightColor = new Microsoft.Xna.Framework.Color(
                    highlightColor.R, 
                    highlightColor.G, 
                    highlightColor.B, (byte)(color.A * (highlightColor.A / 255.0f)));
                this.DrawUserPrimitive(
                                       coordinates.X - expandX,
                                       coordinates.Y - expandX,
                                       coordinates.Width + expandX * 2,
                                       coordinates.Height + expandY * 2,
                                        imageSourceTexture, highlightColor,
                                        rotation, rotationCenter,
                                        new Vector4(factorW, factorH, factorW2, factorH2), this.quadRenderEffect.Techniques["OutlineGlow"], 
                                        backBufferWidth,
                                        backBufferHeight);
            }
            // The fill itself is drawn after the glow, with the brush colour and opacity, over the
            // same texture range.
            this.DrawUserPrimitive(coordinates.X,
                coordinates.Y, coordinates.Width, coordinates.Height,
                imageSourceTexture,
                this.BuildColor(colorc, alpha),
                rotation,
                rotationCenter,
                new Vector4(factorW,
                    factorH,
                    factorW2,
                    factorH2),
                technique, backBufferWidth, backBufferHeight);
        }

        /// <summary>
        /// Draws a solid rectangle in the given UI colour, with opacity applied through BuildColor,
        /// using the Default technique on the white texture.
        /// </summary>
        private void DrawRectangle(float x, float y, float width, float height, System.Windows.Controls.Color color, float alpha)
        {

            this.DrawUserPrimitive(x, y, width, height, WhiteTexture, BuildColor(color, alpha), 0, Vector2.Zero, new Vector4(0, 0, 1, 1), this.quadRenderEffect.Techniques["Default"], this.GraphicsDevice.PresentationParameters.BackBufferWidth, this.GraphicsDevice.PresentationParameters.BackBufferHeight);
        }

        /// <summary>
        /// Draws a text block with the font chosen by type and style flags. Only solid brushes are
        /// handled; any other brush draws nothing. Highlighted, fully opaque text first draws a
        /// glow copy shifted 2 pixels up and left with the OutlineGlow technique.
        /// </summary>
        private void DrawText(float x, float y, StringBuilder text,
                              Brush brush, float scale, float alpha, System.Windows.Controls.EngineFontType fontType, 
                              bool isShadow, bool isItalic, bool isUnderline, bool isHighlighted, System.Windows.Controls.Color highlightColor)
        {
            SolidColorBrush scb = brush as SolidColorBrush;
            if (scb == null)
            {
                return;
            }

            // The brush colour's alpha is scaled by the opacity with the same rule as BuildColor.
            Microsoft.Xna.Framework.Color color = System.Windows.Controls.Color.ToXnaColor(scb.Color);
            color = new Color((int)color.R, (int)color.G, (int)color.B,
                (int)((byte)(alpha * ((float)color.A / 255.0f) * 255)));

            CustomFont cf = System.Windows.Application.GetFont(fontType, isShadow, isItalic, isUnderline);
            if (isHighlighted && alpha >= 1.0f)
            {
                cf.DrawString(text, x - 2, y - 2, new Color((int)((byte)highlightColor.R),
                    (int)((byte)highlightColor.G),
                    (int)((byte)highlightColor.B), (int)((byte)((float)((float)highlightColor.A / 255.0f) * color.A))),
                                  scale, 4, 4, this.quadRenderEffect.Techniques["OutlineGlow"]);
            }

            cf.DrawString(text, x, y, color, scale, 0, 0, null);
        }

        /// <summary>
        /// Shorthand that passes the current back buffer size to the full overload.
        /// </summary>
        private void DrawUserPrimitive(float x, float y, float width, float height,
                                      Texture2D texture, Microsoft.Xna.Framework.Color color,
                                      float rotation, Microsoft.Xna.Framework.Vector2 rotationCenter, 
                                      Microsoft.Xna.Framework.Vector4 texCoords, EffectTechnique technique)
        {
            this.DrawUserPrimitive(x, y, width, height, texture, color, rotation, rotationCenter, texCoords, 
                technique, this.GraphicsDevice.PresentationParameters.BackBufferWidth, 
                this.GraphicsDevice.PresentationParameters.BackBufferHeight);
        }

        /// <summary>
        /// Shared four-vertex scratch quad, rewritten by every non-batched quad draw. Every field
        /// is set again before each use, so the initial values do not matter.
        /// </summary>
        private static VertexPositionColorTexture[] verts = new VertexPositionColorTexture[] {

								// Vertex 0
								new VertexPositionColorTexture( new Vector3 ( 0.0f, 0.0f, 0.0f ),
												                Microsoft.Xna.Framework.Color.White,
											       		        new Microsoft.Xna.Framework.Vector2( 0.0f, 0.0f ) ),

                                // Vertex 1
                                new VertexPositionColorTexture( new Vector3 ( 0.0f, 0.0f, 0.0f ),
									              		        Microsoft.Xna.Framework.Color.White,
									              		        new Microsoft.Xna.Framework.Vector2( 0.0f, 1.0f ) ),

					            // Vertex 2
					            new VertexPositionColorTexture( new Vector3 ( 0.0f, 0.0f, 0.0f ),
									              		        Microsoft.Xna.Framework.Color.White,
									              		        new Microsoft.Xna.Framework.Vector2( 0.0f, 1.0f ) ),


                                // Vertex 3
                                new VertexPositionColorTexture( new Vector3 ( 0.0f, 0.0f, 0.0f ),
								              		            Microsoft.Xna.Framework.Color.White,
								              		            new Microsoft.Xna.Framework.Vector2( 0.0f, 1.0f ) )
        };

        /// <summary>
        /// Two triangles over the scratch quad: (0,1,2) and (2,3,0).
        /// </summary>
        private short[] ib = new short[] { 0, 1, 2, 2, 3, 0 };



    
        /// <summary>
        /// Draws one rectangle, optionally rotated, as two triangles. Vertex 0 is bottom-left, 1
        /// top-left, 2 top-right and 3 bottom-right. Texture coordinates come from texCoords as
        /// (u0, v0, u1, v1), so the top-left corner samples (u0, v0).
        /// </summary>
        public void DrawUserPrimitive(float x, float y, float width, float height,
                                      Texture2D texture, Microsoft.Xna.Framework.Color color,
                                      float rotation, Microsoft.Xna.Framework.Vector2 rotationCenter,
                                      Microsoft.Xna.Framework.Vector4 texCoords, EffectTechnique technique, int backBufferWidth, int backBufferHeight)
        {
            // A null technique means Default. The texture is bound as depthTexture and pass 0 is
            // applied before the vertices are sent.
            if(this.quadRenderEffect != null)
            {
                if (technique == null)
                {
                    this.quadRenderEffect.CurrentTechnique = this.quadRenderEffect.Techniques["Default"];
                }
                else
                {
                    this.quadRenderEffect.CurrentTechnique = technique;
                }
                this.quadRenderEffect.Parameters["depthTexture"].SetValue(texture);
                this.quadRenderEffect.CurrentTechnique.Passes[0].Apply();
            }
            else
            {
                // The fallback draws through BasicEffect with an orthographic projection the size
                // of the back buffer and lighting turned off.
                this.BasicEffect.World = Matrix.Identity;
                this.BasicEffect.View = Matrix.Identity;
                this.BasicEffect.Projection = Matrix.CreateOrthographic(this.GraphicsDevice.PresentationParameters.BackBufferWidth,
                                                                                this.GraphicsDevice.PresentationParameters.BackBufferHeight, -1, 1);
                this.BasicEffect.Texture = texture;
                this.BasicEffect.LightingEnabled = false;

                this.BasicEffect.CurrentTechnique.Passes[0].Apply();
            }

            IGraphicsDeviceService graphics = this.graphics;

            verts[0].TextureCoordinate = new Vector2(texCoords.X, texCoords.W);
            verts[1].TextureCoordinate = new Vector2(texCoords.X, texCoords.Y);
            verts[2].TextureCoordinate = new Vector2(texCoords.Z, texCoords.Y);
            verts[3].TextureCoordinate = new Vector2(texCoords.Z, texCoords.W);
            

            Microsoft.Xna.Framework.Graphics.GraphicsDevice device = graphics.GraphicsDevice;

            verts[0].Position = new Vector3(x, y + height, 0);
            verts[1].Position = new Vector3(x, y, 0);
            verts[2].Position = new Vector3(x + width, y, 0);
            verts[3].Position = new Vector3(x + width, y + height, 0);

            //Get Rotation in Radians
            float rot = MathHelper.ToRadians(rotation);

            // rotation is in degrees, and rotationCenter is a fraction of the size: each corner
            // turns about (x + width·cx, y + height·cy). For a 100x50 quad at the origin with
            // centre (0.5, 0.5) and 90°, the top-left corner (0,0) moves to (75,-25).
            for (int i = 0; i < verts.Length; i++)
            {
                // All four vertices get the same colour, so the texture is tinted uniformly.
                verts[i].Color = color;

                float nx = verts[i].Position.X - x - width * rotationCenter.X;
                float ny = verts[i].Position.Y - y - height * rotationCenter.Y;
                float carx = (nx * (float)Math.Cos(rot) - ny * (float)Math.Sin(rot));
                float cary = (nx * (float)Math.Sin(rot) + ny * (float)Math.Cos(rot));
                verts[i].Position.X = carx + x + width * rotationCenter.X;
                verts[i].Position.Y = cary + y + height * rotationCenter.Y;
            }

            // Sends the four scratch vertices and the six indices as two triangles.
            device.DrawUserIndexedPrimitives<VertexPositionColorTexture>(
              Microsoft.Xna.Framework.Graphics.PrimitiveType.TriangleList, verts, 0, 4, ib, 0, 2);
        }

        /// <summary>
        /// Draws a triangle list the caller built, with the same effect setup and no index buffer;
        /// triangleCount must match the vertices supplied.
        /// </summary>
        public void DrawUserPrimitive(Texture2D texture,
                                      float rotation, Microsoft.Xna.Framework.Vector2 rotationCenter,
                                      VertexPositionColorTexture[] vertices, EffectTechnique technique, 
                                      int backBufferWidth, int backBufferHeight, int triangleCount)
        {
            if (this.quadRenderEffect != null)
            {
                if (technique == null)
                {
                    this.quadRenderEffect.CurrentTechnique = this.quadRenderEffect.Techniques["Default"];
                }
                else
                {
                    this.quadRenderEffect.CurrentTechnique = technique;
                }
                this.quadRenderEffect.Parameters["depthTexture"].SetValue(texture);
                this.quadRenderEffect.CurrentTechnique.Passes[0].Apply();
            }
            else
            {
                this.BasicEffect.World = Matrix.Identity;
                this.BasicEffect.View = Matrix.Identity;
                this.BasicEffect.Projection = Matrix.CreateOrthographic(this.GraphicsDevice.PresentationParameters.BackBufferWidth,
                                                                                this.GraphicsDevice.PresentationParameters.BackBufferHeight, -1, 1);
                this.BasicEffect.Texture = texture;
                this.BasicEffect.LightingEnabled = false;

                this.BasicEffect.CurrentTechnique.Passes[0].Apply();
            }

            IGraphicsDeviceService graphics = this.graphics;
            Microsoft.Xna.Framework.Graphics.GraphicsDevice device = graphics.GraphicsDevice;

            device.DrawUserPrimitives<VertexPositionColorTexture>(
              PrimitiveType.TriangleList, vertices, 0, triangleCount);
        }

        /// <summary>
        /// Batch buffers shared by all atlas layers. The index buffer is filled once in Initialize
        /// and covers 1000 quads.
        /// </summary>
        private static short[] batchedIndexBuffer = new short[6000];
        private static VertexPositionColorTexture[] batchedVertices = new VertexPositionColorTexture[4000];
        /// <summary>
        /// Running counts for the batch in progress, reset by BeginAtlasRendering and read by
        /// EndAtlasRendering.
        /// </summary>
        private static int batchedTriangleCount = 0;
        private static int batchedVertexCount = 0;

        /// <summary>
        /// Starts an empty batch and applies the effect with the atlas texture (white if null) once
        /// for the whole batch. Quads appended by DrawUserPrimitivePrecalculated are drawn only
        /// when EndAtlasRendering runs.
        /// </summary>
        public void BeginAtlasRendering(Texture2D texture, bool useAlphaMaterial, EffectTechnique technique)
        {
            batchedTriangleCount = 0;
            batchedVertexCount = 0;

            if (texture == null)
            {
                texture = WhiteTexture;
            }
            if (technique == null)
            {
                this.quadRenderEffect.CurrentTechnique = this.quadRenderEffect.Techniques["Default"];
            }
            else
            {
                this.quadRenderEffect.CurrentTechnique = technique;
            }
            this.quadRenderEffect.Parameters["depthTexture"].SetValue(texture);
            this.quadRenderEffect.CurrentTechnique.Passes[0].Apply();
        }

        /// <summary>
        /// Sends all batched quads in one indexed draw, using the effect state applied in
        /// BeginAtlasRendering; an empty batch draws nothing. Three quads give 12 vertices and 6
        /// triangles.
        /// </summary>
        public void EndAtlasRendering()
        {
            //nothing was batched
            if (batchedTriangleCount <= 0)
            {
                return;
            }

            IGraphicsDeviceService graphics = this.graphics;
            Microsoft.Xna.Framework.Graphics.GraphicsDevice device = graphics.GraphicsDevice;

            device.DrawUserIndexedPrimitives<VertexPositionColorTexture>(
                            PrimitiveType.TriangleList, batchedVertices, 0, batchedVertexCount, batchedIndexBuffer, 0, batchedTriangleCount);
        }

        /// <summary>
        /// Writes one quad from the presentator's four precomputed corners plus the map scroll
        /// offset. Outside batching it applies the effect and draws at once through the scratch
        /// quad; in batching mode it only appends to the batch buffers.
        /// </summary>
        public void DrawUserPrimitivePrecalculated(MapobjectPresentator presentator,
                              Texture2D texture, Microsoft.Xna.Framework.Color color,
                              Microsoft.Xna.Framework.Vector4 texCoords, EffectTechnique technique, 
                              int backBufferWidth, int backBufferHeight, bool isAtlasRendering)
        {
            {

                if (!isAtlasRendering)
                {
                    if (texture == null)
                    {
                        texture = WhiteTexture;
                    }
                    if (this.quadRenderEffect != null)
                    {
                        if (technique == null)
                        {
                            this.quadRenderEffect.CurrentTechnique = this.quadRenderEffect.Techniques["Default"];
                        }
                        else
                        {
                            this.quadRenderEffect.CurrentTechnique = technique;
                        }
                        this.quadRenderEffect.Parameters["depthTexture"].SetValue(texture);
                        this.quadRenderEffect.CurrentTechnique.Passes[0].Apply();
                    }
                    else
                    {
                        this.BasicEffect.World = Matrix.Identity;
                        this.BasicEffect.View = Matrix.Identity;
                        this.BasicEffect.Projection = Matrix.CreateOrthographic(this.GraphicsDevice.PresentationParameters.BackBufferWidth,
                                                                                        this.GraphicsDevice.PresentationParameters.BackBufferHeight, -1, 1);
                        this.BasicEffect.Texture = texture;
                        this.BasicEffect.LightingEnabled = false;

                        this.BasicEffect.CurrentTechnique.Passes[0].Apply();
                    }
                }

                IGraphicsDeviceService graphics = this.graphics;

                int mem = 0;
                VertexPositionColorTexture[] tv = verts;


                if (isAtlasRendering)
                {
                    tv = batchedVertices;
                    // The counters move before the writes, and mem keeps the quad's first slot.
                    // The third quad in a batch writes slots 8 to 11 and leaves the counts at 12
                    // vertices and 6 triangles.
                    mem = batchedVertexCount;
                    batchedVertexCount += 4;
                    batchedTriangleCount += 2;
                }


                // The corners use the same order and texture mapping as DrawUserPrimitive, so the
                // shared index pattern fits.
                tv[mem].TextureCoordinate = new Vector2(texCoords.X, texCoords.W);
                tv[mem + 1].TextureCoordinate = new Vector2(texCoords.X, texCoords.Y);
                tv[mem + 2].TextureCoordinate = new Vector2(texCoords.Z, texCoords.Y);
                tv[mem + 3].TextureCoordinate = new Vector2(texCoords.Z, texCoords.W);


                Microsoft.Xna.Framework.Graphics.GraphicsDevice device = graphics.GraphicsDevice;
                for (int i = 0; i < 4; i++)
                {
                    int index = mem + i;
                    tv[index].Color = color;
                    // Positions are taken as precomputed screen pixels before scrolling; only the
                    // scroll offset is added.
                    tv[index].Position = presentator.DrawVertexPositions[i];
                    tv[index].Position.X += this.RenderMapScrollingTransformedX;
                    tv[index].Position.Y += this.RenderMapScrollingTransformedY;
                }

                if (!isAtlasRendering)
                {
                    device.DrawUserIndexedPrimitives<VertexPositionColorTexture>(
                        Microsoft.Xna.Framework.Graphics.PrimitiveType.TriangleList, verts, 0, 4, ib, 0, 2);
                }
            }
        }

        #endregion
#region fog of war
        /// <summary>
        /// Fade state of each tile in the padded fog grid. Covered is the zero value, so a newly
        /// allocated state array starts fully covered. BlendingOut tiles are still fading or border
        /// undiscovered tiles. Clear tiles are skipped by both the fade loop and the render.
        /// </summary>
        enum FogTileStateId
        {
            Covered = 0,
            BlendingOut,
            Clear
        }

        #region Vars

        /// <summary>
        /// Fog vertex grid, plus a copy that receives the scroll offset each frame so the base grid
        /// keeps its unscrolled positions.
        /// </summary>
        static VertexPositionColorTexture[] FogVertices;
        static VertexPositionColorTexture[] FogVerticesRenderCopy;
        /// <summary>
        /// Fade factor per vertex; it starts at 1 and drops by the elapsed seconds while the vertex
        /// is being revealed.
        /// </summary>
        static float[] FogAlphas;
        /// <summary>
        /// Index list rebuilt every frame for visible tiles that are not clear. Its 30000 entries
        /// hold 1250 fading tiles at 24 indices each, or 5000 covered tiles at 6 each.
        /// </summary>
        static short[] FogRenderIndices = new short[30000];
        static short[] FogIndices;
        static int FogRenderIndexCount = 0;
        static int FogVertexCount = 0;
        static int FogIndexCount = 0;
        /// <summary>
        /// The map area the grid was built for; a different object reference triggers a rebuild.
        /// </summary>
        static MapArea lastMapAreaVerticesCreated = null;

        static bool[] optTileIsFullyVisible;

        static FogTileStateId[] FogTileState;

        static List<int> RemovalHelperVisibleTiles = new List<int>();

        #endregion

        /// <summary>
        /// Builds the fog grid for the current map with a 5-tile margin on every side, so the
        /// padded grid is (width+10) by (height+10) tiles. Each tile has nine vertices at half-tile
        /// spacing (corners, edge midpoints and centre), shared with its neighbours, all starting
        /// opaque white with fade factor 1. Positions include the map's offset, the layer zoom and
        /// the UI scale at build time.
        /// </summary>
        private void CreateFogOfWarVertices()
        {
            float factorScaling = App.Singleton.MainPage.GameControl.MapControl.LayerContainer.Scale;

            FogVertexCount = 0;
            FogIndexCount = 0;
            int screenWidth = App.Singleton.MainPage.GameControl.MapControl.LastMapUpdated.Width + 10;
            int screenHeight = App.Singleton.MainPage.GameControl.MapControl.LastMapUpdated.Height + 10;
            // A fresh array, so every tile starts Covered, the enum's zero value.
            FogTileState = new FogTileStateId[screenWidth * screenHeight];

            int c = 0;

            //Init vert buffers
            FogVertices = new VertexPositionColorTexture[(screenHeight * 2 + 1) * (screenWidth * 2 + 1)];
            FogVerticesRenderCopy = new VertexPositionColorTexture[FogVertices.Length];
            FogAlphas = new float[FogVertices.Length];

            //Grid contains (2 * width + 1) x (2 * height + 1) vertices

            List<short> indexSetter = new List<short>();

            // Vertices per grid row: a 20-tile-wide map pads to 30 tiles and 61 vertices per row.
            int dim1 = screenWidth * 2 + 1;
            //Set full covered on Init
            for (int y = 0; y < screenHeight * 2 + 1; y++)
            {
                for (int x = 0; x < screenWidth * 2 + 1; x++)
                {
                    c++;

                    // Vertex (x, y) sits at half-tile steps from the padded origin, which lies 5
                    // tiles left of and above the map's own position.
                    float vx = x * DarkQuestSilverlight.AppConstants.GridWidth / 2;
                    float vy = y * DarkQuestSilverlight.AppConstants.GridHeight / 2;

                    vx += (App.Singleton.MainPage.GameControl.MapControl.LastMapUpdated.X - 5) * DarkQuestSilverlight.AppConstants.GridWidth;
                    vy += (App.Singleton.MainPage.GameControl.MapControl.LastMapUpdated.Y - 5) * DarkQuestSilverlight.AppConstants.GridHeight;

                    // The layer zoom and UI scale are baked in at build time; the grid is rebuilt
                    // only when the map area object changes.
                    vx *= factorScaling;
                    vy *= factorScaling;

                    vx *= Application.Current.ScaleFactor;
                    vy *= Application.Current.ScaleFactor;

                    FogAlphas[c - 1] = 1.0f;
                    // Texture coordinates advance by a quarter per half tile, that is, half the
                    // texture per tile.
                    FogVertices[c - 1] = new VertexPositionColorTexture(new Vector3(vx, vy, 0),
                                                                              Microsoft.Xna.Framework.Color.White,
                                                                              new Vector2(x * .25f, y * .25f));
                }
            }

            //Set the classic vertex buffer indexer
            for (int x = 0; x < screenHeight; x++)
            {
                for (int y = 0; y < screenWidth; y++)
                {
                    // The tile at row x, column y has its top-left vertex at dimx = x·2·dim1 + y·2
                    // and its centre at dimx + dim1 + 1. The 24 indices form eight triangles
                    // fanning around the centre through the corners and edge midpoints. With dim1
                    // = 61, tile (1,2) has top-left 126 and centre 188.
                    int dimx = x * dim1 * 2 + y * 2;

                    indexSetter.Add((short)(dimx + 0));
                    indexSetter.Add((short)(dimx + 1));
                    indexSetter.Add((short)((dimx + dim1 + 1)));
                    indexSetter.Add((short)(dimx + 1));
                    indexSetter.Add((short)(dimx + 2));
                    indexSetter.Add((short)((dimx + dim1 + 1)));
                    indexSetter.Add((short)(dimx + 2));
                    indexSetter.Add((short)(dimx + dim1 + 2));
                    indexSetter.Add((short)((dimx + dim1 + 1)));

                    indexSetter.Add((short)(dimx + dim1 + 2));
                    indexSetter.Add((short)(dimx + dim1 + dim1 + 2));
                    indexSetter.Add((short)((dimx + dim1 + 1)));
                    indexSetter.Add((short)(dimx + dim1 + dim1 + 2));
                    indexSetter.Add((short)(dimx + dim1 + dim1 + 1));
                    indexSetter.Add((short)((dimx + dim1 + 1)));
                    indexSetter.Add((short)(dimx + dim1 + 1));
                    indexSetter.Add((short)(dimx + dim1 + dim1 + 1));
                    indexSetter.Add((short)((dimx + dim1 + dim1)));

                    indexSetter.Add((short)(dimx + dim1 + 1));
                    indexSetter.Add((short)(dimx + dim1 + dim1));
                    indexSetter.Add((short)((dimx + dim1)));
                    indexSetter.Add((short)(dimx + dim1 + 1));
                    indexSetter.Add((short)(dimx + dim1));
                    indexSetter.Add((short)((dimx)));
                }
            }
            FogIndices = indexSetter.ToArray();
        }

        /// <summary>
        /// Advances the reveal fade of discovered tiles and draws fog over the visible part of the
        /// padded grid. Each frame, discovered tiles that are not yet Clear fade their vertices by
        /// the elapsed time. A tile becomes Clear once those vertices reach zero and all its
        /// neighbours are discovered. An index list is then built for visible tiles that are not
        /// Clear, and the grid is drawn with the cached wall tile texture.
        /// </summary>
        private void DrawFogofWar(float timeElapsed, int backBufferWidth, int backBufferHeight)
        {
            // The grid and its state are rebuilt whenever the map area object differs from the one
            // they were built for.
            if (lastMapAreaVerticesCreated != App.Singleton.MainPage.GameControl.MapControl.LastMapUpdated)
            {
                CreateFogOfWarVertices();
                lastMapAreaVerticesCreated = App.Singleton.MainPage.GameControl.MapControl.LastMapUpdated;
                optTileIsFullyVisible = new bool[App.Singleton.MainPage.GameControl.MapControl.LastMapUpdated.TilesDiscovered.Length];
            }

            int mapWidth = App.Singleton.MainPage.GameControl.MapControl.LastMapUpdated.Width;

            // TilesDiscovered is indexed in map space, row by row with mapWidth columns;
            // FogTileState uses padded space with screenWidth columns.
            bool[] fog = App.Singleton.MainPage.GameControl.MapControl.LastMapUpdated.TilesDiscovered;

            int screenWidth = App.Singleton.MainPage.GameControl.MapControl.LastMapUpdated.Width + 10;
            int screenHeight = App.Singleton.MainPage.GameControl.MapControl.LastMapUpdated.Height + 10;

            int dim1 = screenWidth * 2 + 1;

            float GridWidth = DarkQuestSilverlight.AppConstants.GridWidth;
            float GridHeight = DarkQuestSilverlight.AppConstants.GridHeight;

#region RemovalHelper
            if (RemovalHelperVisibleTiles.Count > 0)
            {
                RemovalHelperVisibleTiles.Clear();
            }
#endregion

            // Visits the padded tiles that lie on the map, skipping the 5-tile margin, and maps
            // padded tile (i, j) to map tile (i-5, j-5).
            for (int i = 5; i < screenHeight - 5; i++)
            {
                for (int j = 5; j < screenWidth - 5; j++)
                {
                    int key1 = ((i - 5) * mapWidth + (j - 5));
                    int key2 = ((i) * screenWidth + (j));

                    if (fog[key1])
                    {
                        // Clear tiles need no more work. A discovered tile is first marked Clear,
                        // then set back to BlendingOut below while any of its vertices is still
                        // fading.
                        if (FogTileState[key2] == FogTileStateId.Clear)
                        {
                            continue;
                        }

                        FogTileState[key2] = FogTileStateId.Clear;

                        {
                            // Map indices of the right, lower and lower-right neighbours of this
                            // tile.
                            int index_0 = (i - 5) * mapWidth + (j - 5) + 1;
                            int index_1 = (i - 5 + 1) * mapWidth + (j - 5);
                            int index_2 = (i - 5 + 1) * mapWidth + (j - 5) + 1;

                            // The tile's centre vertex sits at padded vertex row 2i+1, column
                            // 2j+1. Its factor falls by the elapsed seconds, reaching zero after
                            // about one second of frames, and its alpha byte is scaled by the
                            // factor every frame.
                            int dimx1 = (i * 2 + 1) * dim1 + j * 2 + 1;
                            FogAlphas[dimx1] -= timeElapsed;
                            if (FogAlphas[dimx1] <= 0)
                            {
                                FogAlphas[dimx1] = 0;
                            }

                            FogVertices[dimx1].Color.A = (byte)(FogVertices[dimx1].Color.A * FogAlphas[dimx1]);
                            if (FogAlphas[dimx1] > 0)
                            {
                                FogTileState[key2] = FogTileStateId.BlendingOut;
                            }

                            // The right edge midpoint fades only when the right neighbour is
                            // discovered too, so a vertex shared with an undiscovered tile keeps
                            // its fog.
                            if (index_0 < fog.Length && fog[index_0])
                            {
                                int dimx2 = (i * 2 + 1) * dim1 + j * 2 + 2;
                                FogAlphas[dimx2] -= timeElapsed;
                                if (FogAlphas[dimx2] <= 0)
                                {
                                    FogAlphas[dimx2] = 0;
                                }

                                FogVertices[dimx2].Color.A = (byte)(FogVertices[dimx2].Color.A * FogAlphas[dimx2]);
                                if (FogAlphas[dimx2] > 0)
                                {
                                    FogTileState[key2] = FogTileStateId.BlendingOut;
                                }

                            }

                            // The lower edge midpoint fades only when the tile below is discovered
                            // too.
                            if (index_1 < fog.Length && fog[index_1])
                            {
                                int dimx2 = (i * 2 + 2) * dim1 + j * 2 + 1;
                                FogAlphas[dimx2] -= timeElapsed;
                                if (FogAlphas[dimx2] <= 0)
                                {
                                    FogAlphas[dimx2] = 0;
                                }

                                FogVertices[dimx2].Color.A = (byte)(FogVertices[dimx2].Color.A * FogAlphas[dimx2]);
                                if (FogAlphas[dimx2] > 0)
                                {
                                    FogTileState[key2] = FogTileStateId.BlendingOut;
                                }

                            }


                            // The lower-right corner is shared by four tiles, so it fades only
                            // when the right, lower and diagonal neighbours are all discovered.
                            if (index_0 < fog.Length && index_1 < fog.Length && index_2 < fog.Length)
                            {
                                if (fog[index_2] && fog[index_1] && fog[index_0])
                                {
                                    int dimx2 = (i * 2 + 2) * dim1 + j * 2 + 2;
                                    FogAlphas[dimx2] -= timeElapsed;
                                    if (FogAlphas[dimx2] <= 0)
                                    {
                                        FogAlphas[dimx2] = 0;
                                    }

                                    FogVertices[dimx2].Color.A = (byte)(FogVertices[dimx2].Color.A * FogAlphas[dimx2]);
                                    if (FogAlphas[dimx2] > 0)
                                    {
                                        FogTileState[key2] = FogTileStateId.BlendingOut;
                                    }
                                }
                            }
                            // Even with all its own vertices faded, a tile stays BlendingOut while
                            // any of its 3x3 neighbours is off the map or undiscovered. It keeps
                            // being drawn with the fan, so the shared vertices keep a soft edge.
                            if (FogTileState[key2] == FogTileStateId.Clear)
                            {
                                //! Check all 3x3 Neighbours if clear, else do not cancel
                                for (int iz = -1; iz <= +1; iz++)
                                {
                                    for (int jz = -1; jz <= +1; jz++)
                                    {
                                        int for1 = ((i - 5 + iz) * mapWidth + (j - 5) + jz);
                                        if (for1 < 0 || for1 >= fog.Length || !fog[for1])
                                        {
                                            FogTileState[key2] = FogTileStateId.BlendingOut;
                                            break;
                                        }
                                    }
                                }
                            }

                        }
                    }

                }

            }

            // The scroll offset is added to a fresh copy, so the base grid is never shifted twice.
            FogVertices.CopyTo(FogVerticesRenderCopy, 0);

            float scrollX = this.RenderMapScrollingTransformedX;
            float scrollY = this.RenderMapScrollingTransformedY;

            //Find the range of tiles that is visible on screen
            float firstTileX = GridWidth * (App.Singleton.MainPage.GameControl.MapControl.LastMapUpdated.X - 5);
            float firstTileY = GridHeight * (App.Singleton.MainPage.GameControl.MapControl.LastMapUpdated.Y - 5);
            // Converts the scroll offset back to unscaled units and divides by the tile size to
            // find the first padded tile on screen. With the map at X 0 and no scroll, the padded
            // origin lies at -5 tiles and firstTileX is 5, the map's first column.
            firstTileX += this.RenderMapScrollingTransformedX * Application.Current.ScaleFactorReverse;
            firstTileX /= -GridWidth;
            firstTileY += this.RenderMapScrollingTransformedY * Application.Current.ScaleFactorReverse;
            firstTileY /= -GridHeight;

            // Counts the tiles that fit across the buffer, plus one; for example, a 1280-wide
            // buffer with 64-pixel tiles at scale 1 gives 21.
            int visibleTilesX = (int)(backBufferWidth / (GridWidth * Application.Current.ScaleFactor)) + 1;
            int visibleTilesY = (int)(backBufferHeight / (GridHeight * Application.Current.ScaleFactor)) + 1;

            int startX = (int)firstTileX;
            int startY = (int)firstTileY;
            // The start is clamped at the padded grid's first row and column when the view begins
            // left of or above it.
            if (startX < 0)
            {
                startX = 0;
            }
            if (startY < 0)
            {
                startY = 0;
            }

            // One tile beyond the visible count covers a partly shown tile at the far edge; the
            // end is clamped to the padded grid.
            int endX = startX + visibleTilesX + 1;
            int endY = startY + visibleTilesY + 1;
            if (endY > screenHeight)
            {
                endY = screenHeight;
            }
            if (endX > screenWidth)
            {
                endX = screenWidth;
            }

            //Build the index buffer of the visible tiles that are not clear
            FogRenderIndexCount = 0;
            for (int y = startY; y < endY; y++)
            {
                for (int x = startX; x < endX; x++)
                {
                    int dimx = y * dim1 * 2 + x * 2;
                    FogTileStateId state = FogTileState[y * screenWidth + x];

                    // Clear tiles add no triangles, so fully revealed areas cost nothing to draw.
                    if (state == FogTileStateId.Clear)
                    {
                        continue;
                    }

                    // Covered tiles are drawn as two triangles over their four corners, skipping
                    // the edge midpoints and centre. Only fading tiles need the eight-triangle
                    // fan, so their inner vertex alphas take effect.
                    if (state == FogTileStateId.Covered)
                    {
                        //Fully covered tiles need only two triangles
                        FogRenderIndices[FogRenderIndexCount++] = (short)(dimx);
                        FogRenderIndices[FogRenderIndexCount++] = (short)(dimx + 2);
                        FogRenderIndices[FogRenderIndexCount++] = (short)(dimx + dim1 + dim1 + 2);
                        FogRenderIndices[FogRenderIndexCount++] = (short)(dimx);
                        FogRenderIndices[FogRenderIndexCount++] = (short)(dimx + dim1 + dim1 + 2);
                        FogRenderIndices[FogRenderIndexCount++] = (short)(dimx + dim1 + dim1);
                    }
                    else
                    {
                        // The same eight-triangle fan around the centre that
                        // CreateFogOfWarVertices lays out, so partly faded midpoints and centres
                        // blend smoothly.
                        FogRenderIndices[FogRenderIndexCount++] = (short)(dimx);
                        FogRenderIndices[FogRenderIndexCount++] = (short)(dimx + 1);
                        FogRenderIndices[FogRenderIndexCount++] = (short)(dimx + dim1 + 1);
                        FogRenderIndices[FogRenderIndexCount++] = (short)(dimx + 1);
                        FogRenderIndices[FogRenderIndexCount++] = (short)(dimx + 2);
                        FogRenderIndices[FogRenderIndexCount++] = (short)(dimx + dim1 + 1);
                        FogRenderIndices[FogRenderIndexCount++] = (short)(dimx + 2);
                        FogRenderIndices[FogRenderIndexCount++] = (short)(dimx + dim1 + 2);
                        FogRenderIndices[FogRenderIndexCount++] = (short)(dimx + dim1 + 1);

                        FogRenderIndices[FogRenderIndexCount++] = (short)(dimx + dim1 + 2);
                        FogRenderIndices[FogRenderIndexCount++] = (short)(dimx + dim1 + dim1 + 2);
                        FogRenderIndices[FogRenderIndexCount++] = (short)(dimx + dim1 + 1);
                        FogRenderIndices[FogRenderIndexCount++] = (short)(dimx + dim1 + dim1 + 2);
                        FogRenderIndices[FogRenderIndexCount++] = (short)(dimx + dim1 + dim1 + 1);
                        FogRenderIndices[FogRenderIndexCount++] = (short)(dimx + dim1 + 1);
                        FogRenderIndices[FogRenderIndexCount++] = (short)(dimx + dim1 + 1);
                        FogRenderIndices[FogRenderIndexCount++] = (short)(dimx + dim1 + dim1 + 1);
                        FogRenderIndices[FogRenderIndexCount++] = (short)(dimx + dim1 + dim1);

                        FogRenderIndices[FogRenderIndexCount++] = (short)(dimx + dim1 + 1);
                        FogRenderIndices[FogRenderIndexCount++] = (short)(dimx + dim1 + dim1);
                        FogRenderIndices[FogRenderIndexCount++] = (short)(dimx + dim1);
                        FogRenderIndices[FogRenderIndexCount++] = (short)(dimx + dim1 + 1);
                        FogRenderIndices[FogRenderIndexCount++] = (short)(dimx + dim1);
                        FogRenderIndices[FogRenderIndexCount++] = (short)(dimx);
                    }
                }
            }

            Texture2D depthTexture = null;

            // Drawn only when there is something to draw and the wall tile texture cached by
            // LoadEverything is found.
            if (FogRenderIndexCount > 0 &&
                PresentatorHelpers.TextureCache.TryGetValue("../Content/Images/Tilesets/blueDungeon/wall_tile5.png", out depthTexture))
            {
                // Every vertex in the copy gets the scroll offset, since any of them may be
                // referenced by the index list.
                for (int j = 0; j < FogVerticesRenderCopy.Length; j++)
                {
                    FogVerticesRenderCopy[j].Position.X += scrollX;
                    FogVerticesRenderCopy[j].Position.Y += scrollY;
                }

                this.quadRenderEffect.CurrentTechnique = this.quadRenderEffect.Techniques["Default"];

                this.quadRenderEffect.Parameters["depthTexture"].SetValue(depthTexture);
                this.quadRenderEffect.CurrentTechnique.Passes[0].Apply();
                // Wrap sampling lets the grid's texture coordinates, which exceed 1 after two
                // tiles, repeat the texture. Clamp is restored afterwards for the other draws.
                this.GraphicsDevice.SamplerStates[0] = Microsoft.Xna.Framework.Graphics.SamplerState.LinearWrap;
                // The whole vertex copy is passed, but only the triangles listed in
                // FogRenderIndices are drawn: the index count divided by 3.
                this.GraphicsDevice.DrawUserIndexedPrimitives<VertexPositionColorTexture>(
                    Microsoft.Xna.Framework.Graphics.PrimitiveType.TriangleList, FogVerticesRenderCopy, 0,
                    FogVerticesRenderCopy.Length,
                    FogRenderIndices, 0, FogRenderIndexCount / 3);

                this.GraphicsDevice.SamplerStates[0] = Microsoft.Xna.Framework.Graphics.SamplerState.LinearClamp;
            }
        }
      #endregion
    }
}
