/*
 * Plain data holder for one game command: its id and variables, a reference to another command, a
 * result, two timing values and a command type.
 */
using System;

namespace DarkQuestSilverlight
{
    public class GameCommand
    {
        public GameCommandId Id;
        public Variables Variables;
        public GameCommand OnCommandCompletedExecute;
        public FunctionResultId Result;
        public float IntervalTimeSeconds;
        public float TimeLastStarted;
        public CommandType Type;

        public GameCommand()
        {
        }

        public GameCommand(GameCommandId id)
        {
            Id = id;
        }
    }
}
