/*
 * Polls one XNA gamepad and answers input queries by comparing the latest snapshot with the one
 * before it. Update must run once per frame before any query. It moves the current state and stick
 * values into the old copies, reads the new state, and zeroes each stick axis that lies within
 * 0.35 of centre. Held checks such as IsButtonPressed, the ...Pressed UI helpers and the trigger
 * forces read only the current snapshot. Edge checks such as IsButtonPressedOnce, the trigger
 * clicks, IsButtonReleased and the HasUIMovement helpers also compare it with the previous one. UI
 * movement combines left-stick directions with the D-pad.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace XNAClient
{
    public class GamepadController
    {
        /// <summary>
        /// Snapshot taken by the most recent Update. Until the first Update it holds the struct's
        /// default value.
        /// </summary>
        GamePadState mState;
        public GamePadState State { get { return mState; } }

        /// <summary>
        /// Stick positions after the dead zone, so each axis is either 0 or has a magnitude of at
        /// least 0.35.
        /// </summary>
        Vector2 LeftThumbstick = new Vector2();
        Vector2 RightThumbstick = new Vector2();

        /// <summary>
        /// The previous frame's filtered stick values. IsButtonPressedOnce uses them to detect
        /// stick edges.
        /// </summary>
        Vector2 OldLeftThumbstick = new Vector2();
        Vector2 OldRightThumbstick = new Vector2();
      
        public Vector2 LeftThumbDirection()
        {
            return LeftThumbstick;
        }

        public Vector2 RightThumbDirection()
        {
            return RightThumbstick;
        }

        /// <summary>
        /// Queries the pad live on each call rather than reading the stored snapshot.
        /// </summary>
        public bool IsConnected()
        {
            return GamePad.GetCapabilities(mIndex).IsConnected;
        }

        /// <summary>
        /// The snapshot from the call before, which the edge checks compare against. The first
        /// Update fills it with the default value.
        /// </summary>
        GamePadState mOldState;
        Vector2 mLastLeft = new Vector2(0, 0);

        /// <summary>
        /// Used both as the per-axis dead zone in Update and as the threshold in the stick
        /// direction tests.
        /// </summary>
        float tolerance = 0.35f;

        PlayerIndex mIndex;
        public PlayerIndex Index { get { return mIndex; } }

        public GamepadController(PlayerIndex index)
        {
            mIndex = index;
        }

        /// <summary>
        /// Old values must be copied before the new read, or the edge checks would compare a frame
        /// with itself and never fire.
        /// </summary>
        public void Update()
        {
            mOldState = mState;
            mState = GamePad.GetState(mIndex);

            OldLeftThumbstick = LeftThumbstick;
            OldRightThumbstick = RightThumbstick;

            this.LeftThumbstick = new Vector2(mState.ThumbSticks.Left.X, mState.ThumbSticks.Left.Y);
            this.RightThumbstick = new Vector2(mState.ThumbSticks.Right.X, mState.ThumbSticks.Right.Y);

            // Each axis is filtered on its own, so (0.3, 0.9) becomes (0, 0.9). This gives a
            // square dead zone rather than a round one.
            if (LeftThumbstick.X < tolerance && LeftThumbstick.X > -tolerance)
            {
                LeftThumbstick.X = 0; 
            }

            if (LeftThumbstick.Y < tolerance && LeftThumbstick.Y > -tolerance)
            {
                LeftThumbstick.Y = 0; 
            }

            if (RightThumbstick.X < tolerance && RightThumbstick.X > -tolerance)
            {
                RightThumbstick.X = 0;
            }

            if (RightThumbstick.Y < tolerance && RightThumbstick.Y > -tolerance)
            {
                RightThumbstick.Y = 0;
            } 
        }

        /// <summary>
        /// True when either axis survived the dead zone, which includes a value of exactly ±0.35.
        /// </summary>
        public bool HasLeftThumbDirection()
        {
            if (LeftThumbstick.X != 0 || LeftThumbstick.Y != 0)
            {
                return true;
            }

            return false;
        }
        public bool HasRightThumbDirection()
        {
            if (RightThumbstick.X != 0 || RightThumbstick.Y != 0)
            {

                    return true;
               
            }

            return false;
        }



        /// <summary>
        /// True only on the frame when the left stick first goes below -0.35 or D-pad down changes
        /// from released to pressed. Holding either input gives one true result.
        /// </summary>
        public bool HasUIMovementDown() {
            if (IsButtonPressedOnce(Buttons.LeftThumbstickDown))
            {
                return true;
            }
            else if (IsButtonPressedOnce(Buttons.DPadDown))
            {
                return true;
            }

            return false;
        }

        public bool HasUIMovementUp()
        {
            if (IsButtonPressedOnce(Buttons.LeftThumbstickUp))
            {
                return true;
            }
            else if (IsButtonPressedOnce(Buttons.DPadUp))
            {
                return true;
            }

            return false;
        }


        public bool HasUIMovementLeft()
        {
            if (IsButtonPressedOnce(Buttons.LeftThumbstickLeft))
            {
                return true;
            }
            else if (IsButtonPressedOnce(Buttons.DPadLeft))
            {
                return true;
            }

            return false;
        }

        public bool HasUIMovementRight()
        {
            if (IsButtonPressedOnce(Buttons.LeftThumbstickRight))
            {
                return true;
            }
            else if (IsButtonPressedOnce(Buttons.DPadRight))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Held version of the down check: true on every frame while the stick or D-pad is held
        /// down.
        /// </summary>
        public bool HasUIMovementDownPressed()
        {
            if (IsButtonPressed(Buttons.LeftThumbstickDown))
            {
                return true;
            }
            else if (IsButtonPressed(Buttons.DPadDown))
            {
                return true;
            }

            return false;
        }

        public bool HasUIMovementUpPressed()
        {
            if (IsButtonPressed(Buttons.LeftThumbstickUp))
            {
                return true;
            }
            else if (IsButtonPressed(Buttons.DPadUp))
            {
                return true;
            }

            return false;
        }


        public bool HasUIMovementLeftPressed()
        {
            if (IsButtonPressed(Buttons.LeftThumbstickLeft))
            {
                return true;
            }
            else if (IsButtonPressed(Buttons.DPadLeft))
            {
                return true;
            }

            return false;
        }

        public bool HasUIMovementRightPressed()
        {
            if (IsButtonPressed(Buttons.LeftThumbstickRight))
            {
                return true;
            }
            else if (IsButtonPressed(Buttons.DPadRight))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Raw trigger value from the current snapshot, with no threshold applied.
        /// </summary>
        public float RightTriggerForce()
        {
            return mState.Triggers.Right;
        }

        public float LeftTriggerForce()
        {
            return mState.Triggers.Left;
        } 

        /// <summary>
        /// Detects the trigger crossing 0.5 upward, and both comparisons are strict. For example,
        /// 0.4 followed by 0.6 returns true once, and the next frame returns false. A previous
        /// value of exactly 0.5 never counts.
        /// </summary>
        public bool IsRightTriggerClick()
        {
            GamePadTriggers trigger = mState.Triggers;
            if (trigger.Right > 0.5f)
            {
                if (this.mOldState.Triggers.Right < 0.5f)
                {
                    return true;
                }
            }

            return false;
        }

        public bool IsLeftTriggerClick()
        {
            GamePadTriggers trigger = mState.Triggers;
            if (trigger.Left > 0.5f)
            {
                if (this.mOldState.Triggers.Left < 0.5f)
                {
                    return true;
                }
            }

            return false;
        }

        #region Input Checks
        /// <summary>
        /// Uses strict comparisons, so a filtered axis of exactly -0.35 passes the dead zone but
        /// does not count as down. The same holds for the other three direction tests.
        /// </summary>
        private bool IsThumbstickDown(Vector2 value)
        {
            if (value.Y < -tolerance)
            {
                return true;
            }

            return false;
        }
        private bool IsThumbstickUp(Vector2 value)
        {
            if (value.Y > tolerance)
            {
                return true;
            }

            return false;
        }
        private bool IsThumbstickLeft(Vector2 value)
        {
            if (value.X < -tolerance)
            {
                return true;
            }

            return false;
        }
        private bool IsThumbstickRight(Vector2 value)
        {
            if (value.X > tolerance)
            {
                return true;
            }

            return false;
        }





        /// <summary>
        /// Stick directions read the filtered stick vectors, while face buttons, D-pad, shoulders,
        /// Start and Back read the current snapshot. Any other Buttons value, such as a stick click
        /// or a trigger, returns false.
        /// </summary>
        public bool IsButtonPressed(Buttons button)
        {
            switch (button)
            {
                case Buttons.LeftThumbstickDown: return IsThumbstickDown(LeftThumbstick); 
                case Buttons.LeftThumbstickUp: return IsThumbstickUp(LeftThumbstick); 
                case Buttons.LeftThumbstickLeft: return IsThumbstickLeft(LeftThumbstick);
                case Buttons.LeftThumbstickRight: return IsThumbstickRight(LeftThumbstick);
                case Buttons.RightThumbstickLeft: return IsThumbstickLeft(RightThumbstick);
                case Buttons.RightThumbstickDown: return IsThumbstickDown(RightThumbstick);
                case Buttons.RightThumbstickRight: return IsThumbstickRight(RightThumbstick);
                case Buttons.RightThumbstickUp: return IsThumbstickUp(RightThumbstick);


                case Buttons.A: if (mState.Buttons.A == ButtonState.Pressed) { return true; } return false;
                case Buttons.B: if (mState.Buttons.B == ButtonState.Pressed) { return true; } return false;
                case Buttons.X: if (mState.Buttons.X == ButtonState.Pressed) { return true; } return false;
                case Buttons.Y: if (mState.Buttons.Y == ButtonState.Pressed) { return true; } return false;
                case Buttons.DPadLeft: if (mState.DPad.Left == ButtonState.Pressed) { return true; } return false;
                case Buttons.DPadRight: if (mState.DPad.Right == ButtonState.Pressed) { return true; } return false;
                case Buttons.DPadUp: if (mState.DPad.Up == ButtonState.Pressed) { return true; } return false;
                case Buttons.DPadDown: if (mState.DPad.Down == ButtonState.Pressed) { return true; } return false;
                case Buttons.LeftShoulder: if (mState.Buttons.LeftShoulder == ButtonState.Pressed) { return true; } return false;
                case Buttons.RightShoulder: if (mState.Buttons.RightShoulder == ButtonState.Pressed) { return true; } return false;

                case Buttons.Start: if (mState.Buttons.Start == ButtonState.Pressed) { return true; } return false;
                case Buttons.Back: if (mState.Buttons.Back == ButtonState.Pressed) { return true; } return false;

                default:  break;
            }

            return false;
        }

        /// <summary>
        /// True only on the frame when the input changes from released to pressed. Right-stick
        /// directions fall to the default case and return false, whereas stick clicks are handled
        /// here but not in IsButtonPressed.
        /// </summary>
        public bool IsButtonPressedOnce(Buttons button)
        {
            switch (button)
            {
                // For example, a previous Y of 0 and a current Y of -0.6 returns true. The next
                // frame, with a previous Y of -0.6, returns false until the stick goes back above
                // -0.35.
                case Buttons.LeftThumbstickDown: if (IsThumbstickDown(LeftThumbstick)) { if (!IsThumbstickDown(OldLeftThumbstick)) { return true; } } return false; 
                case Buttons.LeftThumbstickUp: if (IsThumbstickUp(LeftThumbstick)) { if (!IsThumbstickUp(OldLeftThumbstick)) { return true; } } return false; 
                case Buttons.LeftThumbstickLeft: if (IsThumbstickLeft(LeftThumbstick)) { if (!IsThumbstickLeft(OldLeftThumbstick)) { return true; } } return false;
                case Buttons.LeftThumbstickRight: if (IsThumbstickRight(LeftThumbstick)) { if (!IsThumbstickRight(OldLeftThumbstick)) { return true; } } return false;

                case Buttons.A: if (mState.Buttons.A == ButtonState.Pressed) { if (mOldState.Buttons.A == ButtonState.Released) { return true; } } return false;
                case Buttons.B: if (mState.Buttons.B == ButtonState.Pressed) { if (mOldState.Buttons.B == ButtonState.Released) { return true; } } return false;
                case Buttons.X: if (mState.Buttons.X == ButtonState.Pressed) { if (mOldState.Buttons.X == ButtonState.Released) { return true; } } return false;
                case Buttons.Y: if (mState.Buttons.Y == ButtonState.Pressed) { if (mOldState.Buttons.Y == ButtonState.Released) { return true; } } return false;
                case Buttons.DPadLeft: if (mState.DPad.Left == ButtonState.Pressed) { if (mOldState.DPad.Left == ButtonState.Released) { return true; } } return false;
                case Buttons.DPadRight: if (mState.DPad.Right == ButtonState.Pressed) { if (mOldState.DPad.Right == ButtonState.Released) { return true; } } return false;
                case Buttons.DPadUp: if (mState.DPad.Up == ButtonState.Pressed) { if (mOldState.DPad.Up == ButtonState.Released) { return true; } } return false;
                case Buttons.DPadDown: if (mState.DPad.Down == ButtonState.Pressed) { if (mOldState.DPad.Down == ButtonState.Released) { return true; } } return false;
                case Buttons.LeftShoulder: if (mState.Buttons.LeftShoulder == ButtonState.Pressed) { if (mOldState.Buttons.LeftShoulder == ButtonState.Released) { return true; } } return false;
                case Buttons.RightShoulder: if (mState.Buttons.RightShoulder == ButtonState.Pressed) { if (mOldState.Buttons.RightShoulder == ButtonState.Released) { return true; } } return false;
                case Buttons.RightStick: if (mState.Buttons.RightStick == ButtonState.Pressed) { if (mOldState.Buttons.RightStick == ButtonState.Released) { return true; } } return false;
                case Buttons.LeftStick: if (mState.Buttons.LeftStick == ButtonState.Pressed) { if (mOldState.Buttons.LeftStick == ButtonState.Released) { return true; } } return false;
                case Buttons.Start: if (mState.Buttons.Start == ButtonState.Pressed) { if (mOldState.Buttons.Start == ButtonState.Released) { return true; } } return false;
                case Buttons.Back: if (mState.Buttons.Back == ButtonState.Pressed) { if (mOldState.Buttons.Back == ButtonState.Released) { return true; } } return false;

                default: break;
            }

            return false;
        }


         /// <summary>
         /// True on the frame when a button that was pressed becomes released. Only A is handled,
         /// and any other button returns false.
         /// </summary>
         public bool IsButtonReleased(Buttons button)
        {
            switch (button)
            {
                case Buttons.A: if (mState.Buttons.A == ButtonState.Released) { if (mOldState.Buttons.A == ButtonState.Pressed) { return true; } } return false;
                default: break;
            }

            return false;
        }


        #endregion

    }
}
