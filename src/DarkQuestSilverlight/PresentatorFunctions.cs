/*
 * Holds shared UI helpers and a fade-driven state machine for screen changes. The highlight
 * helpers recolor or swap brushes on a panel's Border and TextBlock children. Hooking MouseEnter
 * and MouseLeave lets hovered items toggle color or underline, and the click helpers attach a
 * MouseLeftButtonUp handler. UpdatePresentationState reads and writes the shared
 * PresentationData.State and makes at most one transition per call. Most steps wait until
 * MainPage.BlackScreen is fully opaque, then load a cutscene, game or menu.
 * UpdatePresentatorPosition derives a pixel position for a map object from its grid index, size
 * and offsets.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using AdventureEditor.RandomDungeonGenerators;
using DarkQuestSilverlight.Controls;

namespace DarkQuestSilverlight
{
    /// <summary>
    /// Provides functions that are used by various presentations
    /// </summary>
    public static class PresentatorFunctions
    {


        /// <summary>
        /// The child that is the same object as selectedObject gets the highlight color and every
        /// other child gets the default, each with a new SolidColorBrush. Border children take it
        /// as Background and TextBlock children as Foreground; other element types are left
        /// untouched. A null selectedObject matches no child, so all get the default.
        /// </summary>
        public static void HighlightFromPanel(Panel childrenOwner, Color defaultColor, Color highlightColor, UIElement selectedObject)
        {
            // Fix up all the highlight positions
            for (int x = 0; x < childrenOwner.Children.Count; x++)
            {
                Brush fillColor = null;

                if (selectedObject == childrenOwner.Children[x])
                {
                    fillColor = new SolidColorBrush(highlightColor);
                }
                else
                {
                    fillColor = new SolidColorBrush(defaultColor);
                }
                // Try using the Border rect brush
                Border borderRectangle = childrenOwner.Children[x] as Border;
                if (borderRectangle != null)
                {
                    borderRectangle.Background = fillColor;
                }
                // Try using the Text foreground brush
                TextBlock textBlock = childrenOwner.Children[x] as TextBlock;
                if (textBlock != null)
                {
                    textBlock.Foreground = fillColor;
                }

            }
        }

        /// <summary>
        /// Undoes the swap subscription made by either RegisterForColorHighlight overload for this
        /// element.
        /// </summary>
        public static void UnregisterForColorHighlight(UIElement element)
        {
            element.MouseEnter -= RegisterForColorHighlightSwap;
            element.MouseLeave -= RegisterForColorHighlightSwap;
        }

        /// <summary>
        /// Hooks only the swap handler and, unlike the panel overload, sets no Tag. The element
        /// must therefore be a Border whose Tag already holds the second SolidColorBrush when the
        /// mouse arrives.
        /// </summary>
        public static void RegisterForColorHighlight(UIElement element)
        {
            element.MouseEnter += RegisterForColorHighlightSwap;
            element.MouseLeave += RegisterForColorHighlightSwap;
        }

        /// <summary>
        /// Sets up mouseenter and mouseleave events that swaps the color of a object and its tag object
        /// </summary>
        /// <param name="childrenOwner"></param>
        /// <param name="color"></param>
        public static void RegisterForColorHighlight(Panel childrenOwner, Color color)
        {
            // Only Border children with a solid Background take part. Each gets the handler and
            // stores the hover color in its Tag. Calling this twice on the same panel subscribes
            // twice, so each event swaps twice and the color ends unchanged.
            for (int x = 0; x < childrenOwner.Children.Count; x++)
            {
                Border border = childrenOwner.Children[x] as Border;
                if (border != null)
                {
                    if (border.Background is SolidColorBrush)
                    {
                        childrenOwner.Children[x].MouseEnter += RegisterForColorHighlightSwap;
                        childrenOwner.Children[x].MouseLeave += RegisterForColorHighlightSwap;
                        border.Tag = new SolidColorBrush(color);
                    }
                }
            }
        }



        /// <summary>
        /// One handler serves both events by swapping Background and Tag. Example: with Background
        /// gray and Tag red, entering makes Background red and Tag gray, and leaving swaps them
        /// back. A brush that is not a SolidColorBrush in either slot becomes null after the swap.
        /// </summary>
        private static void RegisterForColorHighlightSwap(object sender, MouseEventArgs e)
        {
            Border rect = sender as Border;
            SolidColorBrush tagColor = rect.Background as SolidColorBrush;
            SolidColorBrush setColor = tagColor;
            rect.Background = rect.Tag as SolidColorBrush;
            rect.Tag = setColor;
        }

        /// <summary>
        /// Adds the same handler to every child, whatever its type; the handler's sender tells
        /// which child was released on.
        /// </summary>
        public static void RegisterForMouseClick(Panel childrenOwner, MouseButtonEventHandler handler)
        {
            for (int x = 0; x < childrenOwner.Children.Count; x++)
            {
                childrenOwner.Children[x].MouseLeftButtonUp += handler;
            }
        }

        public static void RegisterForMouseClick(UIElement element, MouseButtonEventHandler handler)
        {
            element.MouseLeftButtonUp += handler;
        }



        /// <summary>
        /// Only TextBlock children get the underline hooks; other children are skipped.
        /// </summary>
        public static void RegisterForUnderlineMouse(Panel childrenOwner)
        {
            // Update the textblocks, see hat the width is
            for (int x = 0; x < childrenOwner.Children.Count; x++)
            {
                TextBlock currentTB = childrenOwner.Children[x] as TextBlock;
                if (currentTB != null)
                {
                    RegisterForUnderlineMouse(currentTB);
                }
            }
        }

        /// <summary>
        /// Grid index times grid size, plus DrawOffset as a fraction of the object's size, minus
        /// VisualPosition, truncated toward zero, then shifted by PixelOffset. Example: grid width
        /// 32, RenderHotIndex.X 2, Size.X 1, DrawOffset.X 0.5, VisualPosition.X 10.7 and
        /// PixelOffset.X 3 give 64 + 16 - 10.7 = 69.3, cast to 69, result 72.
        /// </summary>
        public static void UpdatePresentatorPosition(MapObject mapObject)
        {

            float posX = mapObject.RenderHotIndex.X * AppConstants.GridWidth;
            float posY = mapObject.RenderHotIndex.Y * AppConstants.GridHeight;
            posX = posX + mapObject.Size.X * AppConstants.GridWidth * mapObject.DrawOffset.X;
            posY = posY + mapObject.Size.Y * AppConstants.GridHeight * mapObject.DrawOffset.Y;
            posX -= mapObject.VisualPosition.X;
            // The cast comes after subtracting VisualPosition and before adding PixelOffset, so
            // only the scrolled position is truncated.
            posX = (int)(posX) + mapObject.PixelOffset.X;
            posY -= mapObject.VisualPosition.Y;
            posY = (int)(posY) + mapObject.PixelOffset.Y;

        }




        /// <summary>
        /// Enter sets the underline and leave clears it, despite what the handler names suggest.
        /// Both handlers require the sender to be a TextBlock.
        /// </summary>
        public static void RegisterForUnderlineMouse(TextBlock textBlock)
        {
            textBlock.MouseEnter += NoUnderlineMouseEnterTextblock;
            textBlock.MouseLeave += UnderlineMouseLeaveTextblock;
        }

        public static void UnderlineMouseLeaveTextblock(object sender, MouseEventArgs e)
        {
            (sender as TextBlock).TextDecorations = null;
        }

        public static void NoUnderlineMouseEnterTextblock(object sender, MouseEventArgs e)
        {
            (sender as TextBlock).TextDecorations = TextDecorations.Underline;
        }

        /// <summary>
        /// Meant to be called repeatedly. Each call looks at PresentationData.State once and either
        /// waits, leaving the state unchanged, or does one step and sets the next state.
        /// </summary>
        public static void UpdatePresentationState(float elapsedTime, float elapsedTimeStart)
        {
            switch (PresentationData.State)
            {
                #region BeginFadeToLoadMissionBrief
                // Fading out, a few seconds later load the cutscene
                case PresentationStateId.BeginFadeToLoadMissionBrief:
                    // Starts the fade to black and moves on in the same call; LoadMissionBrief
                    // then waits for the fade to finish.
                    App.Singleton.MainPage.TurntoBlack(4f);
                    PresentationData.State = PresentationStateId.LoadMissionBrief;
                    break;
                #endregion
                #region LoadMissionBrief
                // Fading out, a few seconds later load the cutscene
                case PresentationStateId.LoadMissionBrief:
                    // Opacity 1 means the black cover is complete, so the cutscene swap happens
                    // behind it. Until then each call leaves the state as it is.
                    if (App.Singleton.MainPage.BlackScreen.Opacity >= 1f)
                    {
                        // Load the game, enter the screen back
                        AppFunctionsManager.LoadCutscene(CutsceneId.MissionBriefing);
                        // Set the screen back
                        App.Singleton.MainPage.TurntoWhite(4);
                        // Highlight that we went back to the game
                        PresentationData.State = PresentationStateId.FadeoutBlack;
                    }
                    break;
                #endregion
                #region FadeInBlack
                // Fading in, a few seconds later complete (undo the fadeout)
                case PresentationStateId.FadeoutBlack:
                    // Returns to None, which only the default branch handles, once BlackScreen
                    // opacity reads 1 or more.
                    if (App.Singleton.MainPage.BlackScreen.Opacity >= 1f)
                    {
                        PresentationData.State = PresentationStateId.None;
                    }
                    break;
                #endregion
                #region FadeoutLoadIntro
                // Fading out, a few seconds later load the cutscene
                case PresentationStateId.FadeoutLoadIntro:
                    // Unlike the mission brief path, this loads the HeroIntro cutscene without
                    // calling TurntoWhite and goes straight to None.
                    if (App.Singleton.MainPage.BlackScreen.Opacity >= 1f)
                    {
                        // Load the game, enter the screen back
                        AppFunctionsManager.LoadCutscene(CutsceneId.HeroIntro);
                        PresentationData.State = PresentationStateId.None;
                    }
                    break;
                #endregion

                #region FadeOutLoad
                // Fading out, a few seconds later load the game
                case PresentationStateId.FadeoutLoadGameFromAfterVillage:
                // Six entry states share this block. All of them wait for full black, then split
                // by state below.
                case PresentationStateId.FadeoutLoadGame:
                case PresentationStateId.FadeoutLoadXmlGame:
                case PresentationStateId.FadeoutLoadXmlGameMultiplayer:
                case PresentationStateId.FadeOutLoadGameReplay:
                case PresentationStateId.LoadGameFromMenu:
                    if (App.Singleton.MainPage.BlackScreen.Opacity >= 1f)
                    {
                        // LoadGameFromMenu only chooses and loads the checkpoint, then switches to
                        // FadeoutLoadGame and returns. The game load itself happens on the next
                        // call, through the FadeoutLoadGame route and its loading-screen stages.
                        if (PresentationData.State == PresentationStateId.LoadGameFromMenu)
                        {
                            bool success = false;

                            // Assume we are to load the game from the tutorial cutscene if its in!
                            PresentationData.State = PresentationStateId.FadeoutLoadGame;

                            // First try to select the non-tutorial save file!
                            if(CheckpointData.FileExistsOnDisk(AppData.Checkpoint.SaveFileName + "_state") ||
                                !CheckpointData.FileExistsOnDisk(AppData.Checkpoint.SaveFileName + "_village"))
                            {
                                // LoadFromDisk is used when the _state file exists or no _village
                                // file exists. LoadFromDiskAfterVillage is used only when _state
                                // is missing and _village is present. Both file names are built
                                // from AppData.Checkpoint.SaveFileName.
                                success = AppData.Checkpoint.LoadFromDisk();
                            }
                            else if(CheckpointData.FileExistsOnDisk(AppData.Checkpoint.SaveFileName + "_village")) 
                           {                                
                                success = AppData.Checkpoint.LoadFromDiskAfterVillage();
                           }

                            if (!success)
                            {
                                // A failed load leaves AppData.Checkpoint null. The state is
                                // already FadeoutLoadGame either way, so the game load still runs
                                // on the next call.
                                AppData.Checkpoint = null;
                            }
                            return;
                        }
                        else if (PresentationData.State == PresentationStateId.FadeoutLoadGameFromAfterVillage)
                        {
                            // Same two-call pattern as the menu path: load the after-village
                            // checkpoint now, and let the next call do the game load as
                            // FadeoutLoadGame.
                            PresentationData.State = PresentationStateId.FadeoutLoadGame;
                            AppData.Checkpoint.LoadFromDiskAfterVillage();
                            return;
                        }
                        else if (PresentationData.State == PresentationStateId.FadeOutLoadGameReplay)
                        {
                            // A replay loads the after-village checkpoint and carries on in this
                            // same call, skipping the loading-screen wait below.
                            AppData.Checkpoint.LoadFromDiskAfterVillage();
                        }                        
                        else
                        {
                            // FadeoutLoadGame and both Xml states show the loading screen in two
                            // stages. The first call makes it visible at opacity 0 and returns.
                            // Later calls return until its opacity reaches 1, and only then does
                            // the load below run.
                            if (!App.Singleton.MainPage.LoadingScreenIsVisible)
                            {                                
                                // First set the loading screen to collapse and show the fadescreen
                                App.Singleton.MainPage.LoadingScreen.Opacity = 0f;
                                App.Singleton.MainPage.LoadingScreenIsVisible = true;
                                
                                return;
                            }
                            else
                            {
                                // Don't let the next screen get loaded if we aren't at 100%
                                if (App.Singleton.MainPage.LoadingScreen.Opacity < 1f)
                                {                                  
                                    return;
                                }
                            }
                        }

                        
                        // Before loading, the encyclopedia and pause popups are collapsed and the
                        // current map objects are cleared, so the new session starts on an emptied
                        // map.
                        App.Singleton.MainPage.GameControl.EncyclopediaAnimator.PlayToMin();
                        ((PausePopupsControl)App.Singleton.MainPage.GameControl.EncyclopediaGrid.Parent).Visibility = Visibility.Collapsed;
                        App.Singleton.MainPage.pauseGrid.Visibility = Visibility.Collapsed;
                        App.Singleton.MainPage.Animator.PlayToMin();

                        // Replace all the mapObjects with empty ones
                        App.Singleton.MainPage.GameControl.MapControl.ClearMapObjects();
                                                
                        // Load the game, enter the screen back
                        bool isReplay = PresentationData.State == PresentationStateId.FadeOutLoadGameReplay;
                        // isReplay is taken before the state changes below. The menu, plain and
                        // replay states load through LoadGame. The Xml states load through
                        // LoadXmlGame, in multiplayer mode only for FadeoutLoadXmlGameMultiplayer
                        // and singleplayer otherwise.
                        if (PresentationData.State == PresentationStateId.LoadGameFromMenu ||
                            PresentationData.State == PresentationStateId.FadeoutLoadGame ||
                            PresentationData.State == PresentationStateId.FadeOutLoadGameReplay)
                        {
                            AppFunctionsManager.LoadGame(null, null, null, false, isReplay);
                        }
                        else
                        {
                            // Check the state for singleplayer or multiplayer
                            GameSessionModeId gameMode = GameSessionModeId.Singleplayer;

                            if (PresentationData.State == PresentationStateId.FadeoutLoadXmlGameMultiplayer)
                            {
                                gameMode = GameSessionModeId.Multiplayer;
                            }
                            
                            AppFunctionsManager.LoadXmlGame(gameMode);
                        }



                        // Set the screen back
                        App.Singleton.MainPage.TurntoWhite(0.6f);

                        // Highlight that we went back to the game
                        PresentationData.State = PresentationStateId.FadeoutBlack;
                    }
                    break;
                #endregion
                #region FadeoutLoadMenu
                // Fading out, a few seconds later load the MENU
                case PresentationStateId.FadeoutLoadMenu:
                    // The main menu state is reset to DefaultButtons before LoadMainMenu runs. The
                    // screen then fades back and the state moves to FadeoutBlack.
                    if (App.Singleton.MainPage.BlackScreen.Opacity >= 1f)
                    {
                        // Load the main menu page, restore the menu state
                        App.Singleton.MainPage.MainMenuControl.MenuState = MainMenuStatusId.DefaultButtons;
                        AppFunctionsManager.LoadMainMenu();
                        // Set the screen back
                        App.Singleton.MainPage.TurntoWhite(0.6f);
                        // Highlight that we went back to the game
                        PresentationData.State = PresentationStateId.FadeoutBlack;
                    }
                    break;
                #endregion
                #region EXIT APP
                // Fading out, do nothing. Function is async so it should continue closing the client correctly
                case PresentationStateId.FadeOutExit:
                    // Exits through the XNA game singleton once the screen is fully black.
                    if (App.Singleton.MainPage.BlackScreen.Opacity >= 1f)
                    {
                        XNAClient.Game1.Singleton.Exit();
                    }

                    break;
                #endregion
                // None and any state without a case here do nothing.
                default:
                    break;
            }
        }
    }
}
