/*
 * Moves LerpValue linearly between 0 and 1. PlayToMax or PlayToMin picks a direction, and each
 * later Update call moves an internal angle by elapsedTime times PlaybackSpeed. Update stops the
 * angle at 0 or 90 and switches to a waiting state, in which it does nothing. LerpValue is the
 * angle divided by 90.
 */
namespace CyroRix
{
    public class SmoothLerpAnimatorMinusToPlus
    {

        enum StateId
        {
            WaitingAtMin,
            RunningatMax,
            WaitingAtMax,
            RunningAtMin,
        }

        StateId State = StateId.WaitingAtMin;

        /// <summary>
        /// Degrees from 0 to 90. The value is kept when the direction changes, so reversing partway
        /// starts from the current position.
        /// </summary>
        float Angle = 0.0f;

        /// <summary>
        /// Degrees per unit of elapsedTime. The constructor always replaces this default.
        /// </summary>
        float PlaybackSpeed = 90f;


        public float LerpValue = 0.0f;


        public bool IsTowardsMax
        {
            get
            {
                return State == StateId.RunningatMax || State == StateId.WaitingAtMax;
            }
        }

        public SmoothLerpAnimatorMinusToPlus(float playbackSpeed)
        {
            PlaybackSpeed = playbackSpeed;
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

                        // Example: at speed 90, Angle 60 and elapsedTime 0.5, Angle becomes 15, so
                        // LerpValue is about 0.167.
                        Angle -= elapsedTime * PlaybackSpeed;

                        if (Angle <= 0f)
                        {
                            Angle = 0f;
                            State = StateId.WaitingAtMin;
                        }
                        LerpValue = Angle / 90f;
                    } break;

                case StateId.RunningatMax:
                    {

                        Angle += elapsedTime * PlaybackSpeed;

                        if (Angle >= 90f)
                        {
                            Angle = 90f;
                            State = StateId.WaitingAtMax;
                        }
                        // Example: from Angle 0, at speed 90 with elapsedTime 0.5, Angle becomes
                        // 45 and LerpValue is 0.5.
                        LerpValue = Angle / 90f;
                    } break;

            }

        }

    }

}
