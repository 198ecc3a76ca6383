/*
 * Lets the gamepad browse the village shop for one of three heroes. Left and right switch the
 * shopping hero through the shop control's hero buttons, A clicks the selected shop panel entry,
 * and B closes the shop.
 */
using System.Collections.Generic;

using Microsoft.Xna.Framework.Input;

using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace XNAClient {
    public class GamepadUIVillageShopping : GamepadUI {
        public static GamepadUIVillageShopping Singleton;

        public GamepadUIVillageShopping() {
            // Elements are taken once here from the shop panel's children, while A later indexes
            // those children directly by GamePadSelectedIndex.
            Elements.AddRange(System.Windows.App.Singleton.MainPage.CutsceneControl.ShopPanelList.Children);
        }

        public override void ProccessButtonInputs(GamepadController gamePad, float elapsedTime, float elapsedTimeStart) {
            base.ProccessButtonInputs(gamePad, elapsedTime, elapsedTimeStart);

            var shopControl = System.Windows.App.Singleton.MainPage.CutsceneControl;

            // This is not part of the else chain below, so the same call still processes movement
            // and A/B after opening the main menu.
            if (gamePad.IsButtonPressedOnce(Buttons.Start) || gamePad.IsButtonPressedOnce(Buttons.Back)) {                
                    System.Windows.App.Singleton.MainPage.OnButtonClick(System.Windows.App.Singleton.MainPage.MainMenuButton, null);
            }

            if (gamePad.HasUIMovementRight()) {
                // The hero index runs from 0 to 2: right from 0 or 1 selects the next hero button
                // and does nothing at 2. Activate(0) follows every switch.
                if (shopControl.HeroIndexShoping == 0) {
                    shopControl.OnTextButtonClick(shopControl.shopHero1, null);
                    Activate(0);
                } else if (shopControl.HeroIndexShoping == 1) {
                    shopControl.OnTextButtonClick(shopControl.shopHero2, null);
                    Activate(0);
                }
            } else if (gamePad.HasUIMovementLeft()) {
                if (shopControl.HeroIndexShoping == 2) {
                    shopControl.OnTextButtonClick(shopControl.shopHero1, null);
                    Activate(0);
                } else if (shopControl.HeroIndexShoping == 1) {
                    shopControl.OnTextButtonClick(shopControl.shopHero0, null);
                    Activate(0);
                }
            }

            if (gamePad.IsButtonPressedOnce(Buttons.A)) {
                shopControl.OnTextButtonClick(shopControl.ShopPanelList.Children[GamePadSelectedIndex], null);
            }

            if (gamePad.IsButtonPressedOnce(Buttons.B)) {
                shopControl.OnTextButtonClick(shopControl.closeShopTextButton, null);
            }
        }
    }
}
