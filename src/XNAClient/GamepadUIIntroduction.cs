/*
 * Gamepad layer for the intro cutscene: after base up/down handling over an Elements list this
 * constructor leaves empty, A passes HeroIntroAccepText to the cutscene control's text-button
 * handler as the sender.
 */
using Microsoft.Xna.Framework.Input;
using System.Windows.Controls;
using Microsoft.Xna.Framework;
using System.Windows;
using System.Windows.Media.Animation;
using DarkQuestSilverlight.Controls;

namespace XNAClient
{
    public class GamepadUIIntroduction : GamepadUI
    {
        public static GamepadUIIntroduction Singleton;

        public GamepadUIIntroduction()
        {
        }

        public override void ProccessButtonInputs(GamepadController gamePad, float elapsedTime, float elapsedTimeStart)
        {
            base.ProccessButtonInputs(gamePad, elapsedTime, elapsedTimeStart);
            CutsceneControl hud = App.Singleton.MainPage.CutsceneControl;
            if (gamePad.IsButtonPressedOnce(Buttons.A))
            {
                hud.OnTextButtonClick(hud.HeroIntroAccepText, null);
            }
        }
    }
}
