/*
 * Gamepad layer for the victory menu: up/down moves between the travel-to-village and play-again
 * buttons, and A forwards the selected one to the game control's click handler as the sender.
 */
using Microsoft.Xna.Framework.Input;
using System.Windows.Controls;
using Microsoft.Xna.Framework;
using System.Windows;
using System.Windows.Media.Animation;

namespace XNAClient
{
    public class GamepadUIVictoryMenu : GamepadUI
    {
        public static GamepadUIVictoryMenu Singleton;

        public GamepadUIVictoryMenu()
        {
            // The travel button is index 0, so it is selected when this layer replaces another
            // active one.
            Elements.Add(App.Singleton.MainPage.GameControl.TravelVillageTextButton);
            Elements.Add(App.Singleton.MainPage.GameControl.PlayAgainButton);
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
