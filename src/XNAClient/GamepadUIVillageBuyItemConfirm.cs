/*
 * Gamepad layer for confirming a village purchase or sale: up/down chooses between the buy/sell
 * and cancel Grids, highlighting recolors each Grid's second child TextBlock, and A clicks the
 * first child of the chosen Grid through the cutscene control's text handler. B clicks cancel and
 * Start/Back open the main menu.
 */
using Microsoft.Xna.Framework.Input;
using System.Windows.Controls;
using Microsoft.Xna.Framework;
using System.Windows;
using System.Windows.Media.Animation;
using DarkQuestSilverlight.Controls;

namespace XNAClient
{
    public class GamepadUIVillageBuyItemConfirm : GamepadUI
    {
        public static GamepadUIVillageBuyItemConfirm Singleton;

        public GamepadUIVillageBuyItemConfirm()
        {
            Elements.Add(App.Singleton.MainPage.CutsceneControl.buySellItemButton);
            Elements.Add(App.Singleton.MainPage.CutsceneControl.canceBuySellButton);
        }

        public override void OnHighlight(UIElement element)
        {
            // Expects each element to be a Grid whose Children[1] is a TextBlock; highlight shows
            // only in that text's Foreground, and the base IsHighlighted flags are not set.
            TextBlock tr = (TextBlock)((Grid)element).Children[1];
            tr.Foreground = CutsceneControl.HighlightText;
        }

        public override void OnDehighlight(UIElement element)
        {
            TextBlock tr = (TextBlock)((Grid)element).Children[1];
            tr.Foreground = CutsceneControl.WhiteText;
        }

        public override void ProccessButtonInputs(GamepadController gamePad, float elapsedTime, float elapsedTimeStart)
        {
            base.ProccessButtonInputs(gamePad, elapsedTime, elapsedTimeStart);
            CutsceneControl hud = App.Singleton.MainPage.CutsceneControl;

            //if back is pressed
            if (gamePad.IsButtonPressedOnce(Buttons.Start) || gamePad.IsButtonPressedOnce(Buttons.Back))
            {
                App.Singleton.MainPage.OnButtonClick(App.Singleton.MainPage.MainMenuButton, null);
            }

            //if something is highlighted
            if (gamePad.IsButtonPressedOnce(Buttons.A))
            {
                // The handler receives Children[0] of the Grid, not the Grid itself, as the
                // sender; A and B are separate ifs, so both can fire in one call.
                hud.OnTextButtonClick(((Grid)Elements[GamePadSelectedIndex]).Children[0], null);
            }
            //if something is highlighted
            if (gamePad.IsButtonPressedOnce(Buttons.B))
            {
                hud.OnTextButtonClick(App.Singleton.MainPage.CutsceneControl.canceBuySellButton.Children[0], null);
            }
        }
    }
}
