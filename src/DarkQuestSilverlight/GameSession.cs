/*
 * Holds the state of one game session: ruleset, treasure table, random generators, turn and score
 * counters, party heroes, the current map, teams, and replay and cutscene flags. Its methods count
 * and look up heroes in HeroRefs and make random rolls from the Random field. Random is not
 * created here, so it must be assigned before any roll.
 */
using System;
using System.Collections.Generic;

namespace DarkQuestSilverlight
{
    public class GameSession
    {
        public GameRuleset Ruleset = new GameRuleset();
        public Dictionary<int, Treasure> TreasureTable = new Dictionary<int, Treasure>();

        public AzkallorWizard Azkallor = new AzkallorWizard();
        public System.Random Random;
        public System.Random LevelGeneratorRandom;
        public int Turn;
        public bool AllowChangeCharacter;
        public int MaxTurns;
        public int PartyGold;
        public int ProgressMeter;
        public int Score;
        public int LuckyStarsFound;
        public int TotalScore;
        public int WrongHeroTryToActCounter;
        public List<MapObject> HeroRefs = new List<MapObject>();
        public Map Map;
        public InGameStateId State = InGameStateId.PlayersPlaying;

        /// <summary>
        /// Static, so one counter is shared by every GameSession instance.
        /// </summary>
        public static uint UniqueMultiplayerUidCounter = 1;

            public GameSessionData Data = new GameSessionData();
        public XmlData XmlHeader;

        // Control
        public bool IsReplayingGame;
        public bool IsPlayingCutscene;

        // Game modes
        public GameSessionModeId SessionModeId;
        public MapObject HeroTurnRef;

        public MapObject LeaderHeroRef;

        // Multiplayer team stuff
        public Team[] Teams;

        public string AdventurePlaying;

        /// <summary>
        /// Counts the entries of HeroRefs whose IsDead is false, and returns 0 for an empty list.
        /// </summary>
        public int AliveHeroesCount()
        {
            int count = 0;

            for (int i = 0; i < HeroRefs.Count; i++)
                if (!HeroRefs[i].IsDead) count++;

            return count;
        }

        /// <summary>
        /// Linear search of HeroRefs using ==, so an object counts only if it is held in this list.
        /// </summary>
        public bool IsMyHero(MapObject mapObject)
        {
            for (int i = 0; i < HeroRefs.Count; i++)
            {
                if (mapObject == HeroRefs[i])
                    return true;
            }
            return false;
        }

        public int Roll()
        {
            // The upper bound of Next is exclusive, so this yields 1 to 100 inclusive.
            return Random.Next(1, 101);
        }

        /// <summary>
        /// Throws diceCount dice with the given number of sides and counts the faces at or below
        /// winSides. For example, 3 six-sided dice with winSides 2 that show 1, 5 and 2 give 2.
        /// </summary>
        public int RollDice(int diceCount, int winSides, int sides)
        {
            int result = 0;

            for (int i = 0; i < diceCount; i++)
            {
                int thrownDice = Random.Next(1, sides + 1);
                if (thrownDice <= winSides)
                    result++;
            }

            return result;
        }

        /// <summary>
        /// Throws one die and returns true when the face is at or below winingSides, so 1 of 6
        /// succeeds with chance 1/6.
        /// </summary>
        public bool RollBooleanDice(int winingSides, int sides)
        {
            int thorwnDice = Random.Next(1, sides + 1);
            if (thorwnDice <= winingSides)
                return true;

            return false;
        }
    }
}
