/*
 * Maps gamepad buttons on the campaign save-slot screen onto the main menu's click handler, so pad
 * input reuses the same paths as pointer clicks. The constructor registers three continue-game
 * entries and a back button as the navigable elements. The input method then picks a click target
 * from the selected index and from whether the delete confirmation screen is showing.
 */
using Microsoft.Xna.Framework.Input;

using System.Windows;
using System.Windows.Controls;

namespace XNAClient {
    public class GamepadUICampaignMenu : GamepadUI {
        public static GamepadUICampaignMenu Singleton;
        
        /// <summary>
        /// Order matters: indices 0 to 2 are the save slots that X maps to their delete buttons,
        /// and index 3 is the back button.
        /// </summary>
        public GamepadUICampaignMenu() {
            Elements.Add(System.Windows.App.Singleton.MainPage.MainMenuControl.ContinueGameText0);
            Elements.Add(System.Windows.App.Singleton.MainPage.MainMenuControl.ContinueGameText1);
            Elements.Add(System.Windows.App.Singleton.MainPage.MainMenuControl.ContinueGameText2);
            Elements.Add(System.Windows.App.Singleton.MainPage.MainMenuControl.goBackFromSaveSlots);
        }

        public override void ProccessButtonInputs(GamepadController gamePad, float elapsedTime, float elapsedTimeStart) {
            base.ProccessButtonInputs(gamePad, elapsedTime, elapsedTimeStart);

            var mainMenu = System.Windows.App.Singleton.MainPage.MainMenuControl;

            // X only acts for indices 0 to 2; with the back button selected (index 3) nothing is
            // clicked.
            if (gamePad.IsButtonPressedOnce(Buttons.X)) {
                if (GamePadSelectedIndex == 0) {
                    mainMenu.OnMainMenuButtonClick(mainMenu.DeleteSaveSlot1, null);
                }
                if (GamePadSelectedIndex == 1) {
                    mainMenu.OnMainMenuButtonClick(mainMenu.DeleteSaveSlot2, null);
                }
                if (GamePadSelectedIndex == 2) {
                    mainMenu.OnMainMenuButtonClick(mainMenu.DeleteSaveSlot3, null);
                }
            } else if (gamePad.IsButtonPressedOnce(Buttons.A)) {
                // While the confirmation is visible, A confirms the delete instead of clicking the
                // highlighted slot.
                if (mainMenu.DeleteConfirmScreen.Visibility == Visibility.Visible) {
                    System.Windows.App.Singleton.MainPage.MainMenuControl.OnMainMenuButtonClick(mainMenu.YesDeleteTextButton, null);
                } else {
                    System.Windows.App.Singleton.MainPage.MainMenuControl.OnMainMenuButtonClick(Elements[GamePadSelectedIndex], null);
                }
            } else if (gamePad.IsButtonPressedOnce(Buttons.B)) {
                if (mainMenu.DeleteConfirmScreen.Visibility == Visibility.Visible) {
                    System.Windows.App.Singleton.MainPage.MainMenuControl.OnMainMenuButtonClick(mainMenu.NoDeleteSaveButton, null);
                } else {
                    System.Windows.App.Singleton.MainPage.MainMenuControl.OnMainMenuButtonClick(mainMenu.goBackFromSaveSlots, null);
                }
            }
        }
    }
}
