/*
 * Gamepad layer for the defeat menu: the constructor registers the replay and quit-to-menu
 * buttons, base navigation moves between them with up/down, and A forwards the selected one to the
 * game control's click handler as the sender.
 */
using Microsoft.Xna.Framework.Input;
using System.Windows.Controls;
using Microsoft.Xna.Framework;
using System.Windows;
using System.Windows.Media.Animation;

namespace XNAClient
{
    public class GamepadUIDefeatMenu : GamepadUI
    {
        public static GamepadUIDefeatMenu Singleton;

        public GamepadUIDefeatMenu()
        {
            // Order sets the indexes: replay is 0 and quit is 1, so replay is selected when this
            // layer replaces another active one.
            Elements.Add(App.Singleton.MainPage.GameControl.ReplayLevelButton);
            Elements.Add(App.Singleton.MainPage.GameControl.QuitToMenuButton);
        }

        public override void ProccessButtonInputs(GamepadController gamePad, float elapsedTime, float elapsedTimeStart)
        {
            base.ProccessButtonInputs(gamePad, elapsedTime, elapsedTimeStart);

            //if something is highlighted
            if (gamePad.IsButtonPressedOnce(Buttons.A))
            {
                App.Singleton.MainPage.GameControl.OnButtonClick(Elements[GamePadSelectedIndex], null);
            }
        }
    }
}
