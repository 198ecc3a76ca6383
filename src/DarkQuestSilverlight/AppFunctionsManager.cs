/*
 * Queues game commands into one list per command type and runs them from Update, which also ticks
 * the registered per-frame components, then the game state, then the network script. The factory
 * methods each build a GameCommand, pack their arguments into numbered Variables slots, add it
 * through InternalAddCommand and return it, so the caller can still attach a follow-up before the
 * next Update runs it. Update copies the lists under LockObject. It runs and empties the frame
 * list, runs interval commands whenever their period has passed, and runs countdown commands once,
 * after their delay. ProccessCommand sends each command id to the AppFunctions method of the same
 * name and passes that method's output to the command's follow-up, which is queued for a later
 * pass; CreateCommandSequence links such follow-ups into chains. All fields are static, so every
 * caller shares the same queues and component set.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace DarkQuestSilverlight
{
    // AppFunctions
    ///<summary>
    ///Command Manager singleton object. both network and local machine create GameCommands. these are executed by the
    ///AppFunctionsManager on all machines.
    ///</summary>
    public class AppFunctionsManager
    {
        /// <summary>
        /// Guards adds to CommandList in InternalAddCommand and the snapshot at the start of
        /// Update. The component lists, and the manual-list reads in IsCommandRunning and
        /// RemoveManualCommand, do not take it.
        /// </summary>
        static private object LockObject = new object();
        /// <summary>
        /// One list per CommandType, indexed by casting the enum to int, so every CommandType value
        /// used must fall in 0 to 3 or indexing throws IndexOutOfRangeException. Update never runs
        /// the Manual list; in this class only IsCommandRunning and RemoveManualCommand read it.
        /// </summary>
        static private List<GameCommand>[] CommandList = new List<GameCommand>[4];

        //executes commands and functions in program.
        static AppFunctions ExecutionCommands = new AppFunctions();

        /// <summary>
        /// The live set that Update ticks every frame, in insertion order; a component added twice
        /// is ticked twice per frame.
        /// </summary>
        static private List<IComponentUpdate> ComponentsWithUpdate = new List<IComponentUpdate>();
        /// <summary>
        /// Removals wait here until Update has ticked both the live set and the pending adds. A
        /// component that asks to be removed from inside its own Update call therefore does not
        /// shift the indexes of the loop walking ComponentsWithUpdate.
        /// </summary>
        static private List<IComponentUpdate> InternalRemovalComponentsWithUpdate = new List<IComponentUpdate>();
        /// <summary>
        /// Adds wait here so they never enter ComponentsWithUpdate while Update is iterating it;
        /// the add loop in Update moves each one into the live set and gives it its first tick.
        /// </summary>
        static private List<IComponentUpdate> InternalAddComponentsWithUpdate = new List<IComponentUpdate>();

        static float LastComponentUpdateTime = 0.0f;

        /// <summary>
        /// Copy of the time_elapsed_start passed to the latest Update call. It is written before
        /// anything else in Update, so commands and components running during that call read the
        /// current frame's start time.
        /// </summary>
        static public float Time;

        /// <summary>
        /// Runs once before the class is first used, so every slot of CommandList holds a list
        /// before any add or Update indexes it. The 100 is only an initial capacity; the lists grow
        /// past it.
        /// </summary>
        static AppFunctionsManager()
        {
            for (int i = 0; i < AppFunctionsManager.CommandList.Length; i++)
            {
                AppFunctionsManager.CommandList[i] = new List<GameCommand>(100);
            }
        }

        /// <summary>
        /// The component reaches the live set through the add loop in Update. A call made before
        /// that loop finishes, from a frame command handler or from a component's own Update, is
        /// picked up in the same Update call. A call made later, such as from an interval or
        /// countdown handler, waits for the next one.
        /// </summary>
        static public void AddComponentUpdate(IComponentUpdate component)
        {
            AppFunctionsManager.InternalAddComponentsWithUpdate.Add(component);
        }

        /// <summary>
        /// The component is still ticked in the Update that processes this request, because
        /// removals run after the live and add loops. A component added and removed in the same
        /// frame is added, ticked once, then taken out. List.Remove drops only the first match and
        /// ignores a component that is not in the live set.
        /// </summary>
        static public void RemoveComponentUpdate(IComponentUpdate component)
        {
            AppFunctionsManager.InternalRemovalComponentsWithUpdate.Add(component);
        }

        // AppFunctions
        ///<summary>
        ///Checks actual command list to find if command is running.
        ///true if command is found in list, false otherwise.
        ///</summary>
        static public bool IsCommandRunning(GameCommandId id)
        {
            // Only the Manual list is scanned, so a command waiting in the frame, interval or
            // countdown lists reports false. The match is by id alone, so any manual command with
            // that id counts.
            for (int i = 0; i < AppFunctionsManager.CommandList[(int)CommandType.Manual].Count; i++)
            {
                if (AppFunctionsManager.CommandList[(int)CommandType.Manual][i].Id == id)
                    return true;
            }

            return false;
        }

        // AppFunctions
        ///<summary>
        ///Removes a manual command from manual command list.
        ///</summary>
        static public void RemoveManualCommand(GameCommand cmd)
        {
            // Touches only the manual list; a command that sits in another list, or is absent,
            // leaves the lists unchanged.
            AppFunctionsManager.CommandList[(int)CommandType.Manual].Remove(cmd);
        }

        // AppFunctions
        ///<summary>
        ///Processes all game commands and functions. triggered by the main loope in GamePage
        ///initial screen_UpdateMainEventLoop
        ///</summary>
        static public void Update(float time_elapsed,float time_elapsed_start)
        {
            // Set before any command or component runs, so handlers reading
            // AppFunctionsManager.Time see this frame's start time.
            Time = time_elapsed_start;
            GameCommand[] FrameCommands = null, TimedCommands = null, LateFrameCommands = null;
            //lock for network thread safety          
            lock (LockObject)
            {
                // The frame list is copied and emptied in one locked step. A frame command added
                // while the copy runs, including a follow-up queued by ProccessCommand, lands in
                // the fresh list and runs on the next Update, not this one. For example, a chain
                // of frame commands A then B runs A in one Update and B in the following one.
                FrameCommands = AppFunctionsManager.CommandList[(int)CommandType.Frame].ToArray();
                AppFunctionsManager.CommandList[(int)CommandType.Frame].Clear();
                // The interval and countdown lists are copied but not cleared. Nothing in this
                // class removes interval commands, and countdown commands are removed one by one
                // below once they fire. Looping over copies lets handlers add to these lists
                // without disturbing the loops.
                TimedCommands = AppFunctionsManager.CommandList[(int)CommandType.RunAtIntervals].ToArray();
                LateFrameCommands = AppFunctionsManager.CommandList[(int)CommandType.CountdownTimer].ToArray();
            }

            if (FrameCommands.Length > 0)
            {
                for (int i = 0; i < FrameCommands.Length; i++)
                {
                    // Each frame command runs between AppHelpers.StartTimeLog and
                    // AppHelpers.ReportTimeLog, and the latter is given the name of the command
                    // id.
                    AppHelpers.StartTimeLog();
                    AppFunctionsManager.ProccessCommand(FrameCommands[i]);
                    AppHelpers.ReportTimeLog(FrameCommands[i].Id.ToString());
                }

            }

            LastComponentUpdateTime = time_elapsed_start;

            // Components are ticked after this frame's commands, so they see the state those
            // commands changed. Additions requested during this loop go to the pending list and do
            // not lengthen ComponentsWithUpdate here.
            for (int i = 0; i < AppFunctionsManager.ComponentsWithUpdate.Count; i++)
            {
                AppFunctionsManager.ComponentsWithUpdate[i].Update(time_elapsed, time_elapsed_start);
            }

            // The bound is re-read on each pass, so a component added from inside another new
            // component's first Update is also moved and ticked in this same loop. New components
            // get the same two times as the rest of the live set.
            for (int i = 0; i < AppFunctionsManager.InternalAddComponentsWithUpdate.Count; i++)
            {
                AppFunctionsManager.ComponentsWithUpdate.Add(AppFunctionsManager.InternalAddComponentsWithUpdate[i]);
                AppFunctionsManager.InternalAddComponentsWithUpdate[i].Update(time_elapsed, time_elapsed_start);
            }

            // Cleared only after the loop, so the loop indexes stay valid while it runs.
            AppFunctionsManager.InternalAddComponentsWithUpdate.Clear();

            // Runs last, after both tick loops. A component queued for removal twice is removed
            // twice, which also takes out a second copy if it had been added twice.
            for (int i = 0; i < AppFunctionsManager.InternalRemovalComponentsWithUpdate.Count; i++)
            {
                AppFunctionsManager.ComponentsWithUpdate.Remove(AppFunctionsManager.InternalRemovalComponentsWithUpdate[i]);
            }

            AppFunctionsManager.InternalRemovalComponentsWithUpdate.Clear();


            if (TimedCommands.Length > 0)
            {
                for (int i = 0; i < TimedCommands.Length; i++)
                {
                    // Fires once at least IntervalTimeSeconds have passed since TimeLastStarted.
                    // Example: TimeLastStarted 10.0 and interval 2.0; an Update at 11.9 skips it,
                    // one at 12.3 runs it, and the next due time becomes 14.3, so lateness is not
                    // made up. An interval of 0 fires on every Update.
                    if (time_elapsed_start >= TimedCommands[i].TimeLastStarted + TimedCommands[i].IntervalTimeSeconds)
                    {
                        // Stamped before ProccessCommand runs. A handler that changes
                        // TimeLastStarted or IntervalTimeSeconds on this command therefore
                        // overrides the stamp, and because the snapshot holds the same object as
                        // the list, the change persists.
                        TimedCommands[i].TimeLastStarted = time_elapsed_start;

                        AppFunctionsManager.ProccessCommand(TimedCommands[i]);
                    }
                }
            }

            if (LateFrameCommands.Length > 0)
            {
                for (int i = 0; i < LateFrameCommands.Length; i++)
                {
                    // Uses the same due test as interval commands, but each countdown command runs
                    // only once. Example: RunAtCountdownZero at total time 5.0 with a time of 1.5
                    // makes the command due at the first Update whose time_elapsed_start is 6.5 or
                    // more.
                    if (time_elapsed_start >= LateFrameCommands[i].TimeLastStarted + LateFrameCommands[i].IntervalTimeSeconds)
                    {
                        AppFunctionsManager.ProccessCommand(LateFrameCommands[i]);

                        // Removed from the live countdown list only after it has run. A countdown
                        // that should repeat has to be queued again, for example by its handler or
                        // through a follow-up.
                        AppFunctionsManager.CommandList[(int)CommandType.CountdownTimer].Remove(LateFrameCommands[i]);
                    }
                }
            }

            // The game state is updated after all of this frame's commands and components have
            // run.
            AppFunctionsManager.ExecutionCommands.UpdateGameState(time_elapsed, time_elapsed_start);
            
            // The network script runs last, after everything else in this frame.
            AppData.NetworkScript.Update(time_elapsed, time_elapsed_start);
        }

        // AppFunctions
        ///<summary>
        ///Executes the specified command.
        ///Also immediately queues the next command in the CommandCompleted slot (GameCommand.OnCommandCompletedExecute).
        ///</summary>
        ///<param name="command">The command to process</param>
        static public void ProccessCommand(GameCommand command)
        {
            // These defaults stay in place when the switch has no case for command.Id; a follow-up
            // then receives null variables and FunctionResultId.Unknown.
            Variables returnedVariables = null;
            FunctionResultId resultId = FunctionResultId.Unknown;

            // Each case passes the command's Variables, and its Result as set when it was queued
            // as a follow-up, to the AppFunctions method of the same name. That method reports
            // data for the next command through returnedVariables and its outcome through
            // resultId.
            switch (command.Id)
            {
                case GameCommandId.FindAStarPathBetweenTiles:
                    {
                        AppFunctionsManager.ExecutionCommands.FindAStarPathBetweenTiles(command.Variables, command.Result, out returnedVariables, out resultId);
                        break;
                    }
                case GameCommandId.MoveMonsterInMap:
                    {
                        AppFunctionsManager.ExecutionCommands.MoveMonsterInMap(command.Variables, command.Result, out returnedVariables, out resultId);
                        break;
                    }
                case GameCommandId.MoveCharacterInMap:
                    {
                        AppFunctionsManager.ExecutionCommands.MoveCharacterInMap(command.Variables, command.Result, out returnedVariables, out resultId);
                        break;
                    }
                case GameCommandId.ComputeHeroVisibility:
                    {
                        AppFunctionsManager.ExecutionCommands.ComputeHeroVisibility(command.Variables, command.Result, out returnedVariables, out resultId);
                        break;
                    }
                case GameCommandId.PlayerLeftGame:
                    {
                        AppFunctionsManager.ExecutionCommands.PlayerLeftGame(command.Variables, command.Result, out returnedVariables, out resultId);
                        break;
                    }
                case GameCommandId.DiceRoll:
                    {
                        AppFunctionsManager.ExecutionCommands.DiceRoll(command.Variables, command.Result, out returnedVariables, out resultId);
                        break;
                    }
                case GameCommandId.GainPartyExperience:
                    {
                        AppFunctionsManager.ExecutionCommands.GainPartyExperience(command.Variables, command.Result, out returnedVariables, out resultId);
                        break;
                    }
                case GameCommandId.CreateMonsterMovementFromAStarResult:
                    {
                        AppFunctionsManager.ExecutionCommands.CreateMonsterMovementFromAStarResult(command.Variables, command.Result, out returnedVariables, out resultId);
                        break;
                    }
                case GameCommandId.InteractWithNpc:
                    {
                        AppFunctionsManager.ExecutionCommands.InteractWithNpc(command.Variables, command.Result, out returnedVariables, out resultId);
                        break;
                    }
                case GameCommandId.PlayerTurnCompleted:
                    {
                        AppFunctionsManager.ExecutionCommands.PlayerTurnCompleted(command.Variables, command.Result, out returnedVariables, out resultId);
                        break;
                    }
                case GameCommandId.LoadTemplates:
                    {
                        AppFunctionsManager.ExecutionCommands.LoadTemplates(command.Variables, command.Result, out returnedVariables, out resultId);
                        break;
                    }
                case GameCommandId.CreateRandomMap:
                    {
                        AppFunctionsManager.ExecutionCommands.CreateRandomMap(command.Variables, command.Result, out returnedVariables, out resultId);
                        break;
                    }
                case GameCommandId.ComputeMonsterAI:
                    {
                        AppFunctionsManager.ExecutionCommands.ComputeMonsterAI(command.Variables, command.Result, out returnedVariables, out resultId);
                        break;
                    }
                case GameCommandId.LoadGame:
                    {
                        AppFunctionsManager.ExecutionCommands.LoadGame(command.Variables, command.Result, out returnedVariables, out resultId);
                        break;
                    }
                case GameCommandId.LoadXmlGame:
                    {
                        AppFunctionsManager.ExecutionCommands.LoadXmlGame(command.Variables, command.Result, out returnedVariables, out resultId);
                        break;
                    }
                case GameCommandId.CreateMapObjectFromTemplate:
                    {
                        AppFunctionsManager.ExecutionCommands.CreateMapObjectFromTemplate(command.Variables, command.Result, out returnedVariables, out resultId);
                        break;
                    }
                case GameCommandId.EndofTurn:
                    {
                        AppFunctionsManager.ExecutionCommands.EndofTurn(command.Variables, command.Result, out returnedVariables, out resultId);
                        break;
                    }
                case GameCommandId.UseItem:
                    {
                        AppFunctionsManager.ExecutionCommands.UseItem(command.Variables, command.Result, out returnedVariables, out resultId);
                        break;
                    }
                case GameCommandId.PrepareToPlay:
                    {
                        AppFunctionsManager.ExecutionCommands.PrepareToPlay(command.Variables, command.Result, out returnedVariables, out resultId);
                        break;
                    }
                case GameCommandId.LoadEditor:
                    {
                        AppFunctionsManager.ExecutionCommands.LoadEditor(command.Variables, command.Result, out returnedVariables, out resultId);
                        break;
                    }
                case GameCommandId.LoadMainMenu:
                    {
                        AppFunctionsManager.ExecutionCommands.LoadMainMenu(command.Variables, command.Result, out returnedVariables, out resultId);
                        break;
                    }
                case GameCommandId.ReturnLastCheckpoint:
                    {
                        AppFunctionsManager.ExecutionCommands.ReturnLastCheckpoint(command.Variables, command.Result, out returnedVariables, out resultId);
                        break;
                    }
                case GameCommandId.ActivateSkill:
                    {
                        AppFunctionsManager.ExecutionCommands.ActivateSkill(command.Variables, command.Result, out returnedVariables, out resultId);
                        break;
                    }
                case GameCommandId.TavernRest:
                    {
                        AppFunctionsManager.ExecutionCommands.TavernRest(command.Variables, command.Result, out returnedVariables, out resultId);
                        break;
                    }
                case GameCommandId.DeactivateSkill:
                    {
                        AppFunctionsManager.ExecutionCommands.DeactivateSkill(command.Variables, command.Result, out returnedVariables, out resultId);
                        break;
                    }
                case GameCommandId.CastSpell:
                    {
                        AppFunctionsManager.ExecutionCommands.CastSpell(command.Variables, command.Result, out returnedVariables, out resultId);
                        break;
                    }
                case GameCommandId.UseBeltItem:
                    {
                        AppFunctionsManager.ExecutionCommands.UseBeltItem(command.Variables, command.Result, out returnedVariables, out resultId);
                        break;
                    }
                case GameCommandId.DiscardEquipment:
                    {
                        AppFunctionsManager.ExecutionCommands.DiscardEquipment(command.Variables, command.Result, out returnedVariables, out resultId);
                        break;
                    }
                case GameCommandId.ChangeMap:
                    {
                        AppFunctionsManager.ExecutionCommands.ChangeMap(command.Variables, command.Result, out returnedVariables, out resultId);
                        break;
                    }
                case GameCommandId.LoadCutscene:
                    {
                        AppFunctionsManager.ExecutionCommands.LoadCutscene(command.Variables, command.Result, out returnedVariables, out resultId);
                        break;
                    }
                case GameCommandId.CraftItem:
                    {
                        AppFunctionsManager.ExecutionCommands.CraftItem(command.Variables, command.Result, out returnedVariables, out resultId);
                        break;
                    }
                case GameCommandId.ContinueDialogue:
                    {
                        AppFunctionsManager.ExecutionCommands.ContinueDialogue(command.Variables, command.Result, out returnedVariables, out resultId);
                        break;
                    }
                case GameCommandId.RollSkull:
                    {
                        AppFunctionsManager.ExecutionCommands.RollSkull(command.Variables, command.Result, out returnedVariables, out resultId);
                        break;
                    }
                case GameCommandId.TeleporterActivated:
                    {
                        AppFunctionsManager.ExecutionCommands.TeleporterActivated(command.Variables, command.Result, out returnedVariables, out resultId);
                        break;
                    }
                case GameCommandId.DestroyMapObject:
                    {
                        AppFunctionsManager.ExecutionCommands.DestroyMapObject(command.Variables, command.Result, out returnedVariables, out resultId);
                        break;
                    }
                case GameCommandId.LoadMatchmaker:
                    {
                        AppFunctionsManager.ExecutionCommands.LoadMatchmaker(command.Variables, command.Result, out returnedVariables, out resultId);
                        break;
                    }
                case GameCommandId.AttackCharacter:
                    {
                        AppFunctionsManager.ExecutionCommands.AttackCharacter(command.Variables, command.Result, out returnedVariables, out resultId);
                        break;
                    }
                case GameCommandId.SkipDialogue:
                    {
                        AppFunctionsManager.ExecutionCommands.SkipDialogue(command.Variables, command.Result, out returnedVariables, out resultId);
                        break;
                    }
                case GameCommandId.LearnSkill:
                    {
                        // Throws instead of running. The exception leaves ProccessCommand before
                        // the follow-up block, so no follow-up is queued, and it propagates out
                        // through Update unless a caller catches it.
                        throw new Exception("LearnSkill not used");
                    }
                case GameCommandId.PurchaseItem:
                    {
                        AppFunctionsManager.ExecutionCommands.PurchaseItem(command.Variables, command.Result, out returnedVariables, out resultId);
                        break;
                    }
                case GameCommandId.SellItem:
                    {
                        AppFunctionsManager.ExecutionCommands.SellItem(command.Variables, command.Result, out returnedVariables, out resultId);
                        break;
                    }
                case GameCommandId.PerformActionOnTile:
                    {
                        AppFunctionsManager.ExecutionCommands.PerformActionOnTile(command.Variables, command.Result, out returnedVariables, out resultId);
                        break;
                    }
                case GameCommandId.LoadAndPlayEditorMap:
                    {
                        // Throws in the same way as the LearnSkill case, with the same effect on
                        // follow-ups.
                        throw new Exception("not used LoadAndPlayEditorMap");
                    }
                case GameCommandId.StopInteracting:
                    {
                        AppFunctionsManager.ExecutionCommands.StopInteracting(command.Variables, command.Result, out returnedVariables, out resultId);
                        break;
                    }
                case GameCommandId.ChangeCharacter:
                    {
                        AppFunctionsManager.ExecutionCommands.ChangeCharacter(command.Variables, command.Result, out returnedVariables, out resultId);
                        break;
                    }
                case GameCommandId.ConnectOnline:
                    {
                        AppFunctionsManager.ExecutionCommands.ConnectOnline(command.Variables, command.Result, out returnedVariables, out resultId);
                        break;
                    }
                case GameCommandId.LeaveTavernAndStartAdventure:
                    {
                        AppFunctionsManager.ExecutionCommands.LeaveTavernAndStartAdventure(command.Variables, command.Result, out returnedVariables, out resultId);
                        break;
                    }
                case GameCommandId.TransferHeroFromMapToAnother:
                    {
                        AppFunctionsManager.ExecutionCommands.TransferHeroFromMapToAnother(command.Variables, command.Result, out returnedVariables, out resultId);
                        break;
                    }
                case GameCommandId.LoadSplash:
                    {
                        AppFunctionsManager.ExecutionCommands.LoadSplash(command.Variables, command.Result, out returnedVariables, out resultId);
                        break;
                    }
                case GameCommandId.CompleteCharacterTurn:
                    {
                        AppFunctionsManager.ExecutionCommands.CompleteCharacterTurn(command.Variables, command.Result, out returnedVariables, out resultId);
                        break;
                    }
                case GameCommandId.ClearTile:
                    {
                        AppFunctionsManager.ExecutionCommands.ClearTile(command.Variables, command.Result, out returnedVariables, out resultId);
                        break;
                    }
                case GameCommandId.ManipulateInventoryItem:
                    {
                         AppFunctionsManager.ExecutionCommands.ManipulateInventoryItem(command.Variables, command.Result, out returnedVariables, out resultId);
                        break;
                    }
                case GameCommandId.IncreaseSkill:
                    {
                        // Throws in the same way as the LearnSkill case, with the same effect on
                        // follow-ups.
                        throw new Exception("not used increase skill");
                    }
            }

            // Hands this command's output to its follow-up. If the follow-up has no Variables of
            // its own, the returned ones become its Variables. Otherwise they hang on its
            // NextVariables, so its handler finds its own arguments first and this command's
            // output one link down.
            if (command.OnCommandCompletedExecute != null)
            {
                if (command.OnCommandCompletedExecute.Variables == null)
                {
                    command.OnCommandCompletedExecute.Variables = returnedVariables;
                }
                else
                {
                    // Any value already held in NextVariables is replaced, not extended.
                    command.OnCommandCompletedExecute.Variables.NextVariables = returnedVariables;
                }

                // Overwrites whatever Result the follow-up held, so its handler always sees this
                // command's outcome.
                command.OnCommandCompletedExecute.Result = resultId;
                // The follow-up goes into the list for its own Type, not this command's. A frame
                // follow-up runs on the next Update because the frame list was emptied before this
                // pass. A countdown follow-up keeps the TimeLastStarted it was given when created.
                // Its own OnCommandCompletedExecute carries the chain on when it runs.
                AppFunctionsManager.InternalAddCommand(command.OnCommandCompletedExecute,false);
            }
        }

        #region Methods that generate commands.

        // AppFunctions
        ///<summary>
        ///Returns the a command by default GameCommandType.Frame.
        ///</summary>
        //////<param name="id">The GameCommandId for the command to create.</param>
        static public GameCommand CreateCommand(GameCommandId id)
        {
            // Type is not set, so the command lands in the list for the default Type of a new
            // GameCommand.
            GameCommand command = new GameCommand();
            command.Id = id;
            AppFunctionsManager.InternalAddCommand(command, false);
            return command;
        }

        // AppFunctions
        ///<summary>
        ///Returns the a command of type GameCommandType.RunAtIntervals.
        ///the command will execute at the specified interval.
        ///intervalSeconds = 0, command is by default GameCommandType.Frame.
        ///</summary>
        static public GameCommand CreateCommandRunAtIntervals(GameCommandId id, float intervalSeconds)
        {
            GameCommand command = new GameCommand();
            command.Id = id;
            command.IntervalTimeSeconds = intervalSeconds;
            // TimeLastStarted is left as a new GameCommand has it, so the first run comes once
            // time_elapsed_start reaches that value plus intervalSeconds.
            command.Type = CommandType.RunAtIntervals;

            AppFunctionsManager.InternalAddCommand(command,false);
            return command;
        }

        /// <summary>
        /// An instance method working on the shared static lists. It sets the type before adding,
        /// because InternalAddCommand picks the list from Type. A command already held in another
        /// list stays there as well.
        /// </summary>
        public void RunNextFrame(GameCommand cmd)
        {
            cmd.Type = CommandType.Frame;
            AppFunctionsManager.InternalAddCommand(cmd, false);
        }

        /// <summary>
        /// TimeLastStarted is kept, so a command that ran before resumes its schedule from its last
        /// stamp. For example, with a last stamp of 8.0 and timeInBetween 3.0, the next run is at
        /// the first Update at 11.0 or later.
        /// </summary>
        public void RunEveryTimedInterval(GameCommand cmd, float timeInBetween)
        {
            cmd.Type = CommandType.RunAtIntervals;
            cmd.IntervalTimeSeconds = timeInBetween;
            AppFunctionsManager.InternalAddCommand(cmd,false);
        }

        /// <summary>
        /// The due test in Update compares time_elapsed_start against this stamp plus time, and the
        /// command runs once and is then removed.
        /// </summary>
        public void RunAtCountdownZero(GameCommand cmd, float time)
        {
            cmd.Type = CommandType.CountdownTimer;
            cmd.IntervalTimeSeconds = time;
            cmd.TimeLastStarted = App.Singleton.mTotalSecondsElapsed;
            AppFunctionsManager.InternalAddCommand(cmd, false);
        }

        // AppFunctions
        ///<summary>
        ///Creates command GameCommandId MoveMonsterInMap and returns the command.
        ///</summary>
        ///<param name="unit">The monster to have its position updated.</param>
        static public GameCommand MoveMonsterInMap(MapObject unit, List<GridCell> path, int waypointIndex, float countdownTime)
        {
            // A countdown command: it runs once, countdownTime seconds after
            // App.Singleton.mTotalSecondsElapsed at creation. The unit is in ObjectSlot1, the path
            // in ObjectSlot2 and the waypoint index in Int1, and this is the layout the handler
            // receives as Variables.
            GameCommand command = new GameCommand();
            command.Id = GameCommandId.MoveMonsterInMap;
            command.IntervalTimeSeconds = countdownTime;
            command.TimeLastStarted = App.Singleton.mTotalSecondsElapsed;
            command.Type = CommandType.CountdownTimer;
            command.Variables = Variables.Create();

            command.Variables.ObjectSlot1 = unit;
            command.Variables.ObjectSlot2 = path;
            command.Variables.Int1 = waypointIndex;
            AppFunctionsManager.InternalAddCommand(command, false);

            return command;
        }

        // AppFunctions
        ///<summary>
        ///Creates command GameCommandId MoveCharacterInMap and returns the command.
        ///</summary>
        //////<param name="unit">The unit to have its position updated.</param>
        //////<param name="location">The target position.</param>
        static public GameCommand MoveCharacterInMap(MapObject unit, List<GridCell> path, GridCell location, int waypointIndex, float countdownTime)
        {
            // Same countdown setup and slot layout as MoveMonsterInMap, with the target cell added
            // in GridCellSlot1.
            GameCommand command = new GameCommand();
            command.Id = GameCommandId.MoveCharacterInMap;
            command.IntervalTimeSeconds = countdownTime;
            command.TimeLastStarted = App.Singleton.mTotalSecondsElapsed;
            command.Type = CommandType.CountdownTimer;
            command.Variables = Variables.Create();


            command.Variables.ObjectSlot1 = unit;
            command.Variables.ObjectSlot2 = path;
            command.Variables.GridCellSlot1 = location;
            command.Variables.Int1 = waypointIndex;

            AppFunctionsManager.InternalAddCommand(command, false);

            return command;
        }


        /// <summary>
        /// Links command to append1 to append2 to append3 and queues only the head. Each later
        /// command is queued by ProccessCommand when the one before it runs, and it receives that
        /// command's returned variables and result. append3's own OnCommandCompletedExecute is left
        /// as it is, so a follow-up already set on it extends the chain. A null append argument
        /// throws NullReferenceException.
        /// </summary>
        static public void CreateCommandSequence(GameCommand command, GameCommand append1, GameCommand append2, GameCommand append3)
        {
            append1.OnCommandCompletedExecute = append2;
            append2.OnCommandCompletedExecute = append3;
            command.OnCommandCompletedExecute = append1;

            AppFunctionsManager.InternalAddCommand(command,false);
        }

        /// <summary>
        /// Wired back to front, but nothing is queued until the head is added, so the chain is the
        /// same as one wired front to back.
        /// </summary>
        static public void CreateCommandSequence(GameCommand command, GameCommand append1, GameCommand append2, GameCommand append3, GameCommand append4)
        {
            append3.OnCommandCompletedExecute = append4;
            append2.OnCommandCompletedExecute = append3;
            append1.OnCommandCompletedExecute = append2;
            command.OnCommandCompletedExecute = append1;

            AppFunctionsManager.InternalAddCommand(command,false);
        }

        /// <summary>
        /// Two-link form: the head runs, then append1, then append2, each queued when its
        /// predecessor runs.
        /// </summary>
        static public void CreateCommandSequence(GameCommand command, GameCommand append1, GameCommand append2)
        {
            append1.OnCommandCompletedExecute = append2;
            command.OnCommandCompletedExecute = append1;

            AppFunctionsManager.InternalAddCommand(command, false);
        }

        /// <summary>
        /// Sets a single follow-up and queues the head; any follow-up already on append1 is kept
        /// and runs after it.
        /// </summary>
        static public void CreateCommandSequence(GameCommand command, GameCommand append1)
        {            
            command.OnCommandCompletedExecute = append1;

            AppFunctionsManager.InternalAddCommand(command,false);
        }

        // AppFunctions
        ///<summary>
        ///Creates command GameCommandId CreateMonsterMovementFromAStarResult and returns the command.
        ///</summary>
        ///<param name="mapobject">The monster to be moved.</param>
        static public GameCommand CreateMonsterMovementFromAStarResult(MapObject mapobject)
        {
            // Only ObjectSlot1 is filled. Because Variables is already set, output passed in by a
            // preceding command in a chain lands on NextVariables, not on Variables.
            GameCommand command = new GameCommand();
            command.Id = GameCommandId.CreateMonsterMovementFromAStarResult;
            command.Variables = Variables.Create();
            command.Variables.ObjectSlot1 = mapobject;

            AppFunctionsManager.InternalAddCommand(command, false);

            return command;
        }


        // AppFunctions        
        ///<summary>
        ///Creates command GameCommandId InteractWithNpc and returns the command.
        ///</summary>
        ///<param name="npc">The npc interacted with.</param>
        static public GameCommand InteractWithNpc(MapObject hero,MapObject npc)
        {
            // The hero goes in ObjectSlot1 and the NPC in ObjectSlot2.
            GameCommand command = new GameCommand();
            command.Id = GameCommandId.InteractWithNpc;

            command.Variables = Variables.Create();
            command.Variables.ObjectSlot1 = hero;
            command.Variables.ObjectSlot2 = npc;

            AppFunctionsManager.InternalAddCommand(command,false);

            return command;
        }
        
        // AppFunctions
        ///<summary>
        ///Creates command GameCommandId IncreaseSkill and returns the command.
        ///</summary>
        //////<param name="unit">The Unit to have a skill increased.</param>
        //////<param name="index">The player's skill to have increased.</param>
        static public GameCommand IncreaseSkill(MapObject unit, int index)
        {
            // The unit goes in ObjectSlot1 and the skill index in Int1.
            GameCommand command = new GameCommand();
            command.Id = GameCommandId.IncreaseSkill;
            command.Variables = Variables.Create();
            command.Variables.ObjectSlot1 = unit;
            command.Variables.Int1 = index;
            AppFunctionsManager.InternalAddCommand(command,false);

            return command;
        }        

        // AppFunctions
        ///<summary>
        ///Creates and adds command GameCommandId DiceRoll to CommandList.
        ///</summary>
        static public GameCommand DiceRoll(int selection)
        {
            // The selection travels in Int1 and is the only argument.
            GameCommand command = new GameCommand();
            command.Id = GameCommandId.DiceRoll;
            command.Variables = Variables.Create();
            command.Variables.Int1 = selection;
            AppFunctionsManager.InternalAddCommand(command, false);

            return command;
        }

       
        /// <summary>
        /// Caster, item and target cells fill ObjectSlot1 to ObjectSlot3 in parameter order.
        /// </summary>
        static public GameCommand UseItem(MapObject caster, ItemHolder item, GridCell[] position)
        {
            GameCommand command = new GameCommand();
            command.Id = GameCommandId.UseItem;
            command.Variables = Variables.Create();
            command.Variables.ObjectSlot1 = caster;
            command.Variables.ObjectSlot2 = item;
            command.Variables.ObjectSlot3 = position;

            AppFunctionsManager.InternalAddCommand(command, false);

            return command;
        }


        /// <summary>
        /// The target cells go in ObjectSlot3 and the item holder in ObjectSlot4, which differs
        /// from the parameter order; handlers read them by slot.
        /// </summary>
        static public GameCommand CastSpell(MapObject caster, SpecialPowerComponent skill, ItemHolder itemHolder,GridCell[] position)
        {
            GameCommand command = new GameCommand();
            command.Id = GameCommandId.CastSpell;
            command.Variables = Variables.Create();
            command.Variables.ObjectSlot1 = caster;
            command.Variables.ObjectSlot2 = skill;
            command.Variables.ObjectSlot3 = position;
            command.Variables.ObjectSlot4 = itemHolder;
            
            AppFunctionsManager.InternalAddCommand(command,false);

            return command;
        }

        /// <summary>
        /// The caster goes in ObjectSlot1 and the item holder in ObjectSlot2.
        /// </summary>
        static public GameCommand DiscardEquipment(MapObject caster, ItemHolder itemHolder)
        {
            GameCommand command = new GameCommand();
            command.Id = GameCommandId.DiscardEquipment;
            command.Variables = Variables.Create();
            command.Variables.ObjectSlot1 = caster;
            command.Variables.ObjectSlot2 = itemHolder;

            AppFunctionsManager.InternalAddCommand(command,false);

            return command;
        }

        /// <summary>
        /// No Variables are created, so the handler receives null unless this command is queued as
        /// a follow-up, in which case the returned variables become its Variables.
        /// </summary>
        static public GameCommand SkipDialogue()
        {
            GameCommand command = new GameCommand();
            command.Id = GameCommandId.SkipDialogue;

            AppFunctionsManager.InternalAddCommand(command,false);

            return command;
        }

        /// <summary>
        /// Same slot layout as DiscardEquipment: the caster goes in ObjectSlot1 and the item holder
        /// in ObjectSlot2.
        /// </summary>
        static public GameCommand UseBeltItem(MapObject caster, ItemHolder itemHolder)
        {
            GameCommand command = new GameCommand();
            command.Id = GameCommandId.UseBeltItem;
            command.Variables = Variables.Create();
            command.Variables.ObjectSlot1 = caster;
            command.Variables.ObjectSlot2 = itemHolder;
            
            AppFunctionsManager.InternalAddCommand(command, false);

            return command;
        }
            
        
        /// <summary>
        /// Same layout as CastSpell without ObjectSlot4: the caster goes in ObjectSlot1, the skill
        /// in ObjectSlot2 and the target cells in ObjectSlot3.
        /// </summary>
        static public GameCommand ActivateSkill(MapObject caster, SpecialPowerComponent skill, GridCell[] position)
        {
            GameCommand command = new GameCommand();
            command.Id = GameCommandId.ActivateSkill;
            command.Variables = Variables.Create();
            command.Variables.ObjectSlot1 = caster;
            command.Variables.ObjectSlot2 = skill;
            command.Variables.ObjectSlot3 = position;

            AppFunctionsManager.InternalAddCommand(command,false);

            return command;
        }

        /// <summary>
        /// The hero in ObjectSlot1 is the only argument.
        /// </summary>
        static public GameCommand TavernRest(MapObject hero)
        {
            GameCommand command = new GameCommand();
            command.Id = GameCommandId.TavernRest;
            command.Variables = Variables.Create();
            command.Variables.ObjectSlot1 = hero;
                 
            AppFunctionsManager.InternalAddCommand(command, false);

            return command;
        }
            
        // AppFunctions
        ///<summary>
        ///Creates command GameCommandId DeactivateSkill and returns the command.
        ///</summary>
        ///<param name="caster">The Skill user.</param>
        static public GameCommand DeactivateSkill(MapObject caster, SpecialPowerComponent skill, int skillLevel)
        {
            // The caster goes in ObjectSlot1, the skill in ObjectSlot2 and the level in Int1.
            GameCommand command = new GameCommand();
            command.Id = GameCommandId.DeactivateSkill;
            command.Variables = Variables.Create();
            command.Variables.ObjectSlot1 = caster;
            command.Variables.ObjectSlot2 = skill;
            command.Variables.Int1 = skillLevel;

            AppFunctionsManager.InternalAddCommand(command, false);

            return command;
        }

        // AppFunctions
        ///<summary>
        ///Creates command GameCommandId GainPartyExperience and returns the command.
        ///</summary>
        ///<param name="unit">The Hero to get xp.</param>
        ///<param name="xp">The amount of xp to result.</param>
        static public GameCommand GainPartyExperience(MapObject unit, int xp)
        {
            // The unit goes in ObjectSlot1 and the experience amount in Int1.
            GameCommand command = new GameCommand();
            command.Id = GameCommandId.GainPartyExperience;
            command.Variables = Variables.Create();
            command.Variables.ObjectSlot1 = unit;
            command.Variables.Int1 = xp;
            AppFunctionsManager.InternalAddCommand(command, false);

            return command;
        }

        // AppFunctions
        ///<summary>
        ///Creates command GameCommandId LoadAndPlayEditorMap and returns the command.
        ///</summary>
        static public GameCommand LoadAndPlayEditorMap(XmlData xml)
        {
            // The XML data goes in ObjectSlot1.
            GameCommand command = new GameCommand();
            command.Id = GameCommandId.LoadAndPlayEditorMap;
            command.Variables = Variables.Create();
            command.Variables.ObjectSlot1 = xml;

            AppFunctionsManager.InternalAddCommand(command,false);

            return command;
        }

        // AppFunctions
        ///<summary>
        ///Creates and adds command GameCommandId PlayerTurnCompleted to CommandList.
        ///</summary>
        static public GameCommand PlayerTurnCompleted(MapObject hero)
        {
            // The hero in ObjectSlot1 is the only argument.
            GameCommand command = new GameCommand();
            command.Id = GameCommandId.PlayerTurnCompleted;

            command.Variables = Variables.Create();
            command.Variables.ObjectSlot1 = hero;

            AppFunctionsManager.InternalAddCommand(command,false);

            return command;
        }

        /// <summary>
        /// The slot enums travel as bytes, pickup in Byte1 and insert in Byte2, with their indexes
        /// in Int1 and Int2.
        /// </summary>
        static public GameCommand ManipulateInventoryItem(MapObject unit, EquipedSlot pickupSlot, int pickupIndex, EquipedSlot insertSlot, int insertIndex)
        {
            GameCommand command = new GameCommand();
            command.Id = GameCommandId.ManipulateInventoryItem;
            command.Variables = Variables.Create();
            command.Variables.ObjectSlot1 = unit;
            command.Variables.Int1 = pickupIndex;
            command.Variables.Int2 = insertIndex;
            command.Variables.Byte1 = (byte)pickupSlot;
            command.Variables.Byte2 = (byte)insertSlot;
            
            AppFunctionsManager.InternalAddCommand(command,false);

            return command;
        }

        // AppFunctions
        ///<summary>
        ///Creates and adds command GameCommandId CraftItem to CommandList.
        ///</summary>
        static public GameCommand CraftItem(MapObject unit)
        {
            // The unit in ObjectSlot1 is the only argument.
            GameCommand command = new GameCommand();
            command.Id = GameCommandId.CraftItem;
            command.Variables = Variables.Create();
            command.Variables.ObjectSlot1 = unit;
            AppFunctionsManager.InternalAddCommand(command,false);

            return command;
        }

        // AppFunctions
        ///<summary>
        ///Creates and adds command GameCommandId ChangeMap to CommandList.
        ///</summary>
        static public GameCommand ChangeMap(MapObject unit,String newMap)
        {
            // The unit goes in ObjectSlot1 and the map name in StringSlot1.
            GameCommand command = new GameCommand();
            command.Id = GameCommandId.ChangeMap;
            command.Variables = Variables.Create();            
            command.Variables.ObjectSlot1 = unit;
            command.Variables.StringSlot1 = newMap;

            AppFunctionsManager.InternalAddCommand(command,false);

            return command;
        }

        /// <summary>
        /// Built with the ChangeCharacter id, so ProccessCommand routes it to
        /// AppFunctions.ChangeCharacter. The hero goes in ObjectSlot1 and the character name in
        /// StringSlot1.
        /// </summary>
        static public GameCommand ChangeHero(MapObject hero, String newCharacter)
        {
            GameCommand command = new GameCommand();
            command.Id = GameCommandId.ChangeCharacter;
            command.Variables = Variables.Create();
            command.Variables.ObjectSlot1 = hero;
            command.Variables.StringSlot1 = newCharacter;

            AppFunctionsManager.InternalAddCommand(command, false);

            return command;
        }

        // AppFunctions
        ///<summary>
        ///Creates and adds command GameCommandId TrapActivated to CommandList.
        ///</summary>
        ///<param name="map">The map containing the trap.</param>
        ///<param name="trapId">The kind of trap.</param>
        ///<param name="position">The position of the trap.</param>
        static public GameCommand TrapActivated(TrapTypeId trapId, GridCell position, MapArea map)
        {
            // The map goes in ObjectSlot1, the cell in GridCellSlot1 and the trap id, cast to a
            // byte, in Byte1.
            GameCommand command = new GameCommand();
            command.Id = GameCommandId.TrapActivated;

            command.Variables = Variables.Create();
            command.Variables.ObjectSlot1 = map;
            command.Variables.GridCellSlot1 = position;
            command.Variables.Byte1 = (byte)trapId;

            AppFunctionsManager.InternalAddCommand(command,false);

            return command;
        }


        // AppFunctions
        ///<summary>
        ///Creates and adds command GameCommandId LearnSkill to CommandList.
        ///</summary>
        ///<param name="hero">The unit learning the skill.</param>
        ///<param name="skillId">The skill to be learned.</param>
        static public GameCommand LearnSkill(MapObject hero, String skillId)
        {
            // The hero goes in ObjectSlot1 and the skill id in StringSlot1.
            GameCommand command = new GameCommand();
            command.Id = GameCommandId.LearnSkill;
            command.Variables = Variables.Create();
            command.Variables.ObjectSlot1 = hero;
            command.Variables.StringSlot1 = skillId;
            AppFunctionsManager.InternalAddCommand(command,false);

            return command;
        }


        // AppFunctions
        ///<summary>
        ///Creates and adds command GameCommandId StopInteracting to CommandList.
        ///</summary>
        static public GameCommand StopInteracting(MapObject hero)
        {
            // The hero in ObjectSlot1 is the only argument.
            GameCommand command = new GameCommand();
            command.Id = GameCommandId.StopInteracting;

            command.Variables = Variables.Create();
            command.Variables.ObjectSlot1 = hero;

            AppFunctionsManager.InternalAddCommand(command,false);

            return command;
        }

        // AppFunctions
        ///<summary>
        ///Creates and adds command GameCommandId AttackCharacter to CommandList.
        ///</summary>
        ///<param name="attacker">The attacker.</param>
        ///<param name="defender">The defender being attacked.</param>
        static public GameCommand AttackCharacter(MapObject attacker, MapObject defender, int attackMultiplier, int defenseMultiplier)
        {
            // Attacker and defender fill ObjectSlot1 and ObjectSlot2, and the attack and defense
            // multipliers fill Int1 and Int2.
            GameCommand command = new GameCommand();
            command.Id = GameCommandId.AttackCharacter;

            command.Variables = Variables.Create();
            command.Variables.ObjectSlot1 = attacker;
            command.Variables.ObjectSlot2 = defender;
            command.Variables.Int1 = attackMultiplier;
            command.Variables.Int2 = defenseMultiplier;

            AppFunctionsManager.InternalAddCommand(command,false);

            return command;
        }

        // AppFunctions
        ///<summary>
        ///Creates and adds command GameCommandId DestroyMapObject to CommandList.
        ///</summary>
        static public GameCommand DestroyMapObject(MapObject mapObject, float? time)
        {
            // With a null time, Type keeps its default and the object is destroyed on whichever
            // pass handles that list. With a value, it becomes a countdown: for example, 0.5 at
            // total time 20.0 makes it due at the first Update at 20.5 or later, and 0 makes it
            // due on the next Update.
            GameCommand command = new GameCommand();
            command.Id = GameCommandId.DestroyMapObject;
            if (time != null)
            {
                command.Type = CommandType.CountdownTimer;
                command.TimeLastStarted = App.Singleton.mTotalSecondsElapsed;
                command.IntervalTimeSeconds = (float)time;
            }
            command.Variables = Variables.Create();
            command.Variables.ObjectSlot1 = mapObject;
            AppFunctionsManager.InternalAddCommand(command,false);
            return command;
        }


        // AppFunctions
        ///<summary>
        ///Creates and adds command GameCommandId FindAStarPathBetweenTiles to CommandList.
        ///</summary>
        ///<param name="map">The map to pathfind on.</param>
        ///<param name="firstCell">The start tile index.</param>
        ///<param name="secondCell">the end tile index.</param>
        ///<param name="unit">the unit looking for a path.</param>
        static public GameCommand FindAStarPathBetweenTiles(MapArea map, MapObject unit, GridCell firstCell, GridCell secondCell, bool allowDiagonal)
        {
            // The map goes in ObjectSlot1, the unit in ObjectSlot2, the start and end cells in
            // GridCellSlot1 and GridCellSlot2, and the diagonal flag in Bool1.
            GameCommand command = new GameCommand();
            command.Id = GameCommandId.FindAStarPathBetweenTiles;

            command.Variables = Variables.Create();
            command.Variables.ObjectSlot1 = map;
            command.Variables.ObjectSlot2 = unit;
            command.Variables.GridCellSlot1 = firstCell;
            command.Variables.GridCellSlot2 = secondCell;
            command.Variables.Bool1 = allowDiagonal;

            AppFunctionsManager.InternalAddCommand(command,false);

            return command;
        }

        // AppFunctions
        ///<summary>
        ///Creates and adds command GameCommandId ComputeHeroVisibility to CommandList.
        ///</summary>
        ///<param name="map">The active map.</param>
        static public GameCommand ComputeHeroVisibility(MapArea map)
        {
            // The map in ObjectSlot1 is the only argument.
            GameCommand command = new GameCommand();
            command.Id = GameCommandId.ComputeHeroVisibility;

            command.Variables = Variables.Create();
            command.Variables.ObjectSlot1 = map;

            AppFunctionsManager.InternalAddCommand(command,false);

            return command;
        }

        // AppFunctions
        ///<summary>
        ///Creates and adds command GameCommandId ConnectOnline to CommandList.
        ///</summary>
        static public GameCommand ConnectOnline()
        {
            // No Variables are created, so the handler receives null unless this command runs as a
            // follow-up.
            GameCommand command = new GameCommand();
            command.Id = GameCommandId.ConnectOnline;
            AppFunctionsManager.InternalAddCommand(command,false);

            return command;
        }

        // AppFunctions
        ///<summary>
        ///Creates and adds command GameCommandId PurchaseItem to CommandList.
        ///</summary>
        ///<param name="hero">The hero buying the item.</param>
        ///<param name="gameObject">The kind of item being bought.</param>
        static public GameCommand PurchaseItem(MapObject hero, GameObject gameObject)
        {
            // The hero goes in ObjectSlot1 and the item kind in ObjectSlot2; the order of the two
            // assignments has no effect.
            GameCommand command = new GameCommand();
            command.Id = GameCommandId.PurchaseItem;

            command.Variables = Variables.Create();
            command.Variables.ObjectSlot2 = gameObject;
            command.Variables.ObjectSlot1 = hero;

            AppFunctionsManager.InternalAddCommand(command,false);

            return command;
        }

        // AppFunctions
        ///<summary>
        ///Creates and adds command GameCommandId SellItem to CommandList.
        ///</summary>
        ///<param name="hero">The hero selling the item.</param>
        ///<param name="itemHolder">The item being sold.</param>
        static public GameCommand SellItem(MapObject hero, ItemHolder itemHolder)
        {
            // The hero goes in ObjectSlot1 and the sold item holder in ObjectSlot2.
            GameCommand command = new GameCommand();
            command.Id = GameCommandId.SellItem;

            command.Variables = Variables.Create();
            command.Variables.ObjectSlot1 = hero;            
            command.Variables.ObjectSlot2 = itemHolder;
            
            AppFunctionsManager.InternalAddCommand(command,false);

            return command;
        }

        // AppFunctions
        ///<summary>
        ///Creates and adds command GameCommandId PrepareToPlay to CommandList.
        ///</summary>
        static public GameCommand PrepareToPlay()
        {
            // No Variables are created; the handler gets null unless this command runs as a
            // follow-up.
            GameCommand command = new GameCommand();
            command.Id = GameCommandId.PrepareToPlay;
            AppFunctionsManager.InternalAddCommand(command,false);

            return command;
        }


        // AppFunctions
        ///<summary>
        ///Creates and adds command GameCommandId CompleteCharacterTurn to CommandList.
        ///</summary>
        ///<param name="hero">The hero no longer active.</param>
        static public GameCommand CompleteCharacterTurn(MapObject hero)
        {
            // The hero in ObjectSlot1 is the only argument.
            GameCommand command = new GameCommand();
            command.Id = GameCommandId.CompleteCharacterTurn;
            command.Variables = Variables.Create();
            command.Variables.ObjectSlot1 = hero;
            AppFunctionsManager.InternalAddCommand(command, false);

            return command;
        }

        // AppFunctions
        ///<summary>
        ///Creates and adds command GameCommandId EndofTurn to CommandList.
        ///</summary>
        ///<param name="countdownTime">Time in seconds until end of turn.</param>
        static public GameCommand EndofTurn(float countdownTime)
        {
            // A countdown command with no Variables: it runs once when countdownTime seconds have
            // passed since App.Singleton.mTotalSecondsElapsed at creation. For example, 30 at
            // total time 100 makes it due at the first Update at 130 or later.
            GameCommand command = new GameCommand();
            command.Id = GameCommandId.EndofTurn;
            command.IntervalTimeSeconds = countdownTime;
            command.TimeLastStarted = App.Singleton.mTotalSecondsElapsed;
            command.Type = CommandType.CountdownTimer;
            AppFunctionsManager.InternalAddCommand(command,false);

            return command;
        }

        // AppFunctions
        ///<summary>
        ///Creates and adds command GameCommandId PlayerLeftGame to CommandList.
        ///</summary>
        ///<param name="playerIndex">The player who left the game.</param>
        static public GameCommand PlayerLeftGame(byte playerIndex)
        {
            // The player index in Byte1 is the only argument.
            GameCommand command = new GameCommand();
            command.Id = GameCommandId.PlayerLeftGame;

            command.Variables = Variables.Create();
            command.Variables.Byte1 = playerIndex;

            AppFunctionsManager.InternalAddCommand(command,false);

            return command;
        }

        // AppFunctions
        ///<summary>
        ///Creates and adds command GameCommandId LoadTemplates to CommandList.
        ///</summary>
        static public GameCommand LoadTemplates()
        {
            // No Variables are created; the handler gets null unless this command runs as a
            // follow-up.
            GameCommand command = new GameCommand();
            command.Id = GameCommandId.LoadTemplates;

            AppFunctionsManager.InternalAddCommand(command,false);

            return command;
        }

        // AppFunctions
        ///<summary>
        ///Creates and adds command GameCommandId PerformActionOnTile to CommandList.
        ///</summary>
        ///<param name="hero">The hero performing the action.</param>
        ///<param name="cell">The tile being acted upon.</param>
        ///<param name="playerIndex">The networked player index.</param>
        static public GameCommand PerformActionOnTile(MapObject hero,GridCell cell,byte playerIndex)
        {
            // The hero goes in ObjectSlot1, the cell in GridCellSlot1 and the player index in
            // Byte1.
            GameCommand command = new GameCommand();
            command.Id = GameCommandId.PerformActionOnTile;

            command.Variables = Variables.Create();
            command.Variables.ObjectSlot1 = hero;            
            command.Variables.GridCellSlot1 = cell;
            command.Variables.Byte1 = playerIndex;

            AppFunctionsManager.InternalAddCommand(command,false);

            return command;
        }

        // AppFunctions
        ///<summary>
        ///Creates and adds command GameCommandId LeaveTavernAndStartAdventure to CommandList.
        ///</summary>
        static public GameCommand LeaveTavernAndStartAdventure()
        {
            // No Variables are created; the handler gets null unless this command runs as a
            // follow-up.
            GameCommand command = new GameCommand();
            command.Id = GameCommandId.LeaveTavernAndStartAdventure;

            AppFunctionsManager.InternalAddCommand(command,false);

            return command;
        }

        // AppFunctions
        ///<summary>
        ///Creates and adds command GameCommandId ContinueDialogue to CommandList.
        ///</summary>
        static public GameCommand ContinueDialogue()
        {
            // No Variables are created; the handler gets null unless this command runs as a
            // follow-up.
            GameCommand command = new GameCommand();
            command.Id = GameCommandId.ContinueDialogue;
            AppFunctionsManager.InternalAddCommand(command,false);

            return command;
        }

        // AppFunctions
        ///<summary>
        ///Creates and adds command GameCommandId RollSkull to CommandList.
        ///</summary>
        static public GameCommand RollSkull()
        {
            // No Variables are created; the handler gets null unless this command runs as a
            // follow-up.
            GameCommand command = new GameCommand();
            command.Id = GameCommandId.RollSkull;
            AppFunctionsManager.InternalAddCommand(command,false);

            return command;
        }

        /// <summary>
        /// ObjectSlot1 is left empty. The adventure id goes in StringSlot1, the two flags in Bool1
        /// and Bool2, and the adventure and map XML in ObjectSlot2 and ObjectSlot3.
        /// </summary>
        static public GameCommand LoadGame(String adventureId, XmlData adventure, XmlData mapXml, bool isMultiplayer, bool replayLevel)
        {
            GameCommand command = new GameCommand();
            command.Id = GameCommandId.LoadGame;
            command.Variables = Variables.Create();
            command.Variables.StringSlot1 = adventureId;
            command.Variables.Bool1 = isMultiplayer;
            command.Variables.Bool2 = replayLevel;
            command.Variables.ObjectSlot2 = adventure;
            command.Variables.ObjectSlot3 = mapXml;
            AppFunctionsManager.InternalAddCommand(command,false);

            return command;
        }

        // AppFunctions
        ///<summary>
        ///Creates and adds command GameCommandId LoadXmlGame to CommandList.
        ///</summary>
        static public GameCommand LoadXmlGame(GameSessionModeId sessionId)
        {
            // The session mode travels in the dedicated SessionId field, not in a numbered slot.
            GameCommand command = new GameCommand();
            command.Id = GameCommandId.LoadXmlGame;
            command.Variables = Variables.Create();
            command.Variables.SessionId = sessionId;
            AppFunctionsManager.InternalAddCommand(command,false);

            return command;
        }

        // AppFunctions
        ///<summary>
        ///Creates and adds command GameCommandId LoadEditor to CommandList.
        ///</summary>
        static public GameCommand LoadEditor()
        {
            // No Variables are created; the handler gets null unless this command runs as a
            // follow-up.
            GameCommand command = new GameCommand();
            command.Id = GameCommandId.LoadEditor;
            AppFunctionsManager.InternalAddCommand(command,false);

            return command;
        }

        // AppFunctions
        ///<summary>
        ///Creates and adds command GameCommandId LoadMainMenu to CommandList.
        ///</summary>
        static public GameCommand LoadMainMenu()
        {
            // No Variables are created; the handler gets null unless this command runs as a
            // follow-up.
            GameCommand command = new GameCommand();
            command.Id = GameCommandId.LoadMainMenu;
            AppFunctionsManager.InternalAddCommand(command,false);
            return command;
        }

        // AppFunctions
        ///<summary>
        ///Creates and adds command GameCommandId ReturnLastCheckpoint to CommandList.
        ///</summary>
        static public GameCommand ReturnLastCheckpoint()
        {
            // No Variables are created; the handler gets null unless this command runs as a
            // follow-up.
            GameCommand command = new GameCommand();
            command.Id = GameCommandId.ReturnLastCheckpoint;

            AppFunctionsManager.InternalAddCommand(command,false);

            return command;
        }

        // AppFunctions
        ///<summary>
        ///Creates and adds command GameCommandId LoadCutscene to CommandList.
        ///</summary>
        static public GameCommand LoadCutscene(CutsceneId id)
        {
            // The cutscene id is cast to a byte and carried in Byte1.
            GameCommand command = new GameCommand();
            command.Id = GameCommandId.LoadCutscene;

            command.Variables = Variables.Create();
            command.Variables.Byte1 = (byte)id;

            AppFunctionsManager.InternalAddCommand(command,false);

            return command;
        }

        // AppFunctions
        ///<summary>
        ///Creates and adds command GameCommandId LoadMatchmaker to CommandList.
        ///</summary>
        static public GameCommand LoadMatchmaker()
        {
            // No Variables are created; the handler gets null unless this command runs as a
            // follow-up.
            GameCommand command = new GameCommand();
            command.Id = GameCommandId.LoadMatchmaker;
            AppFunctionsManager.InternalAddCommand(command,false);
      
            return command;
        }

        // AppFunctions
        ///<summary>
        ///Creates and adds command GameCommandId LoadSplash to CommandList.
        ///</summary>
        static public GameCommand LoadSplash()
        {
            // No Variables are created; the handler gets null unless this command runs as a
            // follow-up.
            GameCommand command = new GameCommand();
            command.Id = GameCommandId.LoadSplash;
            AppFunctionsManager.InternalAddCommand(command,false);

            return command;
        }


        // AppFunctions
        ///<summary>
        ///Creates and adds command GameCommandId CreateRandomMap to CommandList.
        ///</summary>
        static public GameCommand CreateRandomMap()
        {
            // No Variables are created; the handler gets null unless this command runs as a
            // follow-up.
            GameCommand command = new GameCommand();
            command.Id = GameCommandId.CreateRandomMap;
            AppFunctionsManager.InternalAddCommand(command,false);

            return command;
        }

        // AppFunctions
        ///<summary>
        ///Creates and adds command GameCommandId ClearTile to CommandList.
        ///</summary>
        static public GameCommand ClearTile(GridCell position, Map map)
        {
            // The map goes in ObjectSlot1 and the cell in GridCellSlot1.
            GameCommand command = new GameCommand();
            command.Id = GameCommandId.ClearTile;

            command.Variables = Variables.Create();
            command.Variables.ObjectSlot1 = map;
            command.Variables.GridCellSlot1 = position;
            
            AppFunctionsManager.InternalAddCommand(command,false);

            return command;
        }

        // AppFunctions
        ///<summary>
        ///Creates and adds command GameCommandId TransferHeroFromMapToAnother to CommandList.
        ///</summary>
        static public GameCommand TransferHeroFromMapToAnother(MapObject hero, Map map)
        {
            // The hero goes in ObjectSlot1 and the destination map in ObjectSlot2.
            GameCommand command = new GameCommand();
            command.Id = GameCommandId.TransferHeroFromMapToAnother;

            command.Variables = Variables.Create();
            command.Variables.ObjectSlot1 = hero;
            command.Variables.ObjectSlot2 = map;

            AppFunctionsManager.InternalAddCommand(command,false);
            return command;
        }

        // AppFunctions
        ///<summary>
        ///Creates and adds command GameCommandId CreateMapObjectFromTemplate to CommandList.
        ///</summary>
        ///<param name="template">The name of the template.</param>
        ///<param name="map">The map being acted upon.</param>
        ///<param name="position">The position to have the new object on.</param>
        ///<param name="name">The name the new object.</param>
        static public GameCommand CreateMapObjectFromTemplate(String template, MapArea map, GridCell position, String name)
        {
            // ObjectSlot1 is left empty. The template name goes in StringSlot1, the map in
            // ObjectSlot2, the cell in GridCellSlot1 and the new object's name in StringSlot2.
            GameCommand command = new GameCommand();
            command.Id = GameCommandId.CreateMapObjectFromTemplate;

            command.Variables = Variables.Create();
            command.Variables.StringSlot1 = template;
            command.Variables.ObjectSlot2 = map;            
            command.Variables.GridCellSlot1 = position;
            command.Variables.StringSlot2 = name;

            AppFunctionsManager.InternalAddCommand(command,false);

            return command;
        }

        #endregion

        // AppFunctions
        ///<summary>
        ///Adds the command to the appropriate list for processing.
        ///</summary>
        ///<param name="command">The command to add.</param>
        static public void InternalAddCommand(GameCommand command, bool isDynamicCommand)
        {
            // A true flag adds nothing; every call in this class passes false.
            if (!isDynamicCommand)
            {
                // Adds only when AppData.CurrentThreadId reports the main thread. On any other
                // thread id the command is not queued, although the factory methods still return
                // it to their caller.
                switch (AppData.CurrentThreadId)
                {
                    case ThreadId.MainThread:
                        {
                            // This lock pairs with the snapshot in Update, so an add cannot land
                            // between the copy and the clear of the frame list. The list is chosen
                            // from command.Type at this moment, and changing Type afterwards does
                            // not move the command.
                            lock (LockObject)
                            {
                                // This is where commands are added.
                                AppFunctionsManager.CommandList[(int)command.Type].Add(command);
                                // This break leaves the switch; leaving the lock block releases
                                // LockObject.
                                break;
                            }
                        }
                    default:// some new thread id!
                        {
                            break;
                        }
                }
            }
        }

    }
}
