/*
 * Moves Number toward NumberNext by a step that grows on each call, then snaps to the target and
 * resets the step to 1 once it arrives or overshoots.
 */
namespace DarkQuestSilverlight.Controls
{
    public class NumberCounter
    {
        public int NumberNext;
        public float Number;
        private float Speed = 1f;

        public void Update(float elapsedTime, float elapsedTimeStart)
        {
            if (Number < NumberNext)
            {
                // The step grows by 7 per elapsed second, and the whole step is added on each
                // call. For example, going from 0 toward 10 with elapsedTime 0.1 gives 1.7, 4.1
                // and 7.2, then 11.0, which snaps to 10.
                Speed += 7.0f * elapsedTime;
                Number += Speed;
                if (Number >= NumberNext)
                {
                    Number = NumberNext;
                    Speed = 1;
                }
            }
            else if(Number > NumberNext)
            {
                Speed += 7.0f * elapsedTime;
                Number -= Speed;
                if (Number <= NumberNext)
                {
                    Number = NumberNext;
                    Speed = 1;
                }
            }
        }
    }
}
