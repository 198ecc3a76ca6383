/*
 * Runs the in-game interface of a turn-based grid game with heroes and monsters. It turns mouse,
 * touch and key input on the map, the belt icons and the HUD buttons into game actions, and it
 * redraws overlays, highlights, tutorial arrows and HUD elements every frame. Input handlers act
 * through AppFunctionsManager. In multiplayer they also write a matching packet through
 * AppData.NetworkScript. UpdateVisuals is the per-frame entry point and calls the Update helpers
 * in a fixed order; they share state with the handlers through fields such as
 * IsSelectingSpellTarget, SpellLookingForTarget, the tooltip selection and the walking cache.
 * Highlights come from a pool of reusable HighlightObjectData entries that UpdateCursor returns
 * and refills each frame, and the encyclopedia panel is filled once in the constructor,
 * drag-scrolled and slid in and out by EncyclopediaAnimator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Collections;
using CyroRix;
using System.IO;
using DarkQuestSilverlight.Controls;
using XNAClient;

namespace DarkQuestSilverlight.Controls
{
    public partial class GameControl : UserControl, IUpdateVisuals
    {
        /// <summary>
        /// Shared brushes. RedBrush, YellowBrush and WhiteBrush colour the turns-left text in
        /// UpdateInterfaceBar according to how many turns remain before MaxTurns.
        /// </summary>
        public static SolidColorBrush PurpleBrush = new SolidColorBrush(Color.FromArgb(255, 128, 0, 255));
        public static SolidColorBrush RedBrush = new SolidColorBrush(Color.FromArgb(255, 255, 0, 0));
        public static SolidColorBrush YellowBrush = new SolidColorBrush(Color.FromArgb(255, 255, 255, 0));
        public static SolidColorBrush WhiteBrush = new SolidColorBrush(Color.FromArgb(255, 255, 255, 255));
        public static SolidColorBrush OrangeBrush = new SolidColorBrush(Color.FromArgb(255, 255, 188, 0));
        private bool IsDragingAndDroping;
        private int LastTurnDetected;
        /// <summary>
        /// True from the moment an AcquireTarget power is chosen until its target count is reached,
        /// Cancel is clicked or Escape is pressed. While it is set, map taps collect targets
        /// instead of acting, and UpdateCursor draws the spell range outline instead of the
        /// movement area.
        /// </summary>
        public bool IsSelectingSpellTarget;
        /// <summary>
        /// Belt item whose power is collecting targets. It is read only while
        /// IsSelectingSpellTarget is true, and every exit from target mode clears it together with
        /// that flag.
        /// </summary>
        public ItemHolder SpellLookingForTarget;
        private Point MousePosition;
        private string SelectedAdventure;
        private Border DragAndDropPickupBorder;
        private Border[] InventoryIcons = new Border[25];
        private Button[] SkillIncreaseButtons = new Button[9];
        private Border[] QuickItemButtons = new Border[3];
        private TextBlock[] SkillDescriptionText = new TextBlock[9];
        private TextBlock[] ShopOptions = new TextBlock[(int)4];
        private string InterfaceInteractGroup;
        private string InterfaceInteractGroupPrevious;
        /// <summary>
        /// Cells and map objects picked so far for the current spell, added in step with each
        /// other. A new pick is refused if either its cell or its object is already present, and
        /// the cell list is what gets sent in the packet and passed to CastSpell.
        /// </summary>
        private List<GridCell> TargetGroupSelections = new List<GridCell>();
        private List<MapObject> TargetMapObjectSelections = new List<MapObject>();
        private MapArea LastArea;
        public GridCell LastPathStart;
        public GridCell LastPathEnd;

        private TextBlock[] QuestTexts = new TextBlock[8];

        private Border[] BlacksmithCraftSlots = new Border[14];

        private TextBlock[] ShopGoodsItems = new TextBlock[14];

        public bool IsEncyclopediaAnimating;

        private Border[] StorageIcons = new Border[21];

        /// <summary>
        /// Animated gold display. UpdateInterfaceBar sets its target to the party gold every frame
        /// and shows the current value truncated to an int, so gold changes count up or down
        /// instead of jumping.
        /// </summary>
        private NumberCounter GoldCounter = new NumberCounter();
        private NumberCounter TotalScoreCounter = new NumberCounter();
        private NumberCounter ScoreCounter = new NumberCounter();

        /// <summary>
        /// Cleared at the start of every UpdateCursor pass.
        /// </summary>
        public List<PathFinderNode> Pathfinding = new List<PathFinderNode>();
        
        /// <summary>
        /// Single effect instance that is assigned to every highlighted presentator. UpdateCursor
        /// sets its Color just before each assignment and also writes the colour to the
        /// presentator's own HighlightedColor.
        /// </summary>
        public DropShadowEffect HighlightEffect = new DropShadowEffect();
        /// <summary>
        /// Highlight bookkeeping in three lists. New holds the entries taken from the pool this
        /// frame, and Last holds the entries applied in the previous frame so their highlight can
        /// be switched off. The pool holds the free entries; the constructor fills it to its
        /// capacity of 100, which limits how many objects can be highlighted in one frame.
        /// </summary>
        public List<HighlightObjectData> LastHighlightedMapObjects = new List<HighlightObjectData>();
        public List<HighlightObjectData> NewHighlightedMapObjects = new List<HighlightObjectData>();
        public List<HighlightObjectData> HighlightObjectPool = new List<HighlightObjectData>(100);
        /// <summary>
        /// Cells the active hero can reach this turn. The A* tests in UpdateCursor fill it, and it
        /// is emptied again once its edge overlays have been built.
        /// </summary>
        public List<GridCell> WalkableTilesForCharacter = new List<GridCell>();
        /// <summary>
        /// Explored cells with walkable floor inside the current spell's square range. The list is
        /// rebuilt every frame while a target is being selected.
        /// </summary>
        public List<GridCell> SpellRangeTilesForCharacter = new List<GridCell>();
        
        /// <summary>
        /// Opacity and speed pairs for pulsing visuals. Each value moves by its speed times the
        /// elapsed time, and the speed flips sign at the limits. All speeds start at 0, so the
        /// first frame clamps the value to its lower limit and sets it rising.
        /// </summary>
        float SkullAlphaAnimation = 0;
        float SkullAlphaAnimationSpeed = 0;
        float MonsterTurnAlphaAnimation = 0;
        float MonsterTurnAlphaAnimationSpeed = 0;
        float HourglassAlphaAnimation = 0;
        float HourglassAlphaAnimationSpeed = 0;

        public ScaleAnimator StarScaleAnimator = new ScaleAnimator();
        public ScaleAnimator StarRewardScaleAnimator = new ScaleAnimator(8);

        /// <summary>
        /// Looping animator whose LerpValue makes the intervention spheres bob in UpdateSkullRoll.
        /// Reset starts it at 1 and plays it toward its maximum.
        /// </summary>
        public SmoothSinusAnimatorMinusToPlus AnimatorLoop = new SmoothSinusAnimatorMinusToPlus(33, true, 0);
        public SmoothSinusAnimatorMinusToPlus Animator = new SmoothSinusAnimatorMinusToPlus(180);
        public SmoothSinusAnimatorMinusToPlus VictoryDefeatAnimator = new SmoothSinusAnimatorMinusToPlus(180);
        public SmoothSinusAnimatorMinusToPlus VictoryDefeatMovementAnimator = new SmoothSinusAnimatorMinusToPlus(180);
        /// <summary>
        /// Its LerpValue slides the encyclopedia in from the left and fades in its backdrop. At 0
        /// the panel's parent grid is collapsed.
        /// </summary>
        public SmoothSinusAnimatorMinusToPlus EncyclopediaAnimator = new SmoothSinusAnimatorMinusToPlus(180);
        /// <summary>
        /// Active unit pulse, moving from 0 to 1 and back. It drives the spell outline opacity, the
        /// alpha of the active object's glow and the tap-to-continue text.
        /// </summary>
        float ActiveUnitAlphaAnimation;
        float ActiveUnitAlphaAnimationSpeed;
        /// <summary>
        /// Last timeElapsedStart value at which the dice label advanced. With the 0.5 threshold in
        /// UpdateDiceRoller, the three labels cycle once every 1.5 of that clock.
        /// </summary>
        float LastDiceRollTextUpdate;
        /// <summary>
        /// Index into DiceRollTexts of the label currently shown. A click on the dice backdrop
        /// passes this index to DiceRoll, so the label on screen is the one that gets committed.
        /// </summary>
        int DiceRollStringIndex = 0;
        string[] DiceRollTexts = new string[] { "Disarm", "Skull", "Nothing" };
        /// <summary>
        /// Advice templates indexed by the integer value of TutorialEncyclopediaId. Slots that the
        /// constructor does not fill stay null and get no panel.
        /// </summary>
        public XmlData[] DescriptionPerEncylopediaItem = new XmlData[11];
        /// <summary>
        /// Vertical bounce offset of both tutorial arrows. It moves between -5 and 5 at 40 per unit
        /// of time, so it covers the range of 10 in 0.25 each way and completes a full cycle in
        /// 0.5.
        /// </summary>
        float AnimationArrowY = -5;
        float AnimationArrowSpeed = 40;
        public float EnemyTurnBorderLerp;
        bool IsEncyclopediaScrolling;
        float LastScrollValueHeight;
        float MaxScrollHeight;
        /// <summary>
        /// Vertical offset of the encyclopedia list. It starts at 30, which is also the upper
        /// limit; CapEncyclopediaScrollHeight keeps it between that limit and minus the amount by
        /// which the content overflows the view.
        /// </summary>
        public float EncyclopediaScrollValue = 30;
        /// <summary>
        /// Cells still waiting for an A* reachability test. The queue is filled only on the frame
        /// the walking cache key changes, and UpdateCursor then drains it five cells per frame from
        /// the end.
        /// </summary>
        List<GridCell> ListOfCellsToTestForWalkablePath = new List<GridCell>();
        bool IsEncylcopediaButtonDown;
        bool HasScrolledSinceButtonWentDown;
        /// <summary>
        /// Traveller and start cell recorded when the dot path was built. UpdateCursor removes the
        /// dots as soon as the active object differs from the traveller or has left that start
        /// cell.
        /// </summary>
        GridCell DotPathStartPoint;
        public GridCell DotPathEndPoint;
        MapObject DotPathTraveller;
        /// <summary>
        /// Belt icon and item from the last press. They are held so the item tooltip can open after
        /// the press has lasted 0.27, and OnLeftButtonUp clears them on release.
        /// </summary>
        UIElement SelectedTooltipElement;
        ItemHolder SelectedTooltipItem;
        /// <summary>
        /// Quest banner state. While the flag is set, the timer counts up; at 5 UpdateInterfaceBar
        /// clears the flag and the banner fades out.
        /// </summary>
        private bool IsQuestingVisible;
        private float QuestTimerVisible;
        /// <summary>
        /// Time since the left button went down on the map. Once it reaches 0.4 with the button
        /// still held, UpdateVisuals shows the tooltip for the cell under the cursor.
        /// </summary>
        private float MapTooltilShowDelayCounter;
        private float TooltipDelayShowCounter;
        private bool ElixirTooltipShown;
        private bool EquipmentTooltipShown;
        private bool CharacterSheetTooltipShown;
        private bool DisarmTrapShown;
        private bool DetectTrapsShown;
        private bool HasTriggerredClickHourglass;
        private float LerpFactorForScrollingTutorial;
        private float LerpFactorCooldownForScrollingTutorial;
        /// <summary>
        /// Walking cache key: the object, cell and movement budget that were last used to queue
        /// reach tests. A change to any of them, or the ShowPathRadius setting being off, makes
        /// UpdateCursor rebuild the movement area.
        /// </summary>
        private MapObject LastMapObjectCheckForWalking;
        private GridCell LastGridCellCheckedForWalking;
        private int LastMovementPathCountForWalking;
        private MapObject LastSignaledActiveObject;
        private int SignalOscilations;
        private bool IsSignalingActive;

	    /// <summary>
	    /// Builds the control. It sets up the highlight effect and the pool, fills the encyclopedia
	    /// panels from the advice templates and wires the event handlers. Only after that does it
	    /// call Reset and LoadSettings, so both of them work on elements that already exist and are
	    /// hooked up.
	    /// </summary>
	    public GameControl()
        {
            this.InitializeComponent();
            // Orange highlight glow with a small depth and a soft blur. UpdateCursor overwrites
            // the colour for each highlighted object.
            this.HighlightEffect.Color = Color.FromArgb(255, 255, 192, 0);

            this.HighlightEffect.ShadowDepth = 1;
            this.HighlightEffect.BlurRadius = 10;
           
            // Pre-creates as many entries as the list's capacity of 100, so AddHighlightObject
            // reuses entries during frames instead of allocating new ones.
            for(int i = 0;i<this.HighlightObjectPool.Capacity;i++)
            {
                this.HighlightObjectPool.Add(new HighlightObjectData());
            }
            // Every panel starts collapsed. Only the panels matched to a loaded template are made
            // visible below.
            for (int i = 0; i < this.StackedEncylcopediaCanvas.Children.Count; i++)
            {
                this.StackedEncylcopediaCanvas.Children[i].Visibility = Visibility.Collapsed;
            }
            // Each advice template is stored at the slot of its enum id. Slots of the 11-element
            // array that are not assigned here stay null.
            this.DescriptionPerEncylopediaItem[(int)TutorialEncyclopediaId.Attack] = AppData.Templates.FindTemplate("Advice", "Attack");
            this.DescriptionPerEncylopediaItem[(int)TutorialEncyclopediaId.Defending] = AppData.Templates.FindTemplate("Advice", "Defending");
            this.DescriptionPerEncylopediaItem[(int)TutorialEncyclopediaId.EndofTurn] = AppData.Templates.FindTemplate("Advice", "EndofTurn");
            this.DescriptionPerEncylopediaItem[(int)TutorialEncyclopediaId.Health] = AppData.Templates.FindTemplate("Advice", "Health");
            this.DescriptionPerEncylopediaItem[(int)TutorialEncyclopediaId.ResistingMagic] = AppData.Templates.FindTemplate("Advice", "ResistingMagic");
            this.DescriptionPerEncylopediaItem[(int)TutorialEncyclopediaId.SkullofFate] = AppData.Templates.FindTemplate("Advice", "SkullofFate");
            this.DescriptionPerEncylopediaItem[(int)TutorialEncyclopediaId.AdviceSkipTurn] = AppData.Templates.FindTemplate("Advice", "SkipTurn");
            this.DescriptionPerEncylopediaItem[(int)TutorialEncyclopediaId.AdviceStrategy] = AppData.Templates.FindTemplate("Advice", "Strategy");
            this.DescriptionPerEncylopediaItem[(int)TutorialEncyclopediaId.Controls] = AppData.Templates.FindTemplate("Advice", "XboxControls");
            // j walks the panels in order while i walks the template slots. Visible panels are
            // therefore packed from the first panel onward in id order, skipping null slots; if
            // only slots 0 and 2 hold templates, they fill panels 0 and 1.
            int j = 0;
            for (int i = 0; i < this.DescriptionPerEncylopediaItem.Length; i++)
            {
                if (this.DescriptionPerEncylopediaItem[i] != null)
                {
                    // Expected panel layout: child 0 is a Grid holding the title TextBlock and an
                    // image Border, and child 1 is the description TextBlock. Any other layout
                    // makes these casts throw.
                    StackPanel panel = (StackPanel)this.StackedEncylcopediaCanvas.Children[j++];
                    panel.Visibility = Visibility.Visible;
                    // The enum id is kept in Tag so that a panel can be mapped back to its advice
                    // entry.
                    panel.Tag = (TutorialEncyclopediaId)i;
                    Grid innerGrid = (Grid)panel.Children[0];
                    TextBlock textBlock = (TextBlock)innerGrid.Children[0];
                    Border textBorder = (Border)innerGrid.Children[1];
                    TextBlock textBlock2 = (TextBlock)panel.Children[1];
                    textBlock.Text = this.DescriptionPerEncylopediaItem[i].GetValue("DisplayName");
                    PresentatorHelpers.LoadImage((ImageBrush)textBorder.Background, this.DescriptionPerEncylopediaItem[i].GetValue("Image"));
                    
                    textBlock2.Text = this.DescriptionPerEncylopediaItem[i].GetValue("Description");
                }
            }
            // The text typer raises this event when text input ends. The handler checks the sender
            // and acts only for the multiplayer speech box.
            Application.Current.InputTextTyper.EndTextEvent+=InputTextTyper_EndTextEvent;
            this.MultiplayerSpeechBorder.MouseLeftButtonUp += Application.Current.AcquiteTextBoxInputClick;
			// Map presses go through these handlers. The down handler records the start position,
			// and the up handler uses the drag flag to tell a tap from a map drag.
			this.MapControl.LayoutRoot.MouseDoubleLeftButtonUp += this.LayoutRoot_MouseDoubleLeftButtonUp;
            this.ChatIcon.MouseLeftButtonUp +=this.OnButtonClick;
            this.EncyclopediaGrid.MouseLeftButtonDown += this.CreditsStackPanel_MouseLeftButtonDown;
            this.EncyclopediaGrid.MouseLeftButtonUp += this.CreditsStackPanel_MouseLeftButtonUp;
            this.EncyclopediaGrid.MouseMove += this.CreditsStackPanel_MouseMove;
            this.MapControl.LayoutRoot.MouseLeftButtonDown += this.MapControl_MouseLeftButtonDown;
            this.MapControl.LayoutRoot.MouseLeftButtonUp += this.LayoutRoot_MouseLeftButtonUp;
            this.QuitToMenuButtonFromMultiplayer.MouseLeftButtonUp += this.OnButtonClick;
            this.DiceRollerBackdrop.MouseLeftButtonUp += this.DiceRollerBackdrop_MouseLeftButtonUp;

            PresentatorFunctions.RegisterForMouseClick(this.CloseHowToPlayTextButton, this.OnButtonClick); 
            // Count - 1 leaves out the belt panel's last child. The same bound is used when
            // UpdateSkillButtons fills the icons and when the icons are read back.
            for (int i = 0; i < this.BeltIconsPanel.Children.Count - 1; i++)
            {
                Border littleBorder = (Border)this.BeltIconsPanel.Children[i];
                littleBorder.MouseLeftButtonDown += this.border_MouseLeftButtonDown;
                littleBorder.MouseLeftButtonUp += this.border_MouseLeftButtonUp;
                
            }
            this.stoneHourglass.MouseLeftButtonUp += this.OnButtonClick;
            this.ChatIcon.MouseLeftButtonUp += this.OnButtonClick;
            this.CancelActionButton.MouseLeftButtonUp += this.OnButtonClick;
            this.CancelTooltipButton.MouseLeftButtonUp += this.OnButtonClick;
            this.OpenEncyclopediaIcon.MouseLeftButtonUp += this.OnButtonClick;
            this.CloseEncyclopediaButton.MouseLeftButtonUp += this.OnButtonClick;
            // Skill description blocks are looked up by name, from SkillDescription0 through
            // SkillDescription8, to fill the 9-element array.
            for (int i = 0;i < this.SkillDescriptionText.Length;i++)
            {
                this.SkillDescriptionText[i] = (TextBlock)this.FindName("SkillDescription" + i);
            }
            this.SkullRollHighlight2.MouseLeftButtonUp += this.SkullRollClosed_MouseLeftButtonUp;
            this.TravelVillageTextButton.MouseLeftButtonUp += this.OnButtonClick;
            this.PlayAgainButton.MouseLeftButtonUp += this.OnButtonClick;
            this.ReplayLevelButton.MouseLeftButtonUp += this.OnButtonClick;
            this.QuitToMenuButton.MouseLeftButtonUp += this.OnButtonClick;

            // These two start hidden. Reset then sets the rest of the initial visibility, and
            // LoadSettings applies the platform layout.
            this.CancelTooltipButton.Visibility = Visibility.Collapsed;
            this.CrystalBallScene.Visibility = Visibility.Collapsed;
            this.Reset();
            this.LoadSettings(AppData.SettingsId);
        }

        /// <summary>
        /// Runs when chat input ends. It hides the box and, in multiplayer with non-empty text,
        /// shows the line over the local player's hero and sends a Chat packet containing the
        /// player index followed by the text.
        /// </summary>
        private void InputTextTyper_EndTextEvent(object sender)
        {
            if (sender == MultiplayerSpeechText)
            {
                MultiplayerSpeechBorder.Visibility = Visibility.Collapsed;
                if (AppData.Session.SessionModeId == GameSessionModeId.Multiplayer)
                {
                    if (MultiplayerSpeechText.Text.Length > 0 && MultiplayerSpeechText.Text != String.Empty)
                    {
                        // HeroRefs is indexed by network player index, so each player speaks
                        // through the hero at their own index.
                        ScriptComponent.CharacterTalk(AppData.Session.HeroRefs[AppData.NetworkScript.MyPlayer.PlayerIndex],MultiplayerSpeechText.Text);
                        AppData.NetworkScript.Writer.Begin(PacketId.Chat);
                        AppData.NetworkScript.Writer.Write(AppData.NetworkScript.MyPlayer.PlayerIndex);
                        AppData.NetworkScript.Writer.Write(MultiplayerSpeechText.Text);
                        AppData.NetworkScript.Writer.End();
                        AppData.NetworkScript.Send();
                    }
                }
            }
        }

        /// <summary>
        /// Runs after layout. It gives the encyclopedia canvas the page's restricted height and
        /// recalculates each panel's size and position at scale 1. This keeps ActualHeight valid
        /// for the scroll limit that is computed when the encyclopedia opens.
        /// </summary>
        public void OnFinishedLoading()
        {
            this.StackedEncylcopediaCanvas.RestrictedHeight = this.StackedEncylcopediaCanvas.Height = this.StackedEncylcopediaCanvas.ActualHeight = App.Singleton.MainPage.RestrictedHeight;
            for (int i = 0; i < this.StackedEncylcopediaCanvas.Children.Count;i++)
            {
                Application.Current.CalculateAllSizes((FrameworkElement)this.StackedEncylcopediaCanvas.Children[i], 1.0f);
                Application.Current.CalculatePosition((FrameworkElement)this.StackedEncylcopediaCanvas.Children[i], (FrameworkElement)this.StackedEncylcopediaCanvas.Children[i].Parent, 1.0f);
            }
        }
        /// <summary>
        /// Clamps EncyclopediaScrollValue to at most 30 and at least minus (MaxScrollHeight minus
        /// the view height). For example, content 1500 high on a 720 back buffer gives a view of
        /// 648 and a floor of -852. When the content is shorter than the view the floor is
        /// positive: 400 against 648 gives 248, and because it is applied second, that floor wins
        /// over the 30 cap.
        /// </summary>
        public void CapEncyclopediaScrollHeight()
        {
            if (this.EncyclopediaScrollValue > 30)
            {
                this.EncyclopediaScrollValue = 30;
            }
            float canvasHeight = 0;
            
            // The view is taken as 90% of the back-buffer height.
            canvasHeight = XNAClient.Game1.Singleton.GraphicsDevice.PresentationParameters.BackBufferHeight * 0.9f;
            if (this.EncyclopediaScrollValue < -(this.MaxScrollHeight - canvasHeight))
            {
                this.EncyclopediaScrollValue = -(this.MaxScrollHeight - canvasHeight);
            }
        }
        /// <summary>
        /// Drag-scrolls the encyclopedia while the button is held. LastScrollValueHeight advances
        /// only while scrolling, so small moves add up. A move of 0.6 stays under the 1-pixel
        /// threshold; a further 0.6 makes the distance 1.2, which starts scrolling and shifts the
        /// list by 1.2.
        /// </summary>
        void CreditsStackPanel_MouseMove(object sender, MouseEventArgs e)
        {
            if(this.IsEncylcopediaButtonDown && Math.Abs(e.Y - this.LastScrollValueHeight) > 1.0f)
            {
                this.IsEncyclopediaScrolling = true;
                // Marks this gesture as a drag, so the button-up handler treats it as a scroll and
                // not as a tap.
                this.HasScrolledSinceButtonWentDown = true;
            }
            else
            {
                this.IsEncyclopediaScrolling = false;
            }
            if(this.IsEncyclopediaScrolling)
            {
                this.EncyclopediaScrollValue += e.Y - this.LastScrollValueHeight; 
                this.LastScrollValueHeight = e.Y;
                this.CapEncyclopediaScrollHeight();
            }
        }

        /// <summary>
        /// Ends a drag. If the pointer scrolled since the button went down, the flag is consumed
        /// and the handler returns early, so a drag is never handled as a tap.
        /// </summary>
        void CreditsStackPanel_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            this.IsEncyclopediaScrolling = false;
            this.LastScrollValueHeight = e.Y;
            this.IsEncylcopediaButtonDown = false;
            if(this.HasScrolledSinceButtonWentDown)
            {
                this.HasScrolledSinceButtonWentDown = false;
                return;
            }
            float differencePoint = e.X;
            float differencePoint2 = e.Y;
            this.IsEncyclopediaScrolling = false;
            this.LastScrollValueHeight = e.Y;
            this.IsEncylcopediaButtonDown = false;
        }

        /// <summary>
        /// Starts a possible drag at this vertical position and clears the drag flag from any
        /// earlier gesture.
        /// </summary>
        void CreditsStackPanel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.HasScrolledSinceButtonWentDown = false;
            this.IsEncylcopediaButtonDown = true;
            this.LastScrollValueHeight = e.Y;
        }

        /// <summary>
        /// Adjusts the layout for the platform and is called from the constructor. Sizes, margins
        /// and fonts are multiplied in place, so a second call would scale them again.
        /// </summary>
        public void LoadSettings(HardwareSettings settings)
        {
            switch (settings)
            {
                case HardwareSettings.IPhone:
                {
                    // iPhone: most HUD fonts, sizes and margins are multiplied by the interface
                    // scale factor.
                    float iphoneScale = AppConstants.InterfaceScaleFactor;
                    this.GameHourglassTimeText.FontSize *= iphoneScale;
                    this.GameHourglassTimeText.Margin *= iphoneScale;
                    this.gameGoldText.FontSize *= iphoneScale;
                    this.gameGoldText.Margin *= iphoneScale;
                    this.ArrowHelper.Width *= iphoneScale;
                    this.ArrowHelper.Height *= iphoneScale;
                    this.NewEntryEncyText.FontSize *= iphoneScale;
                    this.CancelActionButton.Width *= iphoneScale;
                    this.CancelActionButton.Height *= iphoneScale;
                    this.CancelActionButton.Margin *= iphoneScale;
                    this.EncyGeneralItem1_Copy1.Height *= iphoneScale;
                    // On this platform the encyclopedia text grows by 1.3 and the panels sit flush
                    // left.
                    for (int i = 0; i < this.StackedEncylcopediaCanvas.Children.Count; i++)
                    {
                        TextBlock textBlock = ((TextBlock)((StackPanel)this.StackedEncylcopediaCanvas.Children[i]).Children[1]);
                        Grid innerGrid = ((Grid)((StackPanel)this.StackedEncylcopediaCanvas.Children[i]).Children[0]);
                        TextBlock titleText = (TextBlock)innerGrid.Children[0];
                        textBlock.FontSize *= 1.3f;
                        titleText.FontSize *= 1.3f;
                        this.StackedEncylcopediaCanvas.Children[i].Left = 0;
                    }
                    this.OpenEncyclopediaIcon.Width *= iphoneScale;
                    this.OpenEncyclopediaIcon.Height *= iphoneScale;
                    // The encyclopedia icon and its new-entry label move 10 to the right. Their
                    // top margin becomes (top + 30) times the scale, so the extra 30 is scaled as
                    // well.
                    this.OpenEncyclopediaIcon.Margin = new Thickness(this.OpenEncyclopediaIcon.Margin.Left + 10, (this.OpenEncyclopediaIcon.Margin.Top + 30) * AppConstants.InterfaceScaleFactor, this.OpenEncyclopediaIcon.Margin.Right, this.OpenEncyclopediaIcon.Margin.Bottom);
                    this.NewEntryEncyText.Margin = new Thickness(this.NewEntryEncyText.Margin.Left + 10, (this.NewEntryEncyText.Margin.Top + 30) * AppConstants.InterfaceScaleFactor, this.NewEntryEncyText.Margin.Right, this.NewEntryEncyText.Margin.Bottom);

                    //Margin
                    float offsetX = this.StarRewardGrid1.Margin.Left;
                    float offsetY = this.StarRewardGrid1.Margin.Top;
                    // offsetX and offsetY become how far scaling moved the first star grid. With
                    // Left 100 and scale 1.5, the margin becomes 150 and offsetX is -50, so grid 1
                    // ends at 150 - 100 = 50, while grids 2 and 3 shift by -50 from their own
                    // margins. All of this happens before all three margins are multiplied again
                    // further down.
                    this.StarRewardGrid1.Margin *= AppConstants.InterfaceScaleFactor;
                    offsetX -= this.StarRewardGrid1.Margin.Left;
                    offsetY -= this.StarRewardGrid1.Margin.Top;
                    this.StarRewardGrid1.Margin = new Thickness(this.StarRewardGrid1.Margin.Left + (offsetX * 2.0f), this.StarRewardGrid1.Margin.Top + (offsetY * 2.0f), 0, 0);
                    this.StarRewardGrid2.Margin = new Thickness(this.StarRewardGrid2.Margin.Left + (offsetX * 1.0f), this.StarRewardGrid2.Margin.Top + (offsetY * 1.0f), 0, 0);
                    this.StarRewardGrid3.Margin = new Thickness(this.StarRewardGrid3.Margin.Left + (offsetX * 1.0f), this.StarRewardGrid3.Margin.Top + (offsetY * 1.0f), 0, 0);

                    this.mainMenuInterfaceSkeleton.Margin *= iphoneScale;
                    this.mainMenuInterfaceBigBar.Width *= iphoneScale;
                    this.mainMenuInterfaceBigBar.Height *= iphoneScale;
                    this.mainMenuInterfaceBigBar_Copy.Width *= iphoneScale;
                    this.mainMenuInterfaceBigBar_Copy.Height *= iphoneScale;
                    this.mainMenuInterfaceSkeleton.Width *= iphoneScale;
                    this.mainMenuInterfaceSkeleton.Height *= iphoneScale;
                    this.TapToContinueText.FontSize *= iphoneScale;
                    this.stoneHourglass.Margin *= iphoneScale;
                    this.stoneHourglass.Width *= iphoneScale;
                    this.stoneHourglass.Height *= iphoneScale;
                    this.stoneHourglassBG.Margin *= iphoneScale;
                    this.stoneHourglassBG.Width *= iphoneScale;
                    this.stoneHourglassBG.Height *= iphoneScale;
                    this.stoneHourglassTablet.Margin *= iphoneScale;
                    this.stoneHourglassTablet.Width *= iphoneScale;
                    this.stoneHourglassTablet.Height *= iphoneScale;
                    this.AzkalorSpeechText.FontSize *= iphoneScale;
                    this.AzkalorSpeechTextSummon.FontSize *= iphoneScale;
                    this.SkullRollNumber.FontSize *= iphoneScale;
                    this.AzkalorSpeechBorder.Margin *= iphoneScale;
                    this.AzkalorSpeechBorderSummon.Margin *= iphoneScale;
                    this.AzkallorPortait.Margin *= iphoneScale;
                    this.AzkallorPortait.Width *= iphoneScale;
                    this.AzkallorPortait.Height *= iphoneScale;
                    this.EnemyTurnBorder.Margin *= iphoneScale;
                    this.EnemyTurnBorder.Width *= iphoneScale;
                    this.EnemyTurnBorder.Height *= iphoneScale;
                    this.BeltIconsPanel.Margin *= iphoneScale;
                    
                    // Each belt icon scales together with its inner count border and its count
                    // text.
                    for (int i = 0; i < this.BeltIconsPanel.Children.Count - 1; i++)
                    {
                        Border littleBorder = (Border)this.BeltIconsPanel.Children[i];
                        Border midBorder = (Border)littleBorder.Child;
                        TextBlock numbers = (TextBlock)midBorder.Child;
                        littleBorder.Margin *= iphoneScale;
                        midBorder.Margin *= iphoneScale;
                        littleBorder.Width *= iphoneScale;
                        littleBorder.Height *= iphoneScale;
                        midBorder.Height *= iphoneScale;
                        midBorder.Width *= iphoneScale;
                        numbers.FontSize *= iphoneScale;
                        numbers.Margin *= iphoneScale;
                    }

                    this.CancelActionButton.Margin *= iphoneScale;
                    this.StarRewardGrid1.Width *= iphoneScale;
                    this.StarRewardGrid1.Height *= iphoneScale;
                    this.StarRewardGrid2.Width *= iphoneScale;
                    this.StarRewardGrid2.Height *= iphoneScale;
                    this.StarRewardGrid3.Width *= iphoneScale;
                    this.StarRewardGrid3.Height *= iphoneScale;
                    this.StarRewardGrid1.Margin *= iphoneScale;
                    this.StarRewardGrid2.Margin *= iphoneScale;
                    this.StarRewardGrid3.Margin *= iphoneScale;
                    this.TotalHighscoreTextHeader.Margin *= iphoneScale;
                    this.TotalhighscoreText.Margin *= iphoneScale; ;
                    this.ScoreTextHeader.Margin *= iphoneScale;
                    this.HighscoreText.Margin *= iphoneScale;
                    this.TotalHighscoreTextHeader.FontSize *= iphoneScale;
                    this.TotalhighscoreText.FontSize *= iphoneScale;
                    this.ScoreTextHeader.FontSize *= iphoneScale;
                    this.HighscoreText.FontSize *= iphoneScale;
                }
                break;
                // Xbox: fixed HUD margins, the touch encyclopedia buttons hidden, no tap hint, and
                // encyclopedia text 1.2 times larger with a left inset of 20.
                case HardwareSettings.Xbox:
                {
                    this.TopLeftInterfaceInfoGrid.Margin = new Thickness(50, 30, 0, 0);
                    this.BottomGraphicsDefault.Margin = new Thickness(this.BottomGraphicsDefault.Margin.Left, this.BottomGraphicsDefault.Margin.Top, this.BottomGraphicsDefault.Margin.Right, 15);
                    this.mainMenuInterfaceBigBar_Copy.Margin = new Thickness(0, 0, 30, 0);
                    this.BottomGraphicsDefault.HorizontalAlignment = HorizontalAlignment.Center;
                    this.OpenEncyclopediaIcon.Visibility = Visibility.Collapsed;
                    this.CloseEncyclopediaButton.Visibility = Visibility.Collapsed;
                    this.TapToContinueText.Text = "";
                    for (int i = 0; i < this.StackedEncylcopediaCanvas.Children.Count; i++)
                    {
                        TextBlock textBlock = ((TextBlock)((StackPanel)this.StackedEncylcopediaCanvas.Children[i]).Children[1]);
                        Grid innerGrid = ((Grid)((StackPanel)this.StackedEncylcopediaCanvas.Children[i]).Children[0]);
                        TextBlock titleText = (TextBlock)innerGrid.Children[0];
                        textBlock.FontSize *= 1.2f;
                        titleText.FontSize *= 1.2f;
                        this.StackedEncylcopediaCanvas.Children[i].Left = 20;
                    }
                }
                break;
            }
        }

       
        /// <summary>
        /// A tap on a belt icon uses its item. In multiplayer, taps outside the local player's turn
        /// are ignored. A visible or due tooltip swallows the tap, so a long press only shows
        /// information. The item is matched by the Belt slot and by an Index equal to the icon's
        /// position in the panel.
        /// </summary>
        private void border_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (AppData.Session.SessionModeId == GameSessionModeId.Multiplayer)
            {
                if (!AppSupportFunctions.IsMultiplayerHeroTurnForPlayerIndex(AppData.NetworkScript.MyPlayer.PlayerIndex))
                {
                    return;
                }
            }
            if (App.Singleton.MainPage.Tooltip.Visibility == Visibility.Visible || this.ShouldTooltipBeVisible())
            {
                return;
            }
            MapObject hero = AppData.Session.HeroTurnRef;
            for (int i = 0; i < this.BeltIconsPanel.Children.Count - 1; i++)
            {
                if(sender == this.BeltIconsPanel.Children[i])
                {
                    for (int w = 0; w < hero.Items.Count; w++)
                    {
                        if (hero.Items[w].Slot == EquipedSlot.Belt && hero.Items[w].Index == i)
                        {
                            UsePowerFromElement(hero.Items[w], this.BeltIconsPanel.Children[i]);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Records the pressed belt item and restarts the tooltip delay. UpdateVisuals opens the
        /// tooltip once the press lasts 0.27, and OnLeftButtonUp clears the selection. Unlike the
        /// up handler, this runs for any player on any turn.
        /// </summary>
        private void border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            MapObject hero = AppData.Session.HeroTurnRef;
            for (int i = 0; i < this.BeltIconsPanel.Children.Count - 1; i++)
            {
                if (sender == this.BeltIconsPanel.Children[i])
                {
                    for (int w = 0; w < hero.Items.Count; w++)
                    {
                        if (hero.Items[w].Slot == EquipedSlot.Belt && hero.Items[w].Index == i)
                        {
                            this.SelectedTooltipItem = hero.Items[w];
                            this.SelectedTooltipElement = this.BeltIconsPanel.Children[i];
                            this.TooltipDelayShowCounter = 0.0f;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Rolls the skull of fate. In multiplayer only the player whose hero was summoned may
        /// roll; the roll runs locally first and is followed by a RollSkull packet carrying the
        /// player index, the turn hero's network id and the turn.
        /// </summary>
        private void SkullRollClosed_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (AppData.Session.SessionModeId == GameSessionModeId.Multiplayer)
            {
                if (AppSupportFunctions.IsMultiplayerHeroSummonedForSkullofFate(AppData.NetworkScript.MyPlayer.PlayerIndex))
                {
                    AppFunctionsManager.RollSkull();
                    AppData.NetworkScript.Writer.Begin(PacketId.RollSkull);
                    AppData.NetworkScript.Writer.Write(AppData.NetworkScript.MyPlayer.PlayerIndex);
                    AppData.NetworkScript.Writer.Write(AppData.Session.HeroTurnRef.UniqueNetworkUid);
                    AppData.NetworkScript.Writer.Write(AppData.Session.Turn);
                    AppData.NetworkScript.Writer.End();
                    AppData.NetworkScript.Send();
                }
            }
            else
            {
                AppFunctionsManager.RollSkull();
            }
        }

        /// <summary>
        /// Double click clears the drag state. For each hero found on the clicked cell of the first
        /// hero's area, it appends all hero references to SelectedHeroes. A later single tap on the
        /// active object then uses that selection to pick a hero.
        /// </summary>
        private void LayoutRoot_MouseDoubleLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
                this.MapControl.HasMouseMovedWhileLeftButtonDown = false;
                MapControl.IsLeftButtonDown = false;

                List<MapObject> tiles = AppSupportFunctions.TilesAt(this.MapControl.MouseGridPosition, AppData.Session.HeroRefs[0].MapAreaRef);
                if (tiles != null)
                {
                    for (int i = 0; i < tiles.Count; i++)
                    {
                        if (tiles[i].CharacterType == CharacterTypeId.Hero)
                        {
                            AppData.Session.Data.SelectedHeroes.AddRange(AppData.Session.HeroRefs);
                        }
                    }
                }
        }

        /// <summary>
        /// Removes the dots from the draw layer. The overlay objects stay in MapControl for reuse.
        /// </summary>
        public void ClearDotPath()
        {
            QuadTreePresentationList.MovementOverlayLayerDots.Clear();
        }
        /// <summary>
        /// Draws a dotted preview of a move. A null path shows a single X at the endpoint.
        /// Otherwise node i gets a green dot when i is below the turn hero's moves plus movement
        /// pool, and a red dot beyond that, with an X instead of a dot on the endpoint. With 2
        /// moves and 1 pool point, nodes 0 to 2 are green and node 3 onward red.
        /// MovementDotOverlays[i] is reused for node i.
        /// </summary>
        public void CreateDotPath(List<GridCell> pathNode, MapObject mapObject, GridCell endpoint)
        {
            QuadTreePresentationList.MovementOverlayLayerDots.Clear();
            this.DotPathTraveller = mapObject;
            this.DotPathStartPoint = mapObject.Position;
            this.DotPathEndPoint = endpoint;
            // Draw coordinates come from the UI scale and the back-buffer size and are computed
            // here, when the path is built. UpdateCursor does not recompute them for the dot
            // layer.
            float scale = Application.Current.ScaleFactor;
            float width = XNAClient.Game1.Singleton.GraphicsDevice.PresentationParameters.BackBufferWidth;
            float height = XNAClient.Game1.Singleton.GraphicsDevice.PresentationParameters.BackBufferHeight;
            if (pathNode == null)
            {
                this.MapControl.MovementDotOverlays[0].TextureRef = this.MapControl.MovementDotOverlayGreenXTexture;
                this.MapControl.MovementDotOverlays[0].TexCoordX = 0;
                this.MapControl.MovementDotOverlays[0].TexCoordY = 0;
                this.MapControl.MovementDotOverlays[0].TexCoordZ = 1;
                this.MapControl.MovementDotOverlays[0].TexCoordW = 1;
                this.MapControl.MovementDotOverlays[0].Visible = true;
                this.MapControl.MovementDotOverlays[0].Opacity = 0.4f;
                // Grid cells convert to pixels by multiplying by the grid cell size, so cell (3,
                // 2) sits at 3 * GridWidth, 2 * GridHeight.
                this.MapControl.MovementDotOverlays[0].X = endpoint.X * AppConstants.GridWidth;
                this.MapControl.MovementDotOverlays[0].Y = endpoint.Y * AppConstants.GridHeight;
                this.MapControl.MovementDotOverlays[0].RenderingHasChanged = true;
                this.MapControl.MovementDotOverlays[0].CalculateFinalDrawCoordinates(scale, width, height);
                QuadTreePresentationList.MovementOverlayLayerDots.Add(this.MapControl.MovementDotOverlays[0]);
            }
            else
            {

                for (int i = 0; i < pathNode.Count; i++)
                {
                    GridCell node = pathNode[i];
                    bool isEndPoint = false;
                    if (node == endpoint)
                    {
                        isEndPoint = true;
                    }
                    if (i < AppData.Session.HeroTurnRef.MovesRemaining + AppData.Session.HeroTurnRef.MovementPoolRemaining)
                    {
                        this.MapControl.MovementDotOverlays[i].TextureRef = this.MapControl.MovementDotOverlayGreenDotTexture;
                        if (isEndPoint)
                        {
                            this.MapControl.MovementDotOverlays[i].TextureRef = this.MapControl.MovementDotOverlayGreenXTexture;
                        }
                    }
                    else
                    {
                        this.MapControl.MovementDotOverlays[i].TextureRef = this.MapControl.MovementDotOverlayRedDotTexture;
                        if (isEndPoint)
                        {
                            this.MapControl.MovementDotOverlays[i].TextureRef = this.MapControl.MovementDotOverlayRedXTexture;
                        }
                    }
                    this.MapControl.MovementDotOverlays[i].TexCoordX = 0;
                    this.MapControl.MovementDotOverlays[i].TexCoordY = 0;
                    this.MapControl.MovementDotOverlays[i].TexCoordZ = 1;
                    this.MapControl.MovementDotOverlays[i].TexCoordW = 1;
                    this.MapControl.MovementDotOverlays[i].Visible = true;
                    this.MapControl.MovementDotOverlays[i].Opacity = 0.4f;
                    this.MapControl.MovementDotOverlays[i].X = node.X * AppConstants.GridWidth;
                    this.MapControl.MovementDotOverlays[i].Y = node.Y * AppConstants.GridHeight;
                    this.MapControl.MovementDotOverlays[i].RenderingHasChanged = true;
                    this.MapControl.MovementDotOverlays[i].CalculateFinalDrawCoordinates(scale, width, height);
                    QuadTreePresentationList.MovementOverlayLayerDots.Add(this.MapControl.MovementDotOverlays[i]);
                }
            }
        }
        /// <summary>
        /// Map tap handler, with its checks in this order. A drag ends without any action, and a
        /// visible pause screen or tooltip blocks the tap. On turn 0, a tap on a switchable hero
        /// changes character. Multiplayer then requires the local player's turn, and dialogue
        /// advances on a tap. With no turn hero, a tap picks one. Otherwise the tap either adds a
        /// spell target or performs the action on the cell, which is also sent in multiplayer.
        /// </summary>
        public void LayoutRoot_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            this.MapControl.IsLeftButtonDown = false;
            // A press that moved is a map drag. The flag is reset so that the next press starts
            // clean.
            if(this.MapControl.HasMouseMovedWhileLeftButtonDown)
            {
                this.MapControl.HasMouseMovedWhileLeftButtonDown = false;
                return;
            }
            this.MapControl.HasMouseMovedWhileLeftButtonDown = false;
            if (App.Singleton.MainPage.pauseGrid.Visibility == Visibility.Visible)
            {
                return;
            }
            if (App.Singleton.MainPage.Tooltip.Visibility == Visibility.Visible)
            {
                return;
            }

            // Character switching is offered only on turn 0 and only while the active object still
            // has an action left.
            if (AppData.Session.AllowChangeCharacter)
            {
                if (AppData.Session.Turn == 0)
                {
                    if (AppData.Session.Data.ActiveMapObject != null && AppData.Session.Data.ActiveMapObject.ActionsRemaining > 0)
                    {
                        byte clickedHeroIndex = 0;
                        bool IsClickedHero = false;
                        // Singleplayer: the tap must land on the cell of the hero that is the
                        // active object, and that hero's HeroRefs index is used.
                        if (AppData.Session.SessionModeId == GameSessionModeId.Singleplayer)
                        {
                            for (int i = 0; i < AppData.Session.HeroRefs.Count; i++)
                            {
                                if (AppData.Session.HeroRefs[i] == AppData.Session.Data.ActiveMapObject)
                                {
                                    if (this.MapControl.MouseGridPosition == AppData.Session.HeroRefs[i].Position)
                                    {
                                        IsClickedHero = true;
                                    clickedHeroIndex = (byte)i;
                                        break;
                                    }
                                }
                            }
                        }
                        else if (AppData.Session.SessionModeId == GameSessionModeId.Multiplayer)
                        {
                            // Multiplayer: the tap must land on the hero whose index equals the
                            // local player index, so a player can switch only to their own hero.
                            for (int i = 0; i < AppData.Session.HeroRefs.Count; i++)
                            {
                                if (this.MapControl.MouseGridPosition == AppData.Session.HeroRefs[i].Position)
                                {
                                    if (i == AppData.NetworkScript.MyPlayer.PlayerIndex)
                                    {
                                        clickedHeroIndex = AppData.NetworkScript.MyPlayer.PlayerIndex;
                                        IsClickedHero = true;
                                        break;
                                    }
                                }
                            }
                        }
                        if (IsClickedHero)
                        {
                             AppSupportFunctions.ChangeCharacterForPlayerDynamically(clickedHeroIndex);
                             // The other clients receive the chosen hero index. The return stops
                             // the tap from also acting on the cell.
                             if (AppData.Session.SessionModeId == GameSessionModeId.Multiplayer)
                             {
                                 AppData.NetworkScript.Writer.Begin(PacketId.ChangeCharacter);
                                 AppData.NetworkScript.Writer.Write(clickedHeroIndex);
                                 AppData.NetworkScript.Writer.End();
                                 AppData.NetworkScript.Send();
                             }
                             return;
                        }
                    }
                }

            }
            // From here on, a tap acts on the game, which in multiplayer only the player whose
            // hero has the turn may do.
            if (AppData.Session.SessionModeId == GameSessionModeId.Multiplayer)
            {
                if (!AppSupportFunctions.IsMultiplayerHeroTurnForPlayerIndex(AppData.NetworkScript.MyPlayer.PlayerIndex))
                {
                    return;
                }
            }
            MapObject hero = AppData.Session.HeroTurnRef;
                // In dialogue, the tap is used up to advance the text.
                if (AppData.Session.State == InGameStateId.Dialogue)
                {
                    AppFunctionsManager.ContinueDialogue();
                    return;
                }
                // && binds tighter than ||. The branch runs either in singleplayer with no turn
                // hero, or when a hero selection exists and the tap lands on the active object. It
                // makes the first hero on the tapped cell the leader, the turn hero and the active
                // object, clears the selection, and returns even if no hero was there.
                if (AppData.Session.HeroTurnRef == null && AppData.Session.SessionModeId == GameSessionModeId.Singleplayer
                    || AppData.Session.Data.SelectedHeroes.Count > 0 && AppData.Session.Data.ActiveMapObject != null && this.MapControl.MouseGridPosition == AppData.Session.Data.ActiveMapObject.Position)
                {
                    List<MapObject> tiles = AppSupportFunctions.TilesAt(this.MapControl.MouseGridPosition, AppData.Session.HeroRefs[0].MapAreaRef);
                    for (int i = 0; i < tiles.Count; i++)
                    {
                        if (tiles[i].CharacterType == CharacterTypeId.Hero)
                        {
                            AppData.Session.LeaderHeroRef = tiles[i];
                            AppData.Session.HeroTurnRef = tiles[i];
                            AppData.Session.Data.ActiveMapObject = tiles[i];
                            AppData.Session.Data.SelectedHeroes.Clear();
                            break;
                        }
                    }
                    return;
                }

                // Game actions need the app to be in game state with no in-game sequence running.
                if (AppData.State == AppState.Game && ( AppData.Session.State == InGameStateId.None))
                {
                    if (this.IsSelectingSpellTarget)
                    {
                        SpecialPowerComponent splSelectTarget = this.SpellLookingForTarget.Object.GetComponent<SpecialPowerComponent>();
                        GridCell cell = this.MapControl.MouseGridPosition;
                        // Only AcquireTarget powers collect targets here. A tap while another kind
                        // is pending does nothing.
                        if (splSelectTarget.Cast == SpellCastMethod.AcquireTarget)
                        {
                            SpecialPowerComponent spl = this.SpellLookingForTarget.Object.GetComponent<SpecialPowerComponent>();
                            MapObject castTarget;
                            // The tapped cell must hold a valid target for the power's alignment
                            // and target kinds; castTarget receives the object found there.
                            if (AppSupportFunctions.GetValidTargetFromTile(hero, cell, hero.MapAreaRef, spl.Alignment, spl.Targets, out castTarget))
                            {
                                AppAudio.PlaySfx(SoundId.InterfaceClick);
                                // A target counts as a duplicate if either its cell or its object
                                // was picked before. The hero says so, and the selection is left
                                // unchanged.
                                if (this.TargetGroupSelections.Contains(cell) || this.TargetMapObjectSelections.Contains(castTarget))
                                {
                                    ScriptComponent.CharacterTalk(hero, "This target has already been selected.");
                                    return;
                                }
                                this.TargetGroupSelections.Add(this.MapControl.MouseGridPosition);
                                this.TargetMapObjectSelections.Add(castTarget);
                                // Once MaxTargets picks exist, the power is cast and target mode
                                // ends. With MaxTargets 3, the first two taps ask for the second
                                // and third target and the third tap casts.
                                if (this.TargetGroupSelections.Count >= splSelectTarget.MaxTargets)
                                {
                                    if (AppData.Session.SessionModeId == GameSessionModeId.Multiplayer)
                                    {
                                        // ItemIndex is the power's position in hero.Items and
                                        // stays 0 when no item matches.
                                        byte ItemIndex = 0;
                                        for (int i = 0; i < hero.Items.Count; i++)
                                        {
                                            if (hero.Items[i] == this.SpellLookingForTarget)
                                            {
                                                ItemIndex = (byte)i;
                                                break;
                                            }
                                        }
                                        // CastSpell packet layout: player index, hero network id,
                                        // item index byte, target count byte, then an int X and Y
                                        // for each target, then the turn. The instant branch in
                                        // UsePowerFromElement sends the same layout with a count
                                        // of 0 and no pairs.
                                        AppData.NetworkScript.Writer.Begin(PacketId.CastSpell);
                                        AppData.NetworkScript.Writer.Write(AppData.NetworkScript.MyPlayer.PlayerIndex);
                                        AppData.NetworkScript.Writer.Write(hero.UniqueNetworkUid);
                                        AppData.NetworkScript.Writer.Write(ItemIndex);
                                        AppData.NetworkScript.Writer.Write((byte)this.TargetGroupSelections.Count);
                                        for (int o = 0; o < this.TargetGroupSelections.Count; o++)
                                        {
                                            AppData.NetworkScript.Writer.Write((int)this.TargetGroupSelections[o].X); 
                                            AppData.NetworkScript.Writer.Write((int)this.TargetGroupSelections[o].Y); 
                                        }
                                        AppData.NetworkScript.Writer.Write(AppData.Session.Turn);
                                        AppData.NetworkScript.Writer.End();
                                        AppData.NetworkScript.Send();
                                    }
                                    // The local cast follows the send and uses the same array of
                                    // target cells.
                                    AppFunctionsManager.CastSpell(hero, splSelectTarget, this.SpellLookingForTarget, this.TargetGroupSelections.ToArray());
                                    this.IsSelectingSpellTarget = false;
                                    this.SpellLookingForTarget = null;
                                    this.CancelActionButton.Visibility = Visibility.Collapsed;
                                    
                                }
                                else
                                {
                                    // The prompt wording follows the count so far: 1, 2 and 3
                                    // picks ask for the second, third and fourth target, and any
                                    // other count leaves the ordinal empty.
                                    string count = "";
                                    if (this.TargetGroupSelections.Count == 1)
                                    {
                                        count = "second";
                                    }
                                    else if (this.TargetGroupSelections.Count == 2)
                                    {
                                        count = "third";
                                    }
                                    else if (this.TargetGroupSelections.Count == 3)
                                    {
                                        count = "fourth";
                                    }
                                    ScriptComponent.CharacterTalk(hero, "Select " + count + " target!");
                                }
                            }
                            else
                            {
                                ScriptComponent.CharacterTalk(hero, "This target is not valid!");
                            }
                        }
                    }
                    else
                    {
                        // Any other tap performs the contextual action on the cell with argument
                        // 0. In multiplayer it then sends OnPlayerIssuedCommand with the player
                        // index, the cell X and Y, the hero's network id and the turn.
                        AppFunctionsManager.PerformActionOnTile(hero, this.MapControl.MouseGridPosition, 0);
                        if (AppData.Session.SessionModeId == GameSessionModeId.Multiplayer)
                        {
                            AppData.NetworkScript.Writer.Begin(PacketId.OnPlayerIssuedCommand);
                            AppData.NetworkScript.Writer.Write(AppData.NetworkScript.MyPlayer.PlayerIndex);
                            AppData.NetworkScript.Writer.Write((int)this.MapControl.MouseGridPosition.X);
                            AppData.NetworkScript.Writer.Write((int)this.MapControl.MouseGridPosition.Y);
                            AppData.NetworkScript.Writer.Write(hero.UniqueNetworkUid);
                            AppData.NetworkScript.Writer.Write(AppData.Session.Turn);
                            AppData.NetworkScript.Writer.End();
                            AppData.NetworkScript.Send();
                        }
                    }
                }
            
        }

        /// <summary>
        /// Starts using a belt power for the turn hero. It needs the idle state, a turn hero, an
        /// action left and charges left; otherwise the hero says why, or a floating "Not right
        /// now!" appears. An AcquireTarget power enters target mode and shows the cancel button
        /// beside the icon. An Instant power is sent in multiplayer and then cast at once with no
        /// targets.
        /// </summary>
        public void UsePowerFromElement(ItemHolder itemHolder, UIElement iconClicked)
        {
            MapObject hero = AppData.Session.HeroTurnRef;
            ItemComponent item = itemHolder.Object.GetComponent<ItemComponent>();
            SpecialPowerComponent spell = itemHolder.Object.GetComponent<SpecialPowerComponent>();
            if (AppData.Session.State == InGameStateId.None && hero != null)
            {
                AppAudio.PlaySfx(SoundId.InterfaceClickNormal);
                if (hero.ActionsRemaining <= 0)
                {
                    // Next(0, 3) returns 0, 1 or 2, which picks one of the three refusal lines at
                    // random.
                    int r = AppHelpers.Random.Next(0, 3);
                    if (r == 0)
                    {
                        ScriptComponent.CharacterTalk(hero, "I am done for this turn!");
                    }
                    else if (r == 1)
                    {
                        ScriptComponent.CharacterTalk(hero, "I can do only 1 action per turn!");
                    }
                    else if (r == 2)
                    {
                        ScriptComponent.CharacterTalk(hero, "I used my action for this turn!");
                    }
                    return;
                }
                if(spell.Charges <= 0)
                {
                    ScriptComponent.CharacterTalk(hero, "I already used this power once!");
                    return;
                }
                if (spell != null && AppSupportFunctions.IsAbleToCastSpells(hero) && hero.ActionsRemaining > 0)
                {
                    if (spell.Cast == SpellCastMethod.AcquireTarget)
                    {
                        this.IsSelectingSpellTarget = true;
                        this.SpellLookingForTarget = itemHolder;

                        this.TargetGroupSelections.Clear();
                        this.TargetMapObjectSelections.Clear();

                        this.CancelActionButton.Visibility = Visibility.Visible;
                        // The cancel button is placed 13 scaled units left of the icon's left
                        // margin, with a bottom margin of -20 scaled units.
                        this.CancelActionButton.Margin = new Thickness(((Border)iconClicked).Margin.Left - 13 * AppConstants.InterfaceScaleFactor, 0, 0, -20 * AppConstants.InterfaceScaleFactor);
                        
                        ScriptComponent.CharacterTalk(hero, "Select a target!");
                    }
                    else if (spell.Cast == SpellCastMethod.Instant)
                    {
                        if (AppData.Session.SessionModeId == GameSessionModeId.Multiplayer)
                        {
                            // The item index is found the same way as for a targeted cast, so both
                            // packet kinds identify the power by its position in hero.Items.
                            byte ItemIndex = 0;
                            for (int i = 0; i < hero.Items.Count; i++)
                            {
                                if (hero.Items[i] == itemHolder)
                                {
                                    ItemIndex = (byte)i;
                                    break;
                                }
                            }
                            AppData.NetworkScript.Writer.Begin(PacketId.CastSpell);
                            AppData.NetworkScript.Writer.Write(AppData.NetworkScript.MyPlayer.PlayerIndex);
                            AppData.NetworkScript.Writer.Write(hero.UniqueNetworkUid);
                            AppData.NetworkScript.Writer.Write(ItemIndex);
                            AppData.NetworkScript.Writer.Write((byte)0);
                            AppData.NetworkScript.Writer.Write(AppData.Session.Turn);
                            AppData.NetworkScript.Writer.End();
                            AppData.NetworkScript.Send();
                        }
                        AppFunctionsManager.CastSpell(hero, spell, itemHolder, null);
                    }
                }
            }
            else
            {
                this.MapControl.PlayNewTextEffect("Not right now!",hero.Position);
            }
        }

        /// <summary>
        /// Starts or stops the quest banner and resets its timer. Showing it makes the banner
        /// visible at opacity 0; UpdateInterfaceBar then fades it in, holds it until the timer
        /// reaches 5 and fades it out.
        /// </summary>
        public void ShowHideQuest(bool show)
        {
            this.IsQuestingVisible = show;
            this.QuestTimerVisible = 0;
            if (show)
            {
                App.Singleton.MainPage.GameControl.QuestBorder.Opacity = 0;
                App.Singleton.MainPage.GameControl.QuestBorder.Visibility = Visibility.Visible;
            }
        }
        
        /// <summary>
        /// Shared click handler for the HUD buttons, dispatched by comparing the sender with each
        /// element. Clicks are ignored while the black fade screen is visible with some opacity.
        /// The checks are separate if blocks that run one after another, and each sender matches at
        /// most one of them.
        /// </summary>
        public void OnButtonClick(object sender, RoutedEventArgs e)
        {
            if (App.Singleton.MainPage.BlackScreen.Opacity > 0 && App.Singleton.MainPage.BlackScreen.Visibility == Visibility.Visible)
            {
                return;
            }
            MapObject hero = AppData.Session.HeroTurnRef;
            if (sender == this.stoneHourglass)
            {
                // The hourglass ends the turn only in the idle state. In multiplayer it does so
                // only on the local player's turn, ending the turn locally first and then sending
                // PlayerEndTurn with the player index, the hero's network id and the turn.
                if (AppData.Session.State == InGameStateId.None)
                {
                    if (AppData.Session.SessionModeId == GameSessionModeId.Multiplayer)
                    {
                        if (AppSupportFunctions.IsMultiplayerHeroTurnForPlayerIndex(AppData.NetworkScript.MyPlayer.PlayerIndex))
                        {
                            AppFunctionsManager.EndofTurn(0);
                            AppData.NetworkScript.Writer.Begin(PacketId.PlayerEndTurn);
                            AppData.NetworkScript.Writer.Write(AppData.NetworkScript.MyPlayer.PlayerIndex);
                            AppData.NetworkScript.Writer.Write(AppData.Session.HeroTurnRef.UniqueNetworkUid);
                            AppData.NetworkScript.Writer.Write(AppData.Session.Turn);
                            AppData.NetworkScript.Writer.End();
                            AppData.NetworkScript.Send();
                        }
                    }
                    else
                    {
                        AppFunctionsManager.EndofTurn(0);
                    }
                    // Marks the tutorial hourglass step as done. This happens in the idle state
                    // even when a multiplayer click was refused because it was another player's
                    // turn.
                    if(AppData.Checkpoint != null)
                    {
                        AppData.Checkpoint.TutorialHasClickedHourglass = true;
                    }
                }
            }
            if (sender == this.QuitToMenuButtonFromMultiplayer)
            {
                // Fades to black and sets the presentation state that loads the menu.
                App.Singleton.MainPage.TurntoBlack(4f);
                PresentationData.State = PresentationStateId.FadeoutLoadMenu;
            }
            else if (sender == this.ChatIcon)
            {
                // Opens an empty chat box and requests text input for it;
                // InputTextTyper_EndTextEvent handles the result.
                this.MultiplayerSpeechText.Text = "";
                this.MultiplayerSpeechBorder.Visibility = Visibility.Visible;
                Application.Current.AcquiteTextBoxInputClick(this.MultiplayerSpeechBorder, null);
            }
            else if (sender == this.OpenEncyclopediaIcon)
            {
                    // Opening the encyclopedia stops the icon's attention scaling and sets
                    // MaxScrollHeight to 60 plus, for each visible panel, its height plus 10. It
                    // then clamps the scroll, slides the panel in and moves gamepad focus to the
                    // rules view.
                    this.IsEncyclopediaAnimating = false;
                this.MaxScrollHeight = 60; //Initial increase
                for(int i = 0;i < this.StackedEncylcopediaCanvas.Children.Count;i++)
                {
                    if(this.StackedEncylcopediaCanvas.Children[i].Visibility != Visibility.Collapsed)
                    {
                        this.MaxScrollHeight += ((FrameworkElement)this.StackedEncylcopediaCanvas.Children[i]).ActualHeight + 10;
                    }
                }
                this.CapEncyclopediaScrollHeight();
                this.EncyclopediaAnimator.PlayToMax();
                GamepadUI.ActiveUI = GamepadUIViewGameRules.Singleton;
            }
            // Closing slides the panel out, stops any drag and returns gamepad focus to the view
            // that was active before.
            if (sender == this.CloseEncyclopediaButton)
            {
                this.IsEncyclopediaScrolling = false;
                this.EncyclopediaAnimator.PlayToMin();
                AppAudio.PlaySfx(SoundId.InterfaceClickNormal);
                GamepadUI.ActiveUI = GamepadUI.LastActiveUI;
            }
            // Cancel leaves target mode, drops the targets picked so far and hides itself.
            if(sender == this.CancelActionButton)
            {
                this.IsSelectingSpellTarget = false;
                this.SpellLookingForTarget = null;
                this.TargetGroupSelections.Clear();
                this.TargetMapObjectSelections.Clear();
                this.CancelActionButton.Visibility = Visibility.Collapsed;
                AppAudio.PlaySfx(SoundId.InterfaceClickNormal);
            }
                // Quitting or replaying deletes the checkpoint's file named with the "_state"
                // suffix before the fade. Replay and Play Again differ only in the presentation
                // state they request.
                if(sender == this.QuitToMenuButton)
                {
                    PresentationData.State = PresentationStateId.FadeoutLoadMenu;
                    App.Singleton.MainPage.TurntoBlack(4f);
                    AppAudio.PlaySfx(SoundId.InterfaceClick);
                    if (AppData.Checkpoint != null)
                    {
                        CheckpointData.DeleteFile(AppData.Checkpoint.SaveFileName + "_state");
                    }
                }
                else if(sender == this.PlayAgainButton || sender == this.ReplayLevelButton)
                {
                    AppAudio.PlaySfx(SoundId.InterfaceClick);
                    App.Singleton.MainPage.TurntoBlack(4f);
                    if (AppData.Checkpoint != null)
                    {
                        CheckpointData.DeleteFile(AppData.Checkpoint.SaveFileName + "_state");
                    }
                    if(sender == this.ReplayLevelButton)
                    {
                        PresentationData.State = PresentationStateId.FadeOutLoadGameReplay;
                    }
                    else
                    {
                        PresentationData.State = PresentationStateId.FadeoutLoadGameFromAfterVillage;
                    }
                }
            // Moves on to the adventure named by NextAdventure, or plays the completion cutscene
            // when that value is null.
            if(sender == this.TravelVillageTextButton)
            {
                AppAudio.PlaySfx(SoundId.InterfaceClick);
                string nextAdventure = AppData.AdventureXml.GetValue("NextAdventure");
                if (nextAdventure != null)
                {
                    // The next adventure's XML supplies its turn limit and the ids of the heroes
                    // who carry on.
                    XmlData nextAdventureData = AppHelpers.LoadXmlFromPackagedContents("Content/Adventures/" + nextAdventure + ".xml");
                    if (AppData.Checkpoint != null)
                    {
                        // Checkpoint path: the progress meter goes up, the level's score is added
                        // to the total and reset, the turn count restarts at 0, and the lucky
                        // stars and the intervention count are cleared.
                        AppData.Checkpoint.ProgressMeter++;

                        AppData.Checkpoint.AdventureId = nextAdventure + ".xml";
                        AppData.Checkpoint.MapAreaId = string.Empty;
                        AppData.Session.Turn = 0;
                        AppData.Session.TotalScore += AppData.Session.Score;
                        AppData.Session.Score = 0;
                        // Int32.Parse throws if MaxTurns is missing or is not a number.
                        AppData.Session.MaxTurns = Int32.Parse(nextAdventureData.GetValue("MaxTurns"));


                        AppData.Session.LuckyStarsFound = 0;
                        AppData.Session.Azkallor.TimesIntervened = 0;
                        CheckpointData.DeleteFile(AppData.Checkpoint.SaveFileName + "_state");
                        XmlData partyXmlData = nextAdventureData.GetFirstChildType("Characters");
                        // Ids are split on commas and spaces with empty entries removed, so
                        // "Barbarian, Wizard" gives two ids.
                        string[] CharacterIds = partyXmlData.GetValue("Ids").Split(new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);

                        List<MapObject> newParty = new List<MapObject>();
                        // Every current hero is revived with health reset to their Life attribute.
                        // Only heroes whose Id appears in the list stay in the party, and they
                        // keep their existing order.
                        for (int i = 0; i < AppData.Session.HeroRefs.Count; i++)
                        {
                            AppData.Session.HeroRefs[i].Health = AppSupportFunctions.GetAttributeValueFromMapObject(AttributeId.Life, AppData.Session.HeroRefs[i]);
                            AppData.Session.HeroRefs[i].IsHidden = false;
                            AppData.Session.HeroRefs[i].IsDead = false;
                            for (int k = 0; k < CharacterIds.Length; k++)
                            {
                                if (AppData.Session.HeroRefs[i].Id == CharacterIds[k])
                                {
                                    newParty.Add(AppData.Session.HeroRefs[i]);
                                    break;
                                }
                            }
                        }
                        // HeroRefs is replaced by the filtered list, so heroes left out are no
                        // longer referenced by the session.
                        AppData.Session.HeroRefs = newParty;
                        AppData.Checkpoint.IsInVillage = true;
                        // Only the exact value "false" skips the village. The level then loads
                        // directly instead of going through the village cutscene.
                        if (AppData.AdventureXml.GetValue("VisitVillage") == "false")
                        {
                            AppData.Checkpoint.IsInVillage = false;
                            App.Singleton.MainPage.TurntoBlack(4f);
                            PresentationData.State = PresentationStateId.FadeoutLoadGame;
                        }
                        else
                        {
                            AppFunctionsManager.LoadCutscene(CutsceneId.Village);
                        }
                        // Live session values are copied into the checkpoint before both disk
                        // saves, so the saves capture the reset party and counters.
                        AppData.Checkpoint.SaveLiveDataToVariables();
                        AppData.Checkpoint.SaveToDisk();
                        AppData.Checkpoint.SaveToDiskAfterVillage();
                    }
                    else
                    {
                        // Without a checkpoint, the next adventure file is loaded as a fresh XML
                        // game.
                        AppData.SelectedAdventureToPlay = nextAdventure + ".xml";
                        App.Singleton.MainPage.TurntoBlack(4f);
                        PresentationData.State = PresentationStateId.FadeoutLoadXmlGame;
                    }
                }
                else
                {
                    AppFunctionsManager.LoadCutscene(CutsceneId.GameCompleted);
                }
            }
            if (sender == this.CloseHowToPlayTextButton)
            {
                this.HowToPlayGrid.Visibility = Visibility.Collapsed;
            }
        }

        private void ToggleActiveInterface(GameInterfaceId id)
        {
            GameInterfaceId clicked = GameInterfaceId.None;
            switch (id)
            {
                case GameInterfaceId.CharacterSheet:
                {
                    break;
                }
            }
        }

        private void ReturnToVillage_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            AppData.IsViewingMap = false;
        }

        private void SetupPartyReadyText_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            AppFunctionsManager.LeaveTavernAndStartAdventure();
        }

        private void CloseShopButton_Click(object sender, RoutedEventArgs e)
        {
            AppFunctionsManager.StopInteracting(AppData.Session.HeroTurnRef);
        }

        /// <summary>
        /// Returns the interface to its start-of-level state. It hides overlays and prompts, leaves
        /// target mode, clears the walking cache object, resets the tutorial sweep and the
        /// encyclopedia scroll, and restarts the looping and encyclopedia animators.
        /// </summary>
        public void Reset()
        {
            this.XboxContinue.Opacity = 0.0f;
            this.XboxContinue.Visibility = Visibility.Collapsed;

            this.WhiteGloveHelper.Visibility = Visibility.Collapsed;
            this.MapControl.GridHighlight.Visibility = Visibility.Collapsed;
            this.MultiplayerSpeechBorder.Visibility = Visibility.Collapsed;
            this.IsQuestingVisible = false;
            this.QuestBorder.Visibility = Visibility.Collapsed;
            this.HasTriggerredClickHourglass = false;
            this.IsSelectingSpellTarget = false;
            this.LastTurnDetected = 0;
            this.CancelActionButton.Visibility = Visibility.Collapsed;
            this.EnemyTurnBorder.Visibility = Visibility.Collapsed;
            this.EnemyTurnBackground.Visibility = Visibility.Collapsed;
           
            this.HowToPlayGrid.Visibility = Visibility.Collapsed;
            this.LastMapObjectCheckForWalking = null;
            
            this.VictoryScreen.Visibility = Visibility.Collapsed;
            this.LerpFactorCooldownForScrollingTutorial = 0;
            this.EncyclopediaScrollValue = 30;
            this.LastScrollValueHeight = 30;
            this.IsEncyclopediaScrolling = false;
            this.CapEncyclopediaScrollHeight();
            this.EncyclopediaArrow.Visibility = Visibility.Collapsed;

            this.LerpFactorForScrollingTutorial = 0;
            this.ShowHideQuest(false);
            // AnimatorLoop starts at 1 and plays toward its maximum. The encyclopedia starts
            // closed at 0, which UpdateInterfaceBar turns into a collapsed panel.
            this.AnimatorLoop.LerpValue = 1;
            this.AnimatorLoop.PlayToMax();
            this.EncyclopediaAnimator.LerpValue = 0;
            this.EncyclopediaAnimator.PlayToMin();
            this.CapEncyclopediaScrollHeight();
        }

        private void EditorButton_Click(object sender, MouseButtonEventArgs e)
        {
            AppFunctionsManager.LoadEditor();
        }

        /// <summary>
        /// A click commits the label currently shown by UpdateDiceRoller as the roll's outcome.
        /// </summary>
        private void DiceRollerBackdrop_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            AppFunctionsManager.DiceRoll(this.DiceRollStringIndex);
        }

	    /// <summary>
	    /// Focuses the map and records where the press started. Restarting the map tooltip delay
	    /// means that a hold of 0.4 without a drag shows the cell tooltip in UpdateVisuals.
	    /// </summary>
	    private void MapControl_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.MapControl.Focus();
                this.MapControl.IsLeftButtonDown = true;
                this.MapControl.LeftButtonDownPosition = e.GetPosition(this.MapControl);
            this.MapTooltilShowDelayCounter = 0.0f;
        }

	    public void OnLeftButtonDown(MouseButtonEventArgs e)
	    {
        }

	    public void OnDoubleLeftButtonUp(MouseButtonEventArgs e)
	    {
        }

	    /// <summary>
	    /// Any left button release ends a pending belt tooltip press, so the next tooltip needs a
	    /// new press.
	    /// </summary>
	    public void OnLeftButtonUp(MouseButtonEventArgs e)
	    {
	        this.SelectedTooltipElement = null;
	        this.SelectedTooltipItem = null;
        }
        public void OnMouseMove(MouseButtonEventArgs e)
	    {
        }

	    public void OnRightButtonDown(MouseButtonEventArgs e)
	    {
        }

	    public void OnRightButtonUp(MouseButtonEventArgs e)
	    {
        }

        /// <summary>
        /// Key shortcuts. Alpha1 plus i passes belt child i to OnButtonClick, C calls
        /// ToggleActiveInterface, and Space centres the map on the turn hero. F6 sets the boss as
        /// defeated, F8 ends the game on the victory screen, and F7 marks every hero dead. Escape
        /// clears the target selection and advances dialogue, and S ends the turn in the idle
        /// state.
        /// </summary>
        public void OnAppKeyDown(UnityEngine.KeyCode key)
        {
            for (int i = 0;i < this.BeltIconsPanel.Children.Count;i++)
            {
                // Key codes are compared by offset, so Alpha1 selects child 0 and Alpha3 selects
                // child 2. This loop runs over every child, including the last.
                if (key == UnityEngine.KeyCode.Alpha1 + i)
                {
                    this.OnButtonClick(this.BeltIconsPanel.Children[i], null);
                    break;
                }
            }
            if (key == UnityEngine.KeyCode.C)
            {
                ToggleActiveInterface(GameInterfaceId.CharacterSheet);
            }
            else if (key == UnityEngine.KeyCode.Space)
            {
                this.MapControl.CenterToObject(AppData.Session.HeroTurnRef, CenterAnimationId.Default);
            }
            else if (key == UnityEngine.KeyCode.F6)
            {
                AppData.Session.Data.BossDefeated = true;
            }
            else if (key == UnityEngine.KeyCode.F8)
            {
                AppData.Session.Data.GameEnded = true;
                AppData.Session.State = InGameStateId.VictoryScreen;
            }
            else if (key == UnityEngine.KeyCode.F7)
            {
                for (int i = 0; i < AppData.Session.HeroRefs.Count; i++)
                {
                    AppData.Session.HeroRefs[i].IsDead = true;
                }
            }
            else if (key == UnityEngine.KeyCode.F12)
            {
            }
            else if (key == UnityEngine.KeyCode.Escape)
            {
                // Escape clears the target state but leaves CancelActionButton visibility
                // unchanged.
                this.IsSelectingSpellTarget = false;
                this.SpellLookingForTarget = null;
                this.TargetGroupSelections.Clear();
                this.TargetMapObjectSelections.Clear();
                if (AppData.Session.State == InGameStateId.Dialogue)
                {
                    AppFunctionsManager.ContinueDialogue();
                }
            }
            else if (key == UnityEngine.KeyCode.S)
            {
                // S ends the turn without the multiplayer turn check or the packet that the
                // hourglass sends.
                if(AppData.Session.State == InGameStateId.None)
                {
                    AppFunctionsManager.EndofTurn(0);
                }
            }
        }

        public void OnAppKeyUp(UnityEngine.KeyCode key)
        {
        }

        /// <summary>
        /// Per-frame entry point. It positions screen-relative elements, runs the update helpers in
        /// a fixed order followed by the map's own update, and hides the game interface during
        /// cutscenes. It then highlights the hourglass under touch, sizes the map canvas to the
        /// current area, pulses the turns-left text, and finally chooses between the belt tooltip
        /// and the map hold tooltip.
        /// </summary>
        public void UpdateVisuals(float timeElapsed, float timeElapsedStart)
        {
            MapArea mapRef = null;
            
            this.MousePosition =  Application.Current.MousePosition;
            MainMenu.CheckForMouseOverOrTouchScaleEffect(this.CloseEncyclopediaButton.Parent);
            // Centres the photo horizontally in unscaled units: (control width times the reverse
            // scale, minus the photo width) / 2.
            Canvas.SetLeft(this.crystalWizardCGPhoto, (((this.ActualWidth * Application.Current.ScaleFactorReverse) - crystalWizardCGPhoto.Width) / 2.0f));
            Canvas.SetTop(this.crystalWizardCGPhoto, 0);
            // The right margin of the summon speech box follows the aspect ratio through fullRatio
            // = 1 - (16/9 - width/height). At 16:9 this is 1 and the margin is 455; at 4:3 it is
            // about 0.556 and the margin about 253; at 21:9 it is about 1.556 and the margin about
            // 708.
            float desiredRatio = 16.0f / 9.0f;
            float ratioScreen = this.ActualWidth / this.ActualHeight;
            float difference = desiredRatio - ratioScreen;
            float fullRatio = 1 - difference;
            this.AzkalorSpeechBorderSummon.Margin = new Thickness(0, this.AzkalorSpeechBorderSummon.Margin.Top,455*fullRatio, 0);
            // The area comes from the turn hero when there is one and otherwise from the first
            // hero, so HeroRefs must not be empty here.
            mapRef = AppData.Session.HeroRefs[0].MapAreaRef;
            if (AppData.Session.HeroTurnRef != null)
            {
                mapRef = AppData.Session.HeroTurnRef.MapAreaRef;
            }
            // The helpers run in this order every frame. UpdateInterfaceBar reads
            // ActiveUnitAlphaAnimation before UpdateCursor advances it, so it uses the previous
            // frame's pulse value.
            this.UpdateChildren(timeElapsed, timeElapsedStart);
            this.UpdateSkillButtons(timeElapsed, timeElapsedStart);
            this.UpdateInterfaceBar(timeElapsed, timeElapsedStart);
            this.UpdateMap(timeElapsed, timeElapsedStart);
            this.UpdateCursor(timeElapsed, timeElapsedStart);
            this.UpdateDiceRoller(timeElapsed, timeElapsedStart);
            this.UpdateShop(timeElapsed, timeElapsedStart);
            this.UpdateInput(timeElapsed, timeElapsedStart);
            this.UpdateAzkallor(timeElapsed, timeElapsedStart);
            this.UpdateTutorial(timeElapsed, timeElapsedStart);
            this.UpdateSkullRoll(timeElapsed, timeElapsedStart);
            this.MapControl.UpdateVisuals(timeElapsed, timeElapsedStart);
            if (AppData.Session.IsPlayingCutscene)
            {
                this.GameInterfaceScreen.Visibility = Visibility.Collapsed;
            }
            else
            {
                this.GameInterfaceScreen.Visibility = Visibility.Visible;    
            }
            // The hourglass glows orange only while IsTouchedAt reports its rectangle and the
            // pointer is inside that rectangle.
            if(Application.IsTouchedAt(this.stoneHourglass.ScreenCoordinates) && Application.IsMouseInside(this.stoneHourglass.ScreenCoordinates, Application.Current.MousePosition.X, Application.Current.MousePosition.Y))
            {
                this.stoneHourglass.IsHighlighted = true;
                this.stoneHourglass.HighlightedColor = Color.FromArgb(255, 255, 128, 0);
            }
            else
            {
                this.stoneHourglass.IsHighlighted = false;
            }
            // The overlay canvas spans the whole area in pixels and moves with the map scroll
            // offset.
            this.MapInterfaceCanvas.Width = mapRef.Width * AppConstants.GridWidth;
            this.MapInterfaceCanvas.Height = mapRef.Height * AppConstants.GridHeight;
            this.MapInterfaceCanvas.Margin = new Thickness(this.MapControl.MapScrolling.X, this.MapControl.MapScrolling.Y, 0, 0);
            
            // The hourglass and its tablet rotate about their centres by the session's hourglass
            // rotation.
            this.stoneHourglass.RotationAngle = AppData.Session.Data.HourglassRotation;
            this.stoneHourglass.RotationCenterX = 0.5f;
            this.stoneHourglass.RotationCenterY = 0.5f;

            this.stoneHourglassTablet.RotationAngle = AppData.Session.Data.HourglassRotation;
            this.stoneHourglassTablet.RotationCenterX = 0.5f;
            this.stoneHourglassTablet.RotationCenterY = 0.5f;

            // Turns-left text pulse. With more than 40 turns left, min and max are both 1, so the
            // text stays opaque. With 40 or fewer it pulses between 0.5 and 1 at speed 1.5, about
            // 0.33 per half cycle; with 15 or fewer it pulses at speed 2, 0.25 per half cycle.
            float minAlpha = 1;
            float maxAlpha = 1;
            float pulseSpeed = 1;
            if(AppData.Session.MaxTurns - AppData.Session.Turn <= 15)
            {
                pulseSpeed = 2;
                minAlpha = 0.5f;
            }
            else if (AppData.Session.MaxTurns - AppData.Session.Turn <= 40)
            {
                pulseSpeed = 1.5f;
                minAlpha = 0.5f;
            }
            this.HourglassAlphaAnimation += this.HourglassAlphaAnimationSpeed * timeElapsed * pulseSpeed;
            if (this.HourglassAlphaAnimation >= maxAlpha)
            {
                this.HourglassAlphaAnimation = maxAlpha;
                this.HourglassAlphaAnimationSpeed = -1;
            }
            else if (this.HourglassAlphaAnimation <= minAlpha)
            {
                this.HourglassAlphaAnimation = minAlpha;
                this.HourglassAlphaAnimationSpeed = 1;
            }
            this.GameHourglassTimeText.Opacity = this.HourglassAlphaAnimation;


            MainMenu.CheckForMouseOverOrTouch(this.TravelVillageTextButton, Color.FromArgb(255, 255, 128, 0));
            MainMenu.CheckForMouseOverOrTouch(this.PlayAgainButton, Color.FromArgb(255, 255, 128, 0));
            MainMenu.CheckForMouseOverOrTouch(this.ReplayLevelButton, Color.FromArgb(255, 255, 128, 0));
            MainMenu.CheckForMouseOverOrTouch(this.QuitToMenuButton, Color.FromArgb(255, 255, 128, 0));
            MainMenu.CheckForMouseOverOrTouch(this.QuitToMenuButtonFromMultiplayer, Color.FromArgb(255, 255, 128, 0));
            // Both tooltip timers run every frame; their press handlers reset them to 0.
            this.TooltipDelayShowCounter += timeElapsed;
            this.MapTooltilShowDelayCounter += timeElapsed;
            // A held belt press wins. Its tooltip is anchored at the horizontal centre of the
            // icon's top edge.
            if(this.ShouldTooltipBeVisible())
            {
                App.Singleton.MainPage.PopulateTooltipFrom(this.SelectedTooltipItem.Object,this.SelectedTooltipElement.ScreenCoordinates.X + this.SelectedTooltipElement.ScreenCoordinates.Width / 2.0f, this.SelectedTooltipElement.ScreenCoordinates.Y);
            }
            else if (this.MapControl.IsLeftButtonDown && this.MapTooltilShowDelayCounter >= 0.4f)
            {
                // Map hold tooltip. It needs a turn hero. If no tooltip was visible last frame, a
                // press that has moved shows nothing and the method returns. Once the tooltip is
                // showing, it keeps following the cell under the cursor even during a drag.
                if (AppData.Session.HeroTurnRef != null)
                {
                    if(App.Singleton.MainPage.TooltipVisibilityLastFrame == false)
                    {
                        if(this.MapControl.HasMouseMovedWhileLeftButtonDown)
                        {
                            return;
                        }
                    }
                    App.Singleton.MainPage.ShowTooltipFromGridPosition(this.MapControl.MouseGridPosition,AppData.Session.HeroTurnRef.MapAreaRef, true);
                }
            }
        }

        /// <summary>
        /// True once a belt item has been pressed and at least 0.27 has passed since the press.
        /// </summary>
        private bool ShouldTooltipBeVisible()
        {
            if (this.SelectedTooltipItem != null && this.TooltipDelayShowCounter >= 0.27f)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Passes the frame to each direct child of LayoutRoot that implements IUpdateVisuals;
        /// deeper descendants are not visited here.
        /// </summary>
        private void UpdateChildren(float timeElapsed, float timeElapsedStart)
        {
            for (int i = 0; i < this.LayoutRoot.Children.Count; i++)
            {
                IUpdateVisuals update = this.LayoutRoot.Children[i] as IUpdateVisuals;
                if (update != null)
                {
                    update.UpdateVisuals(timeElapsed, timeElapsedStart);
                }
            }
        }

        

        /// <summary>
        /// Skull of fate visuals. A sphere for the first intervention hero fades in. The closed
        /// skull shows while the intervention waits for a roll, and the open skull and result text
        /// show while results are processed. The roll highlight pulses for whoever may roll.
        /// </summary>
        private void UpdateSkullRoll(float timeElapsed, float timeElapsedStart)
        {
            if (AppData.Session != null)
            {
                //Sphere update
                if (AppData.Session.Azkallor.InterventionHeroes.Count > 0)
                {
                    // Only the first intervention hero's sphere is shown. The other two are hidden
                    // and set to 0, so they start from zero next time. The shown sphere's opacity
                    // grows by the elapsed time and reaches 1 after one unit.
                    if (AppData.Session.Azkallor.InterventionHeroes[0].Id == "Barbarian")
                    {
                        this.sphereDwarf.Visibility = Visibility.Collapsed;
                        this.sphereWizard.Visibility = Visibility.Collapsed;
                        this.sphereDwarf.Opacity = 0;
                        this.sphereWizard.Opacity = 0;

                        this.sphereBarbarian.Visibility = Visibility.Visible;
                        this.sphereBarbarian.Opacity += timeElapsed;
                        if (this.sphereBarbarian.Opacity >= 1)
                        {
                            this.sphereBarbarian.Opacity = 1;
                        }
                    }
                    else if (AppData.Session.Azkallor.InterventionHeroes[0].Id == "Wizard")
                    {
                        this.sphereBarbarian.Visibility = Visibility.Collapsed;
                        this.sphereDwarf.Visibility = Visibility.Collapsed;
                        this.sphereBarbarian.Opacity = 0;
                        this.sphereDwarf.Opacity = 0;

                        this.sphereWizard.Visibility = Visibility.Visible;
                        this.sphereWizard.Opacity += timeElapsed;
                        if (this.sphereWizard.Opacity >= 1)
                        {
                            this.sphereWizard.Opacity = 1;
                        }
                    }
                    else if (AppData.Session.Azkallor.InterventionHeroes[0].Id == "DwarfHero")
                    {
                        this.sphereWizard.Visibility = Visibility.Collapsed;
                        this.sphereBarbarian.Visibility = Visibility.Collapsed;
                        this.sphereBarbarian.Opacity = 0;
                        this.sphereWizard.Opacity = 0;

                        this.sphereDwarf.Visibility = Visibility.Visible;
                        this.sphereDwarf.Opacity += timeElapsed;
                        if (this.sphereDwarf.Opacity >= 1)
                        {
                            this.sphereDwarf.Opacity = 1;
                        }
                    }
                    else
                    {
                        this.sphereWizard.Visibility = Visibility.Collapsed;
                        this.sphereDwarf.Visibility = Visibility.Collapsed;
                        this.sphereBarbarian.Visibility = Visibility.Collapsed;
                        this.sphereWizard.Opacity = -1;
                        this.sphereDwarf.Opacity = -1;
                        this.sphereBarbarian.Opacity = -1;
                    }
                    // The spheres bob vertically with a top margin of 75 + Lerp(-11, 2, loop
                    // value): 64 at a loop value of 0 and 77 at 1.
                    this.sphereBarbarian.Margin = new Thickness(this.sphereBarbarian.Margin.Left, 75 + AppHelpers.Lerp(-11, 2, this.AnimatorLoop.LerpValue), 0, 0);
                    this.sphereDwarf.Margin = new Thickness(this.sphereDwarf.Margin.Left, 75 + AppHelpers.Lerp(-11, 2, this.AnimatorLoop.LerpValue), 0, 0);
                    this.sphereWizard.Margin = new Thickness(this.sphereWizard.Margin.Left, 75 + AppHelpers.Lerp(-11, 2, this.AnimatorLoop.LerpValue), 0, 0);
                }
                else
                {
                    this.sphereBarbarian.Visibility = Visibility.Collapsed;
                    this.sphereDwarf.Visibility = Visibility.Collapsed;
                    this.sphereWizard.Visibility = Visibility.Collapsed;
                    this.sphereBarbarian.Opacity = 0;
                    this.sphereDwarf.Opacity = 0;
                    this.sphereWizard.Opacity = 0;
                }
                //Visibility to move to global map
                if (AppData.Session.State == InGameStateId.AzkallorIntervention || AppData.Session.State == InGameStateId.AzkallorInterventionRollSkull)
                {
                    // The closed skull is visible during the intervention and while waiting for
                    // the roll.
                    this.SkullRollClosed.Visibility = Visibility.Visible;
                }
                else
                {
                    this.SkullRollClosed.Visibility = Visibility.Collapsed;
                }
                //If we are processing our skull result then turn the Skull to an Open Skulled picture with Number out.

                if (AppData.Session.State == InGameStateId.AzkallorInterventionRollSkullProccessingResults)
                {
                    // The results phase swaps in the open skull and the container of the result
                    // text.
                    this.SkullRollOpen.Visibility = Visibility.Visible;
                    this.SkullRollNumber.Parent.Visibility = Visibility.Visible;

                }
                else
                {
                    this.SkullRollNumber.Parent.Visibility = Visibility.Collapsed;
                    this.SkullRollOpen.Visibility = Visibility.Collapsed;
                }
                // Only the player who may roll sees the pulsing highlight. In multiplayer that is
                // the summoned player during the roll state; in singleplayer, the highlight shows
                // whenever the roll state is active.
                bool IsMySkullRoll = false;
                if (AppData.Session.SessionModeId == GameSessionModeId.Multiplayer)
                {
                        if (AppData.Session.State == InGameStateId.AzkallorInterventionRollSkull && AppSupportFunctions.IsMultiplayerHeroSummonedForSkullofFate(AppData.NetworkScript.MyPlayer.PlayerIndex))
                        {
                            IsMySkullRoll = true;
                        }
                }
                else
                {
                    if (AppData.Session.State == InGameStateId.AzkallorInterventionRollSkull)
                    {
                        IsMySkullRoll = true;
                    }
                }
                if (IsMySkullRoll)
                {
                    this.SkullRollHighlight2.Visibility = Visibility.Visible;
                    // Highlight opacity is a triangle wave from 0 to 1 and back at 2 per unit of
                    // time, one full cycle per unit. It resets to 0 whenever the roll is not
                    // available.
                    this.SkullAlphaAnimation += this.SkullAlphaAnimationSpeed * timeElapsed;
                    if (this.SkullAlphaAnimation >= 1)
                    {
                        this.SkullAlphaAnimation = 1;
                        this.SkullAlphaAnimationSpeed = -2;
                    }
                    else if (this.SkullAlphaAnimation <= 0)
                    {
                        this.SkullAlphaAnimation = 0;
                        this.SkullAlphaAnimationSpeed = 2;
                    }
                    this.SkullRollHighlight2.Opacity = this.SkullAlphaAnimation;
                }
                else
                {
                    this.SkullAlphaAnimation = 0;
                    this.SkullRollHighlight2.Visibility = Visibility.Collapsed;
                }
                //Set the text of the newly decided fate of the skull.
                switch (AppData.Session.Azkallor.InterventionId)
                {
                    // Result text by intervention kind. LoseGold shows the amount from GoldChange,
                    // Custom shows CustomSkullRollText, and any unlisted id shows its enum name.
                    case AzkallorInterventionId.Gain1HealthPoint:
                        {
                            this.SkullRollNumber.Text = "Gain 1 health point!";
                        }
                        break;
                    case AzkallorInterventionId.Lose1Health:
                        {
                            this.SkullRollNumber.Text = "Lose 1 health!";
                        }
                        break;
                    case AzkallorInterventionId.GainExtraAction:
                        {
                            this.SkullRollNumber.Text = "Gain an extra action!";
                        }
                        break;
                    case AzkallorInterventionId.NothingHappens:
                        {
                            this.SkullRollNumber.Text = "Nothing happens!";
                        }
                        break;
                    case AzkallorInterventionId.Lose2Health:
                        {
                            this.SkullRollNumber.Text = "Lose 2 health!";
                        }
                        break;
                    case AzkallorInterventionId.LoseGold:
                        {
                            this.SkullRollNumber.Text = "Lose " + AppData.Session.Azkallor.GoldChange + " gold!";
                        }
                        break;
                    case AzkallorInterventionId.RiseDead:
                        {
                            this.SkullRollNumber.Text = "Rise from the Dead!";
                        }
                        break;
                    case AzkallorInterventionId.LoseTurn:
                        {
                            this.SkullRollNumber.Text = "Lose your next turn!";
                        }
                        break;
                    case AzkallorInterventionId.LoseTurnActions:
                        {
                            this.SkullRollNumber.Text = "Lose your actions!";
                        }
                        break;
                    case AzkallorInterventionId.Custom:
                        {
                            this.SkullRollNumber.Text = AppData.Session.Azkallor.CustomSkullRollText;
                        }
                        break;
                    default:
                        {
                            this.SkullRollNumber.Text = AppData.Session.Azkallor.InterventionId.ToString();
                        }
                        break;
                }
            }
        }

        private void UpdateInput(float timeElapsed, float timeElapsedStart)
        {
            
        }

        /// <summary>
        /// Shows the narrator's speech bubble, in quotes, whenever the session text is non-empty in
        /// game state, and hides it otherwise.
        /// </summary>
        private void UpdateAzkallor(float timeElapsed, float timeElapsedStart)
        {
            if (AppData.State == AppState.Game)
            {
                if (AppData.Session.Azkallor.Text == null || AppData.Session.Azkallor.Text == string.Empty)
                {
                    this.AzkalorSpeechBorder.Visibility = Visibility.Collapsed;
                    this.AzkalorSpeechText.Text = "";
                    this.AzkalorSpeechTextSummon.Text = "";
                }
                else
                {
                    this.AzkalorSpeechBorder.Visibility = Visibility.Visible;
                    this.AzkalorSpeechText.Text = "\"" + AppData.Session.Azkallor.Text + "\"";
                    this.AzkalorSpeechTextSummon.Text = "\"" + AppData.Session.Azkallor.Text + "\"";
                }
            }
            else
            {
                this.AzkalorSpeechBorder.Visibility = Visibility.Collapsed;
            }
            // In the three intervention states, the crystal ball scene shows and any held map
            // press is dropped, so no drag or hold tooltip carries over.
            if (AppData.Session.State == InGameStateId.AzkallorIntervention || AppData.Session.State == InGameStateId.AzkallorInterventionRollSkull || AppData.Session.State == InGameStateId.AzkallorInterventionRollSkullProccessingResults)
            {
                this.CrystalBallScene.Visibility = Visibility.Visible;
                this.MapControl.IsLeftButtonDown = false;
            }
            else
            {
                this.CrystalBallScene.Visibility = Visibility.Collapsed;
            }
            // The map layer is hidden exactly while the crystal ball scene is visible.
            if(this.CrystalBallScene.Visibility == Visibility.Collapsed)
            {
                this.MapControl.LayerContainer.Visibility = Visibility.Visible;
            }
            else
            {
                this.MapControl.LayerContainer.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// The overview map canvas follows AppData.IsViewingMap.
        /// </summary>
        private void UpdateMap(float timeElapsed, float timeElapsedStart)
        {
            if (AppData.IsViewingMap)
            {
                this.MapCanvas.Visibility = Visibility.Visible;
            }
            else
            {
                this.MapCanvas.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Picks a map object for the tutorial arrow. Before the first move, and while the turn
        /// hero has moves left, it points at whatever is two cells to the right of the hero.
        /// Otherwise, while any listed tutorial step is undone, it scans the explored square around
        /// the hero row by row. It returns the first object whose kind and state match an undone
        /// step, such as a closed door while opening a door is still untried.
        /// </summary>
        private MapObject FindBestTutorialMapObject()
        {
            if (AppData.Session.HeroTurnRef == null)
            {
                return null;
            }
            List<MapObject> tiles;
            if(AppData.Checkpoint.TutorialHasUsedMoveFirsTime == false)
            {
                if(AppData.Session.HeroTurnRef != null && AppData.Session.HeroTurnRef.MovesRemaining > 0)
                {
                    // Offset (2, 0) means the same row, two columns to the right. The first object
                    // on that cell is returned.
                    tiles = AppSupportFunctions.TilesAt(AppData.Session.HeroTurnRef.Position + new GridCell(2,0), AppData.Session.HeroTurnRef.MapAreaRef);
                    if(tiles != null && tiles.Count > 0)
                    {
                        return tiles[0];
                    }
                }
            }
            // True while at least one of the seven listed steps is still false; it gates the scan
            // below.
            bool IsTutorialComplete = AppData.Checkpoint.TutorialHasUsedTrigger == false ||
                AppData.Checkpoint.TutorialHasBreakedTreasure == false ||
                AppData.Checkpoint.TutorialHasUsedOpenDoor == false ||
                AppData.Checkpoint.TutorialHasUsedAttack == false ||
                AppData.Checkpoint.TutorialHasSearch == false ||
                AppData.Checkpoint.TutorialHasOpenedChest == false ||
                AppData.Checkpoint.TutorialHasUsedSecretPassage == false;


            if (IsTutorialComplete)
            {
                // The bounds run from -10 inclusive to 10 exclusive, so the square is 20 cells
                // wide and reaches 10 left and up but only 9 right and down.
                for (int y = -10; y < 10; y++)
                {
                    for (int x = -10; x < 10; x++)
                    {
                        if (AppSupportFunctions.IsTileExplored(AppData.Session.HeroTurnRef.MapAreaRef, new GridCell(x, y) + AppData.Session.HeroTurnRef.Position))
                        {
                            tiles = AppSupportFunctions.TilesAt(new GridCell(x, y) + AppData.Session.HeroTurnRef.Position, AppData.Session.HeroTurnRef.MapAreaRef);
                            if (tiles != null)
                            {
                                for (int i = 0; i < tiles.Count; i++)
                                {
                                    // The checks run in this order for each object, and each pairs
                                    // an object state with the matching undone step. A monster
                                    // qualifies for the attack step whatever its state.
                                    if (tiles[i].Type == MapObjectType.Trigger && tiles[i].HasTriggered == false && AppData.Checkpoint.TutorialHasUsedTrigger == false)
                                    {
                                        return tiles[i];
                                    }
                                    else if (tiles[i].Type == MapObjectType.BreakableTreasure && tiles[i].IsBroken == false && AppData.Checkpoint.TutorialHasBreakedTreasure == false)
                                    {
                                        return tiles[i];
                                    }
                                    else if (tiles[i].Type == MapObjectType.Door && tiles[i].IsOpen == false && AppData.Checkpoint.TutorialHasUsedOpenDoor == false)
                                    {
                                        return tiles[i];
                                    }
                                    else if (tiles[i].Type == MapObjectType.Character && tiles[i].CharacterType == CharacterTypeId.Monster && AppData.Checkpoint.TutorialHasUsedAttack == false)
                                    {
                                        return tiles[i];
                                    }
                                    else if (tiles[i].Type == MapObjectType.Searchable && tiles[i].HasSearched == false && AppData.Checkpoint.TutorialHasSearch == false)
                                    {
                                        return tiles[i];
                                    }
                                    else if (tiles[i].Type == MapObjectType.Teleporter && tiles[i].IsHidden == false && AppData.Checkpoint.TutorialHasUsedSecretPassage == false)
                                    {
                                        return tiles[i];
                                    }
                                    else if (tiles[i].Type == MapObjectType.Chest && tiles[i].IsOpen == false && AppData.Checkpoint.TutorialHasOpenedChest == false)
                                    {
                                        return tiles[i];
                                    }
                                    
                                }
                            }
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Positions the tutorial arrows each frame; both are hidden first and shown again only
        /// when a target is found. The map arrow points at an object from
        /// FindBestTutorialMapObject, at the dwarf or the trap for the disarm hint, or at a hero
        /// able to act after three wrong-hero attempts. The screen arrow points at a belt icon or
        /// at the hourglass. After a door has been opened and before the map has been scrolled,
        /// both give way to an arrow sweeping diagonally across the screen centre.
        /// </summary>
        private void UpdateTutorial(float timeElapsed, float timeElapsedStart)
        {
            this.ArrowHelper.Visibility = Visibility.Collapsed;
            this.MapControl.ArrowHelper1.Visibility = Visibility.Collapsed;
            // The bounce advances before the early returns, so its motion stays continuous.
            this.AnimationArrowY += this.AnimationArrowSpeed * timeElapsed;
            if (this.AnimationArrowY >= 5)
            {
                this.AnimationArrowY = 5;
                this.AnimationArrowSpeed = -40;
            }
            else if (this.AnimationArrowY <= -5)
            {
                this.AnimationArrowY = -5;
                this.AnimationArrowSpeed = 40;
            }
            // Dialogue, time-up, and play without a checkpoint show no tutorial arrows.
            if (AppData.Session.State == InGameStateId.Dialogue || AppData.Session.State == InGameStateId.TimeIsUp)
            {
                return;
            }
            if(AppData.Checkpoint == null)
            {
                return;
            }

            FrameworkElement elementToPointTo = null;
            MapObject objectToPointTo = this.FindBestTutorialMapObject();


            if (AppData.Session.HeroTurnRef != null && AppData.Session.State == InGameStateId.None)
            {
                MapObject dwarfHero = null;
                for (int i = 0; i < AppData.Session.HeroRefs.Count; i++)
                {
                    if (AppData.Session.HeroRefs[i].Id == "DwarfHero")
                    {
                        dwarfHero = AppData.Session.HeroRefs[i];
                        break;
                    }
                }
                // Disarm hint: only when no other target was found, the trap step is undone and
                // the party has a hero with Id DwarfHero carrying spellDisarmTrap.
                if (objectToPointTo == null && AppData.Checkpoint.TutorialHasDisarmedTrap == false && dwarfHero != null)
                {
                    bool hasDisarmTrap = false;
                    for (int i = 0; i < dwarfHero.Items.Count; i++)
                    {
                        if (dwarfHero.Items[i].Object.Id == "spellDisarmTrap")
                        {
                            hasDisarmTrap = true;
                            break;
                        }
                    }
                    if (hasDisarmTrap)
                    {
                        for (int y = -10; y < 10; y++)
                        {
                            for (int x = -10; x < 10; x++)
                            {
                                if (AppSupportFunctions.IsTileExplored(AppData.Session.HeroTurnRef.MapAreaRef, new GridCell(x, y) + AppData.Session.HeroTurnRef.Position))
                                {
                                    List<MapObject> tiles = AppSupportFunctions.TilesAt(new GridCell(x, y) + AppData.Session.HeroTurnRef.Position, AppData.Session.HeroTurnRef.MapAreaRef);
                                    if (tiles != null)
                                    {
                                        for (int i = 0; i < tiles.Count; i++)
                                        {
                                            // A visible, armed trap in the explored square
                                            // triggers the hint. With the dwarf out of moves or
                                            // actions, nothing is pointed at. If another hero has
                                            // the turn, the arrow points at the dwarf. If the
                                            // dwarf has it, the arrow points at the belt icon
                                            // holding the spell, or at the trap once target mode
                                            // is on. Each break leaves only the per-tile loop, so
                                            // later cells of the square are still scanned and can
                                            // replace the target.
                                            if (tiles[i].Type == MapObjectType.Trap && tiles[i].IsDisarmed == false && tiles[i].IsHidden == false)
                                            {
                                                if (dwarfHero.MovesRemaining <= 0 || dwarfHero.ActionsRemaining <= 0)
                                                {
                                                    break;
                                                }
                                                if (AppData.Session.HeroTurnRef != dwarfHero)
                                                {
                                                    objectToPointTo = dwarfHero;
                                                    break;
                                                }
                                                else
                                                {
                                                    if (!this.IsSelectingSpellTarget)
                                                    {
                                                        for (int i2 = 0; i2 < this.BeltIconsPanel.Children.Count - 1; i2++)
                                                        {
                                                            if (((Border)this.BeltIconsPanel.Children[i2]).Background != null)
                                                            {
                                                                // A belt icon's Tag is the { slot, index, item }
                                                                // array set by UpdateSkillButtons, and element 2 is
                                                                // the ItemHolder.
                                                                object[] clientTag2 = (object[])((Border)this.BeltIconsPanel.Children[i2]).Tag;
                                                                if (clientTag2 != null)
                                                                if (((ItemHolder)clientTag2[2]).Object.Id == "spellDisarmTrap")
                                                                {
                                                                    ItemHolder itemHolder = clientTag2[2] as ItemHolder;
                                                                        elementToPointTo = this.BeltIconsPanel.Children[i2] as Border;
                                                                }
                                                            }
                                                        }
                                                        
                                                    }
                                                    else
                                                    {
                                                        objectToPointTo = tiles[i];
                                                    }
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                // Elixir hint: for the turn hero with Id Barbarian at 4 health or less with moves
                // left, the arrow points at the belt icon holding spellElixirLife.
                if (objectToPointTo == null && AppData.Checkpoint.TutorialHasUsedElixir == false)
                {
                    //Check if barbarian heroine
                    if (AppData.Session.HeroTurnRef.Id == "Barbarian")
                    {
                        if (AppData.Session.HeroTurnRef.Health <= 4 && AppData.Session.HeroTurnRef.MovesRemaining > 0)
                        {
                            for (int i2 = 0; i2 < this.BeltIconsPanel.Children.Count - 1; i2++)
                            {
                                if (((Border)this.BeltIconsPanel.Children[i2]).Background != null)
                                {
                                    object[] clientTag2 = (object[])((Border)this.BeltIconsPanel.Children[i2]).Tag;
                                    if(clientTag2 != null)
                                    {
                                        ItemHolder itemHolder = clientTag2[2] as ItemHolder;
                                        if (itemHolder.Object.Id == "spellElixirLife")
                                        {
                                            elementToPointTo = this.BeltIconsPanel.Children[i2] as Border;
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    
                }
                // The hourglass hint overrides any other target when it has been requested and the
                // hourglass step is still undone.
                if(this.HasTriggerredClickHourglass && AppData.Checkpoint.TutorialHasClickedHourglass == false)
                {
                    elementToPointTo = this.stoneHourglass;
                    objectToPointTo = null;
                }
            }
            // A pending scroll tutorial suppresses every other arrow target.
            if (AppData.Checkpoint.TutorialHasUsedOpenDoor && !AppData.Checkpoint.TutorialScrolled)
            {
                elementToPointTo = null;
                objectToPointTo = null;
            }
            float scaleF = 1.0f;
            scaleF = Application.Current.ScaleFactorReverse;
            // The screen arrow is skipped when the target has zero width.
            if (elementToPointTo != null && elementToPointTo.ScreenCoordinates.Width != 0)
            {
                this.ArrowHelper.Visibility = Visibility.Visible;
                float offsetX = 0;
                this.ArrowHelper.Children[0].Visibility = Visibility.Collapsed;
                this.ArrowHelper.Children[2].Visibility = Visibility.Collapsed;
                this.ArrowHelper.Children[1].Visibility = Visibility.Collapsed;
                // Opacity follows the bounce: -5 gives 0.5 and 5 gives 1.0.
                this.ArrowHelper.Opacity = 0.5f + ((5 + this.AnimationArrowY) / 10.0f) * 0.5f;
                // Child 2 is used while the white glove helper is visible and child 1 otherwise;
                // child 0 stays hidden.
                if (this.WhiteGloveHelper.Visibility == Visibility.Visible)
                {
                    this.ArrowHelper.Children[2].Visibility = Visibility.Visible;
                }
                else
                {
                    this.ArrowHelper.Children[1].Visibility = Visibility.Visible;
                }
                // The arrow is shifted left by 45% of its width and placed one arrow height above
                // the target. All values are converted with the reverse UI scale.
                float offsetYArrowBecauseItsTail = this.ArrowHelper.ScreenCoordinates.Width * scaleF * 0.45f;
                this.ArrowHelper.Margin = new Thickness(
                    ((elementToPointTo.ScreenCoordinates.X + elementToPointTo.ScreenCoordinates.Height / 2.0f) * scaleF) - offsetYArrowBecauseItsTail,
                    ((elementToPointTo.ScreenCoordinates.Y - this.ArrowHelper.ScreenCoordinates.Height) * scaleF) + offsetX,
                    0, 0);
            }
            
            // In singleplayer, after three attempts to act with the wrong hero, the map arrow
            // points at the first hero able to do anything, overriding the earlier choice.
            if (AppData.Session.SessionModeId != GameSessionModeId.Multiplayer && AppData.Session.WrongHeroTryToActCounter >= 3)
            {
                for (int i = 0; i < AppData.Session.HeroRefs.Count; i++)
                {
                    if (AppSupportFunctions.IsAbleToPerformAnyActionAtAll(AppData.Session.HeroRefs[i]))
                    {
                        objectToPointTo = AppData.Session.HeroRefs[i];
                        break;
                    }
                }
            }
            if (objectToPointTo != null)
            {
                // The map arrow sits one grid cell above the object's drawn position, plus the
                // bounce offset.
                this.MapControl.ArrowHelper1.Visibility = Visibility.Visible;
                this.MapControl.ArrowHelper1.Left = objectToPointTo.VisualPosition.X;
                this.MapControl.ArrowHelper1.Top = objectToPointTo.VisualPosition.Y - (AppConstants.GridHeight) + this.AnimationArrowY;
            }
            // Scroll hint cycle. LerpFactor rises at 0.8 per unit, taking 1.25 for one sweep, then
            // pauses for 0.6 before restarting at 0.
            if (AppData.Checkpoint.TutorialHasUsedOpenDoor && !AppData.Checkpoint.TutorialScrolled)
            {
                if (LerpFactorCooldownForScrollingTutorial > 0)
                {
                    LerpFactorCooldownForScrollingTutorial -= timeElapsed;
                    if (LerpFactorCooldownForScrollingTutorial <= 0)
                    {
                        LerpFactorCooldownForScrollingTutorial = 0;
                        if(LerpFactorForScrollingTutorial >= 1)
                        {
                            LerpFactorForScrollingTutorial = 0;
                        }
                    }
                }
                if (LerpFactorCooldownForScrollingTutorial == 0)
                {
                    this.LerpFactorForScrollingTutorial += timeElapsed * 0.8f;
                    if (LerpFactorForScrollingTutorial >= 1)
                    {
                        LerpFactorCooldownForScrollingTutorial = 0.6f;
                    }
                }
                
                this.ArrowHelper.Children[0].Visibility = Visibility.Collapsed;
                this.ArrowHelper.Children[3].Visibility = Visibility.Visible;
                // The sweep starts 50 right of and 50 below the screen centre and ends 100 left of
                // and 100 above it, in unscaled units. The arrow is turned 180 degrees for the
                // sweep and back to 0 otherwise.
                Vector2 screensPos = new Vector2(Game1.Singleton.GraphicsDevice.PresentationParameters.BackBufferWidth * 0.5f * Application.Current.ScaleFactorReverse, Game1.Singleton.GraphicsDevice.PresentationParameters.BackBufferHeight * 0.5f * Application.Current.ScaleFactorReverse);
                Vector2 screensPos2 = new Vector2(Game1.Singleton.GraphicsDevice.PresentationParameters.BackBufferWidth * 0.5f * Application.Current.ScaleFactorReverse, Game1.Singleton.GraphicsDevice.PresentationParameters.BackBufferHeight * 0.5f * Application.Current.ScaleFactorReverse);
                screensPos.X += 50;
                screensPos2.X -= 100;
                screensPos.Y += 50;
                screensPos2.Y -= 100;
                this.ArrowHelper.RotationAngle = 180;
                this.ArrowHelper.Visibility = Visibility.Visible;
                this.ArrowHelper.Margin = new Thickness(AppHelpers.Lerp(screensPos.X,screensPos2.X,LerpFactorForScrollingTutorial), AppHelpers.Lerp(screensPos.Y, screensPos2.Y, LerpFactorForScrollingTutorial), 0, 0);
            }
            else
            {
                this.ArrowHelper.RotationAngle = 0;
            }
        }
        /// <summary>
        /// Per-frame map overlay pass. It first retires the previous frame's highlights and returns
        /// their entries to the pool. With a turn hero, it then draws the spell range outline
        /// during target selection, the glow under the active object and the removal of a stale dot
        /// path. For an idle hero with actions left it also draws the movement area and object
        /// highlights. It then highlights dead heroes and the active object, and finally applies
        /// all the new highlights.
        /// </summary>
        private void UpdateCursor(float timeElapsed, float timeElapsedStart)
        {
            // Active unit pulse from 0 to 1 and back at 2 per unit of time.
            this.ActiveUnitAlphaAnimation += this.ActiveUnitAlphaAnimationSpeed * timeElapsed;
            if (this.ActiveUnitAlphaAnimation >= 1)
            {
                this.ActiveUnitAlphaAnimation = 1;
                this.ActiveUnitAlphaAnimationSpeed = -2;
            }
            else if (this.ActiveUnitAlphaAnimation <= 0)
            {
                this.ActiveUnitAlphaAnimation = 0;
                this.ActiveUnitAlphaAnimationSpeed = 2;
            }
            float scaleF = Application.Current.ScaleFactorReverse;
            float scale =  this.MapControl.LayerContainer.Scale;
            
            float scale2 = Application.Current.ScaleFactor;
            float width = Game1.Singleton.GraphicsDevice.PresentationParameters.BackBufferWidth;
            float height = Game1.Singleton.GraphicsDevice.PresentationParameters.BackBufferHeight;
            
            // Entries taken last frame go back to the pool first. They are still listed in
            // LastHighlightedMapObjects and still hold their MapObject, so the loop below can
            // switch their highlight off before any of them is reused.
            if(this.NewHighlightedMapObjects.Count > 0)
            {
                this.HighlightObjectPool.AddRange(this.NewHighlightedMapObjects);
                this.NewHighlightedMapObjects.Clear();
            }
            for (int i = 0;i < this.LastHighlightedMapObjects.Count;i++)
            {
                if (this.LastHighlightedMapObjects[i].MapObject != null)
                {
                    this.LastHighlightedMapObjects[i].MapObject.IsNameBarVisible = false;
                    if (this.LastHighlightedMapObjects[i].MapObject.Presentator != null)
                    {
                        MapobjectPresentator item = this.LastHighlightedMapObjects[i].MapObject.Presentator;
                        item.Effect = null;
                        item.IsHighlighted = false;
                    }
                }
            }
            this.LastHighlightedMapObjects.Clear();
            this.Pathfinding.Clear();
            this.MapControl.UnitTurnGlowImage.Visibility = Visibility.Collapsed;
            MapObject activeUnit = AppData.Session.HeroTurnRef;
            // With no turn hero, old highlights are already off and nothing new is drawn.
            if (activeUnit == null)
            {
                return;
            }
            string pathOperationResult = string.Empty;
            //Spell Aimer
            this.SpellRangeTilesForCharacter.Clear();
            QuadTreePresentationList.SpellOverlayLayer.Clear();
            // Spell range: every explored cell with walkable floor in the square of side 2 times
            // MaxRange plus 1 around the hero. MaxRange 2 tests 25 cells, and minX and maxX bound
            // both axes.
            if(this.IsSelectingSpellTarget)
            {
                SpecialPowerComponent spell = this.SpellLookingForTarget.Object.GetComponent<SpecialPowerComponent>();
                int minX = -spell.MaxRange;
                int maxX = spell.MaxRange;
                for(int yPos = minX;yPos <= maxX;yPos++)
                {
                    for (int xPos = minX; xPos <= maxX; xPos++)
                    {
                        GridCell position = new GridCell(AppData.Session.HeroTurnRef.Position.X + xPos, AppData.Session.HeroTurnRef.Position.Y + yPos);
                        if (AppSupportFunctions.HasWalkableFloor(position, activeUnit.MapAreaRef))
                        {
                            if (AppSupportFunctions.IsTileExplored(activeUnit.MapAreaRef, position))
                            {
                                this.SpellRangeTilesForCharacter.Add(position);
                            }
                        }
                    }
                }
                // Outline pass. A cell with range cells on all four sides gets nothing. Otherwise
                // each side whose neighbour is outside the range, or is a wall or closed door,
                // gets an edge overlay using texture coordinates 0 to 3 for left, right, top and
                // bottom. Drawing stops once the overlay array is used up.
                int overlayIndex = 0;
                for (int i = 0; i < this.SpellRangeTilesForCharacter.Count; i++)
                {
                    GridCell testPosition = this.SpellRangeTilesForCharacter[i];
                    GridCell left = new GridCell(testPosition.X - 1, testPosition.Y);
                    GridCell right = new GridCell(testPosition.X + 1, testPosition.Y);
                    GridCell top = new GridCell(testPosition.X, testPosition.Y - 1);
                    GridCell bottom = new GridCell(testPosition.X, testPosition.Y + 1);
                    bool hasLeft = this.SpellRangeTilesForCharacter.Contains(left);
                    bool hasRight = this.SpellRangeTilesForCharacter.Contains(right);
                    bool hasTop = this.SpellRangeTilesForCharacter.Contains(top);
                    bool hasBottom = this.SpellRangeTilesForCharacter.Contains(bottom);
                    bool fillsAll = hasLeft && hasRight && hasTop && hasBottom;
                    //Find walls for edge tiles and find overlays
                    if (!fillsAll)
                    {
                        //Left overlay
                        if (!hasLeft || AppSupportFunctions.IsTileWallOrClosedDoorBlocker(left, activeUnit.MapAreaRef))
                        {
                            this.MapControl.SpellOverlays[overlayIndex].TextureRef = this.MapControl.SpellOverlayTextures;
                            this.MapControl.SpellOverlays[overlayIndex].TexCoordX = this.MapControl.MovementOverlayTextureCoordinates[0].X;
                            this.MapControl.SpellOverlays[overlayIndex].TexCoordY = this.MapControl.MovementOverlayTextureCoordinates[0].Y;
                            this.MapControl.SpellOverlays[overlayIndex].TexCoordZ = this.MapControl.MovementOverlayTextureCoordinates[0].EndX;
                            this.MapControl.SpellOverlays[overlayIndex].TexCoordW = this.MapControl.MovementOverlayTextureCoordinates[0].EndY;
                            this.MapControl.SpellOverlays[overlayIndex].Visible = true;
                            this.MapControl.SpellOverlays[overlayIndex].Opacity = 0.5f;
                            this.MapControl.SpellOverlays[overlayIndex].X = testPosition.X * AppConstants.GridWidth;
                            this.MapControl.SpellOverlays[overlayIndex].Y = testPosition.Y * AppConstants.GridHeight;
                            QuadTreePresentationList.SpellOverlayLayer.Add(this.MapControl.SpellOverlays[overlayIndex]);
                            overlayIndex++;
                        }
                        if (overlayIndex >= this.MapControl.SpellOverlays.Length)
                        {
                            break;
                        }
                        //Right overlay
                        if (!hasRight || AppSupportFunctions.IsTileWallOrClosedDoorBlocker(right, activeUnit.MapAreaRef))
                        {
                            this.MapControl.SpellOverlays[overlayIndex].TextureRef = this.MapControl.SpellOverlayTextures;
                            this.MapControl.SpellOverlays[overlayIndex].TexCoordX = this.MapControl.MovementOverlayTextureCoordinates[1].X;
                            this.MapControl.SpellOverlays[overlayIndex].TexCoordY = this.MapControl.MovementOverlayTextureCoordinates[1].Y;
                            this.MapControl.SpellOverlays[overlayIndex].TexCoordZ = this.MapControl.MovementOverlayTextureCoordinates[1].EndX;
                            this.MapControl.SpellOverlays[overlayIndex].TexCoordW = this.MapControl.MovementOverlayTextureCoordinates[1].EndY;
                            this.MapControl.SpellOverlays[overlayIndex].Visible = true;
                            this.MapControl.SpellOverlays[overlayIndex].Opacity = 0.5f;
                            this.MapControl.SpellOverlays[overlayIndex].X = testPosition.X * AppConstants.GridWidth;
                            this.MapControl.SpellOverlays[overlayIndex].Y = testPosition.Y * AppConstants.GridHeight;
                            QuadTreePresentationList.SpellOverlayLayer.Add(this.MapControl.SpellOverlays[overlayIndex]);
                            overlayIndex++;
                        }
                        if (overlayIndex >= this.MapControl.SpellOverlays.Length)
                        {
                            break;
                        }
                        //Top overlay
                        if (!hasTop || AppSupportFunctions.IsTileWallOrClosedDoorBlocker(top, activeUnit.MapAreaRef))
                        {
                            this.MapControl.SpellOverlays[overlayIndex].TextureRef = this.MapControl.SpellOverlayTextures;
                            this.MapControl.SpellOverlays[overlayIndex].TexCoordX = this.MapControl.MovementOverlayTextureCoordinates[2].X;
                            this.MapControl.SpellOverlays[overlayIndex].TexCoordY = this.MapControl.MovementOverlayTextureCoordinates[2].Y;
                            this.MapControl.SpellOverlays[overlayIndex].TexCoordZ = this.MapControl.MovementOverlayTextureCoordinates[2].EndX;
                            this.MapControl.SpellOverlays[overlayIndex].TexCoordW = this.MapControl.MovementOverlayTextureCoordinates[2].EndY;
                            this.MapControl.SpellOverlays[overlayIndex].Visible = true;
                            this.MapControl.SpellOverlays[overlayIndex].Opacity = 0.5f;
                            this.MapControl.SpellOverlays[overlayIndex].X = testPosition.X * AppConstants.GridWidth;
                            this.MapControl.SpellOverlays[overlayIndex].Y = testPosition.Y * AppConstants.GridHeight;
                            QuadTreePresentationList.SpellOverlayLayer.Add(this.MapControl.SpellOverlays[overlayIndex]);
                            overlayIndex++;
                        }
                        if (overlayIndex >= this.MapControl.SpellOverlays.Length)
                        {
                            break;
                        }
                        //Bottom overlay
                        if (!hasBottom || AppSupportFunctions.IsTileWallOrClosedDoorBlocker(bottom, activeUnit.MapAreaRef))
                        {
                            this.MapControl.SpellOverlays[overlayIndex].TextureRef = this.MapControl.SpellOverlayTextures;
                            this.MapControl.SpellOverlays[overlayIndex].TexCoordX = this.MapControl.MovementOverlayTextureCoordinates[3].X;
                            this.MapControl.SpellOverlays[overlayIndex].TexCoordY = this.MapControl.MovementOverlayTextureCoordinates[3].Y;
                            this.MapControl.SpellOverlays[overlayIndex].TexCoordZ = this.MapControl.MovementOverlayTextureCoordinates[3].EndX;
                            this.MapControl.SpellOverlays[overlayIndex].TexCoordW = this.MapControl.MovementOverlayTextureCoordinates[3].EndY;
                            this.MapControl.SpellOverlays[overlayIndex].Visible = true;
                            this.MapControl.SpellOverlays[overlayIndex].Opacity = 0.5f;
                            this.MapControl.SpellOverlays[overlayIndex].X = testPosition.X * AppConstants.GridWidth;
                            this.MapControl.SpellOverlays[overlayIndex].Y = testPosition.Y * AppConstants.GridHeight;
                            QuadTreePresentationList.SpellOverlayLayer.Add(this.MapControl.SpellOverlays[overlayIndex]);
                            overlayIndex++;
                        }
                        if (overlayIndex >= this.MapControl.SpellOverlays.Length)
                        {
                            break;
                        }
                    }
                }
                // Spell outline opacity follows the active pulse through 0.8 times the pulse plus
                // 0.2, so it ranges from 0.2 to 1.0.
                for (int i = 0; i < QuadTreePresentationList.SpellOverlayLayer.Count; i++)
                {
                    MapobjectPresentator gridObject = QuadTreePresentationList.SpellOverlayLayer[i];
                    gridObject.CalculateFinalDrawCoordinates(scale2, width, height);
                gridObject.Opacity = (this.ActiveUnitAlphaAnimation * 0.8f) + 0.2f;
                }
            }
            // The turn glow covers the active object's size in cells and is shown only if the
            // object's cell is explored and the object is alive.
            if (AppData.Session.Data.ActiveMapObject != null)
            {
                if (AppSupportFunctions.IsTileExplored(AppData.Session.Data.ActiveMapObject.MapAreaRef, AppData.Session.Data.ActiveMapObject.Position))
                {
                    if (!AppData.Session.Data.ActiveMapObject.IsDead)
                    {
                            this.MapControl.UnitTurnGlowImage.Opacity = 0.9f;
                            this.MapControl.UnitTurnGlowImage.Width = AppData.Session.Data.ActiveMapObject.Size.X * AppConstants.GridWidth;
                            this.MapControl.UnitTurnGlowImage.Height = AppData.Session.Data.ActiveMapObject.Size.Y * AppConstants.GridHeight;
                            this.MapControl.UnitTurnGlowImage.Visibility = Visibility.Visible;

                        Canvas.SetLeft(this.MapControl.UnitTurnGlowImage, AppData.Session.Data.ActiveMapObject.VisualPosition.X);
                        Canvas.SetTop(this.MapControl.UnitTurnGlowImage, AppData.Session.Data.ActiveMapObject.VisualPosition.Y);
                    }
                }
            }
            // A dot path stays only while its traveller is still the active object and has not
            // left the start cell.
            if(QuadTreePresentationList.MovementOverlayLayerDots.Count > 0)
            {
                if(AppData.Session.Data.ActiveMapObject == null || (this.DotPathTraveller != AppData.Session.Data.ActiveMapObject || this.DotPathStartPoint != AppData.Session.Data.ActiveMapObject.Position))
                {
                    for(int i = 0;i<QuadTreePresentationList.MovementOverlayLayerDots.Count;i++)
                    {
                        QuadTreePresentationList.MovementOverlayLayerDots[i].Visible = false;
                    }
                    QuadTreePresentationList.MovementOverlayLayerDots.Clear();
                }
            }
            //Create Movement Path
            if(!this.IsSelectingSpellTarget && AppData.Session.Data.ActiveMapObject != null && AppData.Session.Data.ActiveMapObject.ActionsRemaining > 0 && AppData.Session.Data.ActiveMapObject.CharacterType == CharacterTypeId.Hero && AppData.Session.State == InGameStateId.None)
            {
                // The movement area is built only for a hero's idle turn, with an action left and
                // no target selection. The budget is moves plus movement pool.
                int movementRemaining = AppData.Session.Data.ActiveMapObject.MovesRemaining + AppData.Session.Data.ActiveMapObject.MovementPoolRemaining;
                MapArea heroArea = AppData.Session.Data.ActiveMapObject.MapAreaRef;
                // Cache check. A new object, cell or budget, or the ShowPathRadius setting being
                // off, empties the drawn area, the test queue and the reachable set so they are
                // built again.
                if (this.LastMapObjectCheckForWalking != AppData.Session.Data.ActiveMapObject || this.LastMovementPathCountForWalking != movementRemaining || this.LastGridCellCheckedForWalking != AppData.Session.Data.ActiveMapObject.Position || !AppData.Settings.IsEnabled(GameSettingsOptionId.ShowPathRadius))
                {
                    QuadTreePresentationList.MovementOverlayLayer.Clear();
                    this.ListOfCellsToTestForWalkablePath.Clear();
                    this.WalkableTilesForCharacter.Clear();
                }
                int tilesMovedOver = 0;
                // Scans the square of side 2 times the budget plus 1; a budget of 3 covers 49
                // cells. Explored cells are checked for objects to highlight and, after a cache
                // change, queued for a reach test.
                for (int yPos = -movementRemaining; yPos <= movementRemaining; yPos++)
                {
                    for (int xPos = -movementRemaining; xPos <= movementRemaining; xPos++)
                    {
                        GridCell nextPosition = AppData.Session.Data.ActiveMapObject.Position + new GridCell(xPos, yPos);
                        if (AppSupportFunctions.IsTileExplored(heroArea, nextPosition))
                        {
                            // Tiles are read through the area-relative index, guarded by the
                            // bounds check.
                            int index = AppHelpers.GetSingleMapRelativeIndex(nextPosition, heroArea);
                            if (AppHelpers.IsMapIndexWithinBounds(index, heroArea))
                            {
                                List<MapObject> tiles = heroArea.Tiles[index];
                                for (int i = 0; i < tiles.Count; i++)
                                {
                                    if (tiles[i].IsHidden == false)
                                    {
                                        if (tiles[i].Type == MapObjectType.Character)
                                        {
                                            // Living enemies glow red, or green when charmed this
                                            // turn, or grey when blinded this turn.
                                            if (tiles[i].IsDead == false && AppSupportFunctions.AreEnemies(tiles[i], AppData.Session.Data.ActiveMapObject))
                                            {
                                                Color col = Color.FromArgb(225, 255, 0, 0);
                                                if (tiles[i].IsCharmedThisTurn)
                                                {
                                                    col = Color.FromArgb(225, 0, 255, 0);
                                                }
                                                else if (tiles[i].IsBlindedThisTurn)
                                                {
                                                    col = Color.FromArgb(225, 128, 128, 128);
                                                }
                                                this.HighlightObjectPool[this.HighlightObjectPool.Count - 1].MapObject = tiles[i];
                                                this.HighlightObjectPool[this.HighlightObjectPool.Count - 1].Color = col;
                                                this.HighlightObjectPool[this.HighlightObjectPool.Count - 1].ShowName = true;

                                                this.AddHighlightObject(tiles[i], col, true);

                                            }
                                        }
                                        // Interactive objects glow orange: pickups, stairs,
                                        // teleporters, closed doors and chests, unsearched
                                        // searchables, objects whose InteractFrom is the hero's
                                        // cell, unbroken treasure and untriggered triggers. Armed
                                        // traps glow red.
                                        if (tiles[i].Type == MapObjectType.ActivatePickup)
                                        {
                                            this.AddHighlightObject(tiles[i], Color.FromArgb(225, 255, 128, 0),true);
                                        }
                                        if (tiles[i].Type == MapObjectType.Pickup)
                                        {
                                            this.AddHighlightObject(tiles[i], Color.FromArgb(225, 255, 128, 0),false);
                                        }
                                        if (tiles[i].Type == MapObjectType.Stairs || tiles[i].Type == MapObjectType.StairsVillage)
                                        {
                                            this.AddHighlightObject(tiles[i], Color.FromArgb(225, 255, 128, 0),false);
                                        }
                                        if (tiles[i].Type == MapObjectType.Teleporter)
                                        {
                                            this.AddHighlightObject(tiles[i], Color.FromArgb(225, 255, 128, 0),false);
                                        }
                                        if (tiles[i].Type == MapObjectType.Door || tiles[i].Type == MapObjectType.Chest)
                                        {
                                            if (!tiles[i].IsOpen)
                                            {
                                                this.AddHighlightObject(tiles[i], Color.FromArgb(225, 255, 128, 0),false);
                                            }
                                        }
                                        if (tiles[i].Type == MapObjectType.Searchable && !tiles[i].HasSearched)
                                        {
                                            this.AddHighlightObject(tiles[i], Color.FromArgb(225, 255, 128, 0),false);
                                        }
                                        if (tiles[i].IsInteract && tiles[i].InteractFrom == activeUnit.Position)
                                        {
                                            this.AddHighlightObject(tiles[i], Color.FromArgb(225, 255, 128, 0),false);
                                        }
                                        if (tiles[i].Type == MapObjectType.BreakableTreasure && !tiles[i].IsBroken)
                                        {
                                            this.AddHighlightObject(tiles[i], Color.FromArgb(200, 255, 128, 0), false);
                                        }
                                        if (tiles[i].Type == MapObjectType.Trigger && !tiles[i].HasTriggered)
                                        {
                                            this.AddHighlightObject(tiles[i], Color.FromArgb(200, 255, 128, 0), false);
                                        }
                                        if (tiles[i].Type == MapObjectType.ItemTrigger && !tiles[i].HasTriggered)
                                        {
                                            this.AddHighlightObject(tiles[i], Color.FromArgb(200, 255, 128, 0), false);
                                        }
                                        if (tiles[i].Type == MapObjectType.Trap && !tiles[i].IsDisarmed)
                                        {
                                            this.AddHighlightObject(tiles[i], Color.FromArgb(200, 255, 0, 0), false);
                                        }
                                    }
                                }
                            }
                            // Queueing happens only on the frame the cache key changes, because
                            // the key is stored right after this scan. Unblocked cells not yet
                            // known to be reachable are queued.
                            if (this.LastMapObjectCheckForWalking != AppData.Session.Data.ActiveMapObject || this.LastMovementPathCountForWalking != movementRemaining || this.LastGridCellCheckedForWalking != AppData.Session.Data.ActiveMapObject.Position)
                            {
                                if (this.WalkableTilesForCharacter.Contains(nextPosition) == false && AppSupportFunctions.IsTilePathBlocked(AppData.Session.Data.ActiveMapObject.MapAreaRef, nextPosition, true) == false)
                                {
                                    this.ListOfCellsToTestForWalkablePath.Add(nextPosition);
                                    
                                }

                            }
                        }
                    }
                }
                // At most five A* tests run per frame, taken from the end of the queue, which
                // spreads the cost: 49 queued cells take 10 frames.
                for (int i = 0; i < 5; i++)
                {
                    if (this.ListOfCellsToTestForWalkablePath.Count == 0)
                    {
                        break;
                    }
                    GridCell testedPos = this.ListOfCellsToTestForWalkablePath[this.ListOfCellsToTestForWalkablePath.Count - 1];
                    this.ListOfCellsToTestForWalkablePath.RemoveAt(this.ListOfCellsToTestForWalkablePath.Count - 1);
                    List<PathFinderNode> outputPath = null;
                    // The search is bounded by the move budget. A path is accepted when it has at
                    // most budget plus one nodes, because it includes the start, so 4 nodes mean 3
                    // steps. Every node on an accepted path is marked reachable.
                    if (AppSupportFunctions.FindAStarPathBetweenTiles(AppData.Session.Data.ActiveMapObject.MapAreaRef, AppData.Session.Data.ActiveMapObject, AppData.Session.Data.ActiveMapObject.Position, testedPos, false, AppData.Session.Data.ActiveMapObject.MovesRemaining + AppData.Session.Data.ActiveMapObject.MovementPoolRemaining, false, out outputPath,true) == FunctionResultId.Succesfull)
                    {
                        tilesMovedOver++;
                        if (outputPath.Count - 1 <= AppData.Session.Data.ActiveMapObject.MovesRemaining + AppData.Session.Data.ActiveMapObject.MovementPoolRemaining)
                        {
                            for (int i2 = 0; i2 < outputPath.Count; i2++)
                            {
                                // Path nodes are relative to the area and are shifted by the
                                // area's X and Y to get map cells.
                                GridCell nextPos = new GridCell(heroArea.X + outputPath[i2].X, heroArea.Y + outputPath[i2].Y);
                                if (this.WalkableTilesForCharacter.Contains(nextPos) == false)
                                {
                                    this.WalkableTilesForCharacter.Add(nextPos);
                                }
                            }
                        }
                    }
                }
                // The key is stored every frame, so later frames only drain the queue unless
                // something has changed.
                this.LastMapObjectCheckForWalking = AppData.Session.Data.ActiveMapObject;
                this.LastGridCellCheckedForWalking = AppData.Session.Data.ActiveMapObject.Position;
                this.LastMovementPathCountForWalking = movementRemaining;
                // Once the queue is empty and the setting is on, the outline is built with the
                // same edge rule as the spell range, but without wall checks. The hero's own cell
                // is added when any cell was reached.
                if (this.ListOfCellsToTestForWalkablePath.Count == 0 && AppData.Settings.IsEnabled(GameSettingsOptionId.ShowPathRadius))
                {
                    if (!this.WalkableTilesForCharacter.Contains(AppData.Session.Data.ActiveMapObject.Position) && this.WalkableTilesForCharacter.Count > 0)
                    {
                        this.WalkableTilesForCharacter.Add(AppData.Session.Data.ActiveMapObject.Position);
                    }
                    int overlayIndex = 0;
                    for (int i = 0; i < this.WalkableTilesForCharacter.Count; i++)
                    {
                        GridCell testPosition = this.WalkableTilesForCharacter[i];
                        GridCell left = new GridCell(testPosition.X - 1, testPosition.Y);
                        GridCell right = new GridCell(testPosition.X + 1, testPosition.Y);
                        GridCell top = new GridCell(testPosition.X, testPosition.Y - 1);
                        GridCell bottom = new GridCell(testPosition.X, testPosition.Y + 1);
                        bool hasLeft = this.WalkableTilesForCharacter.Contains(left);
                        bool hasRight = this.WalkableTilesForCharacter.Contains(right);
                        bool hasTop = this.WalkableTilesForCharacter.Contains(top);
                        bool hasBottom = this.WalkableTilesForCharacter.Contains(bottom);
                        bool fillsAll = hasLeft && hasRight && hasTop && hasBottom;
                        //Find walls for edge tiles and find overlays
                        if (!fillsAll)
                        {
                            //Left overlay
                            if (!hasLeft)
                            {
                                this.MapControl.MovementOverlays[overlayIndex].TextureRef = this.MapControl.MovementOverlayTextures;
                                this.MapControl.MovementOverlays[overlayIndex].TexCoordX = this.MapControl.MovementOverlayTextureCoordinates[0].X;
                                this.MapControl.MovementOverlays[overlayIndex].TexCoordY = this.MapControl.MovementOverlayTextureCoordinates[0].Y;
                                this.MapControl.MovementOverlays[overlayIndex].TexCoordZ = this.MapControl.MovementOverlayTextureCoordinates[0].EndX;
                                this.MapControl.MovementOverlays[overlayIndex].TexCoordW = this.MapControl.MovementOverlayTextureCoordinates[0].EndY;
                                this.MapControl.MovementOverlays[overlayIndex].Visible = true;
                                this.MapControl.MovementOverlays[overlayIndex].Opacity = 0.5f;
                                this.MapControl.MovementOverlays[overlayIndex].X = testPosition.X * AppConstants.GridWidth;
                                this.MapControl.MovementOverlays[overlayIndex].Y = testPosition.Y * AppConstants.GridHeight;
                                QuadTreePresentationList.MovementOverlayLayer.Add(this.MapControl.MovementOverlays[overlayIndex]);
                                overlayIndex++;
                                if (overlayIndex >= this.MapControl.MovementOverlays.Length)
                                {
                                    break;
                                }
                            }
                            //Right overlay
                            if (!hasRight)
                            {
                                this.MapControl.MovementOverlays[overlayIndex].TextureRef = this.MapControl.MovementOverlayTextures;
                                this.MapControl.MovementOverlays[overlayIndex].TexCoordX = this.MapControl.MovementOverlayTextureCoordinates[1].X;
                                this.MapControl.MovementOverlays[overlayIndex].TexCoordY = this.MapControl.MovementOverlayTextureCoordinates[1].Y;
                                this.MapControl.MovementOverlays[overlayIndex].TexCoordZ = this.MapControl.MovementOverlayTextureCoordinates[1].EndX;
                                this.MapControl.MovementOverlays[overlayIndex].TexCoordW = this.MapControl.MovementOverlayTextureCoordinates[1].EndY;
                                this.MapControl.MovementOverlays[overlayIndex].Visible = true;
                                this.MapControl.MovementOverlays[overlayIndex].Opacity = 0.5f;
                                this.MapControl.MovementOverlays[overlayIndex].X = testPosition.X * AppConstants.GridWidth;
                                this.MapControl.MovementOverlays[overlayIndex].Y = testPosition.Y * AppConstants.GridHeight;
                                QuadTreePresentationList.MovementOverlayLayer.Add(this.MapControl.MovementOverlays[overlayIndex]);
                                overlayIndex++;
                                if (overlayIndex >= this.MapControl.MovementOverlays.Length)
                                {
                                    break;
                                }
                            }
                            //Top overlay
                            if (!hasTop)
                            {
                                this.MapControl.MovementOverlays[overlayIndex].TextureRef = this.MapControl.MovementOverlayTextures;
                                this.MapControl.MovementOverlays[overlayIndex].TexCoordX = this.MapControl.MovementOverlayTextureCoordinates[2].X;
                                this.MapControl.MovementOverlays[overlayIndex].TexCoordY = this.MapControl.MovementOverlayTextureCoordinates[2].Y;
                                this.MapControl.MovementOverlays[overlayIndex].TexCoordZ = this.MapControl.MovementOverlayTextureCoordinates[2].EndX;
                                this.MapControl.MovementOverlays[overlayIndex].TexCoordW = this.MapControl.MovementOverlayTextureCoordinates[2].EndY;
                                this.MapControl.MovementOverlays[overlayIndex].Visible = true;
                                this.MapControl.MovementOverlays[overlayIndex].Opacity = 0.5f;
                                this.MapControl.MovementOverlays[overlayIndex].X = testPosition.X * AppConstants.GridWidth;
                                this.MapControl.MovementOverlays[overlayIndex].Y = testPosition.Y * AppConstants.GridHeight;
                                QuadTreePresentationList.MovementOverlayLayer.Add(this.MapControl.MovementOverlays[overlayIndex]);
                                overlayIndex++;
                                if (overlayIndex >= this.MapControl.MovementOverlays.Length)
                                {
                                    break;
                                }
                            }
                            //Bottom overlay
                            if (!hasBottom)
                            {
                                this.MapControl.MovementOverlays[overlayIndex].TextureRef = this.MapControl.MovementOverlayTextures;
                                this.MapControl.MovementOverlays[overlayIndex].TexCoordX = this.MapControl.MovementOverlayTextureCoordinates[3].X;
                                this.MapControl.MovementOverlays[overlayIndex].TexCoordY = this.MapControl.MovementOverlayTextureCoordinates[3].Y;
                                this.MapControl.MovementOverlays[overlayIndex].TexCoordZ = this.MapControl.MovementOverlayTextureCoordinates[3].EndX;
                                this.MapControl.MovementOverlays[overlayIndex].TexCoordW = this.MapControl.MovementOverlayTextureCoordinates[3].EndY;
                                this.MapControl.MovementOverlays[overlayIndex].Visible = true;
                                this.MapControl.MovementOverlays[overlayIndex].Opacity = 0.5f;
                                this.MapControl.MovementOverlays[overlayIndex].X = testPosition.X * AppConstants.GridWidth;
                                this.MapControl.MovementOverlays[overlayIndex].Y = testPosition.Y * AppConstants.GridHeight;
                                QuadTreePresentationList.MovementOverlayLayer.Add(this.MapControl.MovementOverlays[overlayIndex]);
                                overlayIndex++;
                                if (overlayIndex >= this.MapControl.MovementOverlays.Length)
                                {
                                    break;
                                }
                            }
                        }
                    }
                    // The reachable set is emptied after drawing. The overlays stay in the layer,
                    // and later frames find an empty set and add nothing until the cache key
                    // changes.
                    this.WalkableTilesForCharacter.Clear();
                }
            }
            else
            {
                // Outside an eligible turn, the area is dropped and the cache object is cleared,
                // so the area is rebuilt when movement resumes.
                QuadTreePresentationList.MovementOverlayLayer.Clear();
                this.LastMapObjectCheckForWalking = null;
            }
            // Dead heroes glow green.
            for (int i = 0; i < AppData.Session.HeroRefs.Count; i++)
            {
                if (AppData.Session.HeroRefs[i].IsDead)
                {
                    this.AddHighlightObject(AppData.Session.HeroRefs[i], Color.FromArgb(200, 0, 255, 0),false);
                }
            }
            Vector2 vec = App.Singleton.MainPage.GameControl.MapControl.MapScrolling;
            // Movement overlays get fresh draw coordinates every frame, so they follow changes in
            // scale and back-buffer size.
            for(int i = 0;i < QuadTreePresentationList.MovementOverlayLayer.Count;i++)
            {
                MapobjectPresentator gridObject = QuadTreePresentationList.MovementOverlayLayer[i];
                gridObject.CalculateFinalDrawCoordinates(scale2, width, height);
            }


            //Draw selected character
            if (AppData.Session.Data.ActiveMapObject != null)
            {
                // The active object's glow pulses in alpha with the active unit pulse: green for
                // heroes, red for monsters, and sky blue for the local player's hero in
                // multiplayer. It is skipped while the object is in SelectedHeroes.
                if (!AppData.Session.Data.SelectedHeroes.Contains(AppData.Session.Data.ActiveMapObject))
                {
                    Color teamIndicatorColor = Color.FromArgb((byte)(this.ActiveUnitAlphaAnimation * 255), 0, 255, 0);
                    if (AppData.Session.Data.ActiveMapObject.CharacterType == CharacterTypeId.Monster)
                    {
                        teamIndicatorColor = Color.FromArgb((byte)(this.ActiveUnitAlphaAnimation * 255), 255, 0, 0);
                    }
                    if (AppData.Session.SessionModeId == GameSessionModeId.Multiplayer)
                    {
                        if (AppData.Session.Data.ActiveMapObject == AppData.Session.HeroRefs[AppData.NetworkScript.MyPlayer.PlayerIndex])
                        {
                            teamIndicatorColor = Color.FromArgb((byte)(this.ActiveUnitAlphaAnimation * 255),(byte)QuadTreePresentationList.SkyBlueMultiplayerColorOnly.R, (byte)QuadTreePresentationList.SkyBlueMultiplayerColorOnly.G, (byte)QuadTreePresentationList.SkyBlueMultiplayerColorOnly.B);
                        }
                    }
                    this.AddHighlightObject(AppData.Session.Data.ActiveMapObject, teamIndicatorColor, true);
                }
            }

            // Applies this frame's highlights to their presentators and keeps them as the set to
            // switch off next frame.
            for (int i = 0; i < this.NewHighlightedMapObjects.Count; i++)
            {
                if (this.NewHighlightedMapObjects[i].MapObject == null)
                {
                    continue;
                }
                MapobjectPresentator targetPresentator = this.NewHighlightedMapObjects[i].MapObject.Presentator;
                this.HighlightEffect.Color = this.NewHighlightedMapObjects[i].Color;
                // The shared effect takes this entry's colour just before it is assigned.
                targetPresentator.Effect = this.HighlightEffect;
                targetPresentator.IsHighlighted = true;
                targetPresentator.HighlightedColor = this.NewHighlightedMapObjects[i].Color;
                this.NewHighlightedMapObjects[i].MapObject.IsNameBarVisible = this.NewHighlightedMapObjects[i].ShowName;
            }
            if (this.NewHighlightedMapObjects.Count > 0)
            {
                this.LastHighlightedMapObjects.AddRange(this.NewHighlightedMapObjects);
            }
        }

        /// <summary>
        /// Takes the last free pool entry, fills it and moves it to NewHighlightedMapObjects. When
        /// the pool is empty the highlight is dropped, which caps a frame at 100 highlights.
        /// </summary>
        private void AddHighlightObject(MapObject mapObject, Color color,bool showName)
        {
            if (this.HighlightObjectPool.Count > 0)
            {
                this.HighlightObjectPool[this.HighlightObjectPool.Count - 1].MapObject = mapObject;
                this.HighlightObjectPool[this.HighlightObjectPool.Count - 1].Color = color;
                this.HighlightObjectPool[this.HighlightObjectPool.Count - 1].ShowName = true;
                this.NewHighlightedMapObjects.Add(this.HighlightObjectPool[this.HighlightObjectPool.Count - 1]);
                this.HighlightObjectPool.RemoveAt(this.HighlightObjectPool.Count - 1);
            }
        }
        /// <summary>
        /// Invalidates the walking cache so the next UpdateCursor pass rebuilds the movement area;
        /// the budget is reset to 0 as well.
        /// </summary>
        public void ResetLastMapObjectCheckedForWalking()
        {
            this.LastMapObjectCheckForWalking = null;
            this.LastMovementPathCountForWalking = 0;
        }

        public void ShowTip(string tipMessage)
        {

        }

        /// <summary>
        /// Lays out the visible encyclopedia panels starting at 10 plus the scroll value, with each
        /// next panel 20 below the previous panel's bottom. Positions are set in unscaled units and
        /// converted back to screen pixels to cull panels lying wholly above or below the back
        /// buffer. With a scroll of -500 and panels 300 high, the first sits at -490 and is culled;
        /// the second sits at -170 and is kept because its bottom is at 130.
        /// </summary>
        private void UpdatePositionOfEncylcopediaItems()
        {
            float canvasHeight = 0;
            canvasHeight = XNAClient.Game1.Singleton.GraphicsDevice.PresentationParameters.BackBufferHeight;
            int numInView = 0;
            int numOutofView = 0;
            float positionYCursor = 10 + this.EncyclopediaScrollValue;
            for (int i = 0; i < this.StackedEncylcopediaCanvas.Children.Count; i++)
            {
                if (this.StackedEncylcopediaCanvas.Children[i].Visibility != Visibility.Collapsed)
                {
                    Canvas.SetTop(this.StackedEncylcopediaCanvas.Children[i], positionYCursor * Application.Current.ScaleFactorReverse);
                    float newPosActual = this.StackedEncylcopediaCanvas.Children[i].Top * Application.Current.ScaleFactor;
                    float height = ((FrameworkElement)this.StackedEncylcopediaCanvas.Children[i]).ActualHeight;
                    if (newPosActual >= canvasHeight || newPosActual + height < 0)
                    {
                        this.StackedEncylcopediaCanvas.Children[i].Culled = true;
                        numOutofView++;
                    }
                    else
                    {
                        this.StackedEncylcopediaCanvas.Children[i].Culled = false;
                        numInView++;
                    }
                    positionYCursor += ((FrameworkElement)this.StackedEncylcopediaCanvas.Children[i]).ActualHeight + 20;
                }
            }
        }
        /// <summary>
        /// HUD pass per frame. It fades the top-left info and the bottom panel, and runs the quest
        /// banner and the encyclopedia slide. It shows letterbox bars and continue prompts during
        /// dialogue-like states, and updates the star rewards, the monster-turn and dialogue
        /// dimmers, and the narrator portrait. It also updates the gold counter and the turns-left
        /// text and its colour.
        /// </summary>
        private void UpdateInterfaceBar(float timeElapsed, float timeElapsedStart)
        {

            // True during dialogue, time-up and final boss defeat. It drives the letterbox bars,
            // the continue prompts, the chat icon and the dialogue dimmer.
            bool IsAnimationPlaying = false;
            if(AppData.Session.State == InGameStateId.Dialogue || AppData.Session.State == InGameStateId.TimeIsUp)
            {
                IsAnimationPlaying = true;
            }
            if(AppData.Session.State == InGameStateId.FinalBossDefeated )
            {
                IsAnimationPlaying = true;
            }
            // The top-left info fades at 4 per unit, a quarter unit from full to hidden, on the
            // end screens and at time-up.
            if (AppData.Session.State == InGameStateId.VictoryScreen ||
                AppData.Session.State == InGameStateId.DeathGameOver ||
                AppData.Session.State == InGameStateId.TimeIsUp ||
                AppData.Session.State == InGameStateId.BeginDeathGameOver)
            {
                this.TopLeftInterfaceInfoGrid.Opacity -= timeElapsed * 4;
                if (this.TopLeftInterfaceInfoGrid.Opacity <= 0)
                {
                    this.TopLeftInterfaceInfoGrid.Opacity = 0;
                }
            }
            else
            {
                this.TopLeftInterfaceInfoGrid.Opacity += timeElapsed * 4;
                if (this.TopLeftInterfaceInfoGrid.Opacity >= 1)
                {
                    this.TopLeftInterfaceInfoGrid.Opacity = 1;
                }
            }
            if(AppData.Session.SessionModeId == GameSessionModeId.Multiplayer && IsAnimationPlaying == false)
            {
                this.ChatIcon.Visibility = Visibility.Visible;
            }
            else
            {
                this.ChatIcon.Visibility = Visibility.Collapsed;
            }
            // The quest banner fades in at 2 per unit while its 5-unit timer runs, then fades out
            // and collapses at opacity 0.
            if(this.IsQuestingVisible)
            {
                this.QuestTimerVisible += timeElapsed;
                App.Singleton.MainPage.GameControl.QuestBorder.Opacity += timeElapsed * 2.0f;
                if (App.Singleton.MainPage.GameControl.QuestBorder.Opacity >= 1)
                {
                    App.Singleton.MainPage.GameControl.QuestBorder.Opacity = 1;
                }
                if (this.QuestTimerVisible >= 5)
                {
                    this.IsQuestingVisible = false;
                }
            }
            else
            {
                App.Singleton.MainPage.GameControl.QuestBorder.Opacity -= timeElapsed * 2.0f;
                if (App.Singleton.MainPage.GameControl.QuestBorder.Opacity <= 0)
                {
                    App.Singleton.MainPage.GameControl.QuestBorder.Opacity = 0;
                    App.Singleton.MainPage.GameControl.QuestBorder.Visibility = Visibility.Collapsed;
                }
            }
            // Dialogue and the end states hide the banner at once.
            if(AppData.Session.State == InGameStateId.Dialogue || AppData.Session.State == InGameStateId.TimeIsUp || AppData.Session.State == InGameStateId.VictoryScreen || AppData.Session.State == InGameStateId.DeathGameOver || AppData.Session.State == InGameStateId.BeginDeathGameOver)
            {
                App.Singleton.MainPage.GameControl.QuestBorder.Visibility = Visibility.Collapsed;
            }
            float canvasHeight = 0;
            canvasHeight = XNAClient.Game1.Singleton.GraphicsDevice.PresentationParameters.BackBufferHeight;
            this.UpdatePositionOfEncylcopediaItems();
            

            this.StarRewardScaleAnimator.Update(timeElapsed, timeElapsedStart);
            this.EncyclopediaAnimator.Update(timeElapsed, timeElapsedStart);
            ((SolidColorBrush)((Grid)this.EncyclopediaGrid.Parent).Background).Color.A = this.EncyclopediaAnimator.LerpValue * 128;
            // Slide: the left margin is -Width times (1 - lerp), so lerp 0 puts the panel fully
            // off-screen to the left and 0.5 shows half of it. The backdrop alpha is lerp times
            // 128.
            this.EncyclopediaGrid.Margin = new Thickness(-this.EncyclopediaGrid.Width*(1.0f - this.EncyclopediaAnimator.LerpValue), 0, 0, 0);
            if (this.EncyclopediaAnimator.LerpValue <= 0.0f)
            {
                ((Grid)this.EncyclopediaGrid.Parent).Visibility = Visibility.Collapsed;
            }
            else
            {
                ((Grid)this.EncyclopediaGrid.Parent).Visibility = Visibility.Visible;
            }
            // While the attention flag is set outside dialogue and time-up, the encyclopedia icon
            // takes the star animator's scale.
            if (this.IsEncyclopediaAnimating && AppData.Session.State != InGameStateId.Dialogue && AppData.Session.State != InGameStateId.TimeIsUp)
            {
                this.OpenEncyclopediaIcon.Scale = this.StarScaleAnimator.Scale;
            }
            // The letterbox bars slide in at 370 per unit, from a margin of -50 to 0. They slide
            // out the same way and collapse once back at -50.
            if (IsAnimationPlaying)
            {
                this.cutsceneBorder1.Visibility = Visibility.Visible;
                this.cutsceneBorder2.Visibility = Visibility.Visible;
                float cut1 = (float)this.cutsceneBorder1.Margin.Top + timeElapsed * 370;
                if (cut1 >= 0)
                {
                    cut1 = 0;
                }
                this.cutsceneBorder1.Margin = new Thickness(this.cutsceneBorder1.Margin.Left, cut1, this.cutsceneBorder1.Margin.Right, this.cutsceneBorder1.Margin.Bottom);
                float cut2 = (float)this.cutsceneBorder2.Margin.Bottom + timeElapsed * 370;
                if (cut2 >= 0)
                {
                    cut2 = 0;
                }
                this.cutsceneBorder2.Margin = new Thickness(this.cutsceneBorder2.Margin.Left, this.cutsceneBorder2.Margin.Top, this.cutsceneBorder2.Margin.Right, cut2);
                this.XboxContinue.Visibility = Visibility.Visible;
                this.XboxContinue.Opacity += timeElapsed * 2;
                if (this.XboxContinue.Opacity >= 1)
                {
                    this.XboxContinue.Opacity = 1;
                }
                this.TapToContinueText.Visibility = Visibility.Visible;
                // The tap hint's opacity follows the active pulse, from 0.2 to 1.
                this.TapToContinueText.Opacity = AppHelpers.Lerp(0.2f, 1, this.ActiveUnitAlphaAnimation);
            }
            else
            {
                this.TapToContinueText.Visibility = Visibility.Collapsed;
                this.XboxContinue.Visibility = Visibility.Collapsed;
                this.XboxContinue.Opacity -= timeElapsed * 2;
                if (this.XboxContinue.Opacity <= 0)
                {
                    this.XboxContinue.Opacity = 0;
                }
                float cut1 = (float)this.cutsceneBorder1.Margin.Top - timeElapsed * 370;
                if (cut1 <= -50)
                {
                    cut1 = -50;
                    this.cutsceneBorder1.Visibility = Visibility.Collapsed;
                }
                this.cutsceneBorder1.Margin = new Thickness(this.cutsceneBorder1.Margin.Left, cut1, this.cutsceneBorder1.Margin.Right, this.cutsceneBorder1.Margin.Bottom);
                float cut2 = (float)this.cutsceneBorder2.Margin.Bottom - timeElapsed * 370;
                if (cut2 <= -50)
                {
                    cut2 = -50;
                    this.cutsceneBorder2.Visibility = Visibility.Collapsed;
                }
                this.cutsceneBorder2.Margin = new Thickness(this.cutsceneBorder2.Margin.Left, this.cutsceneBorder2.Margin.Top, this.cutsceneBorder2.Margin.Right, cut2);
            }

            // The crystal ball scene hides the HUD canvas, the stars and the scores.
            if (this.CrystalBallScene.Visibility == Visibility.Visible)
            {
                this.NewInterfaceCanvas.Visibility = Visibility.Collapsed;
                this.StarRewardGrid1.Visibility = Visibility.Collapsed;
                this.StarRewardGrid2.Visibility = Visibility.Collapsed;
                this.StarRewardGrid3.Visibility = Visibility.Collapsed;
                this.ScoreTextHeader.Visibility = Visibility.Collapsed;
                this.HighscoreText.Visibility = Visibility.Collapsed;
                this.TotalHighscoreTextHeader.Visibility = Visibility.Collapsed;
                this.TotalhighscoreText.Visibility = Visibility.Collapsed;
            }
            else
            {
                this.NewInterfaceCanvas.Visibility = Visibility.Visible;
                this.StarRewardGrid1.Visibility = Visibility.Visible;
                this.StarRewardGrid2.Visibility = Visibility.Visible;
                this.StarRewardGrid3.Visibility = Visibility.Visible;
                this.ScoreTextHeader.Visibility = Visibility.Visible;
                this.HighscoreText.Visibility = Visibility.Visible;
                this.TotalHighscoreTextHeader.Visibility = Visibility.Visible;
                this.TotalhighscoreText.Visibility = Visibility.Visible;
            }
            // Star slots 1 to 3 fill as LuckyStarsFound exceeds 0, 1 and 2, and filled slots pulse
            // with the reward scale.
            if (AppData.Session.LuckyStarsFound > 0)
            {
                this.StarRewardGrid1.Children[1].Visibility = Visibility.Visible;
                this.StarRewardGrid1.Scale = this.StarRewardScaleAnimator.Scale;
            }
            else
            {
                this.StarRewardGrid1.Children[1].Visibility = Visibility.Collapsed;
            }
            if (AppData.Session.LuckyStarsFound > 1)
            {
                this.StarRewardGrid2.Children[1].Visibility = Visibility.Visible;
                this.StarRewardGrid2.Scale = this.StarRewardScaleAnimator.Scale;
            }
            else
            {
                this.StarRewardGrid2.Children[1].Visibility = Visibility.Collapsed;
            }
            if (AppData.Session.LuckyStarsFound > 2)
            {
                this.StarRewardGrid3.Children[1].Visibility = Visibility.Visible;
                this.StarRewardGrid3.Scale = this.StarRewardScaleAnimator.Scale;
            }
            else
            {
                this.StarRewardGrid3.Children[1].Visibility = Visibility.Collapsed;
            }
            // The bottom panel fades out during dialogue-like states, while the encyclopedia or
            // the pause screen is open, on the enemy turn and on the end screens.
            if (IsAnimationPlaying || this.EncyclopediaGrid.Parent.Visibility == Visibility.Visible || this.EnemyTurnBorder.Visibility == Visibility.Visible || App.Singleton.MainPage.pauseGrid.Visibility == Visibility.Visible
                || AppData.Session.State == InGameStateId.VictoryScreen || AppData.Session.State == InGameStateId.DeathGameOver || AppData.Session.State == InGameStateId.BeginDeathGameOver)
            {

                this.BottomInterfacePanel.Opacity -= timeElapsed * 4;
                if (this.BottomInterfacePanel.Opacity <= 0)
                {
                    this.BottomInterfacePanel.Opacity = 0;
                }

            }
            else
            {
                this.BottomInterfacePanel.Opacity += timeElapsed * 4;
                if (this.BottomInterfacePanel.Opacity >= 1)
                {
                    this.BottomInterfacePanel.Opacity = 1;
                }
            }

            // The narrator portrait appears on the enemy turn and in dialogue-like states, fading
            // in to at most 0.75.
            bool spawnAzkallor = false;
            if (this.EnemyTurnBorder.Visibility == Visibility.Visible)
            {
                spawnAzkallor = true;
                this.alphaEdgeMonstersTurn.Opacity += timeElapsed * 4;
                if (this.alphaEdgeMonstersTurn.Opacity >= 1)
                {
                    this.alphaEdgeMonstersTurn.Opacity = 1;
                }
                this.MonsterTurnAlphaAnimation += this.MonsterTurnAlphaAnimationSpeed * timeElapsed;
                if (this.MonsterTurnAlphaAnimation >= 0.6f)
                {
                    this.MonsterTurnAlphaAnimation = 0.6f;
                    this.MonsterTurnAlphaAnimationSpeed = -1;
                }
                else if (this.MonsterTurnAlphaAnimation <= 0.4f)
                {
                    this.MonsterTurnAlphaAnimation = 0.4f;
                    this.MonsterTurnAlphaAnimationSpeed = 1;
                }
            }
            else
            {
                this.alphaEdgeMonstersTurn.Opacity -= timeElapsed * 2;
                if (this.alphaEdgeMonstersTurn.Opacity <= 0)
                {
                    this.alphaEdgeMonstersTurn.Opacity = 0;
                }
            }
            this.HighscoreText.Text = AppData.Session.Score.ToString();
            // The total shown includes the current level's score, which the travel button adds to
            // TotalScore when moving on.
            this.TotalhighscoreText.Text = (AppData.Session.TotalScore + AppData.Session.Score).ToString();
            if (IsAnimationPlaying)
            {
                spawnAzkallor = true;
                this.alphaDialogueScreen.Visibility = Visibility.Visible;
                this.alphaDialogueScreen.Opacity += timeElapsed * 4;
                if (this.alphaDialogueScreen.Opacity >= 1)
                {
                    this.alphaDialogueScreen.Opacity = 1;
                }
            }
            else
            {
                this.alphaDialogueScreen.Opacity -= timeElapsed * 2;
                if (this.alphaDialogueScreen.Opacity <= 0)
                {
                    this.alphaDialogueScreen.Opacity = 0;
                    this.alphaDialogueScreen.Visibility = Visibility.Collapsed;
                }
            }



            if (spawnAzkallor)
            {
                this.AzkallorPortait.Visibility = Visibility.Visible;
                this.AzkallorPortait.Opacity += timeElapsed * 4;
                if (this.AzkallorPortait.Opacity >= 0.75f)
                {
                    this.AzkallorPortait.Opacity = 0.75f;
                }
            }
            else
            {
                this.AzkallorPortait.Opacity -= timeElapsed * 4;
                if (this.AzkallorPortait.Opacity <= 0)
                {
                    this.AzkallorPortait.Opacity = 0;
                    this.AzkallorPortait.Visibility = Visibility.Collapsed;
                }
            }

            // Gold counts toward the party gold, and the text shows its integer part.
            this.GoldCounter.NumberNext = AppData.Session.PartyGold;
            this.GoldCounter.Update(timeElapsed, timeElapsedStart);
            this.gameGoldText.Text = ((int)this.GoldCounter.Number) + "";
            this.AnimatorLoop.Update(timeElapsed, timeElapsedStart);
            this.StarScaleAnimator.Update(timeElapsed, timeElapsedStart);
            this.Star1Full.Scale = this.StarScaleAnimator.Scale;
            this.Star2Full.Scale = this.StarScaleAnimator.Scale;
            this.Star3Full.Scale = this.StarScaleAnimator.Scale;
            int timeLeft = (AppData.Session.MaxTurns - AppData.Session.Turn);
            // The turns-left text updates only when there is a turn limit, no dialogue-like state
            // and no enemy-turn banner, so meanwhile it keeps its last value.
            if(AppData.Session.MaxTurns != 0 && IsAnimationPlaying == false && this.EnemyTurnBorder.Visibility == Visibility.Collapsed)
            {
                this.GameHourglassTimeText.Text = timeLeft.ToString();
            }
            this.Animator.Update(timeElapsed, timeElapsedStart);
            this.VictoryDefeatAnimator.Update(timeElapsed, timeElapsedStart);
            this.VictoryDefeatMovementAnimator.Update(timeElapsed, timeElapsedStart);
            // The pause screen hides the letterbox bars.
            if (App.Singleton.MainPage.pauseGrid.Visibility == Visibility.Visible)
            {
                this.cutsceneBorder1.Visibility = Visibility.Collapsed;
                this.cutsceneBorder2.Visibility = Visibility.Collapsed;
            }
            // The colour thresholds match the pulse: 15 or fewer turns is red, 16 to 40 yellow,
            // and more than that white.
            if(timeLeft <= 15)
            {
                this.GameHourglassTimeText.Foreground = RedBrush;
            }
            else if (timeLeft <= 40)
            {
                this.GameHourglassTimeText.Foreground = YellowBrush;
            }
            else
            {
                this.GameHourglassTimeText.Foreground = WhiteBrush;
            }
        }

        /// <summary>
        /// While the dice roll, the backdrop shows and the label steps through DiceRollTexts every
        /// 0.5 of timeElapsedStart, wrapping back to the first.
        /// </summary>
        private void UpdateDiceRoller(float timeElapsed, float timeElapsedStart)
        {
            if(AppData.DiceRoller.IsRolling)
            {
                this.DiceRollerBackdrop.Visibility = Visibility.Visible;
                if(timeElapsedStart - this.LastDiceRollTextUpdate > 0.5f)
                {
                    this.LastDiceRollTextUpdate = timeElapsedStart;
                    this.DiceRollStringIndex++;
                    if(this.DiceRollStringIndex >= this.DiceRollTexts.Length)
                    {
                        this.DiceRollStringIndex = 0;
                    }
                    this.DiceRollerText.Text = this.DiceRollTexts[this.DiceRollStringIndex];
                }
            }
            else
            {
                this.DiceRollerBackdrop.Visibility = Visibility.Collapsed;
            }
        }
        /// <summary>
        /// Fills the belt icons by index from the hero's belt items: the turn hero in singleplayer,
        /// the local player's hero in multiplayer. A slot with no item or no image is hidden, and a
        /// power with no charges shows its grayed image when one exists. The count text shows the
        /// item's stack.
        /// </summary>
        private void UpdateSkillButtons(float timeElapsed, float timeElapsedStart)
        {
            MapObject hero = AppData.Session.HeroTurnRef;

            if (AppData.Session.SessionModeId == GameSessionModeId.Multiplayer)
            {
                hero = AppData.Session.HeroRefs[AppData.NetworkScript.MyPlayer.PlayerIndex];
            }
            for (int i = 0; i < this.BeltIconsPanel.Children.Count - 1; i++)
            {
                Border littleBorder = (Border)this.BeltIconsPanel.Children[i] as Border;
                littleBorder.Visibility = Visibility.Visible;
                if (hero == null)
                {
                    littleBorder.Visibility = Visibility.Collapsed;
                }
                else
                {
                    littleBorder.Visibility = Visibility.Visible;
                    ItemHolder itemHolder = AppSupportFunctions.FindItem(hero.Items, EquipedSlot.Belt, i);
                    if (itemHolder != null)
                    {
                        SpecialPowerComponent spell = itemHolder.Object.GetComponent<SpecialPowerComponent>();
                        string image = itemHolder.Object.Image;
                        // The tag stores { slot, index, item }; the tutorial reads element 2 to
                        // find a given power's icon.
                        littleBorder.Tag = new object[] { itemHolder.Slot, itemHolder.Index,itemHolder };
                        if (image != null)
                        {
                            littleBorder.Visibility = Visibility.Visible;
                            if (spell.Charges <= 0 && itemHolder.Object.ImageGrayed != null)
                            {
                                PresentatorHelpers.LoadImage((ImageBrush)littleBorder.Background, itemHolder.Object.ImageGrayed);
                            }
                            else
                            {
                                PresentatorHelpers.LoadImage((ImageBrush)littleBorder.Background, image);
                            }
                        }
                        else
                        {
                            littleBorder.Visibility = Visibility.Collapsed;
                        }
                        littleBorder.Child.Visibility = Visibility.Visible;
                        
                        TextBlock chargesText = (TextBlock)((Border)littleBorder.Child).Child as TextBlock;
                        chargesText.Text = itemHolder.Stack.ToString();
                    }
                    else
                    {
                        littleBorder.Visibility = Visibility.Collapsed;
                    }
                }
            }
        }
        /// <summary>
        /// Formats an attribute for display. Attack and Defense append their minimum bonus when it
        /// is positive, so Attack 3 with a minimum of 2 reads "3 +2". A value of 0 reads "0" with
        /// no bonus.
        /// </summary>
        private string GetAttributeText(AttributeId id, MapObject hero)
        {
            int attributeValue = AppSupportFunctions.GetAttributeValueFromMapObject(id, hero);
            if (attributeValue == 0)
            {
                return "0";
            }
            string final = attributeValue.ToString();
            if (id == AttributeId.Attack)
            {
                int added = AppSupportFunctions.GetAttributeValueFromMapObject(AttributeId.MinimumAttack, hero);
                if (added > 0)
                {
                    final += " +" + added;
                }
            }
            else if (id == AttributeId.Defense)
            {
                int added = AppSupportFunctions.GetAttributeValueFromMapObject(AttributeId.MinimumDefense, hero);
                if (added > 0)
                {
                    final += " +" + added;
                }
            }
            return final;
        }

        private void UpdateShop(float timeElapsed, float timeElapsedStart)
        {
        }

        private void FindwalkableTilesForCharacter(MapObject character)
        {
            this.WalkableTilesForCharacter.Clear();
        }
    }
}
