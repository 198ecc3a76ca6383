/*
 * Drives the village hub, hero intro, game-completed scroll and free-version end screens, picking
 * which one to show each frame from AppData.Cutscene in UpdateCutscene, which UpdateVisuals runs
 * first. Clicks on NPC areas in the village go through OnLeftButtonUp to UserInteractWithNPC and
 * BeginConversation. Button clicks all go to OnTextButtonClick, which opens shops, buys, sells,
 * rests at the tavern or starts the next mission. Shop state lives in ConversationId,
 * IsSellingGoods, HeroIndexShoping and buySellItemButton.Tag, which the Prepare methods fill and
 * the buy/sell branch reads. Handlers only change that state, and UpdateShopItemsForHero redraws
 * the shop rows from it on every frame.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Collections;
using System.Collections.Generic;
using CyroRix;
using DarkQuestSilverlight;

namespace DarkQuestSilverlight.Controls
{
	public partial class CutsceneControl : UserControl, IUpdateVisuals
	{
		public float TimeFinished;
		/// <summary>
		/// Negative means idle. UpdateVisuals counts a positive value down to 0, holding every shop
		/// row at half opacity meanwhile, then sets it back to -1 on the following frame.
		/// </summary>
		private float ShopCooldown = -1f;
		/// <summary>
		/// Vertical bob offset of the tutorial arrow; UpdateCutscene bounces it between -5 and 5
		/// and adds it to the arrow's top margin each frame.
		/// </summary>
		private float AnimationArrowY = -5f;
		/// <summary>
		/// Bob speed in units per second. Its sign flips at each end, so one sweep from -5 to 5
		/// takes 10 / 40 = 0.25 s.
		/// </summary>
		private float AnimationArrowSpeed = 40;

		/// <summary>
		/// Shared open/close animator. The constructor starts it at its max end, opening a buy or
		/// sell list plays it to min, and BeginConversation and the shop close button play it back
		/// to max; UpdateVisuals advances it each frame.
		/// </summary>
		public CyroRix.SmoothLerpAnimatorMinusToPlus Animator = new CyroRix.SmoothLerpAnimatorMinusToPlus(360f);
/// <summary>
/// Joins the committed text, the line in progress and the word in progress, in that order.
/// </summary>
public string TextTyped
{
	get
	{
		return TextTypedSoFar + CurrentLine + CurrentWord;
	}
}
/// <summary>
/// Typewriter for dialogue. Start replaces the text, UpdateCutscene advances it every frame and
/// copies TextTyped into the speech bubble or the buy-full-version text.
/// </summary>
public TextTyper TextTyper = new TextTyper();
private string TextTypedSoFar = "";
private string CurrentLine = "";
private string CurrentWord = "";
public string TextToType;
public float LastTimeTyped = 0;
public int CharacterIndex = 0;
public bool IsCompleted = false;
public int Speed;
public float Scale;
public CutscenePhaseId Phase = CutscenePhaseId.Playing;
public CutsceneCompletedNextStepId CutsceneCompletedNextStep = CutsceneCompletedNextStepId.None;
public string HeroChosenId;
public VillageNpcConversationId ConversationId = VillageNpcConversationId.None;
/// <summary>
/// Index into AppData.Session.HeroRefs of the hero the shop rows are drawn for. The portrait clicks
/// set it to 0, 1 or 2, and every charge, inventory, class and purchase check uses it.
/// </summary>
public int HeroIndexShoping = 0;
	/// <summary>
	/// Wires every clickable element to OnTextButtonClick, which tells them apart by comparing the
	/// sender. It then loads the three shop catalogues and applies the hardware layout once.
	/// </summary>
	public CutsceneControl()
	{
		// Must run first, because every named element used below is only available after the
		// markup is loaded.
		InitializeComponent();

		// PlayToMax together with LerpValue 1 puts the animator at its max end at once, so it does
		// not animate there over the first frames.
		Animator.PlayToMax();
		Animator.LerpValue = 1;

        // setup touch events
        buySellItemButton.Children[0].MouseLeftButtonUp += OnTextButtonClick;
        // Handlers go on child 0 of the button panels, so the sender is that child;
        // OnTextButtonClick compares against Children[0] for the same reason.
        canceBuySellButton.Children[0].MouseLeftButtonUp += OnTextButtonClick;
        HeroIntroAccepText.MouseLeftButtonUp += OnTextButtonClick;
        VillageShopInterfaceCloseButton.MouseLeftButtonUp += OnTextButtonClick;


        // RegisterForMouseClick is used for these elements and the direct event for the ones
        // above. Either way, the sender that reaches OnTextButtonClick is the element passed here.
        PresentatorFunctions.RegisterForMouseClick(ExitWindowsDemo, OnTextButtonClick);
        PresentatorFunctions.RegisterForMouseClick(acceptMissionButton.Children[0], OnTextButtonClick);
        PresentatorFunctions.RegisterForMouseClick(cancelMissionButton.Children[0], OnTextButtonClick);
        PresentatorFunctions.RegisterForMouseClick(adviceButton.Children[0], OnTextButtonClick);
        PresentatorFunctions.RegisterForMouseClick(closeShopTextButton, OnTextButtonClick);
        PresentatorFunctions.RegisterForMouseClick(shopHero0, OnTextButtonClick);
        PresentatorFunctions.RegisterForMouseClick(shopHero1, OnTextButtonClick);
        PresentatorFunctions.RegisterForMouseClick(shopHero2, OnTextButtonClick);
        PresentatorFunctions.RegisterForMouseClick(buyFullVersionButton, OnTextButtonClick);
        
        // Each shop row Grid is itself the click target, and the last branch of OnTextButtonClick
        // finds the row by matching the sender against these grids. Every child must be a Grid, or
        // the cast yields null and the next line throws.
        for (int i = 0; i < this.ShopPanelList.Children.Count; i++)
        {
            var shopListItem = ShopPanelList.Children[i] as Grid;
            shopListItem.MouseLeftButtonUp += OnTextButtonClick;
        }
        // Hero inventory slots route their item Border, child 0 of each Grid, to the same handler.
        for (int i = 0; i < this.HeroItemsStackPanel.Children.Count; i++)
        {
            var shopListItem = HeroItemsStackPanel.Children[i] as Grid;
            var itemHolder = shopListItem.Children[0] as Border;
            itemHolder.MouseLeftButtonUp += OnTextButtonClick;
        }

        // Hidden by default; only the Xbox profile in LoadSettings shows it.
        this.XboxAStart.Visibility = System.Windows.Visibility.Collapsed;

        // The catalogues load before LoadSettings and before any frame runs. The order of ids in
        // each template's Items value becomes the row order in that shop.
        LoadShopList("BlacksmithEquipmentList", BlacksmithShopList);
        LoadShopList("AlchemistShopList", AlchemistShopList);
        LoadShopList("MagicianPowersList", MagicianShopList);

        // LoadSettings multiplies sizes in place, so it must run exactly once per control; a
        // second call would scale everything again.
        LoadSettings(AppData.SettingsId);
	}

    /// <summary>
    /// Opens the sell prompt for the ItemHolder kept in the clicked Border's Tag. The cast throws
    /// if the Tag holds anything else, such as the GameObject written in buy mode.
    /// </summary>
    private void border_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        PrepareToSellSelectedShopItem((ItemHolder)((Border)sender).Tag);
    }

    /// <summary>
    /// Adapts the layout to the hardware profile by scaling the markup's sizes, margins and font
    /// sizes in place. Profiles other than IPhone and Xbox leave the markup as it is.
    /// </summary>
    private void LoadSettings(HardwareSettings id)
    {
         switch (id)
        {
            case HardwareSettings.IPhone:
                // Boxes and margins use the interface scale factor while text uses a fixed 1.3, so
                // text grows independently of its containers.
                float scale = AppConstants.InterfaceScaleFactor;

                float fontScale = 1.3f;
                VillageTalkText.FontSize *= fontScale;
                VillageTalkText.Margin *= scale;

                // The gold readout gets 90% of both factors; for example its font is scaled by 1.3
                // × 0.9 = 1.17.
                gameGoldText.FontSize *= (fontScale * 0.9f);
                gameGoldText.Margin *= (scale * 0.9f);

                ((TextBlock)acceptMissionButton.Children[1]).FontSize *= fontScale;
                ((TextBlock)acceptMissionButton.Children[1]).Margin *= scale;

                ((TextBlock)adviceButton.Children[1]).FontSize *= fontScale;
                ((TextBlock)adviceButton.Children[1]).Margin *= scale;

                ((TextBlock)cancelMissionButton.Children[1]).FontSize *= fontScale;
                ((TextBlock)cancelMissionButton.Children[1]).Margin *= scale;

                // The three conversation buttons scale their outer margin, height and width, to
                // match their label text scaled above.
                acceptMissionButton.Margin *= scale;
                adviceButton.Margin *= scale;
                cancelMissionButton.Margin *= scale;
                acceptMissionButton.Height *= scale;
                adviceButton.Height *= scale;
                cancelMissionButton.Height *= scale;
                acceptMissionButton.Width *= scale;
                adviceButton.Width *= scale;
                cancelMissionButton.Width *= scale;

                this.ClassPowersText.FontSize *= scale;

                ArrowHelper.Width *= scale;
                ArrowHelper.Height *= scale;

                this.ShopCanvas.Margin *= scale;
                this.ShopCanvas.Width *= scale;
                this.ShopCanvas.Height *= scale;

                // Child 0 of ConfirmPurchaseCanvas has the same four-child layout as a shop row:
                // image Border, name, gold and arrow Border. PrepareToBuySelectedShopItem and
                // PrepareToSellSelectedShopItem rely on the same indexes.
                var grid = this.ConfirmPurchaseCanvas.Children[0] as Grid;
                grid.Width *= scale;
                grid.Height *= scale;
                var itemHolder = grid.Children[0] as Border;
                var itemName = grid.Children[1] as TextBlock;
                var itemGold = grid.Children[2] as TextBlock;
                var arrowBorder = grid.Children[3] as Border;

                itemName.FontSize *= scale;
                itemGold.FontSize *= scale;

                itemHolder.Width *= scale;
                itemHolder.Height *= scale;

                arrowBorder.Width *= scale;
                arrowBorder.Height *= scale;

                itemHolder.Margin *= scale;
                itemName.Margin *= scale;
                itemGold.Margin *= scale;
                arrowBorder.Margin *= scale;

                this.ConfirmPurchaseCanvas.Margin *= scale;
                this.ConfirmPurchaseCanvas.Width *= scale;
                this.ConfirmPurchaseCanvas.Height *= scale;

                this.ShopBackgroundCanvas.Width *= scale;
                this.ShopBackgroundCanvas.Height *= scale;
                // For the background only Top is scaled; its left position stays as the markup
                // sets it.
                this.ShopBackgroundCanvas.Top *= scale;

                this.buySellItemButton.Margin *= scale;
                this.buySellItemButton.Width *= scale;
                this.buySellItemButton.Height *= scale;

                this.canceBuySellButton.Margin *= scale;
                this.canceBuySellButton.Width *= scale;
                this.canceBuySellButton.Height *= scale;

                ((TextBlock)buySellItemButton.Children[1]).FontSize *= scale;
                ((TextBlock)canceBuySellButton.Children[1]).FontSize *= scale;

                // Every shop row gets the same treatment as the confirmation grid, except the gold
                // text, which uses fontScale here instead of scale.
                for (int i = 0; i < this.ShopPanelList.Children.Count; i++)
                {
                    var shopListItem = ShopPanelList.Children[i] as Grid;

                    shopListItem.Width *= scale;
                    shopListItem.Height *= scale;

                    var itemHolder0 = shopListItem.Children[0] as Border;
                    var itemName0 = shopListItem.Children[1] as TextBlock;
                    var itemGold0 = shopListItem.Children[2] as TextBlock;
                    var arrowBorder0 = shopListItem.Children[3] as Border;

                    itemName0.FontSize *= scale;
                    itemGold0.FontSize *= fontScale;

                    itemHolder0.Width *= scale;
                    itemHolder0.Height *= scale;

                    arrowBorder0.Width *= scale;
                    arrowBorder0.Height *= scale;

                    itemHolder0.Margin *= scale;
                    itemName0.Margin *= scale;
                    itemGold0.Margin *= scale;
                    arrowBorder0.Margin *= scale;
                }

                // ShopCanvas children are scaled by type: Borders get margin and size, StackPanels
                // only margin, and other element types are skipped.
                for (int i = 0; i < this.ShopCanvas.Children.Count; i++)
                {
                    var child = this.ShopCanvas.Children[i] as Border;

                    if (child != null)
                    {
                        child.Margin *= scale;
                        child.Width *= scale;
                        child.Height *= scale;
                    }

                    var child2 = this.ShopCanvas.Children[i] as StackPanel;

                    if (child2 != null)
                    {
                        child2.Margin *= scale;
                    }
                }
                break;

            // The Xbox profile enlarges text by fixed factors, pins the margins of the bottom
            // button panel and the gold box, and swaps the exit button for the A-button hint.
            case HardwareSettings.Xbox:

                VillageTalkText.FontSize *= 1.2f;
                VillageTalkText.Margin *= 1.2f;

                // These absolute margins replace the markup values instead of scaling them.
                this.BottomButtonsPanel.Margin = new Thickness(0,0,0, 35);
                this.goldContainer.Margin = new Thickness(0, 30, 40, 0);
                
                acceptMissionButton.Width *= 1.05f;
                adviceButton.Width *= 1.05f;
                cancelMissionButton.Width *= 1.05f;
                buySellItemButton.Width *= 1.05f;
                canceBuySellButton.Width *= 1.05f;

                ((TextBlock)acceptMissionButton.Children[1]).FontSize *= 1.05f;
                ((TextBlock)acceptMissionButton.Children[1]).Margin *= 1.05f;

                ((TextBlock)adviceButton.Children[1]).FontSize *= 1.05f;
                ((TextBlock)adviceButton.Children[1]).Margin *= 1.05f;

                ((TextBlock)cancelMissionButton.Children[1]).FontSize *= 1.05f;
                ((TextBlock)cancelMissionButton.Children[1]).Margin *= 1.05f;

                ((TextBlock)buySellItemButton.Children[1]).FontSize *= 1.05f;
                ((TextBlock)canceBuySellButton.Children[1]).FontSize *= 1.05f;

                
                // Moves the score text down by 10 and keeps its left edge; its right and bottom
                // margins become 0.
                ExitWindowsDemo_Copy2.Margin = new Thickness(ExitWindowsDemo_Copy2.Margin.Left, ExitWindowsDemo_Copy2.Margin.Top + 10, 0, 0);
                ExitWindowsDemo.Visibility = System.Windows.Visibility.Collapsed;
                this.XboxAStart.Visibility = System.Windows.Visibility.Visible;

            break;
        }
    }

    /// <summary>
    /// Catalogue objects for each shop, filled once by LoadShopList. UpdateShopItemsForHero
    /// reorders these lists in place.
    /// </summary>
    List<GameObject> BlacksmithShopList = new List<GameObject>();
    List<GameObject> MagicianShopList = new List<GameObject>();
    List<GameObject> AlchemistShopList = new List<GameObject>();

    /// <summary>
    /// Builds a shop catalogue from the Group template named listName. Its Items value is split on
    /// commas and spaces, empty pieces are dropped, and each remaining id becomes a game object
    /// appended to listCollection. For "Sword, Shield,Potion" the list gains three objects in that
    /// order. Existing entries are kept, so a second call doubles the list.
    /// </summary>
    private void LoadShopList(string listName, List<GameObject> listCollection)
    {
        // The result of FindTemplate is used without a check, so the named group must exist in the
        // templates.
        var list = AppData.Templates.FindTemplate("Group", listName);

        var items = list.GetValue("Items");
        var words = items.Split(new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < words.Length; i++)
        {
            var word = words[i];
            var go = AppData.Templates.CreateGameObject(word);

            listCollection.Add(go);
        }
    }

    /// <summary>
    /// Sets every row's opacity to 0, so the staggered fade in UpdateShopItemsForHero starts again
    /// from the first row on the next frame.
    /// </summary>
    private void ResetShopItemsAnimation()
    {
        for (int i = 0; i < this.ShopPanelList.Children.Count; i++)
        {
            var shopListItem = ShopPanelList.Children[i] as Grid;

            shopListItem.Opacity = 0;
        }
    }
    /// <summary>
    /// Redraws the shop rows every frame. It picks the source: the hero's own items when selling,
    /// or the NPC's catalogue when buying with the shop open. It clamps the count to the number of
    /// row controls, fades rows in one after another, and fills each row's image, name, price,
    /// colours and Tag. The Tag written here is what row clicks and the Prepare methods read later.
    /// </summary>
    private void UpdateShopItemsForHero(VillageNpcConversationId npc, float elapsedTime)
    {
        List<GameObject> shopList = null;

        int shopListCount = 0;

        // Selling is checked first and ignores both the NPC and the panel visibility, so sell mode
        // draws the hero's items whichever shop is open.
        if (IsSellingGoods)
        {
            // This is the hero's full item count; the clamp below may cut it down.
            shopListCount = AppData.Session.HeroRefs[HeroIndexShoping].Items.Count;
        }

        else if (npc == VillageNpcConversationId.Blacksmith && ShopCanvas.Visibility == System.Windows.Visibility.Visible && ShopPanelList.Visibility == System.Windows.Visibility.Visible)
        {

            shopList = BlacksmithShopList;
            shopListCount = shopList.Count;
        }
        else if (npc == VillageNpcConversationId.Magician && ShopCanvas.Visibility == System.Windows.Visibility.Visible && ShopPanelList.Visibility == System.Windows.Visibility.Visible)
        {
            shopList = MagicianShopList;
            shopListCount = shopList.Count;
        }
        else if (npc == VillageNpcConversationId.Alchemist && ShopCanvas.Visibility == System.Windows.Visibility.Visible && ShopPanelList.Visibility == System.Windows.Visibility.Visible)
        {
            shopList = AlchemistShopList;
            shopListCount = shopList.Count;
        }
        else
        {
            // With nothing to show, rows go back to opacity 0, so opening a shop later fades them
            // in from the start.
            ResetShopItemsAnimation();
            return;
        }

        // no more items than there are list slots
        if (shopListCount > ShopPanelList.Children.Count)
        {
            // For example, 12 catalogue items and 10 row controls show only the first 10 items.
            shopListCount = ShopPanelList.Children.Count;
        }

        // The class-powers header and line are hidden every frame and only shown again below when
        // a bulk row is drawn, so they disappear as soon as no such row is drawn.
        this.ClassPowersLine.Visibility = System.Windows.Visibility.Collapsed;
        this.ClassPowersText.Visibility = System.Windows.Visibility.Collapsed;

        // listA keeps items that are not bulk or that belong to another hero; listB keeps the bulk
        // items the current hero learns.
        var listA = new List<GameObject>();
        var listB = new List<GameObject>();

        // fixes bulk issue
        if (!IsSellingGoods)
        {
            for (int i = 0; i < shopListCount; i++)
            {

                // Example: with the dwarf selected, [Sword, Heal (bulk, dwarf), Shield] becomes
                // [Sword, Shield, Heal]. The split keeps the relative order within each group.
                if ((shopList[i].GetComponent<DarkQuestSilverlight.SpecialPowerComponent>().IsBulk == true) && (shopList[i].GetComponent<DarkQuestSilverlight.SpecialPowerComponent>().LearnHero == AppData.Session.HeroRefs[HeroIndexShoping].Id))
                {
                    listB.Add(shopList[i]);
                }
                else
                {
                    listA.Add(shopList[i]);
                }
            }

            // The catalogue list itself is rewritten, so the new order carries into later frames
            // and into the Tags written below.
            shopList.Clear();

            if (listA.Count > 0)
            {
                shopList.AddRange(listA);
            }

            if (listB.Count > 0)
            {
                shopList.AddRange(listB);
            }
        }

        // Rows fade in as a cascade. A row starts only once the previous row's opacity reaches
        // 0.4, and opacity rises at 2 per second, so each row starts about 0.2 s after the one
        // before it.
        for (int i = 0; i < shopListCount; i++)
        {
            var shopListItem = ShopPanelList.Children[i] as Grid;
            // The margin is reset every frame, so the extra top gap given to the first bulk row
            // does not stay on a row that later holds something else.
            shopListItem.Margin = new Thickness(0, 0, 0, 0);
            // Rows are skipped while the confirmation canvas is up and the row is collapsed, which
            // keeps the list hidden during a buy or sell prompt.
            if (this.ConfirmPurchaseCanvas.Visibility != System.Windows.Visibility.Visible || shopListItem.Visibility != System.Windows.Visibility.Collapsed)
            {
                if (i == 0 || (i > 0 && ShopPanelList.Children[i - 1].Opacity >= 0.4f))
                {
                    shopListItem.Opacity += elapsedTime * 2;

                    shopListItem.Visibility = System.Windows.Visibility.Visible;

                    var itemHolder = shopListItem.Children[0] as Border;
                    var itemName = shopListItem.Children[1] as TextBlock;
                    var itemGold = shopListItem.Children[2] as TextBlock;

                    float maxAlpha = 1;

                    GameObject gameObject = null;

                    if (IsSellingGoods)
                    {
                        // In sell mode the row index maps straight to the hero's Items index, and
                        // the row's Tag holds the ItemHolder rather than the GameObject.
                        gameObject = AppData.Session.HeroRefs[HeroIndexShoping].Items[i].Object;

                        itemHolder.Tag = AppData.Session.HeroRefs[HeroIndexShoping].Items[i];
                        itemName.Text = gameObject.DisplayName;

                        if (gameObject.GetComponent<DarkQuestSilverlight.SpecialPowerComponent>().IsBulk)
                        {
                            // A full bulk stack sells for the whole Gold value; a partial one for
                            // Gold / MaxStackPerPower times the stack. If Gold were 90 and the
                            // maximum stack 9, a stack of 4 would show 90 / 9 × 4 = 40. If these
                            // values are integers, the division truncates before the multiply.
                            if (AppData.Session.HeroRefs[HeroIndexShoping].Items[i].Stack == AppConstants.MaxStackPerPower)
                            {
                                itemName.Text += " (FULL)";
                                itemGold.Text = gameObject.GetComponent<DarkQuestSilverlight.SpecialPowerComponent>().Gold.ToString();
                            }
                            else
                            {
                                itemName.Text += " (x" + AppData.Session.HeroRefs[HeroIndexShoping].Items[i].Stack + ")";
                                var goldAmmount = (gameObject.GetComponent<DarkQuestSilverlight.SpecialPowerComponent>().Gold / AppConstants.MaxStackPerPower) * AppData.Session.HeroRefs[HeroIndexShoping].Items[i].Stack;
                                itemGold.Text = (goldAmmount).ToString();
                            }
                        }
                        else
                        {
                            itemGold.Text = gameObject.GetComponent<DarkQuestSilverlight.SpecialPowerComponent>().Gold.ToString();

                        }
                    }
                    else
                    {
                        gameObject = shopList[i];

                        itemHolder.Tag = shopList[i];
                        itemName.Text = gameObject.DisplayName;

                        // The charges the shopping hero already carries decide the suffix: 9 or
                        // more shows (FULL), 1 to 8 shows (xN) and 0 shows nothing.
                        // OnTextButtonClick uses the same limit of 9 to block buying.
                        var count = AppSupportFunctions.GetChargesForItemOnHero(gameObject.Id, AppData.Session.HeroRefs[HeroIndexShoping]);

                        if (count >= 9)
                        {
                            itemName.Text += " (FULL)";
                        }
                        else if (count > 0)
                        {
                            itemName.Text += " (x" + count + ")";
                        }

                        itemGold.Text = gameObject.GetComponent<DarkQuestSilverlight.SpecialPowerComponent>().Gold.ToString();

                        // Only the first bulk row gets the header. After the reordering, index
                        // listA.Count is exactly where the bulk group starts.
                        if (gameObject.GetComponent<DarkQuestSilverlight.SpecialPowerComponent>().IsBulk && i == listA.Count)
                        {
                            // Pushes that row down 70 units, scaled on IPhone, to make room for
                            // the header text and line.
                            shopListItem.Margin = new Thickness(0, 70, 0, 0);
                            this.ClassPowersText.Visibility = System.Windows.Visibility.Visible;
                            float scale = 1;
                            if (AppData.SettingsId == HardwareSettings.IPhone)
                            {
                                shopListItem.Margin *= AppConstants.InterfaceScaleFactor;
                                scale = AppConstants.InterfaceScaleFactor;
                            }
                            // The header's x is 179 units times scale, and y adds the row's
                            // stacked offset. With scale 1, i = 3, row height 60 and list top 100,
                            // the text sits at 40 + 180 + 100 = 320 and the line at 65 + 180 + 100
                            // = 345.
                            this.ClassPowersText.Margin = new Thickness((155 + 24) * scale, (40 * scale) + (i * shopListItem.Height) + this.ShopPanelList.Margin.Top, 0, 0);
                            this.ClassPowersLine.Margin = new Thickness(55 * scale, (65 * scale) + (i * shopListItem.Height) + this.ShopPanelList.Margin.Top, 0, 0);
                            this.ClassPowersLine.Visibility = System.Windows.Visibility.Visible;
                        }
                    }

                    // The name colour defaults to orange here; in buy mode the block below may
                    // change it.
                    itemName.Foreground = GameControl.OrangeBrush;

                    // The price turns red only when buying and the party cannot afford it; sell
                    // prices always show in white.
                    if (gameObject.GetComponent<DarkQuestSilverlight.SpecialPowerComponent>().Gold > AppData.Session.PartyGold && !IsSellingGoods)
                    {
                        itemGold.Foreground = GameControl.RedBrush;

                    }
                    else
                    {
                        itemGold.Foreground = GameControl.WhiteBrush;

                    }

                    // The image Border's Child must be a Border whose Background is an ImageBrush;
                    // any other structure throws on these casts.
                    PresentatorHelpers.LoadImage((ImageBrush)((Border)itemHolder.Child).Background, gameObject.Image);


                    // A red name marks an item bound to a different hero, and OnTextButtonClick
                    // checks for this exact brush to refuse the selection. Colour and usability
                    // rules must therefore change together. Items the hero can use are orange, or
                    // purple if bulk.
                    if (!IsSellingGoods)
                    {
                        var heroId = shopList[i].GetComponent<DarkQuestSilverlight.SpecialPowerComponent>().LearnHero;

                        if (heroId != null && heroId != AppData.Session.HeroRefs[HeroIndexShoping].Id)
                        {
                            itemName.Foreground = GameControl.RedBrush;

                        }
                        else
                        {
                            itemName.Foreground = GameControl.OrangeBrush;
                            if (shopList[i].GetComponent<DarkQuestSilverlight.SpecialPowerComponent>().IsBulk)
                            {
                                itemName.Foreground = GameControl.PurpleBrush;
                            }
                        }
                    }


                    // Caps opacity at the maximum after this frame's increase.
                    if (shopListItem.Opacity >= maxAlpha)
                    {
                        shopListItem.Opacity = maxAlpha;
                    }
                }
                else
                {
                    // Stopping at the first row that is not yet allowed to start leaves the later
                    // rows as they are until the row before them catches up.
                    break;
                }
            }
        }
    }

    /// <summary>
    /// One click handler for every wired element: it compares the sender against each control in
    /// turn and runs the first match. Clicks are ignored while the black fade overlay is showing,
    /// so nothing fires during a transition. Shop row clicks fall through to the last branch, which
    /// reacts only when no prompt is open.
    /// </summary>
    public void OnTextButtonClick(object sender, MouseButtonEventArgs e)
    {
        if ((App.Singleton.MainPage.BlackScreen.Opacity > 0 && App.Singleton.MainPage.BlackScreen.Visibility == System.Windows.Visibility.Visible))
        {
            return;
        }
        
        // Closing the shop ends the conversation entirely instead of returning to the NPC's
        // buttons, and gives gamepad focus back to the village.
        if (sender == this.closeShopTextButton)
        {
            this.Animator.PlayToMax();

            AppAudio.PlaySfx(SoundId.InterfaceClick);

            EndConversation();
            XNAClient.GamepadUI.ActiveUI = XNAClient.GamepadUIVillage.Singleton;
        }
        else if (sender == this.shopHero0)
        {
            // Switching hero also closes any open prompt and shows the row list. The next frame
            // redraws the rows with the new hero's charges and class restrictions.
            this.HeroIndexShoping = 0;

            AppAudio.PlaySfx(SoundId.InterfaceClick);

            this.ConfirmPurchaseCanvas.Visibility = System.Windows.Visibility.Collapsed;
            this.ShopPanelList.Visibility = System.Windows.Visibility.Visible;
        }
        else if (sender == this.shopHero1)
        {
            this.HeroIndexShoping = 1;

            AppAudio.PlaySfx(SoundId.InterfaceClick);

            this.ConfirmPurchaseCanvas.Visibility = System.Windows.Visibility.Collapsed;
            this.ShopPanelList.Visibility = System.Windows.Visibility.Visible;
        }
        else if (sender == this.shopHero2)
        {
            this.HeroIndexShoping = 2;

            AppAudio.PlaySfx(SoundId.InterfaceClick);

            this.ConfirmPurchaseCanvas.Visibility = System.Windows.Visibility.Collapsed;
            this.ShopPanelList.Visibility = System.Windows.Visibility.Visible;
        }
        else if (sender == this.buyFullVersionButton)
        {
            PresentatorHelpers.BuyNow();
        }
        else if (sender == this.acceptMissionButton.Children[0])
        {
            // What the accept button does depends on ConversationId. Shopkeepers open their buy
            // list, the old man moves on to the mission offer, accepting that offer saves and
            // leaves the village, and the tavern sells a night's rest.
            AppAudio.PlaySfx(SoundId.InterfaceClick);

            this.ConfirmPurchaseCanvas.Visibility = System.Windows.Visibility.Collapsed;

            switch (this.ConversationId)
            {
                // Opening a buy list hides the conversation buttons, shows the close button's
                // parent and collapses all rows so UpdateShopItemsForHero fades them in again one
                // by one. The animator then plays to min. The three shop cases do the same steps.
                case VillageNpcConversationId.Alchemist:
                    this.IsSellingGoods = false;
                    this.acceptMissionButton.Visibility = System.Windows.Visibility.Collapsed;
                    this.cancelMissionButton.Visibility = System.Windows.Visibility.Collapsed;
                    this.adviceButton.Visibility = System.Windows.Visibility.Collapsed;
                    this.closeShopTextButton.Parent.Visibility = System.Windows.Visibility.Visible;

                    this.ShopCanvas.Visibility = System.Windows.Visibility.Visible;
                    this.ShopPanelList.Visibility = System.Windows.Visibility.Visible;
                    this.ConfirmPurchaseCanvas.Visibility = System.Windows.Visibility.Collapsed;

                    for (int i = 0; i < this.ShopPanelList.Children.Count; i++)
                    {
                        this.ShopPanelList.Children[i].Visibility = System.Windows.Visibility.Collapsed;
                    }
                    
                    this.Animator.PlayToMin();

                    XNAClient.GamepadUI.ActiveUI = XNAClient.GamepadUIVillageShopping.Singleton;
                    break;

                case VillageNpcConversationId.Blacksmith:
                    this.IsSellingGoods = false;
                    this.acceptMissionButton.Visibility = System.Windows.Visibility.Collapsed;
                    this.cancelMissionButton.Visibility = System.Windows.Visibility.Collapsed;
                    this.adviceButton.Visibility = System.Windows.Visibility.Collapsed;
                    this.closeShopTextButton.Parent.Visibility = System.Windows.Visibility.Visible;
                    this.ShopPanelList.Visibility = System.Windows.Visibility.Visible;
                    this.ConfirmPurchaseCanvas.Visibility = System.Windows.Visibility.Collapsed;

                    this.ShopCanvas.Visibility = System.Windows.Visibility.Visible;

                    for (int i = 0; i < this.ShopPanelList.Children.Count; i++)
                    {
                        this.ShopPanelList.Children[i].Visibility = System.Windows.Visibility.Collapsed;
                    }
                    
                    this.Animator.PlayToMin();

                    XNAClient.GamepadUI.ActiveUI = XNAClient.GamepadUIVillageShopping.Singleton;

                    break;

                case VillageNpcConversationId.Magician:
                    this.IsSellingGoods = false;
                    this.acceptMissionButton.Visibility = System.Windows.Visibility.Collapsed;
                    this.cancelMissionButton.Visibility = System.Windows.Visibility.Collapsed;
                    this.adviceButton.Visibility = System.Windows.Visibility.Collapsed;
                    this.closeShopTextButton.Parent.Visibility = System.Windows.Visibility.Visible;
                    this.ShopPanelList.Visibility = System.Windows.Visibility.Visible;
                    this.ConfirmPurchaseCanvas.Visibility = System.Windows.Visibility.Collapsed;
                    this.ShopCanvas.Visibility = System.Windows.Visibility.Visible;
                    for (int i = 0; i < this.ShopPanelList.Children.Count; i++)
                    {
                        this.ShopPanelList.Children[i].Visibility = System.Windows.Visibility.Collapsed;
                    }
                    
                    this.Animator.PlayToMin();

                    XNAClient.GamepadUI.ActiveUI = XNAClient.GamepadUIVillageShopping.Singleton;

                    break;

                case VillageNpcConversationId.Oldman:
                    // Re-enters BeginConversation with OldmanNextMission, so the next accept click
                    // lands in the case below.
                    BeginConversation(VillageNpcConversationId.OldmanNextMission, "Enter the dungeons and vanquish all our enemies that threaten the safety of our village.", true);
                    break;

                case VillageNpcConversationId.OldmanNextMission:
                    // The checkpoint flags and progress change before the saves, so they are part
                    // of what the saves write.
                    AppData.Checkpoint.TutorialVillageAcceptedMission = true;
                    AppData.Checkpoint.ProgressMeter += 1;
                    AppData.Checkpoint.IsInVillage = false;
                    AppData.Checkpoint.SaveLiveDataToVariables();
                    AppData.Checkpoint.SaveToDisk();
                    AppData.Checkpoint.SaveToDiskAfterVillage();

                    AppAudio.PlaySfx(SoundId.InterfaceClick);

                    // Fades to black over 4 seconds while the presentation state switches to
                    // loading the game.
                    App.Singleton.MainPage.TurntoBlack(4f);

                    PresentationData.State = PresentationStateId.FadeoutLoadGame;
                    break;

                case VillageNpcConversationId.Tavern:
                    {
                        // Resting costs 140 gold. Each hero's Health is set to 1 plus its Life
                        // attribute, the gold is taken, and IsPlayingNightDayEffect makes
                        // UpdateCutscene finish the effect once the screen is fully black. With
                        // 139 gold, only the refusal text is typed and nothing else changes.
                        if (AppData.Session.PartyGold >= 140)
                        {
                            for (int i = 0; i < AppData.Session.HeroRefs.Count; i++)
                            {
                                // SINCE WE ARE USINNG 'HEALTH' AS 'REAL HEALTH' WE NEED TO REFER LIFE VALUE FROM EDITORDATA
                                AppData.Session.HeroRefs[i].Health = (1 + AppSupportFunctions.GetAttributeValueFromMapObject(AttributeId.Life, AppData.Session.HeroRefs[i]));
                            }
                            AppData.Session.PartyGold -= 140;


                            // UpdateCutscene's village case reads this flag and waits until
                            // BlackScreen opacity reaches 1.
                            IsPlayingNightDayEffect = true;

                            EndConversation();
                            App.Singleton.MainPage.TurntoBlack(2f);

                            XNAClient.GamepadUI.ActiveUI = XNAClient.GamepadUIVillage.Singleton;
                        }
                        else
                        {
                            this.TextTyper.Start("\"You don't have enough gold!\"");
                        }

                        break;
                    }
            }
        }
        else if (sender == this.adviceButton.Children[0])
        {
            // The middle button means Sell Goods for the shops and advice for the old man and the
            // tavern.
            AppAudio.PlaySfx(SoundId.InterfaceClick);

            switch (this.ConversationId)
            {
                case VillageNpcConversationId.Blacksmith:
                case VillageNpcConversationId.Magician:
                case VillageNpcConversationId.Alchemist:
                    {
                        // Sell mode: the rows now list the current hero's own items. The rest
                        // matches opening the buy list.
                        this.IsSellingGoods = true;
                        this.acceptMissionButton.Visibility = System.Windows.Visibility.Collapsed;
                        this.cancelMissionButton.Visibility = System.Windows.Visibility.Collapsed;
                        this.adviceButton.Visibility = System.Windows.Visibility.Collapsed;
                        this.closeShopTextButton.Parent.Visibility = System.Windows.Visibility.Visible;
                        this.ShopPanelList.Visibility = System.Windows.Visibility.Visible;
                        this.ConfirmPurchaseCanvas.Visibility = System.Windows.Visibility.Collapsed;
                        this.ShopCanvas.Visibility = System.Windows.Visibility.Visible;


                        for (int i = 0; i < this.ShopPanelList.Children.Count; i++)
                        {
                            this.ShopPanelList.Children[i].Visibility = System.Windows.Visibility.Collapsed;
                        }
                        
                        this.Animator.PlayToMin();

                        XNAClient.GamepadUI.ActiveUI = XNAClient.GamepadUIVillageShopping.Singleton;
                        break;
                    }

                case VillageNpcConversationId.Oldman:
                    {
                        // The old man answers with a random tip. BeginConversation keeps
                        // ConversationId at Oldman, so the buttons stay available for another tip
                        // or for the mission.
                        AppData.Checkpoint.TutorialVillageAcceptedAdvice = true;
                        int r;
                        switch (r = AppHelpers.Random.Next(0, 13))
                        {
                            case 0:
                                BeginConversation(VillageNpcConversationId.Oldman, "I could give you some advice but you would't know what to do with it...", true);
                                break;

                            case 1:
                                BeginConversation(VillageNpcConversationId.Oldman, "Make sure you stock up on potions before heading down to the dungeons, otherwise you might not make it back!", true);
                                break;

                            case 2:
                                BeginConversation(VillageNpcConversationId.Oldman, "Use your spells wisely to get out of difficult situations!", true);
                                break;

                            case 3:
                                BeginConversation(VillageNpcConversationId.Oldman, "Ideally you would want to purchase all equipment and spells, before going to the dungeons!", true);
                                break;

                            case 4:
                                BeginConversation(VillageNpcConversationId.Oldman, "End your movement by standing next to a closed door, only open at the beggining of the next turn. This will catch monster on sleep and will let you have first attack!", true);
                                break;

                            case 5:
                                BeginConversation(VillageNpcConversationId.Oldman, "Always maximize your movement points every turn and move as far as the green-dots show you!", true);
                                break;

                            case 6:
                                BeginConversation(VillageNpcConversationId.Oldman, "Rest at the tavern before you go out there, you will start your next mission with +1 health bonus!", true);
                                break;

                            case 7:
                                BeginConversation(VillageNpcConversationId.Oldman, "The dwarf is excellent at defending, in difficult battles or when exploring a room, send him in first!", true);
                                break;

                            case 8:
                                BeginConversation(VillageNpcConversationId.Oldman, "The barbarian is very strong at attacking but is very weak at magic!", true);
                                break;

                            case 9:
                                BeginConversation(VillageNpcConversationId.Oldman, "The wizard is weak and must never come face to face with an enemy, use his ranged attack and powerfull spells to your advantage!", true);
                                break;

                            case 10:
                                BeginConversation(VillageNpcConversationId.Oldman, "Some maps are very difficult to finish without using the door strategy or the dwarf first in strategy!", true);
                                break;

                            case 11:
                                BeginConversation(VillageNpcConversationId.Oldman, "If you found this tip usefull give us a 5 star rating!", true);
                                break;
                        }

                        break;
                    }

                case VillageNpcConversationId.Tavern:
                    {
                        int r;
                        // Random.Next(0, 1) always returns 0, so the tavern advice is always the
                        // line below.
                        switch (r = AppHelpers.Random.Next(0, 1))
                        {
                            case 0:
                                BeginConversation(VillageNpcConversationId.Tavern, "Perhaps you should focus on saving us from the evil sorcerer and his minions..", true);
                                break;
                        }
                        break;
                    }

            }
        }
        else if (sender == this.ExitWindowsDemo)
        {
            // Leaves for the menu through a 4-second fade to black.
            AppAudio.PlaySfx(SoundId.InterfaceClick);

            PresentationData.State = PresentationStateId.FadeoutLoadMenu;

            App.Singleton.MainPage.TurntoBlack(4f);
        }
        else if (sender == this.cancelMissionButton.Children[0])
        {
            // Ends the conversation and returns gamepad focus to the village map.
            AppAudio.PlaySfx(SoundId.InterfaceClick);

            EndConversation();
            XNAClient.GamepadUI.ActiveUI = XNAClient.GamepadUIVillage.Singleton;
        }
        else if (sender == this.HeroIntroAccepText)
        {
            // Accepting the hero intro clears the current checkpoint before the fade and the
            // switch to loading the game.
            AppAudio.PlaySfx(SoundId.InterfaceClick);

            AppData.Checkpoint = null;
            App.Singleton.MainPage.TurntoBlack(4f);

            PresentationData.State = PresentationStateId.FadeoutLoadGame;
        }
        else if (sender == VillageShopInterfaceCloseButton)
        {
        }
        else if (sender == this.canceBuySellButton.Children[0])
        {


            // Backs out of a buy or sell prompt to the row list and restarts the row fade.
            this.ConfirmPurchaseCanvas.Visibility = System.Windows.Visibility.Collapsed;
            this.TextTyper.Start("\"Is there anything else i can do for you?\"");
            AppAudio.PlaySfx(SoundId.InterfaceClickNormal);

            ResetShopItemsAnimation();

            this.ShopPanelList.Visibility = System.Windows.Visibility.Visible;

            XNAClient.GamepadUI.ActiveUI = XNAClient.GamepadUIVillageShopping.Singleton;
        }
        else if (sender == this.buySellItemButton.Children[0])
        {
            // The Tag was set by PrepareToSellSelectedShopItem or PrepareToBuySelectedShopItem, so
            // its type follows IsSellingGoods: an ItemHolder when selling, a GameObject when
            // buying.
            AppAudio.PlaySfx(SoundId.InterfaceClickNormal);

            if (IsSellingGoods)
            {
                var itemHolder = this.buySellItemButton.Tag as ItemHolder;
                this.TextTyper.Start("\"Thank you for doing business, is there anything else you would like?!\"");
                // Selling runs no checks here. The row list comes back and fades in with the
                // updated inventory.
                AppFunctionsManager.SellItem(AppData.Session.HeroRefs[HeroIndexShoping], itemHolder);
                this.ResetShopItemsAnimation();
                this.ConfirmPurchaseCanvas.Visibility = System.Windows.Visibility.Collapsed;
                this.ShopPanelList.Visibility = System.Windows.Visibility.Visible;

            }
            else
            {
                var gameObject = this.buySellItemButton.Tag as GameObject;
                // Buy checks run in order: gold first, then 9 charges of this item, then a free
                // slot. A hero holding 6 different items can still top up one they carry (1 to 8
                // charges) but cannot take a new one.
                if (AppData.Session.PartyGold < gameObject.GetComponent<DarkQuestSilverlight.SpecialPowerComponent>().Gold)
                {
                    this.TextTyper.Start("\"You don't have enough gold!\"");

                }
                else if (AppSupportFunctions.GetChargesForItemOnHero(gameObject.Id, AppData.Session.HeroRefs[HeroIndexShoping]) >= 9)
                {
                    this.TextTyper.Start("\"You cannot carry any more of this item!\"");

                }
                else if (AppSupportFunctions.GetChargesForItemOnHero(gameObject.Id, AppData.Session.HeroRefs[HeroIndexShoping]) == 0 && AppData.Session.HeroRefs[HeroIndexShoping].Items.Count >= 6)
                {
                    this.TextTyper.Start("\"You can't carry any more powers or items!\"");
                }
                else
                {
                    this.TextTyper.Start("\"Thank you for doing business, is there anything else you would like?!\"");
                    AppFunctionsManager.PurchaseItem(AppData.Session.HeroRefs[HeroIndexShoping], gameObject);
                    // Only a successful purchase restarts the row fade; a refusal keeps the
                    // current rows and changes only the spoken line.
                    this.ResetShopItemsAnimation();
                }


                // Whatever the buy outcome, the prompt closes and the list returns.
                this.ConfirmPurchaseCanvas.Visibility = System.Windows.Visibility.Collapsed;
                this.ShopPanelList.Visibility = System.Windows.Visibility.Visible;
            }

            // Gamepad focus goes back to the shop list whether the buy or sell succeeded or not.
            XNAClient.GamepadUI.ActiveUI = XNAClient.GamepadUIVillageShopping.Singleton;
        }
        else
        {

            // Row clicks count only while no prompt is open. The loop finds the clicked row by
            // reference, and that row's Tag, written by the latest UpdateShopItemsForHero, is the
            // item to describe.
            if (this.ConfirmPurchaseCanvas.Visibility == System.Windows.Visibility.Collapsed)
            {
                for (int i = 0; i < this.ShopPanelList.Children.Count; i++)
                {
                    var shopListItem = ShopPanelList.Children[i] as Grid;

                    var itemHolder = shopListItem.Children[0] as Border;
                    var itemName = shopListItem.Children[1] as TextBlock;



                    if (sender == shopListItem)
                    {
                        AppAudio.PlaySfx(SoundId.InterfaceClickNormal);

                        if (IsSellingGoods)
                        {
                            var itemHolderObject = itemHolder.Tag as ItemHolder;
                            this.TextTyper.Start("\"" + itemHolderObject.Object.Description + "\nWould you like to sell this?\"");
                            PrepareToSellSelectedShopItem(itemHolderObject);
                        }
                        else
                        { 
                            var gameObject = itemHolder.Tag as GameObject;
                            // A red name means UpdateShopItemsForHero found the item bound to
                            // another hero. The loop just continues, and no later row matches the
                            // same sender.
                            if (itemName.Foreground == GameControl.RedBrush)
                            {
                                this.TextTyper.Start("\"This character cannot use this item!\"");
                                continue;
                            }

                            // A full item is refused before the prompt opens, so the confirmation
                            // never shows for it.
                            if (AppSupportFunctions.GetChargesForItemOnHero(gameObject.Id, AppData.Session.HeroRefs[HeroIndexShoping]) >= 9)
                            {
                                this.TextTyper.Start("\"You cannot carry any more of this item!\"");
                                return;
                            }

                            this.TextTyper.Start("\"" + gameObject.Description + "\nWould you like to purchase this?\"");
                            PrepareToBuySelectedShopItem(gameObject);
                        }

                        // Once a prompt is set up, gamepad focus moves to the confirmation
                        // buttons.
                        XNAClient.GamepadUI.ActiveUI = XNAClient.GamepadUIVillageBuyItemConfirm.Singleton;

                        break;
                    }

                }
            }
        }
    }

    /// <summary>
    /// Sets up the sell prompt. It hides the list and the class header, types the offer using the
    /// item's Gold value, and copies the image, name and price into the confirmation grid. It then
    /// labels the button Sell Item and stores the ItemHolder in its Tag for the confirm branch.
    /// </summary>
    private void PrepareToSellSelectedShopItem(ItemHolder gameObject)
    {
        this.ClassPowersText.Visibility = System.Windows.Visibility.Collapsed;
        this.ClassPowersLine.Visibility = System.Windows.Visibility.Collapsed;
        this.ShopPanelList.Visibility = System.Windows.Visibility.Collapsed;

        this.TextTyper.Start("\"Would you like to sell this item for "+gameObject.Object.GetComponent<DarkQuestSilverlight.SpecialPowerComponent>().Gold.ToString() + " gold?\"");

        var grid = this.ConfirmPurchaseCanvas.Children[0] as Grid;
        PresentatorHelpers.LoadImage((ImageBrush)((Border)((Border)grid.Children[0]).Child).Background, gameObject.Object.Image);
        ((TextBlock)grid.Children[1]).Text = gameObject.Object.DisplayName;
        ((TextBlock)grid.Children[2]).Text = (gameObject.Object.GetComponent<DarkQuestSilverlight.SpecialPowerComponent>().Gold).ToString();

        this.ConfirmPurchaseCanvas.Visibility = System.Windows.Visibility.Visible;
        ((TextBlock)buySellItemButton.Children[1]).Text = "Sell Item";
        buySellItemButton.Tag = gameObject;
    }

    /// <summary>
    /// Buy counterpart of PrepareToSellSelectedShopItem. It fills the grid the same way, but the
    /// Tag holds the GameObject and the button reads Buy Item. The caller types the description
    /// before calling it.
    /// </summary>
    private void PrepareToBuySelectedShopItem(GameObject gameObject)
    {
        this.ClassPowersText.Visibility = System.Windows.Visibility.Collapsed;
        this.ClassPowersLine.Visibility = System.Windows.Visibility.Collapsed;
        this.ShopPanelList.Visibility = System.Windows.Visibility.Collapsed;

        var grid = this.ConfirmPurchaseCanvas.Children[0] as Grid;
        PresentatorHelpers.LoadImage((ImageBrush)((Border)((Border)grid.Children[0]).Child).Background, gameObject.Image);
        ((TextBlock)grid.Children[1]).Text = gameObject.DisplayName;
        ((TextBlock)grid.Children[2]).Text = gameObject.GetComponent<DarkQuestSilverlight.SpecialPowerComponent>().Gold.ToString();

        this.ConfirmPurchaseCanvas.Visibility = System.Windows.Visibility.Visible;
        ((TextBlock)buySellItemButton.Children[1]).Text = "Buy Item";
        buySellItemButton.Tag = gameObject;



    }

    /// <summary>
    /// Pulse level shared by the village outline and the five NPC highlight canvases.
    /// </summary>
    private float OultineAlphaAnimation = 0;
    /// <summary>
    /// Starts at 0, so on the first frame the level hits the lower bound and the speed is set to
    /// +1.
    /// </summary>
    private float OutlineAlphaAnimationSpeed = 0;
	/// <summary>
	/// Runs each frame: the cutscene update, then the outline pulse, the animator and the shop
	/// cooldown. The cooldown runs after UpdateCutscene, so its 0.5 opacity overrides the row fade
	/// set in the same frame.
	/// </summary>
	public void UpdateVisuals(float timeElapsed, float timeElapsedStart)
	{
	
		UpdateCutscene(timeElapsed, timeElapsedStart);

        // Centres the outline horizontally in unscaled units. With ActualWidth 1280, reverse scale
        // 1 and a background 1600 wide, the left edge goes to (1280 − 1600) / 2 = −160.
        Canvas.SetLeft(this.villageBackgroundOutline, (this.ActualWidth * Application.Current.ScaleFactorReverse - this.villageBackground.Width) / 2);

        // A triangle wave between 0 and 0.8 at 1.25 per second, so each rise or fall takes 0.8 /
        // 1.25 = 0.64 s.
        this.OultineAlphaAnimation += this.OutlineAlphaAnimationSpeed * timeElapsed * 1.25f;

        if (this.OultineAlphaAnimation >= 0.8f)
        {
            this.OultineAlphaAnimation = 0.8f;
            this.OutlineAlphaAnimationSpeed = -1 * 1f;
        }
        else if (this.OultineAlphaAnimation <= 0)
        {
            this.OultineAlphaAnimation = 0f;
            this.OutlineAlphaAnimationSpeed = 1 * 1f;
        }

        this.villageBackgroundOutline.Opacity = this.OultineAlphaAnimation;
        this.VillageSelectStoryNPCCanvas.Opacity = this.OultineAlphaAnimation;
        this.VillageSelectTavernNPCCanvas.Opacity = this.OultineAlphaAnimation;
        this.VillageSelectBlacksmithNPCCanvas.Opacity = this.OultineAlphaAnimation;
        this.VillageSelectSpellsNPCCanvas.Opacity = this.OultineAlphaAnimation;
        this.VillageSelectAlchemistNPCCanvas.Opacity = this.OultineAlphaAnimation;

        this.Animator.Update(timeElapsed, timeElapsedStart);

        // While counting down, the rows stay dimmed. Reaching 0 ends the dimming, and the next
        // frame turns 0 back into the idle -1.
        if (ShopCooldown > 0)
        {
            ShopCooldown -= timeElapsed;

            if (ShopCooldown < 0)
            {
                ShopCooldown = 0;
            }

            for (int i = 0; i < this.ShopPanelList.Children.Count; i++)
            {
                var shopListItem = ShopPanelList.Children[i] as Grid;

                shopListItem.Opacity = 0.5f;
            }
        }
        else if (ShopCooldown == 0)
        {
            ShopCooldown = -1;
        }

	}

    /// <summary>
    /// The keyboard and remaining pointer callbacks belong to the update interface and do nothing
    /// in this control.
    /// </summary>
    public void OnAppKeyDown(UnityEngine.KeyCode key)
    {
    }

    public void OnAppKeyUp(UnityEngine.KeyCode key)
    {
    }

    public void OnLeftButtonDown(MouseButtonEventArgs e)
    {

    }

    /// <summary>
    /// Resets the village overlays to the idle map by hiding the talk bubble, pointer, buttons,
    /// shop and hero items. ShopPanelList is set Visible rather than hidden; with ShopCanvas
    /// collapsed, UpdateShopItemsForHero still treats the shop as closed in buy mode.
    /// </summary>
    public void HideAllCommonVillageControls()
    {
        closeShopTextButton.Parent.Visibility = System.Windows.Visibility.Collapsed;
        VillageTalkGrid.Visibility = System.Windows.Visibility.Collapsed;
        acceptMissionButton.Visibility = System.Windows.Visibility.Collapsed;
        cancelMissionButton.Visibility = System.Windows.Visibility.Collapsed;
        talkTrianglePointer.Visibility = System.Windows.Visibility.Collapsed;
        adviceButton.Visibility = System.Windows.Visibility.Collapsed;
        ShopCanvas.Visibility = System.Windows.Visibility.Collapsed;
        ShopPanelList.Visibility = System.Windows.Visibility.Visible;
        HeroItemsCanvas.Visibility = System.Windows.Visibility.Collapsed;
    }

    /// <summary>
    /// Tears the whole conversation down. Clearing ConversationId and IsSellingGoods here means the
    /// next frame's tutorial and row logic see no open shop.
    /// </summary>
    public void EndConversation()
    {
        HideAllCommonVillageControls();
        ConversationId = VillageNpcConversationId.None;
        this.ConfirmPurchaseCanvas.Visibility = System.Windows.Visibility.Collapsed;
        this.IsSellingGoods = false;
    }

    /// <summary>
    /// Opaque white and an opaque yellow-orange (255, 200, 0).
    /// </summary>
    public static SolidColorBrush WhiteText = new SolidColorBrush(Color.FromArgb(255, 255, 255, 255));
    public static SolidColorBrush HighlightText = new SolidColorBrush(Color.FromArgb(255, 255, 200, 0));
    /// <summary>
    /// Types the text in quotes and moves the speech bubble above the speaking NPC using fixed
    /// margins. An id without a case leaves the bubble where it was. The triangle pointer follows
    /// the bubble's margin, shifted by the per-NPC x offset.
    /// </summary>
    public void VillageNPCTalk(VillageNpcConversationId npcId, string text)
    {
        TextTyper.Start("\"" + text + "\"");

        float triangleXOffset = 0;

        switch (npcId)
        {
            case VillageNpcConversationId.Alchemist:

                VillageTalkGrid.Margin = new Thickness(593, 0, 0, 224);
                triangleXOffset = 110;
                break;
            case VillageNpcConversationId.Blacksmith:
                VillageTalkGrid.Margin = new Thickness(81, 0, 0, 299);
                break;
            case VillageNpcConversationId.Magician:
                VillageTalkGrid.Margin = new Thickness(432, 0, 0, 256);
                break;
            case VillageNpcConversationId.Oldman:
                VillageTalkGrid.Margin = new Thickness(-545, 0, 0, 213);
                triangleXOffset = -50;
                break;
            case VillageNpcConversationId.OldmanNextMission:
                VillageTalkGrid.Margin = new Thickness(-545, 0, 0, 213);
                triangleXOffset = -50;
                break;
            case VillageNpcConversationId.Tavern:
                VillageTalkGrid.Margin = new Thickness(-432, 0, 0, 426);
                break;
        }

        // update pointer
        talkTrianglePointer.Visibility = System.Windows.Visibility.Visible;
        // The pointer hangs below the bubble: its bottom margin drops by its height / 1.9. For the
        // old man its left is −545 + (−50) = −595, and a 38-unit pointer sits 20 units lower than
        // the bubble.
        talkTrianglePointer.Margin = new Thickness(VillageTalkGrid.Margin.Left + triangleXOffset, VillageTalkGrid.Margin.Top, VillageTalkGrid.Margin.Right, VillageTalkGrid.Margin.Bottom - talkTrianglePointer.Height / 1.9f);
        
        VillageTalkGrid.Visibility = System.Windows.Visibility.Visible;

    }

    /// <summary>
    /// Opens a conversation. It records the id, which OnTextButtonClick and the tutorial read,
    /// clears the overlays, speaks, then labels the three buttons for that NPC. Accept and cancel
    /// are always shown first and advice only for NPCs that enable it; showButtons false hides all
    /// three afterwards. The animator then plays to max.
    /// </summary>
    public void BeginConversation(VillageNpcConversationId id, string text, bool showButtons)
    {
        // Set before anything else; HideAllCommonVillageControls leaves it unchanged.
        ConversationId = id;
        
        HideAllCommonVillageControls();
        VillageNPCTalk(id, text);
        acceptMissionButton.Visibility = System.Windows.Visibility.Visible;
        adviceButton.Visibility = System.Windows.Visibility.Collapsed;
        cancelMissionButton.Visibility = System.Windows.Visibility.Visible;

        switch (id)
        {
            case VillageNpcConversationId.Alchemist:
                adviceButton.Visibility = System.Windows.Visibility.Visible;
                ((TextBlock)this.acceptMissionButton.Children[1]).Text = "Browse Potions";
                ((TextBlock)this.adviceButton.Children[1]).Text = "Sell Goods";
                ((TextBlock)cancelMissionButton.Children[1]).Text = "See you later";
                break;

            case VillageNpcConversationId.Blacksmith:

                adviceButton.Visibility = System.Windows.Visibility.Visible;
                ((TextBlock)this.acceptMissionButton.Children[1]).Text = "Show me your equipment";
                ((TextBlock)this.adviceButton.Children[1]).Text = "Sell Goods";
                ((TextBlock)cancelMissionButton.Children[1]).Text = "Perhaps later";
                
                break;

            case VillageNpcConversationId.Magician:

                adviceButton.Visibility = System.Windows.Visibility.Visible;
                ((TextBlock)this.acceptMissionButton.Children[1]).Text = "Teach me";
                ((TextBlock)this.adviceButton.Children[1]).Text = "Sell Goods";
                ((TextBlock)cancelMissionButton.Children[1]).Text = "I will come again";
                
                break;


            case VillageNpcConversationId.Oldman:
                adviceButton.Visibility = System.Windows.Visibility.Visible;
                ((TextBlock)acceptMissionButton.Children[1]).Text = "Tell me about my next mission";
                ((TextBlock)cancelMissionButton.Children[1]).Text = "I will be back later";
                ((TextBlock)adviceButton.Children[1]).Text = "Give me some advice";
                break;

            // The mission offer has only accept and cancel, so advice stays hidden.
            case VillageNpcConversationId.OldmanNextMission:
                ((TextBlock)this.acceptMissionButton.Children[1]).Text = "I understand the evil i will face";
                ((TextBlock)cancelMissionButton.Children[1]).Text = "I am not ready yet";
                break;

            case VillageNpcConversationId.Tavern:
                adviceButton.Visibility = System.Windows.Visibility.Visible;
                ((TextBlock)acceptMissionButton.Children[1]).Text = "I can use a good nights rest";
                ((TextBlock)adviceButton.Children[1]).Text = "Lets get drunk!";
                ((TextBlock)cancelMissionButton.Children[1]).Text = "I don't need it";

                break;
        }

        // Applied after the labels, so the texts are still set for later use even when the buttons
        // start hidden.
        if (!showButtons)
        {
            acceptMissionButton.Visibility = System.Windows.Visibility.Collapsed;
            adviceButton.Visibility = System.Windows.Visibility.Collapsed;
            cancelMissionButton.Visibility = System.Windows.Visibility.Collapsed;
        }

        this.Animator.PlayToMax();
    }

    /// <summary>
    /// Old-man speech without a conversation change. The text is typed as given, without added
    /// quotes, at the old man's fixed bubble position, and accept and cancel appear only when
    /// useMissionButtons is set. ConversationId is left unchanged.
    /// </summary>
    public void TalkOldMan(string text, bool useMissionButtons)
    {
        HideAllCommonVillageControls();
        this.TextTyper.Start(text);
        VillageTalkGrid.Visibility = System.Windows.Visibility.Visible;
        VillageTalkGrid.Margin = new Thickness(-545, 0, 0, 213);
        float triangleOffset = -50;

        if (useMissionButtons)
        {
            this.acceptMissionButton.Visibility = System.Windows.Visibility.Visible;
            this.cancelMissionButton.Visibility = System.Windows.Visibility.Visible;
        }

        // update pointer
        talkTrianglePointer.Visibility = System.Windows.Visibility.Visible;
        talkTrianglePointer.Margin = new Thickness(VillageTalkGrid.Margin.Left + triangleOffset, VillageTalkGrid.Margin.Top, VillageTalkGrid.Margin.Right, VillageTalkGrid.Margin.Bottom - talkTrianglePointer.Height / 1.9f);
    }

    /// <summary>
    /// UpdateCutscene recomputes this every village frame, so only its latest value matters.
    /// </summary>
    private VillageTutorialPointer TutorialPointer = VillageTutorialPointer.None;
    /// <summary>
    /// Speed factor for the completion scroll, growing from 0 toward 1.
    /// </summary>
    public float GameComplatedAcceleration = 0;
    public bool IsPlayingNightDayEffect = false;
    public bool IsSellingGoods = false;

    public void OnDoubleLeftButtonUp(MouseButtonEventArgs e)
    {

    }

    /// <summary>
    /// Handles a click on an NPC. It moves gamepad focus to the conversation UI, or back to the
    /// village for None, plays the click sound and opens that NPC's greeting with buttons.
    /// OldmanNextMission has no greeting here.
    /// </summary>
    public void UserInteractWithNPC(VillageNpcConversationId id)
    {
        if (id != VillageNpcConversationId.None)
        {
            XNAClient.GamepadUI.ActiveUI = XNAClient.GamepadUIVillageConversation.Singleton;
        }
        else
        {
            XNAClient.GamepadUI.ActiveUI = XNAClient.GamepadUIVillage.Singleton;
        }

        switch (id)
        {
            case VillageNpcConversationId.Alchemist:
                AppAudio.PlaySfx(SoundId.InterfaceClick);

                BeginConversation(VillageNpcConversationId.Alchemist, "Welcome to our village stranger, my potions are full of exotic powers. Would you like to buy some?", true);
                break;

            case VillageNpcConversationId.Blacksmith:
                AppAudio.PlaySfx(SoundId.InterfaceClick);

                BeginConversation(VillageNpcConversationId.Blacksmith, "I am Dargo the Blacksmith, i have fine weapons and armor that you can aid you in your quest", true);
                break;

            case VillageNpcConversationId.Magician:
                AppAudio.PlaySfx(SoundId.InterfaceClick);

                BeginConversation(VillageNpcConversationId.Magician, "My arcane knowledge can teach you great things, come and learn from me and you will remember this day as the day you learned from Uril the greatest magician", true);
                break;

            case VillageNpcConversationId.Oldman:
                AppAudio.PlaySfx(SoundId.InterfaceClick);
                
                BeginConversation(VillageNpcConversationId.Oldman, "Greetings old friend. Are you ready for your next adventure?", true);
                break;

            case VillageNpcConversationId.Tavern:
                AppAudio.PlaySfx(SoundId.InterfaceClick);

                BeginConversation(VillageNpcConversationId.Tavern, "One nights rest at the tavern and you will start your next mission with an extra health point my friend, only for the bargain price of 140 gold pieces.\nWhat do you say?", true);
                break;

            case VillageNpcConversationId.OldmanNextMission:
                break;
        }
    }

    /// <summary>
    /// Village hit test. Each NPC canvas's screen rectangle is checked with inclusive edges, in the
    /// order old man, blacksmith, tavern, magician, alchemist. If areas overlap, each hit starts a
    /// conversation and the last match stays open. Clicks are ignored while paused or outside the
    /// village screen.
    /// </summary>
    public void OnLeftButtonUp(MouseButtonEventArgs e)
    {
        if (App.Singleton.MainPage.pauseGrid.Visibility == System.Windows.Visibility.Visible)
        {
            return;
        }

        if (VillageScreen.Visibility == System.Windows.Visibility.Visible)
        {
            if (e.X >= VillageSelectStoryNPCCanvas.ScreenCoordinates.X && e.X <= (VillageSelectStoryNPCCanvas.ScreenCoordinates.X + VillageSelectStoryNPCCanvas.ScreenCoordinates.Width) &&
                e.Y >= VillageSelectStoryNPCCanvas.ScreenCoordinates.Y && e.Y <= (VillageSelectStoryNPCCanvas.ScreenCoordinates.Y + VillageSelectStoryNPCCanvas.ScreenCoordinates.Height))
            {
                // While a shop is open, a click on the old man or tavern area returns without
                // starting a conversation, and the checks below are skipped too.
                if (ShopCanvas.Visibility == System.Windows.Visibility.Visible && (ConversationId == VillageNpcConversationId.Alchemist || ConversationId == VillageNpcConversationId.Magician || ConversationId == VillageNpcConversationId.Blacksmith))
                {
                    return;
                }
            
                UserInteractWithNPC(VillageNpcConversationId.Oldman);
            }

            if (e.X >= VillageSelectBlacksmithNPCCanvas.ScreenCoordinates.X && e.X <= (VillageSelectBlacksmithNPCCanvas.ScreenCoordinates.X + VillageSelectBlacksmithNPCCanvas.ScreenCoordinates.Width) &&
                e.Y >= VillageSelectBlacksmithNPCCanvas.ScreenCoordinates.Y && e.Y <= (VillageSelectBlacksmithNPCCanvas.ScreenCoordinates.Y + VillageSelectBlacksmithNPCCanvas.ScreenCoordinates.Height))
            {
                UserInteractWithNPC(VillageNpcConversationId.Blacksmith);
            }

            if (e.X >= VillageSelectTavernNPCCanvas.ScreenCoordinates.X && e.X <= (VillageSelectTavernNPCCanvas.ScreenCoordinates.X + VillageSelectTavernNPCCanvas.ScreenCoordinates.Width) &&
                e.Y >= VillageSelectTavernNPCCanvas.ScreenCoordinates.Y && e.Y <= (VillageSelectTavernNPCCanvas.ScreenCoordinates.Y + VillageSelectTavernNPCCanvas.ScreenCoordinates.Height))
            {

                if (ShopCanvas.Visibility == System.Windows.Visibility.Visible && (ConversationId == VillageNpcConversationId.Alchemist || ConversationId == VillageNpcConversationId.Magician || ConversationId == VillageNpcConversationId.Blacksmith))
                {
                    return;
                }
 
                UserInteractWithNPC(VillageNpcConversationId.Tavern);
            }

            if (e.X >= VillageSelectSpellsNPCCanvas.ScreenCoordinates.X && e.X <= (VillageSelectSpellsNPCCanvas.ScreenCoordinates.X + VillageSelectSpellsNPCCanvas.ScreenCoordinates.Width) &&
                e.Y >= VillageSelectSpellsNPCCanvas.ScreenCoordinates.Y && e.Y <= (VillageSelectSpellsNPCCanvas.ScreenCoordinates.Y + VillageSelectSpellsNPCCanvas.ScreenCoordinates.Height))
            {
                UserInteractWithNPC(VillageNpcConversationId.Magician);
            }

            if (e.X >= VillageSelectAlchemistNPCCanvas.ScreenCoordinates.X && e.X <= (VillageSelectAlchemistNPCCanvas.ScreenCoordinates.X + VillageSelectAlchemistNPCCanvas.ScreenCoordinates.Width) &&
                e.Y >= VillageSelectAlchemistNPCCanvas.ScreenCoordinates.Y && e.Y <= (VillageSelectAlchemistNPCCanvas.ScreenCoordinates.Y + VillageSelectAlchemistNPCCanvas.ScreenCoordinates.Height))
            {
                UserInteractWithNPC(VillageNpcConversationId.Alchemist);
            }

            return;
        }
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
    /// Collapses all four screens and shows only the one matching AppData.Cutscene, updating its
    /// animation. The typewriter update at the end runs for every cutscene. MissionBriefing and
    /// AfterLongDayInDungeons show none of these screens.
    /// </summary>
    public void UpdateCutscene(float timeElapsed, float timeElapsedStart)
    {
        this.HeroIntroScreen.Visibility = System.Windows.Visibility.Collapsed;
        this.DemoFinishedScreen.Visibility = System.Windows.Visibility.Collapsed;
        this.VillageScreen.Visibility = System.Windows.Visibility.Collapsed;
        this.FreeVersionCompleted.Visibility = Visibility.Collapsed;

        switch (AppData.Cutscene)
        {
            case CutsceneId.FreeVersionCompleted:
                this.FreeVersionCompleted.Visibility = System.Windows.Visibility.Visible;

                // Centres the art horizontally in unscaled units, the same way as the village
                // background.
                Canvas.SetLeft(this.freeVersionCG, (this.ActualWidth * Application.Current.ScaleFactorReverse - this.freeVersionCG.Width) / 2);
                Canvas.SetTop(this.freeVersionCG, 0);

                // Highlights the buy button in orange on hover or touch.
                MainMenu.CheckForMouseOverOrTouch(this.buyFullVersionButton, Color.FromArgb(255, 255, 128, 0));

                buyFullGameAnimationText.Text = this.TextTyper.TextTyped;

                break;
            case CutsceneId.Village:

                // Bobs the tutorial arrow between -5 and 5 every frame.
                this.AnimationArrowY += AnimationArrowSpeed * timeElapsed;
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

                // update arrow animation
                TutorialPointer = VillageTutorialPointer.None;

                // A two-stage tutorial. While the disarm-traps spell is unbought, the party has at
                // least 290 gold and is not selling, the arrow leads in turn to the magician, his
                // accept button, the third hero portrait (unless the dwarf is selected), the spell
                // row, and the buy button once the prompt shows. Otherwise, until the mission is
                // accepted, it points to the old man and then to his accept button.
                if (AppData.Checkpoint.TutorialVillageBuyDisarmTraps == false && AppData.Session.PartyGold >= 290 && IsSellingGoods == false)
                {
                    if (ConversationId == VillageNpcConversationId.None || ConversationId != VillageNpcConversationId.Magician)
                    {
                        TutorialPointer = VillageTutorialPointer.Magician;
                    }
                    else if (ConversationId == VillageNpcConversationId.Magician && ShopCanvas.Visibility == System.Windows.Visibility.Collapsed)
                    {
                        // The magician's conversation is open but his shop is closed, so the arrow
                        // points at the accept button that opens it.
                        TutorialPointer = VillageTutorialPointer.ActionButton;
                    }
                    else if (ConversationId == VillageNpcConversationId.Magician && AppData.Session.HeroRefs[HeroIndexShoping].Id != "DwarfHero" && ShopCanvas.Visibility == System.Windows.Visibility.Visible)
                    {
                        TutorialPointer = VillageTutorialPointer.HeroDwarf;
                    }
                    else if (ConversationId == VillageNpcConversationId.Magician && ShopCanvas.Visibility == System.Windows.Visibility.Visible)
                    {
                        if (ConfirmPurchaseCanvas.Visibility == System.Windows.Visibility.Visible)
                        {
                            TutorialPointer = VillageTutorialPointer.BuyItem;
                        }
                        else
                        {
                            TutorialPointer = VillageTutorialPointer.SpellDisarmTraps;
                        }
                    }
                }
                else if (AppData.Checkpoint.TutorialVillageAcceptedMission == false)
                {
                    if (ConversationId == VillageNpcConversationId.None)
                    {
                        TutorialPointer = VillageTutorialPointer.Oldman;
                    }
                    else if (ConversationId == VillageNpcConversationId.Oldman || ConversationId == VillageNpcConversationId.OldmanNextMission)
                    {
                        TutorialPointer = VillageTutorialPointer.ActionButton;
                    }
                }

                if (TutorialPointer == VillageTutorialPointer.None)
                {
                    ArrowHelper.Visibility = System.Windows.Visibility.Collapsed;
                }
                else
                {
                    ArrowHelper.Visibility = System.Windows.Visibility.Visible;

                    if (TutorialPointer == VillageTutorialPointer.Oldman)
                    {
                        ArrowHelper.Margin = new Thickness(-598, 261, 0, 0);
                    }
                    else if (TutorialPointer == VillageTutorialPointer.SpellDisarmTraps && this.ShopPanelList.Children[4].ScreenCoordinates.Width != 0)
                    {
                        // Takes the screen-space offset from the screen centre to the fifth row,
                        // converts it to unscaled units and applies it as a doubled, negated
                        // margin. Example: screen width 1280, row X 500 and width 200 give 640 −
                        // 500 − 100 = 40, so the left margin becomes −80 before the +10 nudge. The
                        // Y term adds half the row height instead of subtracting it.
                        float ArrowX = (System.Windows.Application.Current.ScreenWidth * 0.5f) - this.ShopPanelList.Children[4].ScreenCoordinates.X - this.ShopPanelList.Children[4].ScreenCoordinates.Width * 0.5f;
                        float ArrowY = (System.Windows.Application.Current.ScreenHeight * 0.5f) - this.ShopPanelList.Children[4].ScreenCoordinates.Y + this.ShopPanelList.Children[4].ScreenCoordinates.Height * 0.5f;

                        ArrowX = ArrowX * Application.Current.ScaleFactorReverse;
                        ArrowY = ArrowY * Application.Current.ScaleFactorReverse;

                        ArrowHelper.Margin = new Thickness(-(ArrowX * 2), -(ArrowY * 2), 0, 0);
                    }
                    else if (TutorialPointer == VillageTutorialPointer.Magician)
                    {
                        ArrowHelper.Margin = new Thickness(434, 148, 0, 0);
                    }
                    else if (TutorialPointer == VillageTutorialPointer.HeroDwarf && this.ThirdHeroSelectCanvas.ScreenCoordinates.Width != 0)
                    {
                        float ArrowX = (System.Windows.Application.Current.ScreenWidth * 0.5f) - this.ThirdHeroSelectCanvas.ScreenCoordinates.X - this.ThirdHeroSelectCanvas.ScreenCoordinates.Width * 0.5f;
                        float ArrowY = (System.Windows.Application.Current.ScreenHeight * 0.5f) - this.ThirdHeroSelectCanvas.ScreenCoordinates.Y + this.ThirdHeroSelectCanvas.ScreenCoordinates.Height * 0.5f;

                        ArrowX = ArrowX * Application.Current.ScaleFactorReverse;
                        ArrowY = ArrowY * Application.Current.ScaleFactorReverse;

                        ArrowHelper.Margin = new Thickness(-(ArrowX * 2), -(ArrowY * 2), 0, 0);
                    }
                    else if (TutorialPointer == VillageTutorialPointer.BuyItem && buySellItemButton.ScreenCoordinates.Width != 0)
                    {
                        float ArrowX = (System.Windows.Application.Current.ScreenWidth * 0.5f) - this.buySellItemButton.ScreenCoordinates.X - this.buySellItemButton.ScreenCoordinates.Width * 0.5f;
                        float ArrowY = (System.Windows.Application.Current.ScreenHeight * 0.5f) - this.buySellItemButton.ScreenCoordinates.Y + this.buySellItemButton.ScreenCoordinates.Height * 0.5f;

                        ArrowX = ArrowX * Application.Current.ScaleFactorReverse;
                        ArrowY = ArrowY * Application.Current.ScaleFactorReverse;

                        ArrowHelper.Margin = new Thickness(-(ArrowX * 2), -(ArrowY * 2), 0, 0);
                    }
                    else if (TutorialPointer == VillageTutorialPointer.ActionButton && acceptMissionButton.ScreenCoordinates.Width != 0)
                    {
                        float ArrowX = (System.Windows.Application.Current.ScreenWidth * 0.5f) - this.acceptMissionButton.ScreenCoordinates.X - this.acceptMissionButton.ScreenCoordinates.Width * 0.5f;
                        float ArrowY = (System.Windows.Application.Current.ScreenHeight * 0.5f) - this.acceptMissionButton.ScreenCoordinates.Y + this.acceptMissionButton.ScreenCoordinates.Height * 0.5f;

                        ArrowX = ArrowX * Application.Current.ScaleFactorReverse;
                        ArrowY = ArrowY * Application.Current.ScaleFactorReverse;

                        ArrowHelper.Margin = new Thickness(-(ArrowX * 2), -(ArrowY * 2), 0, 0);

                    }
                    else if (TutorialPointer == VillageTutorialPointer.AdviceButton && adviceButton.ScreenCoordinates.Width != 0)
                    {
                        float ArrowX = (System.Windows.Application.Current.ScreenWidth * 0.5f) - this.adviceButton.ScreenCoordinates.X - this.adviceButton.ScreenCoordinates.Width * 0.5f;
                        float ArrowY = (System.Windows.Application.Current.ScreenHeight * 0.5f) - this.adviceButton.ScreenCoordinates.Y + this.adviceButton.ScreenCoordinates.Height * 0.5f;

                        ArrowX = ArrowX * Application.Current.ScaleFactorReverse;
                        ArrowY = ArrowY * Application.Current.ScaleFactorReverse;

                        ArrowHelper.Margin = new Thickness(-(ArrowX * 2), -(ArrowY * 2), 0, 0);
                    }
                    else
                    {
                        // Reached when the target has zero on-screen width, or for a pointer with
                        // no case above; the arrow stays hidden this frame.
                        ArrowHelper.Visibility = System.Windows.Visibility.Collapsed;
                    }
                }

                // Adds the +10 x nudge and the bob offset on top of the margin chosen above.
                ArrowHelper.Margin = new Thickness(ArrowHelper.Margin.Left + 10, ArrowHelper.Margin.Top + AnimationArrowY, 0, 0);


                // The shop backdrop fades in at 6 per second (about 0.17 s) while the shop is
                // open, fades out at 8 per second (0.125 s) once it closes, and collapses when
                // fully transparent.
                if (this.ShopCanvas.Visibility == System.Windows.Visibility.Visible)
                {
                    shopingBackgroundFade.Visibility = System.Windows.Visibility.Visible;

                    shopingBackgroundFade.Opacity += (timeElapsed * 6);
                    if (shopingBackgroundFade.Opacity >= 1)
                    {
                        shopingBackgroundFade.Opacity = 1;
                    }
                }
                else
                {
                    shopingBackgroundFade.Opacity -= (timeElapsed * 8);
                    if (shopingBackgroundFade.Opacity <= 0)
                    {
                        shopingBackgroundFade.Opacity = 0;
                        shopingBackgroundFade.Visibility = System.Windows.Visibility.Collapsed;
                    }
                }


                Canvas.SetLeft(this.villageBackground, (this.ActualWidth * Application.Current.ScaleFactorReverse - this.villageBackground.Width) / 2.0f);
                Canvas.SetTop(this.villageBackground, 0);


            // All three hero portraits are hidden, then one is shown per session hero. HeroRefs
            // must hold at most three heroes, or the index runs past the array.
            Image[] heroShopImages = new Image[3] { shopHero0, shopHero1, shopHero2 };

            for (int i = 0; i < heroShopImages.Length; i++)
            {
                heroShopImages[i].Visibility = System.Windows.Visibility.Collapsed;
            }


            for (int i = 0; i < AppData.Session.HeroRefs.Count; i++)
            {
                heroShopImages[i].Visibility = System.Windows.Visibility.Visible;

                // Rewrites the hero image path: backslashes become slashes, then the character at
                // index 2 is replaced by a backslash. "ab\cd\e.png" becomes "ab/cd/e.png", then
                // "ab\cd/e.png". A path shorter than three characters throws.
                var imagePath = AppData.Session.HeroRefs[i].Image.Replace('\\', '/');
                imagePath = imagePath.Remove(2, 1);
                imagePath = imagePath.Insert(2, "\\");
                heroShopImages[i].Source.UriSource = new Uri(imagePath, UriKind.RelativeOrAbsolute);
            }

            // Selection highlight: the portrait at HeroIndexShoping turns green, and the
            // background and arrow move to fixed left margins of 85/108, 154/177 or 225/248,
            // scaled on IPhone.
            this.shopHero0.IsHighlighted = false;
            this.shopHero1.IsHighlighted = false;
            this.shopHero2.IsHighlighted = false;

            if (HeroIndexShoping == 0)
            {
                this.shopHero0.IsHighlighted = true;
                this.shopHero0.HighlightedColor = Color.FromArgb(255, 0, 255, 0);

                if (AppData.SettingsId == HardwareSettings.IPhone)
                {
                    SelectedShopCharacterBg.Margin = new Thickness(85 * AppConstants.InterfaceScaleFactor, SelectedShopCharacterBg.Margin.Top, SelectedShopCharacterBg.Margin.Right, SelectedShopCharacterBg.Margin.Bottom);
                    SelectedShopCharacterArrow.Margin = new Thickness(108 * AppConstants.InterfaceScaleFactor, SelectedShopCharacterArrow.Margin.Top, SelectedShopCharacterArrow.Margin.Right, SelectedShopCharacterArrow.Margin.Bottom);
                }
                else
                {
                    SelectedShopCharacterBg.Margin = new Thickness(85, SelectedShopCharacterBg.Margin.Top, SelectedShopCharacterBg.Margin.Right, SelectedShopCharacterBg.Margin.Bottom);
                    SelectedShopCharacterArrow.Margin = new Thickness(108, SelectedShopCharacterArrow.Margin.Top, SelectedShopCharacterArrow.Margin.Right, SelectedShopCharacterArrow.Margin.Bottom);
                }

            }
            else if (HeroIndexShoping == 1)
            {

                this.shopHero1.IsHighlighted = true;
                this.shopHero1.HighlightedColor = Color.FromArgb(255, 0, 255, 0);
                if (AppData.SettingsId == HardwareSettings.IPhone)
                {
                    SelectedShopCharacterBg.Margin = new Thickness(154 * AppConstants.InterfaceScaleFactor, SelectedShopCharacterBg.Margin.Top, SelectedShopCharacterBg.Margin.Right, SelectedShopCharacterBg.Margin.Bottom);
                    SelectedShopCharacterArrow.Margin = new Thickness(177 * AppConstants.InterfaceScaleFactor, SelectedShopCharacterArrow.Margin.Top, SelectedShopCharacterArrow.Margin.Right, SelectedShopCharacterArrow.Margin.Bottom);
                }
                else
                {
                    SelectedShopCharacterBg.Margin = new Thickness(154, SelectedShopCharacterBg.Margin.Top, SelectedShopCharacterBg.Margin.Right, SelectedShopCharacterBg.Margin.Bottom);
                    SelectedShopCharacterArrow.Margin = new Thickness(177, SelectedShopCharacterArrow.Margin.Top, SelectedShopCharacterArrow.Margin.Right, SelectedShopCharacterArrow.Margin.Bottom);
                }
            }
            else if (HeroIndexShoping == 2)
            {

                this.shopHero2.IsHighlighted = true;
                this.shopHero2.HighlightedColor = Color.FromArgb(255, 0, 255, 0);
                if (AppData.SettingsId == HardwareSettings.IPhone)
                {
                    SelectedShopCharacterBg.Margin = new Thickness(225 * AppConstants.InterfaceScaleFactor, SelectedShopCharacterBg.Margin.Top, SelectedShopCharacterBg.Margin.Right, SelectedShopCharacterBg.Margin.Bottom);
                    SelectedShopCharacterArrow.Margin = new Thickness(248 * AppConstants.InterfaceScaleFactor, SelectedShopCharacterArrow.Margin.Top, SelectedShopCharacterArrow.Margin.Right, SelectedShopCharacterArrow.Margin.Bottom);
                }
                else
                {
                    SelectedShopCharacterBg.Margin = new Thickness(225, SelectedShopCharacterBg.Margin.Top, SelectedShopCharacterBg.Margin.Right, SelectedShopCharacterBg.Margin.Bottom);
                    SelectedShopCharacterArrow.Margin = new Thickness(248, SelectedShopCharacterArrow.Margin.Top, SelectedShopCharacterArrow.Margin.Right, SelectedShopCharacterArrow.Margin.Bottom);
                }
            }

            this.VillageScreen.Visibility = System.Windows.Visibility.Visible;

            // Second half of the tavern rest. Once the black fade is complete, the tavern speaks
            // its thanks and the screen fades back to white over 2 seconds; clearing the flag
            // makes this run only once.
            if (App.Singleton.MainPage.BlackScreen.Opacity >= 1 && this.IsPlayingNightDayEffect == true)
            {
                this.IsPlayingNightDayEffect = false;
                VillageNPCTalk(VillageNpcConversationId.Tavern, "Thank you for staying and good luck to you!");

                App.Singleton.MainPage.TurntoWhite(2f);
            }

            // The gold readout is refreshed every frame, so purchases, sales and the tavern fee
            // show at once.
            this.gameGoldText.Text = AppData.Session.PartyGold.ToString();

            // Rows are redrawn last, after this frame's visibility and hero selection are settled.
            this.UpdateShopItemsForHero(ConversationId, timeElapsed);
            break;

        case CutsceneId.GameCompleted:
            // Completion screen: the background fills the height at a 1.7775 width-to-height ratio
            // (about 16:9) and is centred horizontally, and the score text shows TotalScore +
            // Score.
            this.ThankyouPlaying.Visibility = System.Windows.Visibility.Collapsed;
            this.eldBackground.Height = this.ActualHeight * Application.Current.ScaleFactorReverse;
            this.eldBackground.Width = 1.7775f * this.eldBackground.Height;
            Canvas.SetLeft(this.eldBackground, (this.ActualWidth * Application.Current.ScaleFactorReverse - this.eldBackground.Width) / 2.0f);
            

            this.ExitWindowsDemo_Copy2.Text = (AppData.Session.TotalScore + AppData.Session.Score).ToString();

            this.DemoFinishedScreen.Visibility = System.Windows.Visibility.Visible;
            Canvas.SetLeft(this.ScrollFinishedGame, (this.ActualWidth * Application.Current.ScaleFactorReverse - this.ScrollFinishedGame.Width) / 2.0f);

            // Scroll credits. The scroll moves up at GameComplatedAcceleration × 70 units per
            // second, with the factor growing by 0.1 per second to 1 over 10 s. Once its top
            // reaches 1044 − height it stops accelerating and fades at 0.25 per second. At 720 −
            // height it stops, and the thank-you text fades in at 0.4 per second, taking 2.5 s.
            bool FadingScroll = false;
            if (this.ScrollFinishedGame.Top <= 1044 - this.ScrollFinishedGame.Height) 
            {
                FadingScroll = true;
            }
            else
            {
                GameComplatedAcceleration += timeElapsed * 0.1f;

                if (GameComplatedAcceleration >= 1)
                {
                    GameComplatedAcceleration = 1;
                }

            }

            if (this.ScrollFinishedGame.Top > 720 - this.ScrollFinishedGame.Height)
            {
                Canvas.SetTop(this.ScrollFinishedGame, this.ScrollFinishedGame.Top - GameComplatedAcceleration * 70 * timeElapsed);
                this.ThankyouPlaying.Opacity = 0;
                
                if (FadingScroll == true)
                {
                    this.ScrollFinishedGame.Opacity -= timeElapsed * 0.25f;

                    if (this.ScrollFinishedGame.Opacity <= 0)
                    {
                        this.ScrollFinishedGame.Opacity = 0;
                    }
                }
                
                this.ThankyouPlaying.Visibility = System.Windows.Visibility.Collapsed;
            }
            else
            {
                // Snaps to the final position, so a large time step cannot leave the scroll past
                // it.
                Canvas.SetTop(this.ScrollFinishedGame, 720 - this.ScrollFinishedGame.Height);
                this.ThankyouPlaying.Visibility = System.Windows.Visibility.Visible;
                this.ThankyouPlaying.Opacity += timeElapsed * 0.4f;

                if (this.ThankyouPlaying.Opacity >= 1)
                {
                    this.ThankyouPlaying.Opacity = 1;
                }
            }

            break;
        case CutsceneId.HeroIntro:
    

            // Hero intro: centres the paper art and runs the button pulse between 0 and 0.5 at 2
            // per second, 0.25 s for each half.
            Canvas.SetLeft(this.PaperBackgroundImage, (this.ActualWidth * Application.Current.ScaleFactorReverse - this.PaperBackgroundImage.Width) / 2.0f);
            Canvas.SetTop(this.PaperBackgroundImage, 0);

            this.HeroIntroScreen.Visibility = System.Windows.Visibility.Visible;   
        
        this.ButtonScaleAnimationValue += this.ButtonScaleAnimationSpeed * timeElapsed;

        if (this.ButtonScaleAnimationValue >= 0.5f)
        {
            this.ButtonScaleAnimationValue = 0.5f;
            this.ButtonScaleAnimationSpeed = -1 * 2f;
        }
        else if (this.ButtonScaleAnimationValue <= 0)
        {
            this.ButtonScaleAnimationValue = 0f;
            this.ButtonScaleAnimationSpeed = 1 * 2f;
        }

            break;
            

        case CutsceneId.MissionBriefing:
            
            break;

        case CutsceneId.AfterLongDayInDungeons:
            break;

        }

        // The typewriter advances in every cutscene, but its text is copied into the bubble only
        // while the talk grid is visible.
        this.TextTyper.Update(timeElapsed, timeElapsedStart);
        if (VillageTalkGrid.Visibility == System.Windows.Visibility.Visible)
        {
            VillageTalkText.Text = this.TextTyper.TextTyped;
        }
    }
    

    /// <summary>
    /// Pulse value for the hero intro. ButtonScaleAnimationSpeed starts at 0 and is set to +2 on
    /// the first frame at the lower bound.
    /// </summary>
    private float ButtonScaleAnimationValue = 0;
    private float ButtonScaleAnimationSpeed;

    /// <summary>
    /// Empty; all per-frame work happens in UpdateVisuals.
    /// </summary>
    public void UpdatePhase(float timeElapsed, float timeElapsedStart)
    {
    }
}

}
