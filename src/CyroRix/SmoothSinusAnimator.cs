/*
 * Runs a one-shot sine animation over a fixed time. Begin resets LerpValue and waits for the next
 * Update, which records the start time. Each Update after that turns the time since start into a
 * fraction of TimeLength, clamps it to 0..1 and maps it to an angle from 0 to Cycles*90 degrees.
 * LerpValue is the sine of that angle. The animation goes idle once LerpValue reaches 1.
 */
using System;

namespace CyroRix
{
    public class SmoothSinusAnimator
    {

        enum StateId
        {
            Idle,
            WaitingToRun,
            Running
        }

        float TimeStarted;
        float TimeLength;
        StateId State = StateId.Idle;

        int Cycles;
        public float LerpValue = 0.0f;


        public void Begin(float timeLength, int cycles)
        {
            State = StateId.WaitingToRun;
            LerpValue = 0.0f;
            TimeLength = timeLength;
            Cycles = cycles;
        }

        /// <summary>
        /// Changes the length and cycle count without touching State or TimeStarted, so a running
        /// animation keeps its start time and is rescaled from there.
        /// </summary>
        public void Resume( float timeLength, int cycles)
        {
            TimeLength = timeLength;
            Cycles = cycles;
        }

        public void Update(float elapsedTime, float elapsedTimeStart)
        {
            switch (State)
            {
                case StateId.WaitingToRun:
                    // The start time is taken from the first Update after Begin, not from Begin
                    // itself. LerpValue stays 0 for that frame.
                    TimeStarted = elapsedTimeStart;
                    State = StateId.Running;
                    break;

                case StateId.Running:
                    {
                        float end = TimeStarted + TimeLength;
                        
                        
                        float elapsedInSecondsSince = elapsedTimeStart - TimeStarted;
                        // This always equals TimeLength, so the fraction is elapsed time over
                        // TimeLength.
                        float dif = end - TimeStarted;

                        float perc = elapsedInSecondsSince / dif;

                        Helper.Clamp(ref perc, 0, 1);
                        // Example: Cycles 1, TimeLength 2 and 1 unit elapsed give perc 0.5, angle
                        // 45 and LerpValue about 0.707.
                        float angle = Helper.Lerp(0, (Cycles * 90), perc);
                        LerpValue = (float)Math.Sin(Helper.ToRadians(angle));

                    
                        // Reaching the sine peak ends the run. Later Updates do nothing until
                        // Begin is called again.
                        if (LerpValue >= 1)
                        {
                            State = StateId.Idle;
                        }

                    } break;

                case StateId.Idle:
                    break;
            }

        }

    }

}
