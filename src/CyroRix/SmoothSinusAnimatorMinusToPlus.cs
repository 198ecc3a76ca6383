/*
 * Eases a value along a quarter sine wave between 0 and 1, with optional bouncing. Update moves an
 * angle by elapsedTime times PlaybackSpeed toward the chosen end and clamps it to 0..90 degrees.
 * LerpValue is the sine of the angle. Each time an end is reached, LoopCounter goes up. When Loop
 * is set, the direction reverses unless the counter hits MaxLoopTimes. Then the counter resets and
 * the animator waits at that end.
 */
using System;

namespace CyroRix
{
    public class SmoothSinusAnimatorMinusToPlus
    {

        enum StateId
        {
            WaitingAtMin,
            RunningatMax,
            WaitingAtMax,
            RunningAtMin,
        }

        StateId State = StateId.WaitingAtMin;

        float Angle = 0.0f;

        float PlaybackSpeed = 90f;

        public float LerpValue = 0.0f;

        /// <summary>
        /// Loop is false unless the three-argument constructor sets it. When false, reaching either
        /// end stops the motion there.
        /// </summary>
        bool Loop = false;
        /// <summary>
        /// A value of 0 means no limit: with Loop on, the animator bounces on every Update for as
        /// long as it runs.
        /// </summary>
        int MaxLoopTimes;
        /// <summary>
        /// Counts end-hits, with one count for each end reached, not for each round trip.
        /// </summary>
        int LoopCounter;

        public bool IsTowardsMax
        {
            get
            {
                return State == StateId.RunningatMax || State == StateId.WaitingAtMax;
            }
        }

        public SmoothSinusAnimatorMinusToPlus(float playbackSpeed)
        {
            PlaybackSpeed = playbackSpeed;
        }

        public SmoothSinusAnimatorMinusToPlus(float playbackSpeed, bool loop ,int loopTimes)
        {
            PlaybackSpeed = playbackSpeed;
            Loop = loop;
            MaxLoopTimes = loopTimes;

        }


        public void PlayToMax()
        {
            State = StateId.RunningatMax;
        }

        public void PlayToMin()
        {
            State = StateId.RunningAtMin;
        }

        public void Update(float elapsedTime, float elapsedTimeStart)
        {
            switch (State)
            {
                case StateId.RunningAtMin:
                    {

                        Angle -= elapsedTime * PlaybackSpeed;

                        if (Angle <= 0f)
                        {
                            Angle = 0f;
                            // Loop sends the animation back toward the maximum. The limit check
                            // below can still override this.
                            if (Loop)
                            {
                                State = StateId.RunningatMax;

                            }
                            else
                            {
                                State = StateId.WaitingAtMin;
                            }

                            LoopCounter += 1;
                            // Example: Loop on, MaxLoopTimes 3, starting with PlayToMax from 0.
                            // The hits at 90, 0 and 90 give counts 1, 2 and 3, and the third hit
                            // stops at the maximum.
                            if (MaxLoopTimes != 0 && MaxLoopTimes ==  LoopCounter)
                            {
                                LoopCounter = 0;
                                // This runs after the Loop branch, so reaching the limit always
                                // wins over reversing.
                                State = StateId.WaitingAtMin;
                            }

                        }
                        LerpValue = (float)Math.Sin(Helper.ToRadians(Angle));
                    } break;

                case StateId.RunningatMax:
                    {

                        Angle += elapsedTime * PlaybackSpeed;

                        if (Angle >= 90f)
                        {
                            Angle = 90f;
                            // if loop
                            // reverse play
                            if (Loop)
                            {
                                State = StateId.RunningAtMin;

                            }
                            else
                            {
                                State = StateId.WaitingAtMax;
                            }

                            LoopCounter += 1;
                            // This check is the same as at the minimum, so the limit can end the
                            // run at either end, depending on how many hits have been counted.
                            if (MaxLoopTimes != 0 && MaxLoopTimes == LoopCounter)
                            {
                                LoopCounter = 0;
                                State = StateId.WaitingAtMax;
                            }
                        }
                        LerpValue = (float)Math.Sin(Helper.ToRadians(Angle));
                    } break;

            }

        }

    }

}
