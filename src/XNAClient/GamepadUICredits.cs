/*
 * Gamepad layer for the credits screen: it keeps the base up/down handling and maps B to the main
 * menu's click handler, passing CloseOptionsbutton as the sender as if that button were clicked.
 */
using Microsoft.Xna.Framework.Input;
using System.Windows.Controls;
using Microsoft.Xna.Framework;
using System.Windows;
using System.Windows.Media.Animation;

namespace XNAClient
{
    public class GamepadUICredits : GamepadUI
    {
        public static GamepadUICredits Singleton;

        public GamepadUICredits()
        {
        }

        public override void ProccessButtonInputs(GamepadController gamePad, float elapsedTime, float elapsedTimeStart)
        {
            base.ProccessButtonInputs(gamePad, elapsedTime, elapsedTimeStart);

            if (gamePad.IsButtonPressedOnce(Buttons.B))
            {
                App.Singleton.MainPage.MainMenuControl.OnMainMenuButtonClick(App.Singleton.MainPage.MainMenuControl.CloseOptionsbutton, null);
            }
        }
    }
}
