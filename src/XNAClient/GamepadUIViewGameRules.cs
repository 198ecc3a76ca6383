/*
 * Gamepad layer for the rules encyclopedia: B closes it, and holding the left thumbstick up or
 * down scrolls its text at a rate scaled by elapsedTime.
 */
using Microsoft.Xna.Framework.Input;
using System.Windows.Controls;
using Microsoft.Xna.Framework;
using System.Windows;
using System.Windows.Media.Animation;
using DarkQuestSilverlight.Controls;

namespace XNAClient
{
    public class GamepadUIViewGameRules : GamepadUI
    {
        public static GamepadUIViewGameRules Singleton;

        public GamepadUIViewGameRules()
        {
           
        }

        public override void ProccessButtonInputs(GamepadController gamePad, float elapsedTime, float elapsedTimeStart)
        {
            base.ProccessButtonInputs(gamePad, elapsedTime, elapsedTimeStart);
            GameControl hud = App.Singleton.MainPage.GameControl;
            if (gamePad.IsButtonPressedOnce(Buttons.B))
            {
                hud.OnButtonClick(hud.CloseEncyclopediaButton, null);
            }

            if (gamePad.IsButtonPressed(Buttons.LeftThumbstickUp))
            {
                // Scrolling moves 500 per unit of elapsedTime: a call with elapsedTime 0.016
                // changes the value by 8, up adding and down subtracting.
                hud.EncyclopediaScrollValue += elapsedTime * 500f;
            }
            else if (gamePad.IsButtonPressed(Buttons.LeftThumbstickDown))
            {
                hud.EncyclopediaScrollValue -= elapsedTime * 500f;
            }

            // Runs on every call after any change, so each call ends with the value passed through
            // CapEncyclopediaScrollHeight.
            hud.CapEncyclopediaScrollHeight();
        }
    }
}
