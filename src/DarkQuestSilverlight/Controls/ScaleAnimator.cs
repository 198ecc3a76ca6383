/*
 * Swings Scale back and forth between MinScale and MaxScale at Speed units per second of elapsed
 * time. Each time Scale reaches a bound, the direction flips and LoopCounter goes up by one. A
 * MaxLoopTimes of zero lets it run forever; otherwise Update stops changing Scale once LoopCounter
 * reaches MaxLoopTimes.
 */
namespace DarkQuestSilverlight.Controls
{
    public class ScaleAnimator
    {
        public int MaxLoopTimes;
        public int LoopCounter;
        public float Scale = 1.0f;
        public bool IsScalingUp = true;

        public float MinScale = 0.95f;
        public float MaxScale = 1.05f;
        public float Speed = 0.6f;

        public ScaleAnimator ()
        {
        }

        /// <summary>
        /// This constructor sets LoopCounter equal to MaxLoopTimes, so with a nonzero count Update
        /// does nothing until Reset sets the counter back to 0.
        /// </summary>
        public ScaleAnimator(int looptimes)
        {
            LoopCounter = MaxLoopTimes = looptimes;
        }

        public void Reset()
            
        {
            LoopCounter = 0;
        }

        public void Update(float timeElapsed, float timeElapsedStart)
        {
            if (MaxLoopTimes != 0)
            {
                if (LoopCounter >= MaxLoopTimes)
                {
                    return;
                }
            }

            if (IsScalingUp)
            {
                Scale += timeElapsed * Speed;

                if (Scale >= MaxScale)
                {
                    Scale = MaxScale;
                    IsScalingUp = false;

                    LoopCounter++;
                }
            }
            else
            {
                Scale -= timeElapsed * Speed;

                if (Scale <= MinScale)
                {
                    Scale = MinScale;
                    IsScalingUp = true;

                    LoopCounter++;
                }
            }
        }
    }
}
