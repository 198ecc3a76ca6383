/*
 * Drives the delete confirmation dialog with a gamepad, offering No and Yes with left/right
 * navigation and forwarding the choice to the main menu's click handler.
 */
using Microsoft.Xna.Framework.Input;

using System.Windows.Controls;

namespace XNAClient {
    public class GamepadUIConfirmDeleteMenu : GamepadUI {
        public static GamepadUIConfirmDeleteMenu Singleton;

        /// <summary>
        /// No is added first, so it sits at index 0 and Yes at index 1.
        /// </summary>
        public GamepadUIConfirmDeleteMenu() {
            Elements.Add(System.Windows.App.Singleton.MainPage.MainMenuControl.NoDeleteSaveButton);
            Elements.Add(System.Windows.App.Singleton.MainPage.MainMenuControl.YesDeleteTextButton);

            UseLeftRightNavigator = true;
        }

        /// <summary>
        /// Highlighting also marks the first child of the element's parent Grid, so the button and
        /// that sibling light up together in the same color.
        /// </summary>
        public override void OnHighlight(UIElement element) {
            ((Grid)element.Parent).Children[0].IsHighlighted = true;
            ((Grid)element.Parent).Children[0].HighlightedColor = HighlightColor;

            element.IsHighlighted = true;
            element.HighlightedColor = HighlightColor;
        }

        /// <summary>
        /// Clears both highlight flags but leaves HighlightedColor as it was set.
        /// </summary>
        public override void OnDehighlight(UIElement element) {
            ((Grid)element.Parent).Children[0].IsHighlighted = false;
            element.IsHighlighted = false;
        }

        public override void ProccessButtonInputs(GamepadController gamePad, float elapsedTime, float elapsedTimeStart) {
            base.ProccessButtonInputs(gamePad, elapsedTime, elapsedTimeStart);

            var mainMenu = System.Windows.App.Singleton.MainPage.MainMenuControl;

            if (gamePad.IsButtonPressedOnce(Buttons.A)) {
                System.Windows.App.Singleton.MainPage.MainMenuControl.OnMainMenuButtonClick(Elements[GamePadSelectedIndex], null);
            } else if (gamePad.IsButtonPressedOnce(Buttons.B)) {
                // B always answers No, whichever button is highlighted.
                System.Windows.App.Singleton.MainPage.MainMenuControl.OnMainMenuButtonClick(mainMenu.NoDeleteSaveButton, null);
            }
        }
    }
}
