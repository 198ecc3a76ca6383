/*
 * AzkallorWizard holds the wizard's intervention state, skills, favourite monsters and two speech
 * texts. Speech records the text and the wall-clock start time, which IsSpeechOver checks against
 * a five-second span; ParallelSpeech sets a second text without touching that timer.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace DarkQuestSilverlight
{
    public class AzkallorWizard
    {
        public AzkallorInterventionId InterventionId;
        public int Anger;
        public int GoldChange;
        public int TurnChange;
        public List<SpecialPowerComponent> Skills = new List<SpecialPowerComponent>();
        public List<MapObject> FavoriteMonsters = new List<MapObject>();
        public List<MapObject> InterventionHeroes = new List<MapObject>();
        public List<AzkallorInterventionId> IntervetionTable = new List<AzkallorInterventionId>();
        private string mText;
        public string CustomSkullRollText;

        public DateTime TimeSpeechStarted;

        public int LastTurnIntervened;
        public int TimesIntervened;
        private string mParallelText;

        public string Text
        {
            get
            {
                return mText;
            }
        }

        public string ParallelText
        {
            get
            {
                return mParallelText;
            }
        }

        public bool IsSpeechOver()
        {
            // Uses DateTime.Now; before any Speech call TimeSpeechStarted is DateTime.MinValue, so
            // this returns true. Example: a speech started at 10.0 s gives false when asked at
            // 14.9 s and true at 15.0 s.
            if ((DateTime.Now - TimeSpeechStarted).TotalSeconds >= 5)
            {
                return true;
            }
            return false;
        }

        public void SpeakToAzkallor(string text)
        {
            string response = string.Empty;
            if (text.Contains("fuck you"))
            {
                AppHelpers.Random.Next(0, 4);
            }
        }

        public void ParallelSpeech(string text)
        {
            mParallelText = text;
        }

        public void Speech(string text)
        {
            TimeSpeechStarted = DateTime.Now;
            mText = text;
        }
    }
}
