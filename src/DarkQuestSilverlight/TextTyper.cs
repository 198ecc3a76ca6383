/*
 * Reveals a string one character at a time as a typewriter effect, then waits out a reading delay
 * before setting IsCompleted. Start resets all state and must come before Update; Update is then
 * called each frame with the time step and a running time, and types a character whenever Speed
 * seconds have passed since the last one.
 */
namespace DarkQuestSilverlight
{
    public class TextTyper     
    {
        private string TextTypedSoFar;
        private string CurrentLine;
        private string CurrentWord;

        public string TextToType;
        public float LastTimeTyped = 0f;
        public int CharacterIndex = 0;
        public bool IsCompleted = false;
        public float Speed;
        public float Scale;
        public float TimeFinished;
        private float mWaitToReadTimer;
        private bool mWaitToReadStarted = false;

        public string TextTyped
        {
            get
            {
                // Includes the unfinished word, so a partial word shows while it is typed.
                return TextTypedSoFar + CurrentLine + CurrentWord;
            }
        }

        public void Start(string text, float speed, float scale, bool useDelay)
        {
            TextTypedSoFar = string.Empty;
            CurrentLine = string.Empty;
            CurrentWord = string.Empty;
            TextToType = text;
            CharacterIndex = 0;
            IsCompleted = false;
            LastTimeTyped = 0f;
            Speed = speed;
            Scale = scale;
            mWaitToReadStarted = false;
            if (useDelay)
            {
                // Reading delay of 1 s plus 0.02 s per character: a 50-character line waits 2 s
                // after typing ends.
                mWaitToReadTimer = 1f + (text.Length * 0.02f);
            }
            else
                mWaitToReadTimer = 0f;
        }

        public void Start(string text, float speed)
        {
            Start(text, speed, 1f, true);
        }

        public void Start(string text)
        {
            Start(text, 0.025f, 1f, true);
        }

        public void Start(string text, bool useDelay)
        {
            Start(text, 0.025f, 1f, useDelay);
        }

        public void Update(float elapsedTime, float elapsedTimeStart)
        {
            if (mWaitToReadStarted)
            {
                mWaitToReadTimer -= elapsedTime;
                if (mWaitToReadTimer <= 0)
                    IsCompleted = true;
                return;
            }
            if (IsCompleted)
                return;
            if (TextToType == null)
                return;

            float elapsedDelta = (float)(elapsedTimeStart - LastTimeTyped);
            // At most one character per call, even if several Speed intervals have passed.
            if (elapsedDelta >= Speed)
            {
                CurrentWord += TextToType[CharacterIndex];
                // The space after a word was already appended along with that word below, so
                // typing it again is dropped.
                if (CurrentWord == " ")
                    CurrentWord = "";
                CharacterIndex++;
                bool appendWord = false;

                if (CharacterIndex >= TextToType.Length)
                {
                    mWaitToReadStarted = true;
                    appendWord = true;
                    TimeFinished = elapsedTimeStart;
                }
                else
                {
                    if (TextToType[CharacterIndex] == ' ' || TextToType[CharacterIndex] == '\n')
                        appendWord = true;
                }

                // Trace for "hi yo": after 'i' the next character is a space, so CurrentLine
                // becomes "hi "; that space is then dropped, "yo" builds up, and at the end
                // CurrentLine is "hi yo" and the reading wait begins.
                if (appendWord)
                {
                    CurrentLine += CurrentWord;
                    CurrentWord = string.Empty;
                    if (CharacterIndex < TextToType.Length)
                        CurrentLine += TextToType[CharacterIndex];
                }
                LastTimeTyped = elapsedTimeStart;
            }
        }
    }
}
