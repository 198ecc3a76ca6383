namespace Microsoft.Xna.Framework.Common
{
    public static class AppAudioShared
    {
        /// <summary>
        /// The XACT cue name of a sound id: the cues are named after the ids.
        /// </summary>
        public static string GetNameForId(DarkQuestSilverlight.SoundId id)
        {
            // Renaming a SoundId member changes the cue name looked up.
            return id.ToString();
        }
    }
}
