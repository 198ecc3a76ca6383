/*
 * Gamepad layer for the main menu, navigated with up/down over five text elements whose order sets
 * the index that each A press sends to the menu's click handler. Highlighting also tints the first
 * child of each element's parent Grid, and Start or Back forwards MainMenuButton to the main page.
 */
using Microsoft.Xna.Framework.Input;
using System.Windows.Controls;
using Microsoft.Xna.Framework;
using System.Windows;
using System.Windows.Media.Animation;

namespace XNAClient
{
    public class GamepadUIMainMenu : GamepadUI
    {
        public static GamepadUIMainMenu Singleton;

        public GamepadUIMainMenu()
        {
            Elements.Add(App.Singleton.MainPage.MainMenuControl.PlayDemoText);
            Elements.Add(App.Singleton.MainPage.MainMenuControl.optionsButtonText);
            Elements.Add(App.Singleton.MainPage.MainMenuControl.CreditsButtonText);
            Elements.Add(App.Singleton.MainPage.MainMenuControl.UnlockFullGameButton);
            Elements.Add(App.Singleton.MainPage.MainMenuControl.exitGameButton);
            // Turned off so that switching to this layer keeps the previous GamePadSelectedIndex
            // instead of resetting to 0 in the ActiveUI setter.
            DefaultToZeroIndexOnActivate = false;
        }

        /// <summary>
        /// Casts the parent to Grid, so every listed element must be a direct child of a Grid; the
        /// sibling at Children[0] gets the same highlight and color.
        /// </summary>
        public override void OnHighlight(UIElement element)
        {
            ((Grid)element.Parent).Children[0].IsHighlighted = true;
            ((Grid)element.Parent).Children[0].HighlightedColor = HighlightColor;

            element.IsHighlighted = true;
            element.HighlightedColor = HighlightColor;
        }

        public override void OnDehighlight(UIElement element)
        {
            ((Grid)element.Parent).Children[0].IsHighlighted = false;
            element.IsHighlighted = false;
        }

        public override void ProccessButtonInputs(GamepadController gamePad, float elapsedTime, float elapsedTimeStart)
        {
            base.ProccessButtonInputs(gamePad, elapsedTime, elapsedTimeStart);

            if (gamePad.IsButtonPressedOnce(Buttons.Start) || gamePad.IsButtonPressedOnce(Buttons.Back))
            {
                App.Singleton.MainPage.OnButtonClick(App.Singleton.MainPage.MainMenuButton, null);
            }

            // Start/Back and A are separate ifs, so one call can run both handlers.
            if (gamePad.IsButtonPressedOnce(Buttons.A))
            {
                App.Singleton.MainPage.MainMenuControl.OnMainMenuButtonClick(Elements[GamePadSelectedIndex], null);
            }
        }
    }
}
