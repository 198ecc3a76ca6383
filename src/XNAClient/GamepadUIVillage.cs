/*
 * Moves a pointer glove between five village NPCs with the gamepad and starts the chosen
 * conversation. Instead of a list of elements, a private counter from 0 to 4 picks the NPC. Left
 * and right step that counter within its range, and each pass repositions the glove for the
 * current NPC. The glove is shown only while no conversation is open, and it is hidden when this
 * UI deactivates or a conversation starts.
 */
using Microsoft.Xna.Framework.Input;

using System.Windows.Controls;
using System.Windows.Media.Animation;
using DarkQuestSilverlight.Controls;
using System.Windows;

namespace XNAClient {
    public class GamepadUIVillage : GamepadUI {
        public static GamepadUIVillage Singleton;

        /// <summary>
        /// Index of the NPC the glove points at: 0 old man, 1 tavern, 2 blacksmith, 3 magic shop, 4
        /// alchemist. It is not reset on deactivation, so returning to the village keeps the last
        /// NPC.
        /// </summary>
        private int NPCNagivating = 0;

        public GamepadUIVillage() {
            // Gamepad navigation for village screen needs to be more scripted
            // So instead of picking which items to add, we have logic in ProccessButtonInputs
        }

        public override void OnUIDeactivated() {
            System.Windows.App.Singleton.MainPage.CutsceneControl.WhiteGloveHelper.Visibility = System.Windows.Visibility.Collapsed;
        }

        public override void ProccessButtonInputs(GamepadController gamePad, float elapsedTime, float elapsedTimeStart) {
            base.ProccessButtonInputs(gamePad, elapsedTime, elapsedTimeStart);

            var cutsceneControl = System.Windows.App.Singleton.MainPage.CutsceneControl;

            // Start or Back opens the main menu and skips the village handling for this call.
            if (gamePad.IsButtonPressedOnce(Buttons.Start) || gamePad.IsButtonPressedOnce(Buttons.Back)) {
                System.Windows.App.Singleton.MainPage.OnButtonClick(System.Windows.App.Singleton.MainPage.MainMenuButton, null);
            } else if (cutsceneControl.ConversationId == 0) { // if no conversation selected = village screen
                cutsceneControl.WhiteGloveHelper.Visibility = Visibility.Visible;
                // Each branch handles movement before A, but the A check and the margin stay in
                // the branch that was entered. Pressing A in the same call as a move therefore
                // still talks to the previous NPC, and the glove moves on the next call.
                if (NPCNagivating == 0) { // oldman conversation
                    // From the first NPC, up also advances; there is no left branch here, so the
                    // index cannot go below 0.
                    if (gamePad.HasUIMovementUp() || gamePad.HasUIMovementRight()) {
                        ++NPCNagivating;
                    }

                    if (gamePad.IsButtonPressedOnce(Buttons.A)) {
                        cutsceneControl.UserInteractWithNPC(VillageNpcConversationId.Oldman);
                    }

                    cutsceneControl.WhiteGloveHelper.Margin = new Thickness(-537, 453, 0, 0);
                } else if (NPCNagivating == 1) { // tavern conversation
                    if (gamePad.HasUIMovementRight()) {
                        ++NPCNagivating;
                    } else if (gamePad.HasUIMovementLeft()) {
                        --NPCNagivating;
                    }

                    if (gamePad.IsButtonPressedOnce(Buttons.A)) {
                        cutsceneControl.UserInteractWithNPC(VillageNpcConversationId.Tavern);
                    }

                    cutsceneControl.WhiteGloveHelper.Margin = new Thickness(-379, -6, 0, 0);                    
                } else if (NPCNagivating == 2) { // blacksmith conversation
                    if (gamePad.HasUIMovementRight()) {
                        ++NPCNagivating;
                    } else if (gamePad.HasUIMovementLeft()) {
                        --NPCNagivating;
                    }

                    if (gamePad.IsButtonPressedOnce(Buttons.A)) {
                        cutsceneControl.UserInteractWithNPC(VillageNpcConversationId.Blacksmith);
                    }

                    cutsceneControl.WhiteGloveHelper.Margin = new Thickness(118, 258, 0, 0);
                } else if (NPCNagivating == 3) { // magic shop conversation
                    if (gamePad.HasUIMovementRight()) {
                        ++NPCNagivating;
                    } else if (gamePad.HasUIMovementLeft()) {
                        --NPCNagivating;
                    }

                    if (gamePad.IsButtonPressedOnce(Buttons.A)) {
                        cutsceneControl.UserInteractWithNPC(VillageNpcConversationId.Magician);
                    }

                    cutsceneControl.WhiteGloveHelper.Margin = new Thickness(490, 375, 0, 0);
                } else if (NPCNagivating == 4) { // alchemist item shop conversation
                    // Only left is handled here, which caps the index at 4.
                    if (gamePad.HasUIMovementLeft()) {
                        --NPCNagivating;
                    }

                    if (gamePad.IsButtonPressedOnce(Buttons.A)) {
                        cutsceneControl.UserInteractWithNPC(VillageNpcConversationId.Alchemist);
                    }

                    cutsceneControl.WhiteGloveHelper.Margin = new Thickness(748, 474, 0, 0);
                }
            } else { // in conversation
                // Hidden while a conversation is open; the counter keeps its value for when the
                // village screen returns.
                cutsceneControl.WhiteGloveHelper.Visibility = Visibility.Collapsed;
            }            
        }
    }
}
