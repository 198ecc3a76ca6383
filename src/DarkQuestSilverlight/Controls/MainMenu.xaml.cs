/*
 * Runs the game's main menu as one state machine. The constructor sends clicks from many text and
 * button elements to OnMainMenuButtonClick, which tells them apart by comparing the sender
 * reference. That handler changes MenuState, shared AppData fields and which gamepad UI is active.
 * UpdateVisuals runs each frame. It reads MenuState to cross-fade the panels, walks the
 * guest-login network steps and slides the credits panel using Animator. UpdateSlotMenu reads the
 * three checkpoint files and sets which child of each slot grid is visible. The slot and delete
 * clicks decide between new game and continue by reading that visibility, so UpdateSlotMenu must
 * run before the slot screen is used.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Xna.Framework.GamerServices;
using CyroRix;

namespace DarkQuestSilverlight.Controls
{
    public partial class MainMenu : UserControl, IUpdateVisuals
    {
        
        /// <summary>
        /// UpdateVisuals reads this every frame to choose which panel fades in. Clicks set it here
        /// and also through App.Singleton.MainPage.MainMenuControl. UpdateVisuals moves
        /// ConnectionAccepted on to LogingInToServer and LoginAccepted on to LookingForGame by
        /// itself, so each of those states acts for only one frame.
        /// </summary>
        public MainMenuStatusId MenuState;
        private string SelectedMultiplayerMapId;
        private int ScrollingIndexForMultiplayerMaps;
        private int SelectedCharacterId;
        private string SelectedStartNewSlotFilepath;
        /// <summary>
        /// Set by a delete-slot click only when that slot holds a save, and left null for an empty
        /// slot. YesDeleteTextButton reads it later, so the confirm screen always deletes the slot
        /// chosen on the previous click.
        /// </summary>
        private string DeleteSaveFilePath;
        /// <summary>
        /// Pulsing alpha between 0 and 1 for the social-button highlight colour. It starts at 0
        /// with speed 0, so on the first frame the lower clamp in UpdateVisuals sets the speed to
        /// 2.5 and the pulse begins.
        /// </summary>
        private float ActiveUnitAlphaAnimation;
        private float ActiveUnitAlphaAnimationSpeed;
        private float HighlightButtonXboxAlpha;
        private int  SelectedPlayerCount = 1;

        /// <summary>
        /// Fully opaque colour with red 255, green 128 and blue 0, the same values
        /// DealwithHighlights and UpdateVisuals write as literals.
        /// </summary>
        Color HighlightColor=Color.FromArgb(255,255,128,0);
        Color DefaultTextColor=Color.FromArgb(255,255,255,255);
        Color DefaultGameBackgroundColor=Color.FromArgb(255,0,0,0);
        /// <summary>
        /// Extra distance, beyond the holder's own width, that the credits holder is pushed left
        /// when Animator.LerpValue is 0. LoadSettings lowers it to 70 on Xbox.
        /// </summary>
        private float extraCreditsLeftMargin=110f;
       
        /// <summary>
        /// Drives the credits slide-in. The credits button calls PlayToMax or PlayToMin,
        /// CloseOptionsbutton calls PlayToMin, and UpdateVisuals calls Update and reads LerpValue
        /// every frame.
        /// </summary>
        public SmoothSinusAnimatorMinusToPlus Animator=new SmoothSinusAnimatorMinusToPlus( 180);
       
        
        /// <summary>
        /// Wires every clickable element to the single dispatcher and hides the secondary screens.
        /// Every panel starts at opacity 0, so the first UpdateVisuals frames fade in whichever
        /// panel MenuState selects.
        /// </summary>
        public MainMenu()
        {
            InitializeComponent();
            bool isSaving=StateSaveLoading.IsSaving;
           
            
           
            // Some elements are registered through PresentatorFunctions and others by adding
            // MouseLeftButtonUp directly. Both routes end in OnMainMenuButtonClick, which
            // identifies the element by reference only.
            PresentatorFunctions.RegisterForMouseClick(DemoPanel,OnMainMenuButtonClick);
            PresentatorFunctions.RegisterForMouseClick(DemoCreditsExitText,OnMainMenuButtonClick);
            
            PresentatorFunctions.RegisterForMouseClick(goBackFromSaveSlots,OnMainMenuButtonClick);
            PresentatorFunctions.RegisterForMouseClick(CreditsButtonText,OnMainMenuButtonClick);

            PresentatorFunctions.RegisterForMouseClick(facebookButton,OnMainMenuButtonClick);
            PresentatorFunctions.RegisterForMouseClick(twitterButton,OnMainMenuButtonClick);
            PresentatorFunctions.RegisterForMouseClick(syriVioLogo,OnMainMenuButtonClick);
            
            PresentatorFunctions.RegisterForMouseClick(PlayDemoText,OnMainMenuButtonClick);
            PresentatorFunctions.RegisterForMouseClick(LaunchEditorText,OnMainMenuButtonClick);
            PresentatorFunctions.RegisterForMouseClick(DemoEditor,OnMainMenuButtonClick);
       

            PresentatorFunctions.RegisterForMouseClick(ContinueGameText0,OnMainMenuButtonClick);
            PresentatorFunctions.RegisterForMouseClick(ContinueGameText1,OnMainMenuButtonClick);
            PresentatorFunctions.RegisterForMouseClick(ContinueGameText2,OnMainMenuButtonClick);
            
            PresentatorFunctions.RegisterForMouseClick(DeleteSaveSlot1,OnMainMenuButtonClick);
            PresentatorFunctions.RegisterForMouseClick(DeleteSaveSlot2,OnMainMenuButtonClick);
            PresentatorFunctions.RegisterForMouseClick(DeleteSaveSlot3,OnMainMenuButtonClick);
            
            PresentatorFunctions.RegisterForMouseClick(CloseOptionsbutton,OnMainMenuButtonClick);
            PresentatorFunctions.RegisterForMouseClick(SoundFxOnButtonText,OnMainMenuButtonClick);
            PresentatorFunctions.RegisterForMouseClick(MusicButtonText,OnMainMenuButtonClick);
            PresentatorFunctions.RegisterForMouseClick(ConnectionMessageButton,OnMainMenuButtonClick);
            
            
            // Each child that is in the panel at construction time gets the click handler and the
            // hover handler. A child added later gets neither. MainMenu_MouseEnter has an empty
            // body, so hover does nothing here.
            for(int i=0;i<OptionsMenuPanel.Children.Count;i++)
            {
                OptionsMenuPanel.Children[i].MouseLeftButtonUp+=new MouseButtonEventHandler(OnMainMenuButtonClick);
                OptionsMenuPanel.Children[i].MouseEnter+=new MouseEventHandler(MainMenu_MouseEnter);
               
            }
            
            // Same wiring for the main menu panel's children. The dispatcher's CampaignText,
            // ExitApp and similar checks only fire for elements wired by loops like these.
            for(int i=0;i<MainMenuPanel.Children.Count;i++)
            {
                MainMenuPanel.Children[i].MouseLeftButtonUp+=new MouseButtonEventHandler(OnMainMenuButtonClick);
                MainMenuPanel.Children[i].MouseEnter+=new MouseEventHandler(MainMenu_MouseEnter);
               
            }

            // Wires the campaign menu children, whose clicks swap between CampgainMenu,
            // MainMenuPanel and ContinueCampgainPanel.
            for(int i=0;i<CampgainMenu.Children.Count;i++)
            {
                CampgainMenu.Children[i].MouseLeftButtonUp+=new MouseButtonEventHandler(OnMainMenuButtonClick);
                CampgainMenu.Children[i].MouseEnter+=new MouseEventHandler(MainMenu_MouseEnter);
               
            }
                
            for(int i=0;i<ContinueCampgainPanel.Children.Count;i++)
            {
                ContinueCampgainPanel.Children[i].MouseLeftButtonUp+=new MouseButtonEventHandler(OnMainMenuButtonClick);
                ContinueCampgainPanel.Children[i].MouseEnter+=new MouseEventHandler(MainMenu_MouseEnter);
                   
            }



            // Wires the credits panel children. The CreditsText_Copy and BackFromCreditsTextButton
            // checks in the dispatcher toggle this panel against DemoPanel.
            for(int i=0;i<CreditsMenuPanel.Children.Count;i++)
            {
                CreditsMenuPanel.Children[i].MouseLeftButtonUp+=new MouseButtonEventHandler(OnMainMenuButtonClick);
                CreditsMenuPanel.Children[i].MouseEnter+=new MouseEventHandler(MainMenu_MouseEnter);
                    
            }
                

            for(int i=0;i<OnlineMenuPanel.Children.Count;i++)
            {
                OnlineMenuPanel.Children[i].MouseLeftButtonUp+=new MouseButtonEventHandler(OnMainMenuButtonClick);
                OnlineMenuPanel.Children[i].MouseEnter+=new MouseEventHandler(MainMenu_MouseEnter);
               
            }

           

            // Elements outside the looped panels are wired one by one. A new button needs a line
            // here as well as a sender check in OnMainMenuButtonClick, or its clicks are silently
            // ignored.
            PlayCampaignMultiplayerCancel.MouseLeftButtonUp+=new MouseButtonEventHandler(OnMainMenuButtonClick);
            InviteFriendsButton.MouseLeftButtonUp+=new MouseButtonEventHandler(OnMainMenuButtonClick);
            PlaySoloButtonText.MouseLeftButtonUp+=new MouseButtonEventHandler(OnMainMenuButtonClick);

            exitGameButton.MouseLeftButtonUp+=new MouseButtonEventHandler(OnMainMenuButtonClick);
            optionsButtonText.MouseLeftButtonUp+=new MouseButtonEventHandler(OnMainMenuButtonClick);
            
            leaderboardsButton.MouseLeftButtonUp+=new MouseButtonEventHandler(OnMainMenuButtonClick);
            
            ContinueGameText.MouseLeftButtonUp+=new MouseButtonEventHandler(OnMainMenuButtonClick);
            goBackFromSelectMapType.MouseLeftButtonUp+=new MouseButtonEventHandler(OnMainMenuButtonClick);
            
            PlayMatchmakerButtonText.MouseLeftButtonUp+=new MouseButtonEventHandler(OnMainMenuButtonClick);
            
            YesDeleteTextButton.MouseLeftButtonUp+=new MouseButtonEventHandler(OnMainMenuButtonClick);
            NoDeleteSaveButton.MouseLeftButtonUp+=new MouseButtonEventHandler(OnMainMenuButtonClick);
            UnlockFullGameButton.MouseLeftButtonUp+=new MouseButtonEventHandler(OnMainMenuButtonClick);
            

            playIntroductionText.MouseLeftButtonUp+=new MouseButtonEventHandler(OnMainMenuButtonClick);
            playCampaignText.MouseLeftButtonUp+=new MouseButtonEventHandler(OnMainMenuButtonClick);
            playTombTreasuresButton.MouseLeftButtonUp+=new MouseButtonEventHandler(OnMainMenuButtonClick);
            playDeepDungeonsText.MouseLeftButtonUp+=new MouseButtonEventHandler(OnMainMenuButtonClick);
            playPrisonersOfWarText.MouseLeftButtonUp+=new MouseButtonEventHandler(OnMainMenuButtonClick);
            playBarbarianArena.MouseLeftButtonUp+=new MouseButtonEventHandler(OnMainMenuButtonClick);
            
            playNoEscapeText.MouseLeftButtonUp+=new MouseButtonEventHandler(OnMainMenuButtonClick);

            playChaosFortressButton.MouseLeftButtonUp+=new MouseButtonEventHandler(OnMainMenuButtonClick);
            

            // Hides the slot, online-status and multiplayer-options screens before settings load.
            // The block further down repeats this and also zeroes opacity, which the fade logic
            // needs.
            GridContinueSlotsScreen.Visibility=Visibility.Collapsed;
            OnlineConnectionStatusScreen.Visibility=Visibility.Collapsed;
            PlayCampaignMultiplayerOptions.Visibility=Visibility.Collapsed;

            // Hides the unlock button's container at start. UpdateVisuals recomputes it every
            // frame from Guide.IsTrialMode, so this only covers the time before the first frame.
            UnlockFullGameButton.Parent.Visibility=Visibility.Collapsed;
            DemoEditor.Visibility=Visibility.Collapsed;
            // Clicks on the login textboxes' containers go to the application's text-input
            // handler, not to the menu dispatcher.
            textboxEmailLogin.Parent.MouseLeftButtonUp+=new MouseButtonEventHandler(App.Current.AcquiteTextBoxInputClick); 
            textboxPasswordLogin.Parent.MouseLeftButtonUp += new MouseButtonEventHandler(App.Current.AcquiteTextBoxInputClick);

            // Applies platform layout offsets once. LoadSettings adds to the current margins, so
            // calling it again for Xbox would shift the credits 20 more each time.
            LoadSettings(AppData.SettingsId);
            
            // Opacity must be exactly 0 here. The fade-in branches in UpdateVisuals only start the
            // target panel once the others have reached 0, and they add to the opacity from its
            // current value.
            GridContinueSlotsScreen.Opacity=0;
            GridContinueSlotsScreen.Visibility=Visibility.Collapsed;
            
            PlayCampaignMultiplayerOptions.Opacity=0;
            PlayCampaignMultiplayerOptions.Visibility=Visibility.Collapsed;

            SelectMapTypePanel.Opacity=0;
            SelectMapTypePanel.Visibility=Visibility.Collapsed;

            // Left visible but fully transparent, so the DefaultButtons branch of UpdateVisuals
            // can raise its opacity frame by frame.
            DefaultButtonsPanel.Visibility=Visibility.Visible;
            DefaultButtonsPanel.Opacity=0;
        }
        /// <summary>
        /// PC, IPad and IPhone return with the XAML layout unchanged, and any other value falls
        /// through the switch with no change. Xbox moves the credits stack and header 20 right,
        /// hides the close-options button and sets the credits off-screen margin to 70 instead of
        /// 110.
        /// </summary>
        public void LoadSettings(HardwareSettings settings)
        {
            switch ( settings)
            {
                case HardwareSettings.PC:
                case HardwareSettings.IPad:
                case HardwareSettings.IPhone:
                    return;
                case HardwareSettings.Xbox:
                    CreditsStackPanel.Margin=new Thickness(CreditsStackPanel.Margin.Left+20,
                        CreditsStackPanel.Margin.Top,CreditsStackPanel.Margin.Right,CreditsStackPanel.Margin.Bottom);

                    creditsHeaderText.Margin=new Thickness(creditsHeaderText.Margin.Left+20,
                        creditsHeaderText.Margin.Top,creditsHeaderText.Margin.Right,
                        creditsHeaderText.Margin.Bottom);

                    CloseOptionsbutton.Visibility=Visibility.Collapsed;
                    extraCreditsLeftMargin=70;
                    break;
            }
            
        }
        void MainMenu_MouseEnter(object sender, MouseEventArgs e)
        {
        }
        
        #region IXMLGame methods
        /// <summary>
        /// These interface callbacks have empty bodies. Menu input arrives through the element
        /// events wired in the constructor instead.
        /// </summary>
        public void OnLeftButtonDown( MouseButtonEventArgs e)
        {
            
        }
        public void OnLeftButtonUp(MouseButtonEventArgs e)
        {

        }
        public void OnDoubleLeftButtonUp( MouseButtonEventArgs e)
        {
           
        }
        public void OnRightButtonDown( MouseButtonEventArgs e)
        {
           
        }
        public void OnRightButtonUp( MouseButtonEventArgs e)
        {
           
        }
        public void OnMouseMove( MouseButtonEventArgs e)
        {
           
        }
        #endregion
        /// <summary>
        /// Maps a slot index to its checkpoint file name, for example 2 gives "checkpoint2.bin".
        /// Slots 1, 2 and 3 pair with grids ContinueStart0, ContinueStart1 and ContinueStart2.
        /// Companion files are named by appending "_state", "_village" or "_state_static".
        /// </summary>
        private String GetSaveFilePathForIndex(int index)
        {
            String saveFile="checkpoint" + index.ToString()+".bin" ;
            return saveFile;

        }
        /// <summary>
        /// For each of the three slots, shows Children[2], the existing-save view with a progress
        /// bar, when the file both exists and loads. Otherwise it shows Children[1], the empty-slot
        /// view. The click handler reads Children[2].Visibility to choose between continuing a game
        /// and starting a new one, so the two must stay in step.
        /// </summary>
        public void UpdateSlotMenu()
        {
            // Progress value that fills the 190-wide bar. For example, ProgressMeter 8 gives 8/16
            // = 0.5 and a bar width of 95. The width is not clamped, so a meter above 16 draws
            // wider than 190.
            float adventureMaxProgress=16f;
            
            bool slot1FileExists=false;
            bool slot2FileExists=false;
            bool slot3FileExists=false;
            
            // A file that is on disk but fails LoadFromDisk counts as an empty slot. Clicking that
            // slot then deletes it and starts a new game.
            if(CheckpointData.FileExistsOnDisk(GetSaveFilePathForIndex(1)))
            { 
                 CheckpointData data=new CheckpointData();
                data.SaveFileName=GetSaveFilePathForIndex(1);
                if(data.LoadFromDisk())
                    slot1FileExists=true;
            }   
            
            if(CheckpointData.FileExistsOnDisk(GetSaveFilePathForIndex(2)))
            {
                CheckpointData data=new CheckpointData();
                data.SaveFileName=GetSaveFilePathForIndex(2);
                if(data.LoadFromDisk())
                    slot2FileExists=true;
            }
            
            if(CheckpointData.FileExistsOnDisk(GetSaveFilePathForIndex(3)))
            {
                CheckpointData data=new CheckpointData();
                data.SaveFileName=GetSaveFilePathForIndex(3);
                if(data.LoadFromDisk())
                    slot3FileExists=true;
            }
            
            // Loads the file a second time to read ProgressMeter. The LoadFromDisk result is not
            // checked here; the code relies on the successful load just above.
            if(slot1FileExists==true)
            {
                ContinueStart0.Children[1].Visibility=Visibility.Collapsed;
                ContinueStart0.Children[2].Visibility=Visibility.Visible;

                CheckpointData data=new CheckpointData();
                data.SaveFileName=GetSaveFilePathForIndex(1);
                data.LoadFromDisk();

                float progressPercent=data.ProgressMeter/adventureMaxProgress;
                ProgressBarSlot1.Width=190f*(progressPercent);
            }   
            else
            {
                ContinueStart0.Children[1].Visibility=Visibility.Visible;
                ContinueStart0.Children[2].Visibility=Visibility.Collapsed;
            }

            // Slot 2 follows the same rules, using ContinueStart1 and ProgressBarSlot2.
            if(slot2FileExists==true)
            {
                ContinueStart1.Children[1].Visibility=Visibility.Collapsed;
                ContinueStart1.Children[2].Visibility=Visibility.Visible;
                
                 CheckpointData data=new CheckpointData();
                data.SaveFileName=GetSaveFilePathForIndex(2);
                data.LoadFromDisk();
                
                float progressPercent=data.ProgressMeter/adventureMaxProgress;
                ProgressBarSlot2.Width=190f*(progressPercent);
            }
            else
            {
                ContinueStart1.Children[1].Visibility=Visibility.Visible;
                ContinueStart1.Children[2].Visibility=Visibility.Collapsed;
            }

            // Slot 3 follows the same rules, using ContinueStart2 and ProgressBarSlot3.
            if(slot3FileExists==true)
            {
                ContinueStart2.Children[1].Visibility=Visibility.Collapsed;
                ContinueStart2.Children[2].Visibility=Visibility.Visible;
                
                 CheckpointData data=new CheckpointData();
                data.SaveFileName=GetSaveFilePathForIndex(3);
                data.LoadFromDisk();
                
                float progressPercent=data.ProgressMeter/adventureMaxProgress;
                ProgressBarSlot3.Width=190f*(progressPercent);
            }
            else
            {
                ContinueStart2.Children[1].Visibility=Visibility.Visible;
                ContinueStart2.Children[2].Visibility=Visibility.Collapsed;
            }
             
        }
        /// <summary>
        /// Checks the sender against each known element in a fixed order, and the first match acts
        /// and returns. Several branches act only when the element's parent has opacity exactly 1,
        /// so a click during a fade matches no branch and does nothing. A sender that matches
        /// nothing falls off the end with no effect.
        /// </summary>
        public void OnMainMenuButtonClick(object sender, MouseButtonEventArgs e)
        {
            
            // Ignores every click while the main page's black overlay is visible and not fully
            // transparent, for example during a TurntoBlack fade that a previous click started.
            if(App.Singleton.MainPage.BlackScreen.Opacity>0)
            if(App.Singleton.MainPage.BlackScreen.Visibility==Visibility.Visible)
            {
            
                return;
            }
           
            // Returns early when the leaderboards container is fully opaque. Otherwise it falls
            // through, and no later branch matches this sender, so a click has no effect in either
            // case.
            if(sender==leaderboardsButton)
            {
                if(leaderboardsButton.Parent.Opacity>=1)
                {
                return;
                }
            }
           
            // Options passes the click to the main page's own button handler, as if its
            // MainMenuButton had been pressed.
            if(sender==optionsButtonText)
            {
                if(optionsButtonText.Parent.Opacity==1)
                {
                    App.Singleton.MainPage.OnButtonClick(App.Singleton.MainPage.MainMenuButton,null);
                    
                    return;
                }
            }
           
           // Closing options plays the shared Animator to its minimum, the same animator that
           // slides the credits. Gamepad focus goes back to the main menu UI.
           if(sender==CloseOptionsbutton)
            {
                Animator.PlayToMin();
                
                AppAudio.PlaySfx(SoundId.InterfaceClick);
                XNAClient.GamepadUI.ActiveUI=XNAClient.GamepadUIMainMenu.Singleton;
                return;
            }
           
           
            // The unlock container is only fully opaque when UpdateVisuals has made it visible,
            // which happens in trial mode only.
            if(sender==UnlockFullGameButton)
            {
                if(UnlockFullGameButton.Parent.Opacity==1)
                {
                    PresentatorHelpers.BuyNow(); 
                    return;
                }
                
            }
          
            // Sets the state through App.Singleton.MainPage.MainMenuControl rather than this
            // instance's field directly. UpdateVisuals then fades the slot grid out and the
            // default buttons back in.
            if(sender==goBackFromSaveSlots)
            {
                if(goBackFromSaveSlots.Parent.Opacity==1)
                {
                    App.Singleton.MainPage.MainMenuControl.MenuState=MainMenuStatusId.DefaultButtons;
                    AppAudio.PlaySfx(SoundId.InterfaceClick);
                    XNAClient.GamepadUI.ActiveUI=XNAClient.GamepadUIMainMenu.Singleton;
                    return;
                }
                
            }
            
            
            // UpdateVisuals then disconnects on every frame of this state and fades the status
            // screen out.
            if(sender==ConnectionMessageButton)
            {
                MenuState=MainMenuStatusId.DisconnectAndCloseNetwork;
                return;
            }
           
            // Picks the adventure file and opens the slot screen. The slot clicked next decides
            // whether this adventure starts new or continues from a checkpoint.
            if(sender==playCampaignText)
            {
                AppAudio.PlaySfx(SoundId.InterfaceClick);
                MenuState=MainMenuStatusId.ContinueStartNewGame;
                AppData.SelectedAdventureToPlay="DemoAdventure.xml";
                return;
            }
           
           
            
            // Same flow as the campaign button, with a different adventure file.
            if(sender==playDeepDungeonsText)
            {
                AppAudio.PlaySfx(SoundId.InterfaceClick);
                MenuState=MainMenuStatusId.ContinueStartNewGame;
                AppData.SelectedAdventureToPlay="DeepDungeonsAdventure.xml";
                return;
            }
           
            // These two adventures preselect their file and go to the multiplayer-mode panel.
            // Neither plays the click sound.
            if(sender==playChaosFortressButton)
            {
                MenuState=MainMenuStatusId.SelectMultiplayerMode;

                AppData.SelectedAdventureToPlay="ChaosFortressAdventure.xml";
                return;
            }
            
            if(sender==playBarbarianArena)
            {
                
              
                MenuState=MainMenuStatusId.SelectMultiplayerMode;
                AppData.SelectedAdventureToPlay="BarbarianArenaAdventure.xml";
                return;
            }
            
            // Opens the multiplayer-mode panel without changing SelectedAdventureToPlay, so
            // whatever adventure was chosen before stays selected.
            if(sender==playTombTreasuresButton)
            {
                AppAudio.PlaySfx(SoundId.InterfaceClick);
                MenuState=MainMenuStatusId.SelectMultiplayerMode;
                
                return;
            }
          
            if(sender==goBackFromSelectMapType)
            {
                AppAudio.PlaySfx(SoundId.InterfaceClick);
                MenuState=MainMenuStatusId.DefaultButtons;
                
                return;
            }
            

            // Solo play clears any loaded checkpoint so the game starts fresh. It then fades to
            // black and sets the presentation state that loads the game after the fade.
            if(sender==PlaySoloButtonText)
            {
                AppAudio.PlaySfx(SoundId.InterfaceClick);
                AppData.Checkpoint=null;
                App.Singleton.MainPage.TurntoBlack(4);
                PresentationData.State=PresentationStateId.FadeoutLoadXmlGame;


                return;
            }
            
            // Only plays the click sound.
            if(sender==InviteFriendsButton)
            {
                AppAudio.PlaySfx(SoundId.InterfaceClick);
                
                return;
            }
            
            // Shows the status screen at its current opacity and starts connecting. The connection
            // outcome arrives as a MenuState change handled in UpdateVisuals. The status screen
            // fades in at rate 3, so it goes from 0 to 1 in a third of a timeElapsed unit.
            if(sender==PlayMatchmakerButtonText)
            {
                ConnectionMessageStatus.Text="Connecting to server, please wait...";
                
                AppAudio.PlaySfx(SoundId.InterfaceClick);
                AppData.NetworkScript.Connect();
                MenuState=MainMenuStatusId.ConnectingToServer;

                OnlineConnectionStatusScreen.Visibility=Visibility.Visible;
                return;
            }
            
            // Drops the network connection and returns to the map-type panel.
            if(sender==PlayCampaignMultiplayerCancel)
            {
                AppData.NetworkScript.Disconnect();
                
                App.Singleton.MainPage.MainMenuControl.MenuState=MainMenuStatusId.SelectMapType;
                
                AppAudio.PlaySfx(SoundId.InterfaceClick);
                return;
            }
            
            // The path is reset first so a path left over from an earlier delete is never reused.
            // An empty slot leaves it null, no later branch matches these senders, and the click
            // does nothing.
            if(sender==DeleteSaveSlot1||sender==DeleteSaveSlot2||sender==DeleteSaveSlot3)
            {
                DeleteSaveFilePath=null;
                
                if(sender==DeleteSaveSlot1)
                if(ContinueStart0.Children[2].Visibility==Visibility.Visible)
                {
                    DeleteSaveFilePath=GetSaveFilePathForIndex(1);
                }

                if(sender==DeleteSaveSlot2)
                if(ContinueStart1.Children[2].Visibility==Visibility.Visible)
                {
                    DeleteSaveFilePath=GetSaveFilePathForIndex(2);
                }

                if(sender==DeleteSaveSlot3)
                if(ContinueStart2.Children[2].Visibility==Visibility.Visible)
                {
                    DeleteSaveFilePath=GetSaveFilePathForIndex(3);
                }

                if(DeleteSaveFilePath!=null)
                {
                    
                    MenuState=MainMenuStatusId.ConfirmDeleteSave;

                    XNAClient.GamepadUI.ActiveUI=XNAClient.GamepadUIConfirmDeleteMenu.Singleton;
                    AppAudio.PlaySfx(SoundId.InterfaceClick);
                    return;
                }
             }
            
            // Deletes the checkpoint file and its "_state" and "_village" companions. It then
            // rereads the slots so the grid shows the slot as empty when the state returns to
            // ContinueStartNewGame.
            if(sender==YesDeleteTextButton)
            {
                CheckpointData.DeleteFile(DeleteSaveFilePath);
                CheckpointData.DeleteFile(DeleteSaveFilePath+"_state");
                CheckpointData.DeleteFile(DeleteSaveFilePath+"_village");
                
                UpdateSlotMenu();

                AppAudio.PlaySfx(SoundId.InterfaceClick);
                MenuState=MainMenuStatusId.ContinueStartNewGame;

                XNAClient.GamepadUI.ActiveUI=XNAClient.GamepadUICampaignMenu.Singleton;
                return;
            }
            
            if(sender==NoDeleteSaveButton)
            {
                AppAudio.PlaySfx(SoundId.InterfaceClick);
                MenuState=MainMenuStatusId.ContinueStartNewGame;

                XNAClient.GamepadUI.ActiveUI=XNAClient.GamepadUICampaignMenu.Singleton;
                return;
            }

            // Defaults to slot 1 and ContinueStart0, then switches to slot 2 or 3 for the other
            // two senders. The file path and the grid always belong to the same slot.
            if(sender==ContinueGameText0||sender==ContinueGameText1||sender==ContinueGameText2)
            {
                Grid clickedGrid=ContinueStart0;
                String filePathSave=GetSaveFilePathForIndex(1);
                if(sender==ContinueGameText1)
                {
                    filePathSave=GetSaveFilePathForIndex(2);
                    clickedGrid=ContinueStart1;
                }
                else if(sender==ContinueGameText2)
                {
                    filePathSave=GetSaveFilePathForIndex(3);
                    clickedGrid=ContinueStart2;
                }

                // An existing-save view means continue; otherwise the slot is treated as empty and
                // a new game starts there.
                if(clickedGrid.Children[2].Visibility==Visibility.Visible)
                {
                    // The dialog's buttons are indexed 0 "OK", 1 "Cancel" and 2 "Unlock Full
                    // Version", with 0 as the default. The callback runs later, after this handler
                    // has already played the click sound and returned. A result of 1 or no result
                    // does nothing and 2 opens the purchase screen. Any other result, including 0,
                    // deletes the slot's save files and starts a new game in that slot.
                    if(Guide.IsTrialMode)
                    {
                        // Declared outside the lambda so the callback can store the result that
                        // EndShowMessageBox returns.
                        int? returned = null;

                        Guide.BeginShowMessageBox("Trial Mode", 
                            "Saving is disabled in trial mode, if you would like to resume your game you will need to have the full version.", 
                            new string[] { "OK","Cancel","Unlock Full Version" }, 0, MessageBoxIcon.Warning,
                                (result) => 
                                {
                                returned = Guide.EndShowMessageBox(result);

                                    if (!returned.HasValue||returned.Value == 1)
                                    {
                                        return;
                                    }
                                    else if(!returned.HasValue||returned.Value == 2)
                                    {
                                        XNAClient.Game1.Singleton.ShowBuyGame(XNAClient.Game1.Singleton.Gamepad.Index);
                                        return;
                                    }
                                    else
                                    {
                                        // filePathSave is captured by the lambda, so the files
                                        // deleted are those of the slot clicked before the dialog
                                        // opened.
                                        CheckpointData.DeleteFile(filePathSave);
                                        CheckpointData.DeleteFile(filePathSave+"_state");
                                        CheckpointData.DeleteFile(filePathSave+"_village");
                                        CheckpointData.DeleteFile(filePathSave+"_state_static");
                                

                                        AppData.Checkpoint=null;
                                        AppData.CheckpointNewSave=filePathSave;

                                        App.Singleton.MainPage.TurntoBlack(4);
                                        PresentationData.State=PresentationStateId.FadeoutLoadIntro;
                                        XNAClient.GamepadUI.ActiveUI=XNAClient.GamepadUIIntroduction.Singleton;
                                        return;
                                    }
                                }, null);

                    }
                    else
                    {
                        // The checkpoint only gets its file name here and is not loaded in this
                        // method. The fade and the LoadGameFromMenu state carry the load on from
                        // here.
                        AppData.Checkpoint=new CheckpointData();
                        AppData.Checkpoint.SaveFileName=filePathSave;
                        App.Singleton.MainPage.TurntoBlack(4);
                        PresentationData.State=PresentationStateId.LoadGameFromMenu;
                    }
                }
                else
                {
                    // All four files are deleted first so a new game does not pick up companion
                    // files left from an earlier save in this slot. CheckpointNewSave records
                    // where the new game will save, and Checkpoint is cleared so nothing is
                    // resumed.
                    CheckpointData.DeleteFile(filePathSave);
                    CheckpointData.DeleteFile(filePathSave+"_state");
                    CheckpointData.DeleteFile(filePathSave+"_village");
                    CheckpointData.DeleteFile(filePathSave+"_state_static");
                    

                    AppData.Checkpoint=null;
                    AppData.CheckpointNewSave=filePathSave;

                    App.Singleton.MainPage.TurntoBlack(4);
                    PresentationData.State=PresentationStateId.FadeoutLoadIntro;
                    XNAClient.GamepadUI.ActiveUI=XNAClient.GamepadUIIntroduction.Singleton;
                }
                // Plays for all three outcomes: continue, new game and the trial dialog.
                AppAudio.PlaySfx(SoundId.InterfaceClick);
                return;
            }
            
            // Toggles the credits slide using the animator's current direction. A click while it
            // is sliding in reverses it.
            if(sender==CreditsButtonText)
           {
               if(CreditsButtonText.Parent.Opacity==1)
               {
                   if(!Animator.IsTowardsMax)
                   {
                        Animator.PlayToMax();
                   }
                   else
                   {
                        Animator.PlayToMin();
                   }

                   AppAudio.PlaySfx(SoundId.InterfaceClick);
                   XNAClient.GamepadUI.ActiveUI=XNAClient.GamepadUICredits.Singleton;
                   return;
               }
               
           }

            
            // Only acts when its container is fully shown. It opens the slot screen with whatever
            // adventure is already selected.
            if(sender==PlayDemoText)
           {
                if(PlayDemoText.Parent.Opacity==1)
                {
                    App.Singleton.MainPage.MainMenuControl.MenuState=MainMenuStatusId.ContinueStartNewGame;
                    XNAClient.GamepadUI.ActiveUI=XNAClient.GamepadUICampaignMenu.Singleton;
                    AppAudio.PlaySfx(SoundId.InterfaceClick);
                    return;
                }
           }

           // This branch and the ones that follow swap visibility among the panel set wired by the
           // constructor loops: DemoPanel, CampgainMenu, ContinueCampgainPanel, OptionsMenuPanel
           // and CreditsMenuPanel.
           if(sender==DemoCreditsExitText)
           {
               DemoPanel.Visibility=Visibility.Visible;
               DemoCreditsPAnel.Visibility=Visibility.Collapsed;
               return;
           }
            
            if(sender==CampaignText)
           {
               MainMenuPanel.Visibility=Visibility.Collapsed;
               CampgainMenu.Visibility=Visibility.Visible;
               return;
           }
           
            // Matched only so the click returns; no action is taken.
            if(sender==FullscreenModeOptions)
           {
               return;
           }
           
           if(sender==BackFromOptions)
           {
               DemoPanel.Visibility=Visibility.Visible;
               OptionsMenuPanel.Visibility=Visibility.Collapsed;
               return;
           }
           
            if(sender==ContinueCampgain)
           {
               CampgainMenu.Visibility=Visibility.Collapsed;
               ContinueCampgainPanel.Visibility=Visibility.Visible;
               return;
           }
           

           // Each of the four save-name entries does exactly what ContinueCampgain does.
           if(sender==GameSaveName0||sender==GameSaveName1||sender==GameSaveName2||sender==GameSaveName3)
           {
               CampgainMenu.Visibility=Visibility.Collapsed;
               ContinueCampgainPanel.Visibility=Visibility.Visible;
                return;
           }
           
           // These two editor senders are matched and return with no action.
           if(sender==LaunchEditorText)
            {
                return;
           }

           if(sender==DemoEditor)
            {
                return;
           }

           // Starts the mission-briefing cutscene directly, without any fade or state change in
           // this class.
           if(sender==StartNewCampgain)
           {
               AppFunctionsManager.LoadCutscene(CutsceneId.MissionBriefing);
               return;
           }
           
           
           
           // All three exit senders are gated on exitGameButton's container opacity, even when the
           // click came from ExitApp or DemoExitText. The exit then runs after a fade to black of
           // 2.
           if(sender==ExitApp||sender==DemoExitText||sender==exitGameButton)
           {
               if(exitGameButton.Parent.Opacity==1)
               {
                   App.Singleton.MainPage.TurntoBlack(2);
                    PresentationData.State=PresentationStateId.FadeOutExit;
                   AppAudio.PlaySfx(SoundId.InterfaceClick);
               }
               
               return;
           }
          
            if(sender==BackFromCampgainMenu)
           {
               MainMenuPanel.Visibility=Visibility.Visible;
               CampgainMenu.Visibility=Visibility.Collapsed;
               return;
           }
           
            
            if(sender==CreditsText_Copy)
           {
               CreditsMenuPanel.Visibility=Visibility.Visible;
               DemoPanel.Visibility=Visibility.Collapsed;
               return;
           }
           
           

            if(sender==BackFromCreditsTextButton)
           {
               CreditsMenuPanel.Visibility=Visibility.Collapsed;
               DemoPanel.Visibility=Visibility.Visible;
               return;
           }
           
            
            if(sender==BackToCampgainMenu)
           {
               CampgainMenu.Visibility=Visibility.Visible;
               ContinueCampgainPanel.Visibility=Visibility.Collapsed;
               return;
           }

            
            // Records that the link was visited and writes the settings to disk at once.
            // DealwithHighlights reads this flag and stops pulsing the button once it is set.
            if(sender==facebookButton)
            {
                AppData.Settings.Enable(GameSettingsOptionId.VisitedFacebook);
                AppData.Settings.SaveToDisk();
                AppAudio.PlaySfx(SoundId.InterfaceClick);
                return;
            }
            
            if(sender==twitterButton)
            {
                AppData.Settings.Enable(GameSettingsOptionId.VisitedTwitter);
                AppData.Settings.SaveToDisk();
                AppAudio.PlaySfx(SoundId.InterfaceClick);
                return;
            }
            
            if(sender==syriVioLogo)
            {
                AppData.Settings.Enable(GameSettingsOptionId.VisitedSyrivio);
                AppData.Settings.SaveToDisk();
                AppAudio.PlaySfx(SoundId.InterfaceClick);
                return;
            }
            
        }

        #region IXMLGame methods
        public void OnAppKeyDown(UnityEngine.KeyCode key)
        {
            
        }
        /// <summary>
        /// F10 drops the network connection and reconnects straight away. MenuState is not changed,
        /// so the menu's connection text is not updated.
        /// </summary>
        public void OnAppKeyUp(UnityEngine.KeyCode key)
        {
            switch( key)
            {
                case  UnityEngine.KeyCode.F10:

                    AppData.NetworkScript.Disconnect();
                    AppData.NetworkScript.Connect();
                    break;
            }
        }
        #endregion

        /// <summary>
        /// Called every frame. It sets the trial button, the highlight pulse, the background
        /// position and the credits slide, then runs the MenuState branch, and finally forces
        /// several containers hidden. Because of this order, the forced hiding at the end always
        /// wins over anything set earlier in the frame.
        /// </summary>
        public void UpdateVisuals( float timeElapsed, float timeElapsedStart)
        {
            
            UnlockFullGameButton.Parent.Visibility=Visibility.Collapsed;
            if(Guide.IsTrialMode)
            {
                UnlockFullGameButton.Parent.Visibility=Visibility.Visible;
            }

            // The alpha moves between 0 and 1 at 2.5 per unit of timeElapsed, so one half-cycle
            // takes 0.4. A long frame that overshoots is clamped to the end value and reversed, so
            // it never leaves the 0 to 1 range.
            ActiveUnitAlphaAnimation+=ActiveUnitAlphaAnimationSpeed*timeElapsed;
            if(ActiveUnitAlphaAnimation>=1)
            {
                ActiveUnitAlphaAnimation=1f;
                ActiveUnitAlphaAnimationSpeed=-2.50f;
            }else
            if(ActiveUnitAlphaAnimation<=0)
            {
                ActiveUnitAlphaAnimation=0f;
                ActiveUnitAlphaAnimationSpeed=2.50f;
            }

            // The pulse drives only the alpha byte. For example, alpha 0.5 gives (byte)127.5 =
            // 127, and the colour is always the same orange.
            twitterButton.HighlightedColor=Color.FromArgb((byte)(ActiveUnitAlphaAnimation*255),255,128,0);
            facebookButton.HighlightedColor=twitterButton.HighlightedColor;
            syriVioLogo.HighlightedColor=twitterButton.HighlightedColor;
                
            // Centres the background horizontally in unscaled canvas units. For example,
            // ActualWidth 1280 with ScaleFactorReverse 1 and a background width 1600 gives a left
            // of -160.
            Canvas.SetLeft(BackgroundCG,(ActualWidth*App.Current.ScaleFactorReverse-BackgroundCG.Width)/2);
            Canvas.SetTop(BackgroundCG,0);
            
            Animator.Update(timeElapsed,timeElapsedStart);
            
            // The backdrop alpha runs from 0 to 128 as LerpValue goes from 0 to 1. The holder's
            // left margin is -Width*(1-LerpValue)-extraCreditsLeftMargin. With Width 400,
            // LerpValue 0.5 and margin 110 that is -200-110 = -310, and at LerpValue 1 it is just
            // -110.
            float lerp=Animator.LerpValue*128;
            (CreditsPanel.Background as SolidColorBrush).Color.A=lerp;
            CreditsPanelHolder.Margin=new Thickness(((-CreditsPanelHolder.Width)*(1-Animator.LerpValue))-extraCreditsLeftMargin,0,0,0);
            // The panel is hidden only when the lerp is exactly 0, so any partly open state keeps
            // it visible.
            if(lerp==0)
            {
                CreditsPanel.Visibility=Visibility.Collapsed;
                
            }
            else
            {
                CreditsPanel.Visibility=Visibility.Visible;
            }
            
            // The four panel states work the same way. The other panels fade out at rate 4, and
            // the target panel stays collapsed until the two listed others reach 0. Then every
            // other panel is forced to 0 and collapsed, and the target's opacity rises each frame
            // until it is clamped at 1.
            switch(MenuState)
            {
                case MainMenuStatusId.DefaultButtons:
                {
                    GridContinueSlotsScreen.Opacity-=timeElapsed*4;
                    PlayCampaignMultiplayerOptions.Opacity-=timeElapsed*4;
                    SelectMapTypePanel.Opacity-=timeElapsed*4;
                    
                    
                    // Only two of the three fading panels are tested. SelectMapTypePanel is forced
                    // to 0 inside the block anyway, so it never holds up the switch.
                    if(GridContinueSlotsScreen.Opacity<=0
                        &&PlayCampaignMultiplayerOptions.Opacity<=0)
                    {
                        GridContinueSlotsScreen.Opacity=0;
                        GridContinueSlotsScreen.Visibility=Visibility.Collapsed;
                        
                        PlayCampaignMultiplayerOptions.Opacity=0;
                        PlayCampaignMultiplayerOptions.Visibility=Visibility.Collapsed;
                        
                        SelectMapTypePanel.Opacity=0;
                        SelectMapTypePanel.Visibility=Visibility.Collapsed;


                        DefaultButtonsPanel.Visibility=Visibility.Visible;
                        // The default buttons fade in at rate 2, half the speed of the other
                        // panels. A fade from 0 takes 0.5 timeElapsed units instead of 0.25.
                        DefaultButtonsPanel.Opacity+=timeElapsed*2f;
                        if(DefaultButtonsPanel.Opacity>=1)
                        {
                            DefaultButtonsPanel.Opacity=1;
                        }
                        
                    }
                    else
                    {
                        DefaultButtonsPanel.Visibility=Visibility.Collapsed;
                    }

                    break;
                }
                
                // Swaps the three slot grids for the confirmation screen with no fade. The back
                // button is hidden so it cannot be used while a delete is pending.
                case MainMenuStatusId.ConfirmDeleteSave:
                {
                    ContinueStart0.Visibility=Visibility.Collapsed;
                    ContinueStart1.Visibility=Visibility.Collapsed;
                    ContinueStart2.Visibility=Visibility.Collapsed;
                    
                    DeleteConfirmScreen.Visibility=Visibility.Visible;

                    goBackFromSaveSlots.Parent.Visibility=Visibility.Collapsed;
                    break;
                }
                
                // Also undoes ConfirmDeleteSave: it shows the slot grids and back button again and
                // hides the confirmation screen.
                case MainMenuStatusId.ContinueStartNewGame:
                {
                    goBackFromSaveSlots.Parent.Visibility=Visibility.Visible;

                    ContinueStart0.Visibility=Visibility.Visible;
                    ContinueStart1.Visibility=Visibility.Visible;
                    ContinueStart2.Visibility=Visibility.Visible;
                    
                    DeleteConfirmScreen.Visibility=Visibility.Collapsed;

                    DefaultButtonsPanel.Opacity-=timeElapsed*4;
                    PlayCampaignMultiplayerOptions.Opacity-=timeElapsed*4;
                    SelectMapTypePanel.Opacity-=timeElapsed*4;
                    
                    
                    // The slot grid waits for the default buttons and multiplayer options to reach
                    // 0. If it is entered from SelectMapType, SelectMapTypePanel is simply forced
                    // to 0 here.
                    if(DefaultButtonsPanel.Opacity<=0
                        &&PlayCampaignMultiplayerOptions.Opacity<=0)
                    {

                        DefaultButtonsPanel.Opacity=0;
                        DefaultButtonsPanel.Visibility=Visibility.Collapsed;
                        
                        PlayCampaignMultiplayerOptions.Opacity=0;
                        PlayCampaignMultiplayerOptions.Visibility=Visibility.Collapsed;

                        SelectMapTypePanel.Opacity=0;
                        SelectMapTypePanel.Visibility=Visibility.Collapsed;

                        GridContinueSlotsScreen.Visibility=Visibility.Visible;
                        GridContinueSlotsScreen.Opacity+=timeElapsed*4f;
                        if(GridContinueSlotsScreen.Opacity>=1)
                        {
                            GridContinueSlotsScreen.Opacity=1;
                        }
                        
                    }
                    else
                    {
                        GridContinueSlotsScreen.Visibility=Visibility.Collapsed;
                    }
                    break;
                }
                
                // Here and in SelectMapType the wait tests DefaultButtonsPanel and
                // GridContinueSlotsScreen. The remaining panel is forced to 0 and collapsed once
                // both have reached 0.
                case MainMenuStatusId.SelectMultiplayerMode:
                {
                    DefaultButtonsPanel.Opacity-=timeElapsed*4;
                    GridContinueSlotsScreen.Opacity-=timeElapsed*4;
                    SelectMapTypePanel.Opacity-=timeElapsed*4;
                    
                    if(DefaultButtonsPanel.Opacity<=0
                        &&GridContinueSlotsScreen.Opacity<=0)
                    {
                        DefaultButtonsPanel.Opacity=0;
                        DefaultButtonsPanel.Visibility=Visibility.Collapsed;
                        
                        GridContinueSlotsScreen.Opacity=0;
                        GridContinueSlotsScreen.Visibility=Visibility.Collapsed;
                        
                        SelectMapTypePanel.Opacity=0;
                        SelectMapTypePanel.Visibility=Visibility.Collapsed;
                        
                        PlayCampaignMultiplayerOptions.Visibility=Visibility.Visible;
                        PlayCampaignMultiplayerOptions.Opacity+=timeElapsed*4f;
                        if(PlayCampaignMultiplayerOptions.Opacity>=1)
                        {
                            PlayCampaignMultiplayerOptions.Opacity=1;
                        }
                        
                    }
                    else
                    {
                        PlayCampaignMultiplayerOptions.Visibility=Visibility.Collapsed;
                    }
                    break;
                }
                
                case MainMenuStatusId.SelectMapType:
                {
                    DefaultButtonsPanel.Opacity-=timeElapsed*4;
                    GridContinueSlotsScreen.Opacity-=timeElapsed*4;
                    PlayCampaignMultiplayerOptions.Opacity-=timeElapsed*4;
                    
                    if(DefaultButtonsPanel.Opacity<=0
                        &&GridContinueSlotsScreen.Opacity<=0)
                    {
                        DefaultButtonsPanel.Opacity=0;
                        DefaultButtonsPanel.Visibility=Visibility.Collapsed;
                        
                        GridContinueSlotsScreen.Opacity=0;
                        GridContinueSlotsScreen.Visibility=Visibility.Collapsed;
                        
                        PlayCampaignMultiplayerOptions.Opacity=0;
                        PlayCampaignMultiplayerOptions.Visibility=Visibility.Collapsed;
                        
                        SelectMapTypePanel.Visibility=Visibility.Visible;
                        SelectMapTypePanel.Opacity+=timeElapsed*4f;
                        if(SelectMapTypePanel.Opacity>=1)
                        {
                            SelectMapTypePanel.Opacity=1;
                        }
                        
                    }
                    else
                    {
                        SelectMapTypePanel.Visibility=Visibility.Collapsed;
                    }
                    break;
                }
                
                // Only updates the text. The state stays until the player presses the connection
                // message button, which goes to DisconnectAndCloseNetwork.
                case MainMenuStatusId.ConnectionFailed:
                {
                    ConnectionMessageStatus.Text="Failed to connect to server. Please check the status of your internet connection and try again..";
                    break;
                }
                
                // Sends a guest login packet: Begin with the packet id, write the fields, End,
                // then Send. The state moves on straight away so the packet goes out on this frame
                // only.
                case MainMenuStatusId.ConnectionAccepted:
                {
                    ConnectionMessageStatus.Text="Connection accepted, loging in to server as guest...";
                     AppData.NetworkScript.Writer.Begin(PacketId.LoginDetails);
                     AppData.NetworkScript.Writer.Write("GuestAccount");
                     AppData.NetworkScript.Writer.End();
                     AppData.NetworkScript.Send();

                    MenuState=MainMenuStatusId.LogingInToServer;
                    break;
                }
                
                // Asks the network script to find a game once, then moves to LookingForGame so the
                // request is not repeated the next frame.
                case MainMenuStatusId.LoginAccepted:
                {
                    ConnectionMessageStatus.Text="Login accepted, waiting for game...";
                    
                     AppData.NetworkScript.FindGame(false);
                    MenuState=MainMenuStatusId.LookingForGame;
                    break;
                }
                
                case MainMenuStatusId.LoginFailed:
                {
                    ConnectionMessageStatus.Text="Failed to login to server, please check your login details and try again...";
                    break;
                }

                // Disconnect is called on every frame this state lasts. The fade here runs at rate
                // 8, and the general fade-in below adds rate 3 while the screen is still visible.
                // The net effect is -5 per unit, so a full fade takes 0.2 units. After that the
                // screen is collapsed and the state stays the same.
                case MainMenuStatusId.DisconnectAndCloseNetwork:
                {
                    AppData.NetworkScript.Disconnect();
                    OnlineConnectionStatusScreen.Opacity-=timeElapsed*8;
                    if(OnlineConnectionStatusScreen.Opacity<=0)
                    {
                        OnlineConnectionStatusScreen.Opacity=0;
                        OnlineConnectionStatusScreen.Visibility=Visibility.Collapsed;
                    }
                    break;
                }

                default:
                {
                    break;
                }
            }
            
            // Any frame where the status screen is visible raises its opacity toward 1. This is
            // how the screen appears after PlayMatchmakerButtonText makes it visible at opacity 0.
            if(OnlineConnectionStatusScreen.Visibility==Visibility.Visible)
            {
                OnlineConnectionStatusScreen.Opacity+=timeElapsed*3;
                if(OnlineConnectionStatusScreen.Opacity>=1)
                {
                    OnlineConnectionStatusScreen.Opacity=1;
                }
            }

            // These containers are hidden every frame, overriding anything set earlier. The
            // leaderboards opacity gate in the click handler is therefore tested against a hidden
            // container.
            leaderboardsButton.Parent.Visibility=Visibility.Collapsed;

            syriVioLogo.Parent.Visibility=Visibility.Collapsed;
            facebookButton.Parent.Visibility=Visibility.Collapsed;
            twitterButton.Parent.Visibility=Visibility.Collapsed;
        }
        
        public static void CheckForMouseOverOrTouchScaleEffect(UIElement element)
        {
        }
        
        public static void CheckForMouseOverOrTouchTextColorChange(UIElement collisionElement,TextBlock element,
            SolidColorBrush normalColor,SolidColorBrush highlightColor)
        {
        }
        
        public static void CheckForMouseOverOrTouch(UIElement element,Color highlightColor)
        {
        }
        
        /// <summary>
        /// Sets the highlight flags and colours for the menu elements. The social buttons stay
        /// highlighted until their visited flag is saved. On each save slot, hovering over the
        /// delete button takes priority over the continue text.
        /// </summary>
        private void DealwithHighlights()
        {
          //elements that can be intereacted with 
           
            
            CheckForMouseOverOrTouchScaleEffect(CloseOptionsbutton.Parent);
                            
            // A logo that has not been visited yet stays highlighted; its pulsing alpha comes from
            // UpdateVisuals.
            if(AppData.Settings.IsEnabled(GameSettingsOptionId.VisitedSyrivio))
            {
                syriVioLogo.IsHighlighted=false;
            }
            else
            {
                syriVioLogo.IsHighlighted=true;  
            }
                        
            if(AppData.Settings.IsEnabled(GameSettingsOptionId.VisitedFacebook))
            {
                facebookButton.IsHighlighted=false;
            }
            else
            {
                facebookButton.IsHighlighted=true;
            }
                        
            if(AppData.Settings.IsEnabled(GameSettingsOptionId.VisitedTwitter))
            {
                twitterButton.IsHighlighted=false;
            }
            else
            {
                twitterButton.IsHighlighted=true;
                            
            }
           
            
            // Each listed element gets the same orange as its highlight colour, by passing it
            // through the shared helper.
            CheckForMouseOverOrTouch(PlayDemoText,Color.FromArgb(255,255,128,0));
            CheckForMouseOverOrTouch(optionsButtonText,Color.FromArgb(255,255,128,0));
            CheckForMouseOverOrTouch(CreditsButtonText,Color.FromArgb(255,255,128,0));
            CheckForMouseOverOrTouch(exitGameButton,Color.FromArgb(255,255,128,0));
            

            CheckForMouseOverOrTouch(leaderboardsButton,Color.FromArgb(255,255,128,0));

            CheckForMouseOverOrTouch(goBackFromSelectMapType,Color.FromArgb(255,255,128,0));
            CheckForMouseOverOrTouch(PlayCampaignMultiplayerCancel,Color.FromArgb(255,255,128,0));
            CheckForMouseOverOrTouch(UnlockFullGameButton,Color.FromArgb(255,255,128,0));
            CheckForMouseOverOrTouch(PlaySoloButtonText,Color.FromArgb(255,255,128,0));
            CheckForMouseOverOrTouch(PlayMatchmakerButtonText,Color.FromArgb(255,255,128,0));

            CheckForMouseOverOrTouch(playIntroductionText,Color.FromArgb(255,255,128,0));
            CheckForMouseOverOrTouch(playCampaignText,Color.FromArgb(255,255,128,0));
            CheckForMouseOverOrTouch(playTombTreasuresButton,Color.FromArgb(255,255,128,0));
            CheckForMouseOverOrTouch(playDeepDungeonsText,Color.FromArgb(255,255,128,0));
            CheckForMouseOverOrTouch(playPrisonersOfWarText,Color.FromArgb(255,255,128,0));
            CheckForMouseOverOrTouch(playBarbarianArena,Color.FromArgb(255,255,128,0));
            CheckForMouseOverOrTouch(playChaosFortressButton,Color.FromArgb(255,255,128,0));
            
            CheckForMouseOverOrTouch(playNoEscapeText,Color.FromArgb(255,255,128,0));

            CheckForMouseOverOrTouch(YesDeleteTextButton,Color.FromArgb(255,255,128,0));
            CheckForMouseOverOrTouch(NoDeleteSaveButton,Color.FromArgb(255,255,128,0));
            
           // The continue text is cleared before the check so it is never left highlighted from an
           // earlier frame.
           ContinueGameText0.IsHighlighted=false;
            
            // Both checks must pass: a touch or pointer at the element's screen rectangle, and the
            // pointer inside it while the element is fully opaque. So a fading or hidden slot
            // never highlights.
            if(App.IsTouchedAt(DeleteSaveSlot1.ScreenCoordinates)
                &&App.IsMouseInsideAndFullyOpaque(DeleteSaveSlot1,DeleteSaveSlot1.ScreenCoordinates,
                App.Current.MousePosition.X,App.Current.MousePosition.Y))
            {
                DeleteSaveSlot1.IsHighlighted=true;
            }else
            {
                DeleteSaveSlot1.IsHighlighted=false;
                // The continue text is only tested when the delete button is not under the
                // pointer, so the two never highlight together.
                if(App.IsTouchedAt(ContinueGameText0.ScreenCoordinates)
                    &&App.IsMouseInsideAndFullyOpaque(ContinueGameText0,ContinueGameText0.ScreenCoordinates,
                    App.Current.MousePosition.X,App.Current.MousePosition.Y))
                {
                    ContinueGameText0.IsHighlighted=true;
                }
                ContinueGameText0.HighlightedColor=Color.FromArgb(255,255,128,0);
            }
            DeleteSaveSlot1.HighlightedColor=Color.FromArgb(255,255,128,0);
            
            
           
           
            // Slot 2 uses the same rules as slot 1, with DeleteSaveSlot2 and ContinueGameText1.
            ContinueGameText1.IsHighlighted=false;
            
            if(App.IsTouchedAt(DeleteSaveSlot2.ScreenCoordinates)
                &&App.IsMouseInsideAndFullyOpaque(DeleteSaveSlot2,DeleteSaveSlot2.ScreenCoordinates,
                App.Current.MousePosition.X,App.Current.MousePosition.Y))
            {
                DeleteSaveSlot2.IsHighlighted=true;
            }else
            {
                DeleteSaveSlot2.IsHighlighted=false;
                if(App.IsTouchedAt(ContinueGameText1.ScreenCoordinates)
                    &&App.IsMouseInsideAndFullyOpaque(ContinueGameText1,ContinueGameText1.ScreenCoordinates,
                    App.Current.MousePosition.X,App.Current.MousePosition.Y))
                {
                    ContinueGameText1.IsHighlighted=true;
                }
                ContinueGameText1.HighlightedColor=Color.FromArgb(255,255,128,0);
            }
            DeleteSaveSlot2.HighlightedColor=Color.FromArgb(255,255,128,0);
            
            // Slot 3 uses the same rules, with DeleteSaveSlot3 and ContinueGameText2.
            ContinueGameText2.IsHighlighted=false;

             if(App.IsTouchedAt(DeleteSaveSlot3.ScreenCoordinates)
                &&App.IsMouseInsideAndFullyOpaque(DeleteSaveSlot3,DeleteSaveSlot3.ScreenCoordinates,
                App.Current.MousePosition.X,App.Current.MousePosition.Y))
            {
                DeleteSaveSlot3.IsHighlighted=true;
            }else
            {
                DeleteSaveSlot3.IsHighlighted=false;
                if(App.IsTouchedAt(ContinueGameText2.ScreenCoordinates)
                    &&App.IsMouseInsideAndFullyOpaque(ContinueGameText2,ContinueGameText2.ScreenCoordinates,
                    App.Current.MousePosition.X,App.Current.MousePosition.Y))
                {
                    ContinueGameText2.IsHighlighted=true;
                }
                ContinueGameText2.HighlightedColor=Color.FromArgb(255,255,128,0);
            }
            DeleteSaveSlot3.HighlightedColor=Color.FromArgb(255,255,128,0);
            
            
            // The back button uses IsMouseInside without the opacity test, so it can highlight
            // while its panel is still fading.
            if(App.IsTouchedAt(goBackFromSaveSlots.ScreenCoordinates)
                &&App.IsMouseInside(goBackFromSaveSlots.ScreenCoordinates,
                App.Current.MousePosition.X,App.Current.MousePosition.Y))
            {
                goBackFromSaveSlots.IsHighlighted=true;
            }else
            {
                goBackFromSaveSlots.IsHighlighted=false;
            }
            goBackFromSaveSlots.HighlightedColor=Color.FromArgb(255,255,128,0);
            
       
        }
    }
}
