/*
 * Turns gamepad input into in-game actions on the map HUD, doing nothing while AppData.Session is
 * null. In the idle state Y ends the turn and X starts belt navigation, where left/right move
 * SpellIndex, A uses the matching belt item and B cancels. Otherwise A acts at the grid selector
 * or confirms the end-of-level screens, and the stick moves the selector one cell at a time,
 * throttled by MovementCooldownTime and scrolling the camera near the screen edges.
 * NavigatingSpells and SpellIndex carry over between calls.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Input;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using DarkQuestSilverlight;
using DarkQuestSilverlight.Controls;

namespace XNAClient
{
    public class GamepadUIGameplay : GamepadUI
    {
        public static GamepadUIGameplay Singleton;
        /// <summary>
        /// Value of elapsedTimeStart at the last selector move or non-special A press; the stick
        /// moves the selector again only once more than 0.14 of that time has passed.
        /// </summary>
        private float MovementCooldownTime;
        /// <summary>
        /// Belt slot being pointed at; it sets the glove helper's margin and which item A uses, and
        /// is set to -1 whenever navigation ends.
        /// </summary>
        private int SpellIndex = 0;
        /// <summary>
        /// True while the player chooses a belt item; it hides the grid selector and routes A, B
        /// and left/right to the belt instead of the map.
        /// </summary>
        private bool NavigatingSpells = false;

        public GamepadUIGameplay()
        {
            
        }

        public override void Update(float elapsedTime, float elapsedTimeStart)
        {
            base.Update(elapsedTime, elapsedTimeStart);
        }

        public override void ProccessButtonInputs(GamepadController gamePad, float elapsedTime, float elapsedTimeStart)
        {
            base.ProccessButtonInputs(gamePad, elapsedTime, elapsedTimeStart);

            GameControl hud = App.Singleton.MainPage.GameControl;
            
            if (AppData.Session != null)
            {
                //hides the grid cell if spells etc are being used
                bool allowedtoScroll = hud.MapControl.IsAllowedtoMapScroll();

                // Y and X act only in state None; the later Y branch acts only on the victory and
                // death screens, so in state None Y only ends the turn.
                if (AppData.Session.State == InGameStateId.None && gamePad.IsButtonPressedOnce(Buttons.Y))
                {
                    AppFunctionsManager.EndofTurn(0f);
                }

                if (AppData.Session.State == InGameStateId.None && gamePad.IsButtonPressedOnce(Buttons.X))
                {
                    // Navigation starts at slot 0 only if the hero holds at least one item;
                    // otherwise the hero speaks a line and nothing else changes.
                    if (AppData.Session.HeroTurnRef.Items.Count > 0)
                    {
                        SpellIndex = 0;
                        NavigatingSpells = true;
                    }
                    else
                    {
                        ScriptComponent.CharacterTalk(AppData.Session.HeroTurnRef, "I have no special powers to use yet...");
                    }
                }
               
                // Both overlays are collapsed on every call and shown again below only when their
                // conditions hold, so visibility is decided afresh each call.
                App.Singleton.MainPage.GameControl.MapControl.GridHighlight.Visibility = Visibility.Collapsed;
                App.Singleton.MainPage.GameControl.WhiteGloveHelper.Visibility = Visibility.Collapsed;

              
                //START NAVIGATING SPELLS////////////////////////////
                if (NavigatingSpells)
                {
                    hud.WhiteGloveHelper.Visibility = Visibility.Visible;
                    //show the tooltip of the belt spell under cursor
                    if (gamePad.RightTriggerForce() > 0.3f)
                    {
                        // Right trigger beyond 0.3 shows the tooltip of every item whose Index
                        // equals SpellIndex, anchored at the horizontal center and top of that
                        // belt icon's screen rectangle.
                        for (int i = 0; i < AppData.Session.HeroTurnRef.Items.Count; i++)
                        {
                            if (AppData.Session.HeroTurnRef.Items[i].Index == SpellIndex)
                            {
                                App.Singleton.MainPage.PopulateTooltipFrom(AppData.Session.HeroTurnRef.Items[i].Object,
                                    hud.BeltIconsPanel.Children[SpellIndex].ScreenCoordinates.X + hud.BeltIconsPanel.Children[SpellIndex].ScreenCoordinates.Width / 2.0f,
                                        hud.BeltIconsPanel.Children[SpellIndex].ScreenCoordinates.Y);
                            }
                        }
                    }
                }
                else
                {
                    //show the tooltip when the grid cell is hovered down
                    if (gamePad.RightTriggerForce() > 0.3f)
                    {
                        App.Singleton.MainPage.ShowTooltipFromGridPosition(hud.MapControl.MouseGridPosition,
                            AppData.Session.HeroTurnRef.MapAreaRef, true);
                    }
                }
                
                //show the highlighted cell of the spell target
                if (hud.IsSelectingSpellTarget)
                {
                    App.Singleton.MainPage.GameControl.MapControl.GridHighlight.IsHighlighted = true;
                    App.Singleton.MainPage.GameControl.MapControl.GridHighlight.HighlightedColor = Color.FromArgb(255, 0, 123, 184);
                }
                else
                {
                    App.Singleton.MainPage.GameControl.MapControl.GridHighlight.IsHighlighted = false;
                }

                //only show the hero grid highlight cell when the user isnt on the special ui cards..
                if (!NavigatingSpells)
                {
                    // allowedtoScroll was read at the top of this call, so the selector's
                    // visibility and the stick movement below both use the value from before any
                    // action taken in this call.
                    if (allowedtoScroll)
                    {
                        App.Singleton.MainPage.GameControl.MapControl.GridHighlight.Visibility = Visibility.Visible;
                    }
                }

                // Left margin is 240 plus 78 per slot: SpellIndex 2 gives 396. The bottom is
                // copied from the current margin, so only the left offset changes.
                App.Singleton.MainPage.GameControl.WhiteGloveHelper.Margin = new Thickness(240 + SpellIndex * 78, 0, 0, App.Singleton.MainPage.GameControl.WhiteGloveHelper.Margin.Bottom);

                //center on hero
                if (gamePad.IsButtonPressedOnce(Buttons.LeftStick) && AppData.Session.HeroTurnRef != null)
                {
                    // The selector moves onto the hero before centering; this is the first branch
                    // of the else-if chain, so only one branch runs per call.
                    hud.MapControl.MouseGridPosition = AppData.Session.HeroTurnRef.Position;
					hud.MapControl.CenterToObject(hud.MapControl.MouseGridPosition, CenterAnimationId.Default);
                }
                //cancel spell targeting
                else if (gamePad.IsButtonPressedOnce(Buttons.B) && hud.IsSelectingSpellTarget)
                {
                    // B while choosing a spell target takes precedence over the belt branch and
                    // leaves navigation through the same cancel button as the belt B press.
                    NavigatingSpells = false;
                    SpellIndex = -1;
                    hud.OnButtonClick(hud.CancelActionButton, null);
                }
                //if navigating spell ui
                else if (NavigatingSpells)
                {
                    // B does not end this block, so A and left/right are still read in the same
                    // call; with SpellIndex at -1 no belt index matches A.
                    if (gamePad.IsButtonPressedOnce(Buttons.B))
                    {
                        NavigatingSpells = false;
                        SpellIndex = -1;
                        hud.OnButtonClick(hud.CancelActionButton, null);
                    }

                    if (gamePad.IsButtonPressedOnce(Buttons.A))
                    {
                        // The outer loop only checks that SpellIndex is below Children.Count - 1;
                        // then each hero item in the Belt slot whose Index equals it is used, and
                        // navigation ends.
                        for (int i = 0; i < hud.BeltIconsPanel.Children.Count - 1; i++)
                        {
                            if (i == SpellIndex)
                            {
                                for (int k = 0; k < AppData.Session.HeroTurnRef.Items.Count; k++)
                                {
                                    if (AppData.Session.HeroTurnRef.Items[k].Slot == DarkQuestSilverlight.EquipedSlot.Belt &&
                                        AppData.Session.HeroTurnRef.Items[k].Index == i)
                                    {
                                        hud.UsePowerFromElement(AppData.Session.HeroTurnRef.Items[k], hud.BeltIconsPanel.Children[i]);
                                        NavigatingSpells = false;
                                        SpellIndex = -1;
                                    }
                                }
                            }
                        }
                    }

                    if (gamePad.HasUIMovementLeft())
                    {
                        SpellIndex--;
                        if (SpellIndex < 0)
                            SpellIndex = 0;
                    }
                    else if (gamePad.HasUIMovementRight())
                    {
                        // Right clamps at Children.Count - 2: with 5 belt icons SpellIndex stops
                        // at 3, the same range the A scan accepts, so the last child is never
                        // selected.
                        SpellIndex++;
                        if (SpellIndex >= hud.BeltIconsPanel.Children.Count - 1)
                            SpellIndex = hud.BeltIconsPanel.Children.Count - 2;
                    }
                }
                else if (gamePad.IsButtonPressedOnce(Buttons.A))
                {
                    // A first serves the skull roll, victory and death states; any other state
                    // treats it as a left click with null sender and arguments.
                    if (AppData.Session.State == InGameStateId.AzkallorInterventionRollSkull)
                    {
                        AppFunctionsManager.RollSkull();
                    }
                    else if (AppData.Session.State == InGameStateId.VictoryScreen)
                    {
                        hud.OnButtonClick(hud.TravelVillageTextButton, null);
                    }
                    else if (AppData.Session.State == InGameStateId.DeathGameOver)
                    {
                        hud.OnButtonClick(hud.ReplayLevelButton, null);
                    }
                    else
                    {
                        hud.LayoutRoot_MouseLeftButtonUp(null, null);
                        // Recording the time here also blocks stick movement for the next 0.14,
                        // because movement is a later branch gated by the same timer.
                        MovementCooldownTime = elapsedTimeStart;

                        if (AppData.Settings.IsEnabled(GameSettingsOptionId.AutoCamera))
                        {
                            if (AppData.Session.State == InGameStateId.None)
                            {
                                if (AppData.Session.HeroTurnRef != null)
                                {
                                    // Auto camera recenters only when the target is more than one
                                    // cell from the hero on either axis: selector (5,3) and hero
                                    // (4,3) give 1 and 0, so no recenter; (6,3) gives 2 and
                                    // recenters.
                                    int distanceX = System.Math.Abs(hud.MapControl.MouseGridPosition.X - AppData.Session.HeroTurnRef.Position.X);
                                    int distanceY = System.Math.Abs(hud.MapControl.MouseGridPosition.Y - AppData.Session.HeroTurnRef.Position.Y);

                                    if (distanceX > 1 || distanceY > 1)
                                    {
                                        List<MapObject> tilesatMouse = AppSupportFunctions.TilesAt(hud.MapControl.MouseGridPosition,
                                            AppData.Session.HeroTurnRef.MapAreaRef);

                                        if (tilesatMouse != null)
                                        {
                                            // The camera stays put if any object on the target
                                            // cell is a hero character or the turn hero has no
                                            // actions left; a null tile list skips it too.
                                            bool isHeroDudesCell = false;
                                            for (int i = 0; i < tilesatMouse.Count; i++)
                                            {
                                                if (tilesatMouse[i].Type == MapObjectType.Character &&
                                                    tilesatMouse[i].CharacterType == CharacterTypeId.Hero)
                                                    isHeroDudesCell = true;
                                            }

                                            if (!isHeroDudesCell && AppData.Session.HeroTurnRef.ActionsRemaining > 0)
                                                hud.MapControl.CenterToObject(hud.MapControl.MouseGridPosition, CenterAnimationId.Default);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                else if (gamePad.IsButtonPressedOnce(Buttons.Y))
                {
                    if (AppData.Session.State == InGameStateId.VictoryScreen)
                    {
                        hud.OnButtonClick(hud.PlayAgainButton, null);
                    }
                    else if (AppData.Session.State == InGameStateId.DeathGameOver)
                    {
                        hud.OnButtonClick(hud.QuitToMenuButton, null);
                    }
                }
                //Start or back is pressed
                else if (gamePad.IsButtonPressedOnce(Buttons.Start) || gamePad.IsButtonPressedOnce(Buttons.Back))
                {
                    App.Singleton.MainPage.OnButtonClick(App.Singleton.MainPage.MainMenuButton, null);
                }
                else if ((elapsedTimeStart - MovementCooldownTime) > 0.14f)
                {
                    //move selector
                    if (allowedtoScroll)
                    {
                            // Reached only when no earlier branch fired this call and more than
                            // 0.14 of elapsedTimeStart has passed since the last move.
                            GridCell amount = new GridCell(0, 0);

                            if (gamePad.HasUIMovementUpPressed())
                            {
                                // The offset is subtracted below, so up lowers MouseGridPosition.Y
                                // by one and right (X = -1) raises X by one; one vertical and one
                                // horizontal input combine into a diagonal step.
                                amount.Y = 1;
                            }
                            else if (gamePad.HasUIMovementDownPressed())
                            {
                                amount.Y = -1;
                            }

                            if (gamePad.HasUIMovementRightPressed())
                            {
                                amount.X = -1;
                            }
                            else if (gamePad.HasUIMovementLeftPressed())
                            {
                                amount.X = 1;
                            }

                            if (amount.X != 0 || amount.Y != 0)
                            {
                                MovementCooldownTime = elapsedTimeStart;

                                hud.MapControl.MouseGridPosition -= amount;

                                //get screen coordinates of this "general" tile grid..
                                Vector2 tileScreenCoords = PresentatorHelpers.GetGridCellScreenCoordinates(hud.MapControl.MouseGridPosition);
                                // Scrolling is needed when the new cell's screen point is left of
                                // 0.1 × GridWidth, above 0.1 × GridHeight, right of screen width
                                // minus 0.5 × GridWidth, or below screen height minus 2 ×
                                // GridHeight.
                                bool shouldScroll = false;

                                //did screen coords go beyond 10% in any direction (top/bottom/left/right)
                                if (tileScreenCoords.X < AppConstants.GridWidth * 0.1f)
                                    shouldScroll = true;
                                if (tileScreenCoords.Y < AppConstants.GridHeight * 0.1f)
                                    shouldScroll = true;

                                if (tileScreenCoords.X > Application.Current.ScreenWidth - (AppConstants.GridWidth * 0.5f))
                                    shouldScroll = true;
                                if (tileScreenCoords.Y > Application.Current.ScreenHeight - (AppConstants.GridHeight * 2))
                                    shouldScroll = true;

                                //if the selector went beyond the 10% limit and camera isnt blending, slide the camera..
                                if (shouldScroll)
                                {
                                    if (hud.MapControl.CameraIsBlending == false)
                                    {
                                        // A free camera scrolls by the same offset; while it is
                                        // still blending, adding the offset back returns the
                                        // selector to its previous cell, though the cooldown has
                                        // already restarted.
                                        hud.MapControl.ScrollAmountdistance(amount, CenterAnimationId.UltraFast);
                                    }
                                    else
                                        hud.MapControl.MouseGridPosition += amount;
                                }
                            }
                    }
                }
            }
        }
    }
}
