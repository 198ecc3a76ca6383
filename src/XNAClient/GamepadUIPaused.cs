/*
 * Gamepad layer for the pause menu: ten option elements are navigated with up/down, A forwards the
 * selected one to the main page's button handler, and B, Start or Back all act as clicking
 * Continue.
 */
using Microsoft.Xna.Framework.Input;
using System.Windows.Controls;
using Microsoft.Xna.Framework;
using System.Windows;
using System.Windows.Media.Animation;
using DarkQuestSilverlight;

namespace XNAClient
{
    public class GamepadUIPaused : GamepadUI
    {
        public static GamepadUIPaused Singleton;

        public GamepadUIPaused()
        {
            // List order is the navigation order, from sound at index 0 to continue at index 9;
            // when any element is visible, the base navigation steps over entries that are not.
            Elements.Add(App.Singleton.MainPage.menuOptionSound);
            Elements.Add(App.Singleton.MainPage.menuOptionMusic);
            Elements.Add(App.Singleton.MainPage.menuOptionCamera);
            Elements.Add(App.Singleton.MainPage.menuOptionConfirmMoves);
            Elements.Add(App.Singleton.MainPage.menuOptionShowPathRadius);
            Elements.Add(App.Singleton.MainPage.menuOptionGameRules);
            Elements.Add(App.Singleton.MainPage.menuOptionRestart);
            Elements.Add(App.Singleton.MainPage.buyFullVersionOptionMenu);
            Elements.Add(App.Singleton.MainPage.menuOptionQuit);
            Elements.Add(App.Singleton.MainPage.menuOptionContinue);
        }

        public override void ProccessButtonInputs(GamepadController gamePad, float elapsedTime, float elapsedTimeStart)
        {
            base.ProccessButtonInputs(gamePad, elapsedTime, elapsedTimeStart);
            MainPage hud = App.Singleton.MainPage;

            //if something is highlighted
            if (gamePad.IsButtonPressedOnce(Buttons.A))
            {
                App.Singleton.MainPage.OnButtonClick(Elements[GamePadSelectedIndex], null);
            }

            //if back is pressed
            if (gamePad.IsButtonPressedOnce(Buttons.B) || gamePad.IsButtonPressedOnce(Buttons.Start) || gamePad.IsButtonPressedOnce(Buttons.Back))
            {
                // A is tested before B/Start/Back, so if both fire in one call the selected
                // option's handler runs first and Continue second.
                App.Singleton.MainPage.OnButtonClick(App.Singleton.MainPage.menuOptionContinue, null);
            }
        }
    }
}
