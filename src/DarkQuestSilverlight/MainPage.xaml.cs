/*
 * Hosts the four switchable screens (game, editor, cutscene, main menu) and draws the shared
 * overlays on top of them: a pause menu with option toggles, a black fade screen, a loading
 * screen, a back hint and a hover tooltip. Each frame the host calls UpdateVisuals. It first makes
 * the page for AppData.State visible and sets which pause options can be used. It then passes the
 * frame to every visible IUpdateVisuals child of MasterGrid and advances the fades and the pause
 * animation. Mouse and key input is forwarded to those visible children in the same way. The
 * tooltip is filled by ShowTooltipFromGridPosition or PopulateTooltipFrom, which set
 * IsTooltipVisible and the hotspot; UpdateTooltip then sizes and places it on the next frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CyroRix;
using DarkQuestSilverlight.Controls;
using XNAClient;
using Microsoft.Xna.Framework.GamerServices;

namespace DarkQuestSilverlight
{
    public partial class MainPage : UserControl, IUpdateVisuals
    {
        // Here are all of our controls that can be switched out
        public UserControl[] Pages = new UserControl[4];

        /// <summary>
        /// State seen by the previous UpdatePrimaryScreen call. Comparing against it lets
        /// GameControl.Reset run only on the frame the app enters the Game state, not on every
        /// frame it stays there.
        /// </summary>
        private AppState LastStateUpdated;
        /// <summary>
        /// Down or up flag per key, indexed by the integer value of the key enum. It is written
        /// only by MainPage_KeyDown and MainPage_KeyUp and holds the current held state of each
        /// key.
        /// </summary>
        public bool[] KeysPressed = new bool[256];

        // Handles turning to black and back to white
        private float BlackScreenAnimationValue;
        /// <summary>
        /// True while a fade started by TurntoBlack or TurntoWhite is running. UpdateVisuals clears
        /// it once the opacity reaches the end of its range. BlackScreenAnimationValue is the
        /// direction: +1 fades toward black and -1 fades toward clear.
        /// </summary>
        public bool IsBlackScreenAnimating = false;
        /// <summary>
        /// Opacity change per second of the running fade. For example, with speed 4.0 a full fade
        /// from 0 to 1 takes 0.25 seconds of elapsed time.
        /// </summary>
        private float mSpeed;

        private float LoadingDotcountdown = 0;

        /// <summary>
        /// Drives the pause overlay. OnButtonClick calls PlayToMax to open it and PlayToMin to
        /// close it. UpdateVisuals reads LerpValue to set the backdrop alpha, the slide and fade of
        /// the letters, and to collapse the overlay.
        /// </summary>
        public SmoothSinusAnimatorMinusToPlus Animator = new SmoothSinusAnimatorMinusToPlus(180);

        /// <summary>
        /// Anchor point in scaled screen pixels, set by PopulateTooltipFrom. UpdateTooltip converts
        /// it with ScaleFactorReverse and places the tooltip centred horizontally on it, with its
        /// bottom edge at its Y.
        /// </summary>
        private Vector2 TooltilPositionHotspot;
        public bool TooltipVisibilityLastFrame;
        /// <summary>
        /// Requested tooltip state, set true by both PopulateTooltipFrom overloads. UpdateTooltip
        /// fades the tooltip in while it is true and hides it at once when it is false.
        /// </summary>
        public bool IsTooltipVisible = false;
        /// <summary>
        /// Requested loading-screen state. UpdateVisuals fades the loading screen toward it at 5
        /// opacity per second and collapses it once it reaches zero.
        /// </summary>
        public bool LoadingScreenIsVisible = false;

        /// <summary>
        /// Wires input, fills Pages and routes nine pause and option controls to the one
        /// OnButtonClick handler, which tells them apart by sender. It then applies the
        /// hardware-specific scaling once.
        /// </summary>
        public MainPage()
        {
            // Must come first: the named XAML controls used below are only created by this call.
            InitializeComponent();

            KeyDown += new KeyEventHandler(MainPage_KeyDown);
            KeyUp += new KeyEventHandler(MainPage_KeyUp);

            // Order in Pages does not matter: UpdatePrimaryScreen finds the active page by
            // reference, not by index.
            Pages[0] = GameControl;
            Pages[1] = EditorControl;
            Pages[2] = CutsceneControl;
            Pages[3] = MainMenuControl;

            MainMenuButton.MouseLeftButtonUp += new MouseButtonEventHandler(OnButtonClick);
            autoFollowDisabled.MouseLeftButtonUp += new MouseButtonEventHandler(OnButtonClick);
            musicOnButton.MouseLeftButtonUp += new MouseButtonEventHandler(OnButtonClick);
            soundOnButton.MouseLeftButtonUp += new MouseButtonEventHandler(OnButtonClick);
            lastCheckpointButton.MouseLeftButtonUp += new MouseButtonEventHandler(OnButtonClick);
            quitToMenuButton.MouseLeftButtonUp += new MouseButtonEventHandler(OnButtonClick);
            resumeGameButton.MouseLeftButtonUp += new MouseButtonEventHandler(OnButtonClick);
            openEncyclopediaFromOptionsButton.MouseLeftButtonUp += new MouseButtonEventHandler(OnButtonClick);
            buyFullVersionOptionMenu.MouseLeftButtonUp += new MouseButtonEventHandler(OnButtonClick);

            // Starting collapsed at zero opacity lets the fade in UpdateVisuals grow from 0 when
            // the encyclopedia or credits first open.
            XboxGoBack.Visibility = Visibility.Collapsed;
            XboxGoBack.Opacity = 0;

            // LoadSettings multiplies existing sizes in place, so each call scales again on top of
            // the previous one. It is run once here.
            LoadSettings(AppData.SettingsId);
        }

        /// <summary>
        /// Rescales tooltip text for the device. It relies on a fixed child layout:
        /// GeneralTooltipInfo is [title grid, description]; CharacterTooltipInfo is [title grid,
        /// details canvas, description]. Each title grid has its name text first.
        /// </summary>
        public void LoadSettings(HardwareSettings settings)
        {
            switch (settings) 
            {
                // Widget sizes use the interface factor, while text uses 1.25 times it. For
                // example, a factor of 0.5 gives widgets at 0.5 and text at 0.625 of their XAML
                // size.
                case HardwareSettings.IPhone:

                    // Scale down the UI
                    float ipUiRescale = AppConstants.InterfaceScaleFactor;

                    // Scale up the text
                    float ipUiRescaleText = AppConstants.InterfaceScaleFactor * 1.25f;

                    MainMenuButton.Width *= ipUiRescale;
                    MainMenuButton.Height *= ipUiRescale;

                    // Tooltip text
                    ((TextBlock)((Grid)GeneralTooltipInfo.Children[0]).Children[0]).FontSize *= ipUiRescaleText;
                    ((TextBlock)GeneralTooltipInfo.Children[1]).FontSize *= ipUiRescaleText; // Description text
                    ((TextBlock)((Grid)CharacterTooltipInfo.Children[0]).Children[0]).FontSize *= ipUiRescaleText;

                    // The character stuff is a lot different, get a reference to the canvas
                    Canvas DescriptionDetailsInfo = (Canvas)CharacterTooltipInfo.Children[1];
                    // Only TextBlock children of the details canvas are changed. Their Left and
                    // Top are scaled by the same factor as their font, so the rows keep their
                    // spacing relative to the larger or smaller text. Other children keep their
                    // layout.
                    for (int i = 0; i < DescriptionDetailsInfo.Children.Count; i++)
                    {
                        if ((DescriptionDetailsInfo.Children[i] as TextBlock) != null)
                        {
                            ((TextBlock)DescriptionDetailsInfo.Children[i]).FontSize *= ipUiRescaleText;
                            ((TextBlock)DescriptionDetailsInfo.Children[i]).Left *= ipUiRescaleText;
                            ((TextBlock)DescriptionDetailsInfo.Children[i]).Top *= ipUiRescaleText;
                        }
                    }
                    // The canvas height follows the text factor so the scaled rows still fit.
                    // UpdateTooltip measures this panel to size the background.
                    DescriptionDetailsInfo.Height *= ipUiRescaleText;

                    ((TextBlock)CharacterTooltipInfo.Children[2]).FontSize *= ipUiRescaleText; // Description text

                    break;

                // Unlike the iPhone branch, this one leaves widget sizes alone. It only enlarges
                // tooltip text by 1.2 times the interface factor and turns on a black highlight
                // for the loading text.
                case HardwareSettings.Xbox:

                    // Scale up the UI text because the TV is so far away
                    LoadingText.IsHighlighted = true;
                    LoadingText.HighlightedColor = Color.FromArgb(255, 0, 0, 0);

                    float tvUiRescaleText = AppConstants.InterfaceScaleFactor * 1.2f;

                    // Tooltip text
                    ((TextBlock)((Grid)GeneralTooltipInfo.Children[0]).Children[0]).FontSize *= tvUiRescaleText;
                    ((TextBlock)GeneralTooltipInfo.Children[1]).FontSize *= tvUiRescaleText; // Description text
                    ((TextBlock)((Grid)CharacterTooltipInfo.Children[0]).Children[0]).FontSize *= tvUiRescaleText;

                    // The character stuff is a lot different, get a reference to the canvas
                    Canvas DescriptionDetailsInfo2 = (Canvas)CharacterTooltipInfo.Children[1];
                    for (int i = 0; i < DescriptionDetailsInfo2.Children.Count; i++)
                    {
                        if ((DescriptionDetailsInfo2.Children[i] as TextBlock) != null)
                        {
                            ((TextBlock)DescriptionDetailsInfo2.Children[i]).FontSize *= tvUiRescaleText;
                            ((TextBlock)DescriptionDetailsInfo2.Children[i]).Left *= tvUiRescaleText;
                            ((TextBlock)DescriptionDetailsInfo2.Children[i]).Top *= tvUiRescaleText;
                        }
                    }
                    DescriptionDetailsInfo2.Height *= tvUiRescaleText;

                    ((TextBlock)CharacterTooltipInfo.Children[2]).FontSize *= tvUiRescaleText; // Description text

                    break;

                // These devices use the sizes from the XAML unchanged.
                case HardwareSettings.IPad:
                case HardwareSettings.PC:
                    break;
            }            
        }

        // This is the main screen with the normal menu
        public void OnButtonClick(object sender, RoutedEventArgs e)
        {
            // Ignore button clicks during a black screen if the black screen is visible
            if (App.Singleton.MainPage.BlackScreen.Opacity > 0 && App.Singleton.MainPage.BlackScreen.Visibility == Visibility.Visible)
                return;

            // Every branch tests sender by reference after an "as" cast. A sender of another type
            // becomes null and cannot match. The branches are separate ifs, not else-ifs, so only
            // Continue, the menu button and the early saving checks end the method.
            if ((sender as Border) == musicOnButton ||
                (sender as TextBlock) == menuOptionMusic)
            {
                // Order matters: toggle, then refresh every label from the new value, then
                // persist. Stopping the music afterwards reads the value that was just toggled.
                AppAudio.PlaySfx(SoundId.InterfaceClickNormal);
                AppData.Settings.ToggleSetting(GameSettingsOptionId.MusicEnabled);
                UpdateSoundMusicOnOff();
                AppData.Settings.SaveToDisk();

                // If we turn it off, stop the music
                if (!AppData.Settings.IsEnabled(GameSettingsOptionId.MusicEnabled))
                    AppAudio.StopMusic();
            }

            // Opens the purchase prompt for the gamepad currently in use.
            if ((sender as TextBlock) == buyFullVersionOptionMenu)
            {
                Game1.Singleton.ShowBuyGame(Game1.Singleton.Gamepad.Index);
            }

            if ((sender as TextBlock) == menuOptionConfirmMoves)
            {
                AppAudio.PlaySfx(SoundId.InterfaceClickNormal);
                AppData.Settings.ToggleSetting(GameSettingsOptionId.ShowPathBeforeMoving);
                UpdateSoundMusicOnOff();
                AppData.Settings.SaveToDisk();
            }

            if ((sender as TextBlock) == menuOptionShowPathRadius)
            {
                AppAudio.PlaySfx(SoundId.InterfaceClickNormal);
                AppData.Settings.ToggleSetting(GameSettingsOptionId.ShowPathRadius);
                UpdateSoundMusicOnOff();
                AppData.Settings.SaveToDisk();
            }

            if ((sender as TextBlock) == menuOptionCamera)
            {
                AppAudio.PlaySfx(SoundId.InterfaceClickNormal);
                AppData.Settings.ToggleSetting(GameSettingsOptionId.AutoCamera);
                UpdateSoundMusicOnOff();
                AppData.Settings.SaveToDisk();
            }

            // This border toggles the same ShowPathBeforeMoving setting as the Confirm Moves text
            // option.
            if ((sender as Border) == autoFollowDisabled)
            {
                AppAudio.PlaySfx(SoundId.InterfaceClickNormal);
                AppData.Settings.ToggleSetting(GameSettingsOptionId.ShowPathBeforeMoving);
                UpdateSoundMusicOnOff();
                AppData.Settings.SaveToDisk();
            }

            if ((sender as Border) == soundOnButton ||
                (sender as TextBlock) == menuOptionSound)
            {
                AppAudio.PlaySfx(SoundId.InterfaceClickNormal);
                AppData.Settings.ToggleSetting(GameSettingsOptionId.SoundFxEnabled);
                UpdateSoundMusicOnOff();
                AppData.Settings.SaveToDisk();
            }

            // Restart from checkpoint: it is refused while a save is in progress. Otherwise it
            // starts a fade to black at speed 4, sets the presentation state for reloading,
            // deletes the "_state" checkpoint file and starts closing the pause overlay.
            if ((sender as Border) == lastCheckpointButton ||
                (sender as TextBlock) == menuOptionRestart)
            {
                // If we're saving, don't let the user press load
                if (StateSaveLoading.IsSaving)
                    return;

                AppAudio.PlaySfx(SoundId.InterfaceClickNormal);
                App.Singleton.MainPage.TurntoBlack(4.0f);
                PresentationData.State = PresentationStateId.FadeoutLoadGameFromAfterVillage;

                // Now delete the last save file
                CheckpointData.DeleteFile(AppData.Checkpoint.SaveFileName + "_state");

                // Closing is animated. pauseGrid stays visible until UpdateVisuals sees LerpValue
                // reach 0 and collapses it.
                Animator.PlayToMin();
            }

            // Quit to menu follows the same guard and fade as restart, but sets the menu-loading
            // presentation state and keeps the save file.
            if ((sender as Border) == quitToMenuButton ||
                (sender as TextBlock) == menuOptionQuit)
            {
                // If we're saving, don't let the user press quit
                if (StateSaveLoading.IsSaving)
                    return;

                AppAudio.PlaySfx(SoundId.InterfaceClickNormal);
                PresentationData.State = PresentationStateId.FadeoutLoadMenu;
                App.Singleton.MainPage.TurntoBlack(4.0f);

                Animator.PlayToMin();
            }

            if ((sender as TextBlock) == menuOptionGameRules)
            {
                // Passing MainMenuButton reuses the toggle branch below. The pause menu is open
                // when this option is clicked, so that call closes it. The encyclopedia is then
                // opened through GameControl's own click handler with null event data.
                OnButtonClick(MainMenuButton, null);
                App.Singleton.MainPage.GameControl.OnButtonClick(App.Singleton.MainPage.GameControl.OpenEncyclopediaIcon, null);
            }

            // Resume plays the close animation and gives gamepad focus back to
            // GamepadUI.LastActiveUI. The return stops any later branch from running.
            if ((sender as Border) == resumeGameButton ||
                (sender as TextBlock) == menuOptionContinue)
            {
                AppAudio.PlaySfx(SoundId.InterfaceClickNormal);

                Animator.PlayToMin();
                GamepadUI.ActiveUI = GamepadUI.LastActiveUI;
                return;
            }

            // The menu button toggles the pause overlay. Whether it opens or closes depends on
            // whether pauseGrid is currently collapsed.
            if ((sender as Border) == MainMenuButton)
            {
                AppAudio.PlaySfx(SoundId.InterfaceClickNormal);

                if (pauseGrid.Visibility == Visibility.Collapsed)
                {
                    // Gamepad input is sent to the pause menu, and the overlay is made visible
                    // before the animation starts so UpdateVisuals animates it from the first
                    // frame.
                    GamepadUI.ActiveUI = GamepadUIPaused.Singleton;
                    pauseGrid.Visibility = Visibility.Visible;

                    ((SolidColorBrush)pauseGrid.Background).Color.A = 0;

                    Animator.PlayToMax();
                }
                else
                {
                    // Closing leaves pauseGrid visible. The collapse happens in UpdateVisuals when
                    // the animation ends.
                    Animator.PlayToMin();
                    GamepadUI.ActiveUI = GamepadUI.LastActiveUI;
                }
                
                return;
            }

            if ((sender as Border) == openEncyclopediaFromOptionsButton)
            {
                // Same route as the Game Rules text option: close the pause menu, then open the
                // encyclopedia.
                OnButtonClick(MainMenuButton, null);
                App.Singleton.MainPage.GameControl.OnButtonClick(App.Singleton.MainPage.GameControl.OpenEncyclopediaIcon, null);
            }
        }

        /// <summary>
        /// Rewrites all five option labels from the stored settings, whichever one changed. Any
        /// toggle can therefore call it, and the labels cannot drift from the settings.
        /// </summary>
        public void UpdateSoundMusicOnOff()
        {
            if (!AppData.Settings.IsEnabled(GameSettingsOptionId.ShowPathBeforeMoving))
                menuOptionConfirmMoves.Text = "Confirm Moves: Off";
            else
                menuOptionConfirmMoves.Text = "Confirm Moves: On";

            if (!AppData.Settings.IsEnabled(GameSettingsOptionId.ShowPathRadius))
                menuOptionShowPathRadius.Text = "Path Radius: Off";
            else
                menuOptionShowPathRadius.Text = "Path Radius: On";

            if (!AppData.Settings.IsEnabled(GameSettingsOptionId.SoundFxEnabled))
                menuOptionSound.Text = "Sound: Off";
            else
                menuOptionSound.Text = "Sound: On";

            if (!AppData.Settings.IsEnabled(GameSettingsOptionId.MusicEnabled))
                menuOptionMusic.Text = "Music: Off";
            else
                menuOptionMusic.Text = "Music: On";

            if (!AppData.Settings.IsEnabled(GameSettingsOptionId.AutoCamera))
                menuOptionCamera.Text = "Auto Camera: Off";
            else
                menuOptionCamera.Text = "Auto Camera: On";
        }

        // Update the screenwipe effect
        public void InstantBlack()
        {
            // Jumps to full black without animating. IsBlackScreenAnimating is not cleared, so a
            // fade that is already running keeps changing the opacity on the next frame.
            BlackScreen.Visibility = Visibility.Visible;
            BlackScreen.Opacity = 1.0f;
        }

        public void InstantWhite()
        {
            // Hides the black screen at once. As with InstantBlack, a running fade flag is left as
            // it is.
            BlackScreen.Visibility = Visibility.Collapsed;
            BlackScreen.Opacity = 0.0f;
        }

        /// <summary>
        /// Starts a fade to black from opacity 0 with direction +1. Once opacity is above 0,
        /// OnButtonClick ignores clicks. When the fade ends the screen stays opaque and visible
        /// until TurntoWhite or InstantWhite is called.
        /// </summary>
        public void TurntoBlack(float speed)
        {
            IsBlackScreenAnimating = true;
            BlackScreenAnimationValue = 1;
            BlackScreen.Visibility = Visibility.Visible;
            BlackScreen.Opacity = 0;
            mSpeed = speed;
        }

        /// <summary>
        /// Starts a fade from full black with direction -1. UpdateVisuals collapses the overlay
        /// when the opacity reaches 0, and clicks are accepted again.
        /// </summary>
        public void TurntoWhite(float speed)
        {
            IsBlackScreenAnimating = true;
            BlackScreenAnimationValue = -1;
            BlackScreen.Visibility = Visibility.Visible;
            BlackScreen.Opacity = 1;
            mSpeed = speed;
        }

        private void MainPage_MouseEnter(object sender, MouseEventArgs e)
        {
        }

        /// <summary>
        /// Forwards the press to every MasterGrid child that is not collapsed and implements
        /// IUpdateVisuals, in child order. The other mouse and key handlers below use the same
        /// pattern.
        /// </summary>
        public void OnLeftButtonDown(MouseButtonEventArgs e)
        {
            // Update all visuals that are IUpdateVisuals
            for (int i = 0; i < MasterGrid.Children.Count; i++)
            {
                // Collapsed children, which include the inactive pages, get no input. Children
                // that do not implement IUpdateVisuals give null from the cast and are skipped.
                if (MasterGrid.Children[i].Visibility != Visibility.Collapsed)
                {
                    IUpdateVisuals EachItem = MasterGrid.Children[i] as IUpdateVisuals;
                    if (EachItem != null)
                    {
                        EachItem.OnLeftButtonDown(e);
                    }
                }
            }
        }

        public void OnMouseMove(MouseButtonEventArgs e)
        {
            // Update all visuals that are IUpdateVisuals
            for (int i = 0; i < MasterGrid.Children.Count; i++)
            {
                if (MasterGrid.Children[i].Visibility != Visibility.Collapsed)
                {
                    IUpdateVisuals EachItem = MasterGrid.Children[i] as IUpdateVisuals;
                    if (EachItem != null)
                    {
                        EachItem.OnMouseMove(e);
                    }
                }
            }
        }

        public void OnLeftButtonUp(MouseButtonEventArgs e)
        {
            // Update all visuals that are IUpdateVisuals
            for (int i = 0; i < MasterGrid.Children.Count; i++)
            {
                if (MasterGrid.Children[i].Visibility != Visibility.Collapsed)
                {
                    IUpdateVisuals EachItem = MasterGrid.Children[i] as IUpdateVisuals;
                    if (EachItem != null)
                    {
                        EachItem.OnLeftButtonUp(e);
                    }
                }
            }
        }

        public void OnDoubleLeftButtonUp(MouseButtonEventArgs e)
        {
            // Update all visuals that are IUpdateVisuals
            for (int i = 0; i < MasterGrid.Children.Count; i++)
            {
                if (MasterGrid.Children[i].Visibility != Visibility.Collapsed)
                {
                    IUpdateVisuals EachItem = MasterGrid.Children[i] as IUpdateVisuals;
                    if (EachItem != null)
                    {
                        EachItem.OnDoubleLeftButtonUp(e);
                    }
                }
            }
        }

        public void OnRightButtonDown(MouseButtonEventArgs e)
        {
            // Update all visuals that are IUpdateVisuals
            for (int i = 0; i < MasterGrid.Children.Count; i++)
            {
                if (MasterGrid.Children[i].Visibility != Visibility.Collapsed)
                {
                    IUpdateVisuals EachItem = MasterGrid.Children[i] as IUpdateVisuals;
                    if (EachItem != null)
                    {
                        EachItem.OnRightButtonDown(e);
                    }
                }
            }
        }

        public void OnRightButtonUp(MouseButtonEventArgs e)
        {
            // Update all visuals that are IUpdateVisuals
            for (int i = 0; i < MasterGrid.Children.Count; i++)
            {
                if (MasterGrid.Children[i].Visibility != Visibility.Collapsed)
                {
                    IUpdateVisuals EachItem = MasterGrid.Children[i] as IUpdateVisuals;
                    if (EachItem != null)
                    {
                        EachItem.OnRightButtonUp(e);
                    }
                }
            }
        }

        /// <summary>
        /// Key events arrive already converted to a key code and are forwarded with the same
        /// visibility filter as mouse events.
        /// </summary>
        public void OnAppKeyDown(UnityEngine.KeyCode key)
        {
            // Update all visuals that are IUpdateVisuals
            for (int i = 0; i < MasterGrid.Children.Count; i++)
            {
                if (MasterGrid.Children[i].Visibility != Visibility.Collapsed)
                {
                    IUpdateVisuals EachItem = MasterGrid.Children[i] as IUpdateVisuals;
                    if (EachItem != null)
                    {
                        EachItem.OnAppKeyDown(key);
                    }
                }
            }
        }

        public void OnAppKeyUp(UnityEngine.KeyCode key)
        {
            // Update all visuals that are IUpdateVisuals
            for (int i = 0; i < MasterGrid.Children.Count; i++)
            {
                if (MasterGrid.Children[i].Visibility != Visibility.Collapsed)
                {
                    IUpdateVisuals EachItem = MasterGrid.Children[i] as IUpdateVisuals;
                    if (EachItem != null)
                    {
                        EachItem.OnAppKeyUp(key);
                    }
                }
            }
        }

        private void MainPage_KeyUp(object sender, KeyEventArgs e)
        {
            // Marks the key as released. The enum value is used directly as the array index.
            KeysPressed[(int)e.Key] = false;
        }

        private void MainPage_KeyDown(object sender, KeyEventArgs e)
        {
            // Marks the key as held until the matching key-up event.
            KeysPressed[(int)e.Key] = true;
        }

        /// <summary>
        /// Per-frame entry point. The page is chosen first so the newly active page is visible
        /// before UpdateChildren filters on visibility. The animator advances before the pause
        /// overlay reads LerpValue, and the tooltip is laid out last.
        /// </summary>
        public void UpdateVisuals(float timeElapsed, float timeElapsedStart)
        {
            UpdatePrimaryScreen(timeElapsed, timeElapsedStart);

            UpdateChildren(timeElapsed, timeElapsedStart);

            Animator.Update(timeElapsed, timeElapsedStart);

            // The menu button is hidden on the main menu and during the final game-completed
            // cutscene, and shown otherwise.
            if (AppData.State == AppState.MainMenu ||
                (AppData.State == AppState.Cutscene && AppData.Cutscene == CutsceneId.GameCompleted))
            {
                MainMenuButton.Visibility = Visibility.Collapsed;
            }
            else
            {
                MainMenuButton.Visibility = Visibility.Visible;
            }

            // Hover fade: opacity rises 2 per second up to 1 while the mouse is over the button,
            // and falls back to a floor of 0.6. For example, going from 0.6 to 1 takes 0.2
            // seconds.
            if (Application.IsMouseInside(MainMenuButton.ScreenCoordinates, Application.Current.MousePosition.X, Application.Current.MousePosition.Y))
            {
                MainMenuButton.Opacity += timeElapsed * 2.0f;
                if (MainMenuButton.Opacity >= 1)
                {
                    MainMenuButton.Opacity = 1;
                }
            }
            else
            {
                MainMenuButton.Opacity -= timeElapsed * 2.0f;
                if (MainMenuButton.Opacity <= 0.6f)
                {
                    MainMenuButton.Opacity = 0.6f;
                }
            }

            // Check for mouse over effect
            MainMenu.CheckForMouseOverOrTouchScaleEffect(autoFollowDisabled.Parent);
            MainMenu.CheckForMouseOverOrTouchScaleEffect(soundOnButton.Parent);
            MainMenu.CheckForMouseOverOrTouchScaleEffect(musicOnButton.Parent);

            // Only parents at full opacity get the hover scale. UpdatePrimaryScreen dims
            // unavailable options to 0.5, and their scale is reset to 1 so they do not stay
            // enlarged after being disabled.
            if (lastCheckpointButton.Parent.Opacity == 1)
            {
                MainMenu.CheckForMouseOverOrTouchScaleEffect(lastCheckpointButton.Parent);
            }
            else
            {
                lastCheckpointButton.Scale = 1;
            }

            if (openEncyclopediaFromOptionsButton.Parent.Opacity == 1)
            {
                MainMenu.CheckForMouseOverOrTouchScaleEffect(openEncyclopediaFromOptionsButton.Parent);
            }
            else
            {
                openEncyclopediaFromOptionsButton.Scale = 1;
            }


            if (quitToMenuButton.Parent.Opacity == 1)
            {
                MainMenu.CheckForMouseOverOrTouchScaleEffect(quitToMenuButton.Parent);
            }
            else
            {
                quitToMenuButton.Scale = 1;
            }

            MainMenu.CheckForMouseOverOrTouchScaleEffect(resumeGameButton.Parent);

            // Hide/show the buy game button based on whether we are in trial mode
            if (Guide.IsTrialMode)
            {
                buyFullVersionOptionMenu.Visibility = Visibility.Visible;
            }
            else
            {
                buyFullVersionOptionMenu.Visibility = Visibility.Collapsed;
            }
            
            // Opacity moves by direction × elapsed × speed. For example, at speed 4 and 0.05 s per
            // frame it changes by 0.2 per frame. Each direction clamps and stops at its end. Only
            // the fade to clear collapses the overlay.
            if (IsBlackScreenAnimating)
            {
                BlackScreen.Opacity += BlackScreenAnimationValue * timeElapsed * mSpeed;

                if (BlackScreenAnimationValue < 0)
                {
                    if (BlackScreen.Opacity <= 0)
                    {
                        IsBlackScreenAnimating = false;

                        BlackScreen.Visibility = Visibility.Collapsed;
                        BlackScreen.Opacity = 0;
                    }
                }
                else if (BlackScreenAnimationValue > 0)
                {
                    if (BlackScreen.Opacity >= 1)
                    {
                        IsBlackScreenAnimating = false;
                        BlackScreen.Opacity = 1;
                    }
                }
            }


            // Fades the loading screen at 5 per second, so a full fade takes 0.2 seconds. The
            // background image is centred horizontally in unscaled units: with an unscaled width
            // of 1000 and an image 800 wide, its left edge is at 100.
            if (LoadingScreenIsVisible)
            {
                LoadingScreen.Visibility = Visibility.Visible;

                LoadingScreen.Opacity += timeElapsed * 5.0f;
                if (LoadingScreen.Opacity >= 1)
                {
                    LoadingScreen.Opacity = 1;
                }

                Canvas.SetLeft(BackgroundCGLoading, ((this.ActualWidth * Application.Current.ScaleFactorReverse) - BackgroundCGLoading.Width) / 2);
                Canvas.SetTop(BackgroundCGLoading, 0);
            }
            else
            {
                LoadingScreen.Opacity -= timeElapsed * 5.0f;
                if (LoadingScreen.Opacity <= 0)
                {
                    LoadingScreen.Opacity = 0;
                    LoadingScreen.Visibility = Visibility.Collapsed;
                }
            }

            // The back hint shows while the encyclopedia or the credits are visible, and fades at
            // 8 per second, about 0.125 seconds for a full change.
            if (GameControl.EncyclopediaGrid.Parent.IsVisible() ||
                MainMenuControl.CreditsPanel.IsVisible())
            {
                XboxGoBack.Visibility = Visibility.Visible;
                XboxGoBack.Opacity += timeElapsed * 8.0f;
                if (XboxGoBack.Opacity >= 1)
                    XboxGoBack.Opacity = 1;
            }
            else
            {
                XboxGoBack.Opacity -= timeElapsed * 8.0f;
                if (XboxGoBack.Opacity <= 0)
                {
                    XboxGoBack.Visibility = Visibility.Collapsed;
                    XboxGoBack.Opacity = 0;
                }
            }

            // Animate this baby
            if (pauseGrid.Visibility == Visibility.Visible)
            {
                ((SolidColorBrush)pauseGrid.Background).Color.A = 128 * Animator.LerpValue;

                // Letters go from above the top to their position
                lettersPauseGameBorder.Margin = new Thickness(0, -lettersPauseGameBorder.Height * (1.0f - Animator.LerpValue), 0, 0);
                // Backdrop alpha is 128 × LerpValue, and the letters start one border height above
                // their place. For example, at LerpValue 0.5 the alpha is 64, the top margin is
                // minus half the height and the opacity is 0.75.
                lettersPauseGameBorder.Opacity = AppHelpers.Lerp(0.5f, 1.0f, Animator.LerpValue);

                // Only here does pauseGrid become collapsed. Any close path must therefore call
                // PlayToMin and let LerpValue reach 0.
                if (Animator.LerpValue <= 0)
                    pauseGrid.Visibility = Visibility.Collapsed;
            }

            // The menu button currently has no use on the Xbox
            MainMenuButton.Visibility = Visibility.Collapsed;

            // Runs after the other overlays so it uses any hotspot set during this frame's child
            // updates.
            UpdateTooltip(timeElapsed, timeElapsedStart);
        }

        // We can call this from the base page's XAML control, or SOMEONE ELSE CALL IT
        private void UpdatePrimaryScreen(float timeElapsed, float timeElapsedStart)
        {
            // Maps AppData.State to one page and sets which pause options can be used. For states
            // not listed, Page stays null and the loop below collapses all four pages.
            Control Page = null;
            switch (AppData.State)
            {
                // In game, restart, quit and the encyclopedia are all fully opaque and clickable.
                // Full opacity is also what enables their hover effect in UpdateVisuals.
                case AppState.Game:
                    Page = GameControl;
                    lastCheckpointButton.Parent.Opacity = 1;
                    quitToMenuButton.Parent.Opacity = 1;
                    openEncyclopediaFromOptionsButton.Parent.Opacity = 1;


                    lastCheckpointButton.IsHitTestVisible = true;
                    quitToMenuButton.IsHitTestVisible = true;
                    openEncyclopediaFromOptionsButton.IsHitTestVisible = true;

                    menuOptionQuit.Visibility = Visibility.Visible;
                    menuOptionRestart.Visibility = Visibility.Visible;

                    menuOptionGameRules.Visibility = Visibility.Visible;
                    menuOptionGameRules.IsHitTestVisible = true;

                    // Reset?
                    if (LastStateUpdated != AppState.Game)
                    {
                        // Runs only on the transition into Game, because LastStateUpdated still
                        // holds the previous frame's state.
                        GameControl.Reset();
                    }
                    break;
                // The editor changes only the page; the pause options keep whatever the last state
                // set.
                case AppState.Editor:
                    Page = EditorControl;
                    break;
                // On the main menu the in-game options are dimmed to 0.5, made unclickable and
                // their text entries collapsed. There is nothing to restart or quit.
                case AppState.MainMenu:
                    lastCheckpointButton.Parent.Opacity = 0.5f;
                    quitToMenuButton.Parent.Opacity = 0.5f;
                    openEncyclopediaFromOptionsButton.Parent.Opacity = 0.5f;

                    lastCheckpointButton.IsHitTestVisible = false;
                    quitToMenuButton.IsHitTestVisible = false;
                    openEncyclopediaFromOptionsButton.IsHitTestVisible = false;

                    menuOptionGameRules.Visibility = Visibility.Collapsed;
                    menuOptionGameRules.IsHitTestVisible = false;

                    menuOptionRestart.Visibility = Visibility.Collapsed;
                    menuOptionQuit.Visibility = Visibility.Collapsed;

                    Page = MainMenuControl;
                    break;
                // During a cutscene only quit stays available; restart and the encyclopedia are
                // dimmed and disabled.
                case AppState.Cutscene:
                    lastCheckpointButton.Parent.Opacity = 0.5f;
                    quitToMenuButton.Parent.Opacity = 1;
                    openEncyclopediaFromOptionsButton.Parent.Opacity = 0.5f;

                    lastCheckpointButton.IsHitTestVisible = false;
                    quitToMenuButton.IsHitTestVisible = true;
                    openEncyclopediaFromOptionsButton.IsHitTestVisible = false;

                    menuOptionQuit.Visibility = Visibility.Visible;
                    menuOptionRestart.Visibility = Visibility.Collapsed;

                    menuOptionGameRules.Visibility = Visibility.Collapsed;
                    menuOptionGameRules.IsHitTestVisible = false;

                    Page = CutsceneControl;
                    break;
            }

            // Exactly the page matching by reference is shown and the rest are collapsed. Because
            // of this, UpdateChildren and the input forwarding reach only the active page.
            for (int i = 0; i < Pages.Length; i++)
            {
                if (Pages[i] == Page)
                {
                    Pages[i].Visibility = Visibility.Visible;
                }
                else
                {
                    Pages[i].Visibility = Visibility.Collapsed;
                }
            }

            // Recorded after the switch so the next frame's Reset check compares against this
            // frame's state.
            LastStateUpdated = AppData.State;
        }

        /// <summary>
        /// Sends the frame to visible IUpdateVisuals children only, so inactive pages do not
        /// animate while collapsed.
        /// </summary>
        private void UpdateChildren(float timeElapsed, float timeElapsedStart)
        {
            // Update all visuals that are IUpdateVisuals
            for (int i = 0; i < MasterGrid.Children.Count; i++)
            {
                // Skip invisible items
                if (MasterGrid.Children[i].Visibility != Visibility.Collapsed)
                {
                    IUpdateVisuals EachItem = MasterGrid.Children[i] as IUpdateVisuals;
                    if (EachItem != null)
                    {
                        EachItem.UpdateVisuals(timeElapsed, timeElapsedStart);
                    }
                }
            }
        }

        /// <summary>
        /// Tooltip fade-in is 5 per second, while hiding takes effect at once. The layout after the
        /// early return uses a background of stacked images: child 0 is the top cap, the middle
        /// children are repeated strips, and the last child is the bottom cap.
        /// </summary>
        private void UpdateTooltip(float elapsedTime, float elapsedTimeStart)
        {
            if (IsTooltipVisible)
            {
                Tooltip.Visibility = Visibility.Visible;
                Tooltip.Opacity += elapsedTime * 5;
                if (Tooltip.Opacity >= 1)
                    Tooltip.Opacity = 1;
            }
            else
            {
                Tooltip.Opacity -= elapsedTime * 5;
                Tooltip.Opacity = 0;
                Tooltip.Visibility = Visibility.Collapsed;
            }


            // A hidden tooltip skips all measuring and positioning.
            if (Tooltip.Visibility == Visibility.Collapsed)
            {
                return;
            }

            // Hide ALL backgrounds
            for (int i = 0; i < TooltipBackgroundGrid.Children.Count; i++)
            {
                TooltipBackgroundGrid.Children[i].Visibility = Visibility.Collapsed;
            }

            // Show the first background
            TooltipBackgroundGrid.Children[0].Visibility = Visibility.Visible;

            // Get info content for details
            Panel infoContent = CharacterTooltipInfo;
            // The character panel is used when visible, otherwise the general panel.
            // PopulateTooltipFrom makes sure exactly one of them is shown.
            if (CharacterTooltipInfo.Visibility == Visibility.Collapsed)
            {
                infoContent = GeneralTooltipInfo;
            }


            // Size the background based on the description length
            float upperBorder = ((Image)TooltipBackgroundGrid.Children[0]).Height;
            float middleHeight = ((Image)TooltipBackgroundGrid.Children[1]).Height;

            // The number of middle strips is the content height in unscaled units divided by one
            // strip's height, truncated. For example, 130 / 40 gives 3 strips.
            int numToShow = (int)((infoContent.ScreenCoordinates.Height * Application.Current.ScaleFactorReverse) / middleHeight);

            // Capped at the number of strip images between the two caps, so the indexing below
            // never reaches the bottom cap.
            if (numToShow > TooltipBackgroundGrid.Children.Count - 2)
            {
                numToShow = TooltipBackgroundGrid.Children.Count - 2;
            }

            // Strips stack directly under the top cap. With a top of 20 and strips of 40, they sit
            // at 20, 60 and 100, and the bottom cap then goes at 140.
            for (int i = 0; i < numToShow; i++)
            {
                ((Image)TooltipBackgroundGrid.Children[i + 1]).Margin = new Thickness(0, upperBorder + middleHeight * i, 0, 0);
                TooltipBackgroundGrid.Children[i + 1].Visibility = Visibility.Visible;
            }

            TooltipBackgroundGrid.Children[TooltipBackgroundGrid.Children.Count - 1].Visibility = Visibility.Visible;
            ((Image)TooltipBackgroundGrid.Children[TooltipBackgroundGrid.Children.Count - 1]).Margin = new Thickness(0, upperBorder + middleHeight * numToShow, 0, 0);

            // Centred horizontally on the hotspot, with the tooltip's bottom edge at the hotspot's
            // Y, so it appears above the tile.
            Canvas.SetLeft(Tooltip, (TooltilPositionHotspot.X * Application.Current.ScaleFactorReverse) - Tooltip.Width / 2);
            Canvas.SetTop(Tooltip, (TooltilPositionHotspot.Y * Application.Current.ScaleFactorReverse) - Tooltip.ActualHeight * Application.Current.ScaleFactorReverse);
        }

        /// <summary>
        /// Shows the tooltip for the first eligible object on a cell. An object is eligible if it
        /// has a presentator, is not hidden, dead, broken, searched or open, and is a character,
        /// pickup, activatable pickup or trap. If none qualifies, the tooltip is left as it was.
        /// The camera can optionally be moved to it.
        /// </summary>
        public void ShowTooltipFromGridPosition(GridCell gridCell, MapArea mapAreaRef, bool navigateToArea)
        {
            //
            // Whatever is shown at the top of the tile
            //
            List<MapObject> objs = AppSupportFunctions.TilesAt(gridCell, mapAreaRef);
            MapObject highestObject = null;
            // The loop stops at the first match, so the order returned by TilesAt decides which
            // object wins on a shared cell.
            for (int i = 0; i < objs.Count; i++)
            {
                if (objs[i].Presentator != null && 
                    !objs[i].IsHidden && 
                    !objs[i].IsDead && 
                    !objs[i].IsBroken && 
                    !objs[i].HasSearched && 
                    !objs[i].IsOpen)
                {
                    if (objs[i].Type == MapObjectType.Character ||
                        objs[i].Type == MapObjectType.Pickup ||
                        objs[i].Type == MapObjectType.ActivatePickup ||
                        objs[i].Type == MapObjectType.Trap)
                    {
                        highestObject = objs[i];
                        break;
                    }
                }
            }

            //
            // Whatever object we found, show its details
            //
            if (highestObject != null)
            {
                // Screen position is map scroll plus cell × grid size, all in scaled pixels. X is
                // then moved by half a cell to the tile's centre, and Y stays at the tile's top
                // edge.
                float posX = App.Singleton.MainPage.GameControl.MapControl.MapScrolling.X * Application.Current.ScaleFactor;
                float posY = App.Singleton.MainPage.GameControl.MapControl.MapScrolling.Y * Application.Current.ScaleFactor;

                posX += gridCell.X * AppConstants.GridWidth * Application.Current.ScaleFactor;
                posY += gridCell.Y * AppConstants.GridHeight * Application.Current.ScaleFactor;

                App.Singleton.MainPage.PopulateTooltipFrom(highestObject, AppConstants.GridWidth * Application.Current.ScaleFactor / 2 + posX, posY);

                // The camera aims two rows above the object. The move is skipped when that cell is
                // already the camera's target, so repeated calls do not restart the animation.
                if (navigateToArea == true && GameControl.MapControl.CameraEndCell != highestObject.Position + new GridCell(0, -2))
                {
                    App.Singleton.MainPage.GameControl.MapControl.CenterToObject(highestObject.Position + new GridCell(0, -2), CenterAnimationId.Fast);
                }
            }
        }

        /// <summary>
        /// GameObject version: always uses the general panel. The icon is replaced only when an
        /// image name exists; otherwise it keeps the image it last had.
        /// </summary>
        public void PopulateTooltipFrom(GameObject gameObject, float x, float y)
        {
            IsTooltipVisible = true;

            // Hide the character tab
            CharacterTooltipInfo.Visibility = Visibility.Collapsed;
            GeneralTooltipInfo.Visibility = Visibility.Visible;

            TooltilPositionHotspot = new Vector2(x, y);

            // This goes into the hierarchy
            Grid MainInfoGrid = GeneralTooltipInfo.Children[0] as Grid;
            TextBlock DescriptionName = GeneralTooltipInfo.Children[1] as TextBlock;

            TextBlock NameName = MainInfoGrid.Children[0] as TextBlock;
            Border Icon = MainInfoGrid.Children[1] as Border;

            NameName.Text = gameObject.DisplayName;   
            if (gameObject.Image != null)
            {
                PresentatorHelpers.LoadImage((ImageBrush)Icon.Background, gameObject.Image);
            }
            // String concatenation treats a null description as empty, so that case shows just the
            // two quote marks. This version never collapses the description.
            DescriptionName.Text = "\"" + gameObject.Description + "\"";
        }

        /// <summary>
        /// MapObject version: both panels are hidden first and exactly one is shown again.
        /// Characters get the stat sheet; every other type gets the general panel.
        /// </summary>
        public void PopulateTooltipFrom(MapObject mapObject, float x, float y)
        {
            IsTooltipVisible = true;

            // Hide the character tab
            CharacterTooltipInfo.Visibility = Visibility.Collapsed;
            GeneralTooltipInfo.Visibility = Visibility.Collapsed;

            TooltilPositionHotspot = new Vector2(x, y);

            string filename = mapObject.Image;

            // Was it a character?
            if (mapObject.Type == MapObjectType.Character)
            {
                CharacterTooltipInfo.Visibility = Visibility.Visible;

                // This goes into the hierarchy
                Grid MainInfoGrid = CharacterTooltipInfo.Children[0] as Grid;
                Canvas DetailsInfo = CharacterTooltipInfo.Children[1] as Canvas;
                TextBlock DescriptionName = CharacterTooltipInfo.Children[2] as TextBlock;

                TextBlock NameName = MainInfoGrid.Children[0] as TextBlock;
                Border Icon = MainInfoGrid.Children[1] as Border;

                NameName.Text = mapObject.DisplayName;
                if (filename != null)
                {
                    PresentatorHelpers.LoadImage((ImageBrush)Icon.Background, filename);
                }
                DescriptionName.Text = "\"" + mapObject.Description + "\"";
                // An empty or null description collapses its text block, so UpdateTooltip measures
                // a shorter panel and uses fewer background strips.
                if (mapObject.Description == null || mapObject.Description.Length == 0)
                {
                    DescriptionName.Visibility = Visibility.Collapsed;
                }
                else
                {
                    DescriptionName.Visibility = Visibility.Visible;
                }

                DamageType attackType = mapObject.DamageType;
                int attack = mapObject.Attack;
                int defense = mapObject.Defense;
                int hp = mapObject.Life;
                int movement = mapObject.Movement;
                int mind = mapObject.Mind;
                int weaponPower = mapObject.AttackPower;
                int wardPower = mapObject.DefensePower;

                TextBlock textBlock;

                // Values go into children 7 to 13 of the details canvas. The code depends on that
                // child order.
                textBlock = DetailsInfo.Children[7] as TextBlock;
                // Attack is followed by its damage type name in brackets. For example, attack 3
                // with magical damage shows "3 (Magical)".
                textBlock.Text = attack.ToString() + " (" + attackType.ToString() + ")";

                textBlock = DetailsInfo.Children[8] as TextBlock;
                // Magical attacks show no weapon power. Otherwise it is shown as power over the
                // number of attack dice sides.
                if (attackType == DamageType.Magical)
                {
                    textBlock.Text = "N/A";
                }
                else
                {
                    textBlock.Text = weaponPower.ToString() + "/" + AppConstants.AttackDiceSides.ToString();
                }

                textBlock = DetailsInfo.Children[9] as TextBlock;
                // Zero mind shows "None". Otherwise it is mind over the number of magic resistance
                // dice sides.
                if (mind == 0)
                {
                    textBlock.Text = "None";
                }
                else
                {
                    textBlock.Text = mind.ToString() + "/" + AppConstants.MagicResistanceDiceSides.ToString();
                }

                textBlock = DetailsInfo.Children[10] as TextBlock;
                textBlock.Text = defense.ToString();

                textBlock = DetailsInfo.Children[11] as TextBlock;
                // The ward row is "None" whenever defense is 0, whatever the ward power. Otherwise
                // it is ward power over the number of defence dice sides.
                if (defense == 0)
                {
                    textBlock.Text = "None";
                }
                else
                {
                    textBlock.Text = wardPower.ToString() + "/" + AppConstants.DefenceDiceSides.ToString();
                }

                textBlock = DetailsInfo.Children[12] as TextBlock;
                // Movement range is shown in squares, and life in points on the next row.
                textBlock.Text = movement.ToString() + " squares";

                textBlock = DetailsInfo.Children[13] as TextBlock;
                textBlock.Text = hp.ToString() + " points";

            }
            else
            {
                // Non-characters use the general panel with the same name, icon and description
                // rules as the character header, including hiding an empty description.
                GeneralTooltipInfo.Visibility = Visibility.Visible;

                // This goes into the hierarchy
                Grid MainInfoGrid = GeneralTooltipInfo.Children[0] as Grid;
                TextBlock DescriptionName = GeneralTooltipInfo.Children[1] as TextBlock;

                TextBlock NameName = MainInfoGrid.Children[0] as TextBlock;
                Border Icon = MainInfoGrid.Children[1] as Border;

                NameName.Text = mapObject.DisplayName;
                if (filename != null)
                {
                    PresentatorHelpers.LoadImage((ImageBrush)Icon.Background, filename);
                }
                DescriptionName.Text = "\"" + mapObject.Description + "\"";
                if (mapObject.Description == null || mapObject.Description.Length == 0)
                {
                    DescriptionName.Visibility = Visibility.Collapsed;
                }
                else
                {
                    DescriptionName.Visibility = Visibility.Visible;
                }
                
            }
        }
    }
}
