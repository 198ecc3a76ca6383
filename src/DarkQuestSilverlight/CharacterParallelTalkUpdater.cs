/*
 * Shows a line of dialogue over a character for a timed span, then clears it and unregisters
 * itself from per-frame updates.
 */
namespace DarkQuestSilverlight
{
    public class CharacterParallelTalkUpdater : IComponentUpdate
    {
        public float Timer = 1f;
        public MapObject Character;
        public string Text;
        public bool IsUpdating = false;

        public void Update(float elapsedTime, float elapsedTimeStart)
        {
            // Example: Timer 1 with 0.4 per frame goes 0.6, 0.2, then -0.2, ending on the third
            // call; Timer is never reset here.
            Timer -= elapsedTime;
            if (Timer <= 0f)
            {
                IsUpdating = false;
                AppFunctionsManager.RemoveComponentUpdate(this);
                Character.DialogueText = null;
            }
            else
            {
                Character.DialogueText = Text;
            }
        }
    }
}
