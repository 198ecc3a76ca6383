/*
 * Holds the game's command handlers and its in-game state machine. Most public methods share one
 * signature: they read their arguments from the numbered slots of a Variables bundle and return an
 * output bundle plus a FunctionResultId. They work on global state in AppData (the session,
 * checkpoint, templates and current app state) and on the UI reached through
 * App.Singleton.MainPage. Handlers such as PerformActionOnTile or RollSkull mostly check their
 * input, call support functions and set AppData.Session.State. UpdateGameState, which takes a time
 * delta and a running clock, then advances that state through movement, battle, dialogue, monster
 * and end-of-level steps, timing each state from when it was entered. ComputeHeroVisibility traces
 * lines of sight for every hero, reusing static buffers between calls.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Windows;
using System.Windows.Controls;
using DarkQuestSilverlight.Controls;
using System.IO;

namespace DarkQuestSilverlight
{
    /// <summary>
    /// Instances keep the state machine's timing fields, while the three visibility buffers are
    /// static and so shared by every instance.
    /// </summary>
    public class AppFunctions
    {
        /// <summary>
        /// Per-tile record of the hero whose sight line first reached a tile that was not
        /// discovered before. It is filled and read only inside ComputeHeroVisibility, where it
        /// becomes the explorer passed to OnExplored scripts.
        /// </summary>
        private static MapObject[] computeVisExploredBy;
        /// <summary>
        /// Per-tile flags for tiles discovered during the current ComputeHeroVisibility call. Only
        /// these tiles get the monster waking and OnExplored pass at the end of that method.
        /// </summary>
        private static bool[] computeVisNewTilesVisible;
        /// <summary>
        /// Per-tile flags for tiles that stop a sight line: tiles covered by a sight-blocking
        /// object and tiles whose object list is empty. All three buffers are reallocated together
        /// whenever the area's tile count changes, and cleared at the start of every call.
        /// </summary>
        private static bool[] computeVisTileSightStatus;

        /// <summary>
        /// Starts a fresh session in the mode given by variablesInput.SessionId and leaves it in
        /// the LoadCheckpoint state. The adventure and map are built later by UpdateGameState, once
        /// the black screen is fully opaque. Both outputs stay null and Unknown.
        /// </summary>
        public void LoadXmlGame(Variables variablesInput, FunctionResultId resultInput, out Variables variablesOutput, out FunctionResultId resultOutput)
        {
            variablesOutput = null;
            resultOutput = FunctionResultId.Unknown;
            // A new GameSession replaces the previous one, so nothing from an earlier level
            // survives unless the LoadCheckpoint state reloads it from the checkpoint.
            AppData.Session = new GameSession();
            AppData.Session.SessionModeId = variablesInput.SessionId;
            //in singleplayer the generators are seeded from the clock, otherwise the network decides how the level will be generated and what the random number will be
            if (AppData.Session.SessionModeId == GameSessionModeId.Singleplayer)
            {
                // Masking Ticks with 0x7fffffff keeps the low 31 bits, so the cast always yields a
                // non-negative int seed for the generator.
                AppData.Session.Random = new Random((int)(DateTime.Now.Ticks & 0x7fffffff));
                AppData.Session.LevelGeneratorRandom = new Random((int)(DateTime.Now.Ticks & 0x7fffffff));
            }
            else
            {
                AppData.Session.Random = new Random(AppData.NetworkScript.RandomGeneratorId);
                AppData.Session.LevelGeneratorRandom = new Random(AppData.NetworkScript.LevelGeneratorId);
            }
            // The counter is static on GameSession, so it is reset here once for every new session
            // and restarts at 1.
            GameSession.UniqueMultiplayerUidCounter = 1;
            // AppState.Game is what lets UpdateGameState run at all; in any other app state it
            // returns at once.
            AppData.State = AppState.Game;
            // The LoadCheckpoint state waits in UpdateGameState until the black screen is fully
            // opaque, then loads the adventure and places the heroes out of sight.
            AppData.Session.State = InGameStateId.LoadCheckpoint;
            AppAudio.PlayMusicTrack(AmbientMusicId.RandomDungeonAmbient);
            // Each template node of type Team becomes one Team object, filled from the node by
            // SetTemplateValuesOnObject, in the order FindAllTypes returns the nodes. Teams
            // therefore has exactly one entry per Team template, and zero templates give an empty
            // array.
            List<XmlData> teamNodes = AppData.Templates.FindAllTypes("Team");
            AppData.Session.Teams = new Team[teamNodes.Count];
            for (int i = 0; i < teamNodes.Count; i++)
            {
                AppData.Session.Teams[i] = new Team();
                AppData.Templates.SetTemplateValuesOnObject(AppData.Session.Teams[i], teamNodes[i]);
            }
        }

        /// <summary>
        /// Starts a new session with no party gold and no score and goes straight to the village
        /// cutscene. Unlike LoadXmlGame it seeds no random generators and builds no team list at
        /// this point.
        /// </summary>
        public void LoadExpansionPackGame(Variables variablesInput, FunctionResultId resultInput, out Variables variablesOutput, out FunctionResultId resultOutput)
        {
            variablesOutput = null;
            resultOutput = FunctionResultId.Unknown;
            AppData.Session = new GameSession();
            AppData.Session.SessionModeId = variablesInput.SessionId;
            //start new game
            AppData.Session.PartyGold = 0;
            AppData.Session.TotalScore = 0;
            AppData.State = AppState.Cutscene;
            AppData.Cutscene = CutsceneId.None;
            AppFunctionsManager.LoadCutscene(CutsceneId.Village);
        }

        /// <summary>
        /// Builds a single-player session from AppData.Checkpoint, first creating and saving a
        /// default checkpoint when there is none. It then either rebuilds the heroes and opens the
        /// village cutscene, or enters the dungeon through the LoadCheckpoint state. In both cases
        /// it then reads the replay flag, rebuilds the team list and picks the leader.
        /// </summary>
        public void LoadGame(Variables variablesInput, FunctionResultId resultInput, out Variables variablesOutput, out FunctionResultId resultOutput)
        {
            variablesOutput = null;
            resultOutput = FunctionResultId.Unknown;
            AppData.Session = new GameSession();
            // Both generators are seeded from the clock whatever the session mode, while
            // LoadXmlGame uses the network ids for multiplayer.
            AppData.Session.Random = new Random((int)(DateTime.Now.Ticks & 0x7fffffff));
            AppData.Session.LevelGeneratorRandom = new Random((int)(DateTime.Now.Ticks & 0x7fffffff));
            if (AppData.Checkpoint == null)
            {
                // With no checkpoint a default one is made: the save name from
                // AppData.CheckpointNewSave, the demo adventure file from the packaged content,
                // one Barbarian hero holding spellElixirLife, an empty map area id, turn 0 and the
                // session's MaxTurns.
                AppData.Checkpoint = new CheckpointData();
                AppData.Checkpoint.SaveFileName = AppData.CheckpointNewSave;
                AppData.Checkpoint.AdventureId = "DemoAdventure.xml";
                XmlData xml = AppHelpers.LoadXmlFromPackagedContents("Content/Adventures/" + AppData.Checkpoint.AdventureId);
                //default to barbarian right now
                MapObject barb = AppSupportFunctions.CreateHeroCharacter("Barbarian");
                AppSupportFunctions.CreateHolderPower("spellElixirLife", barb);
                AppData.Session.HeroRefs.Add(barb);
                // An empty MapAreaId makes the LoadCheckpoint state start the level in the map's
                // first area.
                AppData.Checkpoint.MapAreaId = string.Empty;
                AppData.AdventureXml = xml;
                AppData.Checkpoint.Turn = 0;
                AppData.Checkpoint.MaxTurns = AppData.Session.MaxTurns;
                //export values to checkpoint
                AppData.Checkpoint.SaveLiveDataToVariables();
                // The checkpoint is written twice, by SaveToDisk and SaveToDiskAfterVillage, and
                // only after the live party has been copied into it, so both saves describe the
                // default party.
                AppData.Checkpoint.SaveToDisk();
                AppData.Checkpoint.SaveToDiskAfterVillage();
            }
            // In the village the heroes are recreated from the checkpoint records: each gets its
            // dead, hidden and health values restored, its item list cleared, and one holder per
            // saved item.
            if (AppData.Checkpoint.IsInVillage)
            {
                for (int i = 0; i < AppData.Checkpoint.Heroes.Count; i++)
                {
                    // Each hero is created from the saved Id, so a record's Id must name a hero
                    // template CreateHeroCharacter can build.
                    MapObject character = AppSupportFunctions.CreateHeroCharacter(AppData.Checkpoint.Heroes[i].Id);
                    AppData.Session.HeroRefs.Add(character);
                    character.IsDead = AppData.Checkpoint.Heroes[i].IsDead;
                    character.IsHidden = AppData.Checkpoint.Heroes[i].IsHidden;
                    character.Health = AppData.Checkpoint.Heroes[i].Health;
                    // Clears whatever items CreateHeroCharacter attached so the list holds only
                    // the saved items added next.
                    character.Items.Clear();
                    for (int j = 0; j < AppData.Checkpoint.Heroes[i].Items.Count; j++)
                    {
                        // The holder returned by CreateHolderPower gets its index, stack count and
                        // slot overwritten from the saved record, so a stack of 3 potions in belt
                        // index 2 comes back exactly so.
                        ItemHolder item = AppSupportFunctions.CreateHolderPower(AppData.Checkpoint.Heroes[i].Items[j].Id, character);
                        item.Index = AppData.Checkpoint.Heroes[i].Items[j].SlotIndex;
                        item.Stack = AppData.Checkpoint.Heroes[i].Items[j].Count;
                        item.Slot = AppData.Checkpoint.Heroes[i].Items[j].Slot;
                    }
                }
                // Gold and score come from the checkpoint so the village shows the party's saved
                // totals.
                AppData.Session.PartyGold = AppData.Checkpoint.Gold;
                AppData.Session.TotalScore = AppData.Checkpoint.Score;
                // The village is a cutscene, so the app state becomes Cutscene and UpdateGameState
                // stays idle until a level is entered.
                AppData.State = AppState.Cutscene;
                AppData.Cutscene = CutsceneId.None;
                AppFunctionsManager.LoadCutscene(CutsceneId.Village);
            }
            else
            {
                // Outside the village the LoadCheckpoint state does the rest: it waits for a fully
                // opaque black screen and then loads the adventure, heroes and start area.
                AppData.State = AppState.Game;
                AppData.Session.State = InGameStateId.LoadCheckpoint;
                AppAudio.PlayMusicTrack(AmbientMusicId.RandomDungeonAmbient);
                // Gamepad input goes to the gameplay UI for the level.
                XNAClient.GamepadUI.ActiveUI = XNAClient.GamepadUIGameplay.Singleton;
            }
            // Bool2 marks a replay of the level; when set, LoadCheckpoint gives each hero rebuilt
            // from the checkpoint one extra health point.
            AppData.Session.IsReplayingGame = variablesInput.Bool2;
            // The team list is rebuilt from the Team templates in the same way as in LoadXmlGame.
            List<XmlData> teamNodes = AppData.Templates.FindAllTypes("Team");
            AppData.Session.Teams = new Team[teamNodes.Count];
            for (int i = 0; i < teamNodes.Count; i++)
            {
                AppData.Session.Teams[i] = new Team();
                AppData.Templates.SetTemplateValuesOnObject(AppData.Session.Teams[i], teamNodes[i]);
            }
            // The first hero whose Id is Barbarian becomes the leader; with none, LeaderHeroRef
            // keeps the value the new session started with. When the dungeon loads, LoadCheckpoint
            // sets the leader again from the first active hero.
            for (int i = 0; i < AppData.Session.HeroRefs.Count; i++)
            {
                if (AppData.Session.HeroRefs[i].Id == "Barbarian")
                {
                    AppData.Session.LeaderHeroRef = AppData.Session.HeroRefs[i];
                    break;
                }
            }
        }

        /// <summary>
        /// Restores the character in ObjectSlot1 to full health, where full health is the value
        /// GetAttributeValueFromMapObject returns for its Life attribute.
        /// </summary>
        public void TavernRest(Variables variablesInput, FunctionResultId resultInput, out Variables variablesOutput, out FunctionResultId resultOutput)
        {
            variablesOutput = null;
            resultOutput = FunctionResultId.Unknown;
            MapObject character = (MapObject)variablesInput.ObjectSlot1;
            character.Health = AppSupportFunctions.GetAttributeValueFromMapObject(AttributeId.Life, character);
        }

        public void LeaveTavernAndStartAdventure(Variables variablesInput, FunctionResultId resultInput, out Variables variablesOutput, out FunctionResultId resultOutput)
        {
            variablesOutput = null;
            resultOutput = FunctionResultId.Unknown;
        }

        /// <summary>
        /// Switches the app into the cutscene whose id is in Byte1. Every cutscene first ends any
        /// running conversation, stops the night/day effect and calls TurntoWhite(1.0f); some
        /// branches then call TurntoWhite again with their own value.
        /// </summary>
        public void LoadCutscene(Variables variablesInput, FunctionResultId resultInput, out Variables variablesOutput, out FunctionResultId resultOutput)
        {
            variablesOutput = null;
            resultOutput = FunctionResultId.Unknown;
            App.Singleton.MainPage.CutsceneControl.EndConversation();
            App.Singleton.MainPage.CutsceneControl.IsPlayingNightDayEffect = false;
            // Byte1 is cast straight to CutsceneId; a value that matches none of the four handled
            // cutscenes gets only the common steps before and after the branches.
            AppData.Cutscene = (CutsceneId)variablesInput.Byte1;
            App.Singleton.MainPage.TurntoWhite(1.0f);
            // The village greets the party with a line from the old man and plays the town music;
            // its gamepad UI is set further down.
            if (AppData.Cutscene == CutsceneId.Village)
            {
                App.Singleton.MainPage.TurntoWhite(0.6f);
                App.Singleton.MainPage.CutsceneControl.EndConversation();
                App.Singleton.MainPage.CutsceneControl.VillageNPCTalk(VillageNpcConversationId.Oldman, "Welcome to our humble village my friends!");
                AppAudio.PlayMusicTrack(AmbientMusicId.Town);
            }
            else if (AppData.Cutscene == CutsceneId.AfterLongDayInDungeons)
            {
                // AfterLongDayInDungeons types a single line through the cutscene's TextTyper and
                // changes no music.
                App.Singleton.MainPage.CutsceneControl.TextTyper.Start("After a long day in the dungeons, you return to the village to rest...");
            }
            else if (AppData.Cutscene == CutsceneId.FreeVersionCompleted)
            {
                // FreeVersionCompleted plays the theme and types its text, passing 0.06f as the
                // extra TextTyper argument.
                AppAudio.PlayMusicTrack(AmbientMusicId.Theme);
                App.Singleton.MainPage.TurntoWhite(0.2f);
                App.Singleton.MainPage.CutsceneControl.TextTyper.Start("In the full version of the game, continue your epic journey into the depths of the dungeons where you will face monstrous enemies and evil creatures on your ultimate quest to save the village of darkwood from the minions of the evil sorcerer!", 0.06f);
            }
            else if (AppData.Cutscene == CutsceneId.GameCompleted)
            {
                // GameCompleted resets the end-of-game scroll to left 0 and top 150 with zero
                // acceleration, hides the thank-you text and shows the scroll at full opacity, so
                // every visit starts from the same place.
                App.Singleton.MainPage.TurntoWhite(0.2f);
                AppAudio.PlayMusicTrack(AmbientMusicId.Theme);
                Canvas.SetLeft(App.Singleton.MainPage.CutsceneControl.ScrollFinishedGame, 0);
                Canvas.SetTop(App.Singleton.MainPage.CutsceneControl.ScrollFinishedGame, 150);
                App.Singleton.MainPage.CutsceneControl.GameComplatedAcceleration = 0;
                App.Singleton.MainPage.CutsceneControl.ThankyouPlaying.Opacity = 0;
                App.Singleton.MainPage.CutsceneControl.ScrollFinishedGame.Opacity = 1;
            }
            // Only the village and game-completed cutscenes switch the gamepad UI; the others keep
            // whichever UI was active.
            if (AppData.Cutscene == CutsceneId.Village)
            {
                XNAClient.GamepadUI.ActiveUI = XNAClient.GamepadUIVillage.Singleton;
            }
            else if (AppData.Cutscene == CutsceneId.GameCompleted)
            {
                XNAClient.GamepadUI.ActiveUI = XNAClient.GamepadUIOutro.Singleton;
            }
            AppData.State = AppState.Cutscene;
            // The loading screen is hidden and a garbage collection forced once the scene has been
            // set up.
            App.Singleton.MainPage.LoadingScreenIsVisible = false;
            GC.Collect();
        }

        public void LoadEditor(Variables variablesInput, FunctionResultId resultInput, out Variables variablesOutput, out FunctionResultId resultOutput)
        {
            variablesOutput = null;
            resultOutput = FunctionResultId.Unknown;
            AppData.State = AppState.Editor;
        }

        /// <summary>
        /// Returns to the main menu: refreshes the save slot menu, plays the theme, hides the
        /// online status screen, disconnects from the network and hands gamepad input to the menu
        /// UI.
        /// </summary>
        public void LoadMainMenu(Variables variablesInput, FunctionResultId resultInput, out Variables variablesOutput, out FunctionResultId resultOutput)
        {
            variablesOutput = null;
            resultOutput = FunctionResultId.Unknown;
            AppData.State = AppState.MainMenu;
            App.Singleton.MainPage.MainMenuControl.UpdateSlotMenu();
            AppAudio.PlayMusicTrack(AmbientMusicId.Theme);
            App.Singleton.MainPage.MainMenuControl.OnlineConnectionStatusScreen.Visibility = Visibility.Collapsed;
            AppData.NetworkScript.Disconnect();
            XNAClient.GamepadUI.ActiveUI = XNAClient.GamepadUIMainMenu.Singleton;
            GC.Collect();
        }

        /// <summary>
        /// Reloads the current level from its checkpoint by putting the session back into
        /// LoadCheckpoint.
        /// </summary>
        public void ReturnLastCheckpoint(Variables variablesInput, FunctionResultId resultInput, out Variables variablesOutput, out FunctionResultId resultOutput)
        {
            variablesOutput = null;
            resultOutput = FunctionResultId.Unknown;
            AppData.State = AppState.Game;
            AppData.Session.State = InGameStateId.LoadCheckpoint;
            // The black screen is made visible at opacity 1, which already meets LoadCheckpoint's
            // wait for a fully opaque screen, so the next UpdateGameState run rebuilds the level
            // without waiting for a fade.
            App.Singleton.MainPage.BlackScreen.Visibility = Visibility.Visible;
            App.Singleton.MainPage.BlackScreen.Opacity = 1.0f;
        }

        public void LoadSplash(Variables variablesInput, FunctionResultId resultInput, out Variables variablesOutput, out FunctionResultId resultOutput)
        {
            variablesOutput = null;
            resultOutput = FunctionResultId.Unknown;
            AppData.State = AppState.Splash;
        }

        public void LoadMatchmaker(Variables variablesInput, FunctionResultId resultInput, out Variables variablesOutput, out FunctionResultId resultOutput)
        {
            variablesOutput = null;
            resultOutput = FunctionResultId.Unknown;
        }

        /// <summary>
        /// Creates an object from the template named in StringSlot1, in the area from ObjectSlot2
        /// at GridCellSlot1.
        /// </summary>
        public void CreateMapObjectFromTemplate(Variables variablesInput, FunctionResultId resultInput, out Variables variablesOutput, out FunctionResultId resultOutput)
        {
            variablesOutput = null;
            resultOutput = FunctionResultId.Unknown;
            MapObject mapObject = AppSupportFunctions.CreateMapObjectFromTemplate(variablesInput.StringSlot1, (MapArea)variablesInput.ObjectSlot2, variablesInput.GridCellSlot1);
            // The new object is returned in a fresh Variables bundle's ObjectSlot1, with
            // Succesfull as the result.
            variablesOutput = Variables.Create();
            variablesOutput.ObjectSlot1 = mapObject;
            resultOutput = FunctionResultId.Succesfull;
        }

        public void DialogActivated(Variables variablesInput, FunctionResultId resultInput, out Variables variablesOutput, out FunctionResultId resultOutput)
        {
            variablesOutput = null;
            resultOutput = FunctionResultId.Unknown;
            MapObject player = (MapObject)variablesInput.ObjectSlot1;
            MapObject dialog = (MapObject)variablesInput.ObjectSlot2;
        }

        public void InteractWithNpc(Variables variablesInput, FunctionResultId resultInput, out Variables variablesOutput, out FunctionResultId resultOutput)
        {
            variablesOutput = null;
            resultOutput = FunctionResultId.Unknown;
            MapObject interactor = (MapObject)variablesInput.ObjectSlot1;
            MapObject mapOject01 = (MapObject)variablesInput.ObjectSlot2;
            byte wayPoint01 = variablesInput.Byte1;
            // Shows a fixed text effect at the interacting object's grid position.
            App.Singleton.MainPage.GameControl.MapControl.PlayNewTextEffect(string.Format("Stay awhile and listen!"), interactor.Position);
        }

        public void PrepareToPlay(Variables variablesInput, FunctionResultId resultInput, out Variables variablesOutput, out FunctionResultId resultOutput)
        {
            variablesOutput = null;
            resultOutput = FunctionResultId.Unknown;
        }
        
        /// <summary>
        /// Ends the turn of the object in ObjectSlot1, but only when it is a MapObject and is the
        /// hero whose turn it is; anything else is ignored.
        /// </summary>
        public void CompleteCharacterTurn(Variables variablesInput, FunctionResultId resultInput, out Variables variablesOutput, out FunctionResultId resultOutput)
        {
            variablesOutput = null;
            resultOutput = FunctionResultId.Unknown;
            MapObject mapObject = variablesInput.ObjectSlot1 as MapObject;
            if (mapObject == null)
            {
                return;
            }
            if (mapObject != AppData.Session.HeroTurnRef)
            {
                return;
            }
            // Zeroing actions and moves before CharacterHasMadeHisMove means that call sees the
            // hero as fully spent.
            mapObject.ActionsRemaining = 0;
            mapObject.MovesRemaining = 0;
            AppSupportFunctions.CharacterHasMadeHisMove(mapObject);
        }

        /// <summary>
        /// Removes every object standing at GridCellSlot1 from the area in ObjectSlot1 and clears
        /// each one's MapAreaRef.
        /// </summary>
        public void ClearTile(Variables variablesInput, FunctionResultId resultInput, out Variables variablesOutput, out FunctionResultId resultOutput)
        {
            variablesOutput = null;
            resultOutput = FunctionResultId.Unknown;
            GridCell position = variablesInput.GridCellSlot1;
            MapArea mapArea = (MapArea)variablesInput.ObjectSlot1;
            // Matches are collected first and removed in a second pass, because removing from
            // MapObjects while indexing it would shift the later items down and skip one after
            // each removal.
            List<MapObject> allObjectsOnTile = new List<MapObject>();
            for(int i = 0; i < mapArea.MapObjects.Count; i++)
            {
                if (mapArea.MapObjects[i].Position == position)
                {
                    allObjectsOnTile.Add(mapArea.MapObjects[i]);
                }
            }
            for (int i = 0; i < allObjectsOnTile.Count; i++)
            {
                mapArea.MapObjects.Remove(allObjectsOnTile[i]);
                allObjectsOnTile[i].MapAreaRef = null;
            }
        }

        /// <summary>
        /// Moves the hero in ObjectSlot1 from its current area into the target area, places it on
        /// that area's stairs whose MapLink equals the area's own Id, and recomputes fog of war for
        /// the target area.
        /// </summary>
        public void TransferHeroFromMapToAnother(Variables variablesInput, FunctionResultId resultInput, out Variables variablesOutput, out FunctionResultId resultOutput)
        {
            variablesOutput = null;
            resultOutput = FunctionResultId.Unknown;
            MapObject hero = (MapObject)variablesInput.ObjectSlot1;
            MapArea mapArea = (MapArea)variablesInput.ObjectSlot2;
            // When ObjectSlot2 is null the target area is taken from the chained NextVariables
            // bundle's ObjectSlot1.
            if (mapArea == null)
            {
                mapArea = (MapArea)variablesInput.NextVariables.ObjectSlot1;
            }
            // The hero is removed through its old MapAreaRef, so this must happen before the
            // reference is replaced on the next line.
            hero.MapAreaRef.MapObjects.Remove(hero);
            hero.MapAreaRef = mapArea;
            mapArea.MapObjects.Add(hero);
            // Only the first matching stairs are used. With no match the hero keeps its previous
            // grid position inside the new area and its visual position is not reset.
            for (int i = 0; i < mapArea.MapObjects.Count; i++)
            {
                if (mapArea.MapObjects[i].Type == MapObjectType.Stairs && mapArea.MapObjects[i].MapLink == mapArea.Id)
                {
                    hero.Position = mapArea.MapObjects[i].Position;
                    hero.SetVisualPositionFromGridPosition();
                    break;
                }
            }
            // Visibility is recomputed for the target area only, after the hero has been placed.
            AppFunctionsManager.ComputeHeroVisibility(mapArea);
        }

        /// <summary>
        /// Resolves a skull roll. A Custom intervention only raises SkullRollCompleted on the
        /// pending script and clears it; otherwise the next intervention is drawn from the
        /// intervention table, or None when the table is empty. In every case a gold change is
        /// rolled and the state moves on so UpdateGameState can apply the result.
        /// </summary>
        public void RollSkull(Variables variablesInput, FunctionResultId resultInput, out Variables variablesOutput, out FunctionResultId resultOutput)
        {
            variablesOutput = null;
            resultOutput = FunctionResultId.Unknown;
            if (AppData.Session.Azkallor.InterventionId == AzkallorInterventionId.Custom)
            {
                if (AppData.Session.Data.Script != null)
                {
                    AppData.Session.Data.Script.RaiseEvent(AdvancedScriptEventId.SkullRollCompleted);
                    // The script reference is cleared after raising the event, so a second roll
                    // cannot raise it on the same script again.
                    AppData.Session.Data.Script = null;
                }
            }
            else
            {
                // Random.Next(0, Count) returns an index from 0 to Count - 1, so every table entry
                // is equally likely; an id listed twice in the table has double the chance.
                if (AppData.Session.Azkallor.IntervetionTable.Count > 0)
                {
                    //default behavior when rolling the skull
                    AppData.Session.Azkallor.InterventionId = AppData.Session.Azkallor.IntervetionTable[AppData.Session.Random.Next(0, AppData.Session.Azkallor.IntervetionTable.Count)];
                }
                else
                {
                    AppData.Session.Azkallor.InterventionId = AzkallorInterventionId.None;
                }
            }
            // Random.Next(1, 4) yields 1, 2 or 3, so GoldChange is 20, 30 or 40; a roll of 2 gives
            // 2 * 10 + 10 = 30. It is rolled every time, but only the LoseGold intervention spends
            // it.
            AppData.Session.Azkallor.GoldChange = (AppData.Session.Random.Next(1, 4) * 10) + 10;
            // A roll made during a RollSkullEvent finishes through RollSkullEventCompleted; any
            // other roll goes to AzkallorInterventionRollSkullProccessingResults, which applies
            // InterventionId after two seconds.
            if (AppData.Session.State == InGameStateId.RollSkullEvent)
            {
                //roll is completed
                AppData.Session.State = InGameStateId.RollSkullEventCompleted;
            }
            else
            {
                AppData.Session.State = InGameStateId.AzkallorInterventionRollSkullProccessingResults;
            }
            // The click sound plays for every roll, custom or not.
            AppAudio.PlaySfx(SoundId.SkullClick);
        }

        public void DeactivateSkill(Variables variablesInput, FunctionResultId resultInput, out Variables variablesOutput, out FunctionResultId resultOutput)
        {
            variablesOutput = null;
            resultOutput = FunctionResultId.Unknown;
        }

        /// <summary>
        /// Melts down every item the object in ObjectSlot1 holds in the Blacksmith slot and turns
        /// the sum of their positive attribute values into one random crafted item, placed in the
        /// first free inventory index from 0 to 5.
        /// </summary>
        public void CraftItem(Variables variablesInput, FunctionResultId resultInput, out Variables variablesOutput, out FunctionResultId resultOutput)
        {
            variablesOutput = null;
            resultOutput = FunctionResultId.Unknown;
            MapObject mapObject = (MapObject)variablesInput.ObjectSlot1;
            //remove all items in the blacksmith slot
            List<ItemHolder> itemsToRemove = new List<ItemHolder>();
            // Blacksmith holders are collected first and removed in the next loop, so the Items
            // list is not changed while it is being indexed.
            for (int i = 0; i < mapObject.Items.Count; i++)
            {
                if (mapObject.Items[i].Slot == EquipedSlot.Blacksmith)
                {
                    itemsToRemove.Add(mapObject.Items[i]);
                }
            }
            // Only positive modifier values add to the budget: an item with +3 and -1 contributes
            // 3, and an item with only negative values contributes nothing.
            int totalValue = 0;
            for (int i = 0; i < itemsToRemove.Count; i++)
            {
                mapObject.Items.Remove(itemsToRemove[i]);
                ItemComponent component = itemsToRemove[i].Object.GetComponent<ItemComponent>();
                for (int j = 0; j < component.Attributes.Length; j++)
                {
                    ValueModifier mod = component.Attributes[j];
                    //consider only positive values
                    if (mod.Value > 0)
                    {
                        totalValue += mod.Value;
                    }
                }
            }
            //create some random item
            Random rnd = AppData.Session.Random;
            GameObject resultItem = new GameObject();
            ItemComponent item = resultItem.AddComponent<ItemComponent>();
            // Random.Next upper bounds are exclusive: Durability is 20 to 49 and Slot is the
            // ItemSlot whose value is 1 to 9.
            item.Durability = rnd.Next(20, 50);
            item.Slot = (ItemSlot)rnd.Next(1, 10);
            resultItem.Image = "../Content/Icons/gold.png";
            item.Name = item.Slot.ToString();
            item.Id = "CraftedItem";
            // Between 1 and 8 attribute rolls are tried; each is worth 1 to 5, cut down to the
            // value still left, and the loop stops as soon as the value is used up.
            int extraAttributes = rnd.Next(1, 9);
            int totalAttributeValue = 0;
            int usedAttributesCount = 0;
            // Example with totalValue 7: rolls of 4 and then 5 give +4 and +3 (the second cut to
            // the 3 left), totalValue reaches 0 and the loop stops with totalAttributeValue 7 and
            // usedAttributesCount 2. With totalValue 0 the first roll is cut to 0, one +0
            // attribute is made and the loop stops.
            for (int i = 0; i < extraAttributes; i++)
            {
                int rolled = rnd.Next(1, 6);
                if (rolled > totalValue)
                {
                    rolled = totalValue;
                }
                totalValue -= rolled;
                totalAttributeValue += rolled;
                usedAttributesCount++;
                item.Attributes[i] = new ValueModifier(rolled, ValueModifierId.Additive);
                if (totalValue <= 0)
                {
                    break;
                }
            }
            // The display name set from the slot earlier is replaced here by the total bonus, for
            // example Crafted Item +7.
            item.Name = "Crafted Item +" + totalAttributeValue.ToString();
            // The price grows with both the total and the number of attributes: total 7 over 2
            // attributes gives 100 + 100 * 7 * 2 = 1500, and the zero case gives 100.
            item.Gold = 100 + (100 * totalAttributeValue) * usedAttributesCount;
            //find a free slot
            for (int i = 0; i < 6; i++)
            {
                // Inventory indices 0 to 5 are scanned and the first one FindItem reports empty
                // receives the item; when all six are taken, no holder is added.
                ItemHolder holder = AppSupportFunctions.FindItem(mapObject.Items, EquipedSlot.Inventory, i);
                if (holder == null)
                {
                    ItemHolder createdHolder = new ItemHolder(resultItem, EquipedSlot.Inventory, i);
                    mapObject.Items.Add(createdHolder);
                    break;
                }
            }
        }

        /// <summary>
        /// Reports the lowest Equipment index from 0 to 4 that no held item occupies. Only items of
        /// type Equipment can succeed; any other type, or all five indices taken, returns false
        /// with slotIndex left at 0. Example: holdings at Equipment indices 0 and 2 give slotIndex
        /// 1.
        /// </summary>
        public bool FindEmptySlotForEquipableItem(MapObject character, ItemComponent item, out int slotIndex)
        {
            slotIndex = 0;
            if (item.Type == ItemType.Equipment)
            {
                for (int i = 0; i < 5; i++)
                {
                    bool free = true;
                    for (int j = 0; j < character.Items.Count; j++)
                    {
                        // An index counts as taken when any held item is in the Equipment slot
                        // with that index; the scan keeps going after a hit, which does not change
                        // the outcome.
                        if (character.Items[j].Slot == EquipedSlot.Equipment && character.Items[j].Index == i)
                        {
                            free = false;
                        }
                    }
                    if (free)
                    {
                        slotIndex = i;
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Moves the holder in ObjectSlot2 into the first free equipment index reported by
        /// FindEmptySlotForEquipableItem. A null holder, or no free index, leaves everything
        /// unchanged.
        /// </summary>
        public void UseBeltItem(Variables variablesInput, FunctionResultId resultInput, out Variables variablesOutput, out FunctionResultId resultOutput)
        {
            variablesOutput = null;
            resultOutput = FunctionResultId.Unknown;
            MapObject mapObject = (MapObject)variablesInput.ObjectSlot1;
            ItemHolder holder = (ItemHolder)variablesInput.ObjectSlot2;
            if (holder != null)
            {
                ItemComponent component = holder.Object.GetComponent<ItemComponent>();
                int slotIndex = 0;
                if (FindEmptySlotForEquipableItem(mapObject, component, out slotIndex))
                {
                    //equipable to inventory slot
                    if (component.Type == ItemType.Equipment)
                    {
                        holder.Slot = EquipedSlot.Equipment;
                    }
                    else if (component.Type == ItemType.Determination)
                    {
                        holder.Slot = EquipedSlot.Determination;
                    }
                    else if (component.Type == ItemType.Willpower)
                    {
                        holder.Slot = EquipedSlot.Willpower;
                    }
                    holder.Index = slotIndex;
                }
            }
        }

        /// <summary>
        /// Discards the holder in ObjectSlot2 from the object in ObjectSlot1. Equipment-slot
        /// holders are simply removed; belt holders are dropped onto the map as a PowerDrop object
        /// on an empty tile around the owner, or kept with a message when there is no such tile.
        /// Holders in any other slot are left alone.
        /// </summary>
        public void DiscardEquipment(Variables variablesInput, FunctionResultId resultInput, out Variables variablesOutput, out FunctionResultId resultOutput)
        {
            variablesOutput = null;
            resultOutput = FunctionResultId.Unknown;
            MapObject mapObject = (MapObject)variablesInput.ObjectSlot1;
            ItemHolder holder = (ItemHolder)variablesInput.ObjectSlot2;
            if (holder != null && holder.Slot == EquipedSlot.Equipment)
            {
                mapObject.Items.Remove(holder);
            }
            else if (holder != null && holder.Slot == EquipedSlot.Belt)
            {
                GridCell position = mapObject.Position;
                // position starts as the owner's tile and FindEmptyTileAroundPosition writes the
                // chosen tile into it through ref; the holder is only removed once a tile was
                // found.
                if (AppSupportFunctions.FindEmptyTileAroundPosition(mapObject.Position, mapObject.MapAreaRef, ref position))
                {
                    mapObject.Items.Remove(holder);
                    // The drop records the power's id in DropId and takes its image, display name
                    // and visual settings from the GameObject template with the same id, when such
                    // a template exists.
                    MapObject item = AppSupportFunctions.CreateMapObjectFromTemplate("PowerDrop", mapObject.MapAreaRef, position);
                    item.DropId = holder.Object.Id;
                    XmlData powerTemplate = AppData.Templates.FindTemplate("GameObject", holder.Object.Id);
                    if (powerTemplate != null)
                    {
                        item.Image = powerTemplate.GetValue("Image");
                        item.DisplayName = powerTemplate.GetValue("DisplayName");
                        // Size and DrawOffset are parsed from the VisualComponent child's string
                        // values; RenderAngle is optional and is parsed as an int only when the
                        // child defines it.
                        for (int j = 0; j < powerTemplate.Children.Count; j++)
                        {
                            if (powerTemplate.Children[j].Type == "VisualComponent")
                            {
                                item.Size = new GridCell(powerTemplate.Children[j].GetValue("Size"));
                                item.DrawOffset = new Vector2(powerTemplate.Children[j].GetValue("DrawOffset"));
                                string renderAngle = powerTemplate.Children[j].GetValue("RenderAngle");
                                if (renderAngle != null)
                                {
                                    item.RenderAngle = int.Parse(renderAngle);
                                }
                            }
                        }
                    }
                }
                else
                {
                    //no room to drop stuff
                    App.Singleton.MainPage.GameControl.MapControl.PlayNewTextEffect(string.Format("There is no space to drop this!"), mapObject.Position);
                }
            }
        }

        /// <summary>
        /// Casts the power in ObjectSlot2 from the caster in ObjectSlot1 at the cells in
        /// ObjectSlot3, using the holder in ObjectSlot4.
        /// </summary>
        public void CastSpell(Variables variablesInput, FunctionResultId resultInput, out Variables variablesOutput, out FunctionResultId resultOutput)
        {
            variablesOutput = null;
            resultOutput = FunctionResultId.Unknown;

            // Requests that arrive while StateSaveLoading is saving are dropped without any
            // message.
            if (StateSaveLoading.IsSaving)
            {
                return;
            }

            MapObject mapObject = (MapObject)variablesInput.ObjectSlot1;
            SpecialPowerComponent spell = (SpecialPowerComponent)variablesInput.ObjectSlot2;
            GridCell[] targets = (GridCell[])variablesInput.ObjectSlot3;
            ItemHolder itemHolder = (ItemHolder)variablesInput.ObjectSlot4;

            // The caster needs the ability to cast and at least one action left; otherwise a text
            // effect appears and nothing is spent.
            if (AppSupportFunctions.IsAbleToCastSpells(mapObject) && mapObject.ActionsRemaining > 0)
            {
                // The last argument is the inverse of MustBeInRange. Only a successful cast costs
                // an action point, free-action spells cost none, and every successful cast reports
                // the move through CharacterHasMadeHisMove.
                if (AppSupportFunctions.CastSpell(mapObject, targets, spell, itemHolder, !spell.MustBeInRange))
                {
                    if (!spell.IsFreeAction)
                    {
                        AppSupportFunctions.ReduceActionPoint(mapObject);
                    }
                    AppSupportFunctions.CharacterHasMadeHisMove(mapObject);
                }

            }
            else
            {
                App.Singleton.MainPage.GameControl.MapControl.PlayNewTextEffect("Not right now!", mapObject.Position);
            }
        }

        public void UseItem(Variables variablesInput, FunctionResultId resultInput, out Variables variablesOutput, out FunctionResultId resultOutput)
        {
            variablesOutput = null;
            resultOutput = FunctionResultId.Unknown;
        }

        public void ActivateSkill(Variables variablesInput, FunctionResultId resultInput, out Variables variablesOutput, out FunctionResultId resultOutput)
        {
            variablesOutput = null;
            resultOutput = FunctionResultId.Unknown;
            MapObject mapObject = (MapObject)variablesInput.ObjectSlot1;
            SpecialPowerComponent upgrade = (SpecialPowerComponent)variablesInput.ObjectSlot2;
            GridCell[] targets = (GridCell[])variablesInput.ObjectSlot3;
        }

        /// <summary>
        /// Moves the item at (Byte1 slot, Int1 index) to (Byte2 slot, Int2 index) on the character
        /// in ObjectSlot1, swapping it with whatever already sits there. The source item must
        /// exist, since its component is read without a null check.
        /// </summary>
        public void ManipulateInventoryItem(Variables variablesInput, FunctionResultId resultInput, out Variables variablesOutput, out FunctionResultId resultOutput)
        {
            variablesOutput = null;
            resultOutput = FunctionResultId.Unknown;
            MapObject character = (MapObject)variablesInput.ObjectSlot1;
            int indexFrom = variablesInput.Int1;
            int indexTo = variablesInput.Int2;
            EquipedSlot slotFrom = (EquipedSlot)variablesInput.Byte1;
            EquipedSlot slotTo = (EquipedSlot)variablesInput.Byte2;
            // item2 is null when the destination is empty; then only item1 moves and nothing is
            // swapped back.
            ItemHolder item1 = AppSupportFunctions.FindItem(character.Items, slotFrom, indexFrom);
            ItemHolder item2 = AppSupportFunctions.FindItem(character.Items, slotTo, indexTo);
            ItemComponent itemComponent1 = item1.Object.GetComponent<ItemComponent>();
            ItemComponent itemComponent2 = item2 != null ? item2.Object.GetComponent<ItemComponent>() : null;
            // Body slots only accept items whose ItemSlot matches: Head, Feet, Legs, Neck and
            // Torso each take their own kind, both finger slots take Finger items and both hand
            // slots take OneHand items. A mismatch returns YouCantEquipInThisSlot before anything
            // moves. Slots not listed here, such as inventory or belt, accept any item.
            if (slotTo == EquipedSlot.Head && itemComponent1.Slot != ItemSlot.Head)
            {
                resultOutput = FunctionResultId.YouCantEquipInThisSlot;
                return;
            }
            if (slotTo == EquipedSlot.Feet && itemComponent1.Slot != ItemSlot.Feet)
            {
                resultOutput = FunctionResultId.YouCantEquipInThisSlot;
                return;
            }
            if (slotTo == EquipedSlot.LeftFinger || slotTo == EquipedSlot.RightFinger)
            {
                if (itemComponent1.Slot != ItemSlot.Finger)
                {
                    resultOutput = FunctionResultId.YouCantEquipInThisSlot;
                    return;
                }
            }
            if (slotTo == EquipedSlot.LeftHand || slotTo == EquipedSlot.RightHand)
            {
                if (itemComponent1.Slot != ItemSlot.OneHand)
                {
                    resultOutput = FunctionResultId.YouCantEquipInThisSlot;
                    return;
                }
            }
            if (slotTo == EquipedSlot.Legs && itemComponent1.Slot != ItemSlot.Legs)
            {
                resultOutput = FunctionResultId.YouCantEquipInThisSlot;
                return;
            }
            if (slotTo == EquipedSlot.Neck && itemComponent1.Slot != ItemSlot.Neck)
            {
                resultOutput = FunctionResultId.YouCantEquipInThisSlot;
                return;
            }
            if (slotTo == EquipedSlot.Torso && itemComponent1.Slot != ItemSlot.Torso)
            {
                resultOutput = FunctionResultId.YouCantEquipInThisSlot;
                return;
            }
            // Example: moving inventory index 3 to LeftHand index 0 while a shield is there puts
            // the new item in LeftHand 0 and the shield in inventory index 3.
            item1.Slot = slotTo;
            item1.Index = indexTo;
            if (item2 != null)
            {
                item2.Index = indexFrom;
                item2.Slot = slotFrom;
            }
        }

        public void ChangeMap(Variables variablesInput, FunctionResultId resultInput, out Variables variablesOutput, out FunctionResultId resultOutput)
        {
            variablesOutput = null;
            resultOutput = FunctionResultId.Unknown;
        }

        public void CreateRandomMap(Variables variablesInput, FunctionResultId resultInput, out Variables variablesOutput, out FunctionResultId resultOutput)
        {
            resultOutput = FunctionResultId.Succesfull;
            variablesOutput = null;
        }

        public void BeginCharacterMovement(Variables variablesInput, FunctionResultId resultInput, out Variables variablesOutput, out FunctionResultId resultOutput)
        {
            variablesOutput = null;
            resultOutput = FunctionResultId.Unknown;
            PathMovementData movementData = new PathMovementData();
            movementData.Unit = (MapObject)variablesInput.ObjectSlot1;
            movementData.Path = (List<GridCell>)variablesInput.ObjectSlot2;
        }

        public void ComputeMonsterAI(Variables variablesInput, FunctionResultId resultInput, out Variables variablesOutput, out FunctionResultId resultOutput)
        {
            variablesOutput = null;
            resultOutput = FunctionResultId.Unknown;

        }

        /// <summary>
        /// Ends the current turn on request, but only while the session is in state None and no
        /// save is in progress; a request during movement, battle or dialogue is ignored.
        /// </summary>
        public void EndofTurn(Variables variablesInput, FunctionResultId resultInput, out Variables variablesOutput, out FunctionResultId resultOutput)
        {
            variablesOutput = null;
            resultOutput = FunctionResultId.Unknown;

            if (StateSaveLoading.IsSaving)
            {
                return;
            }

            if (AppData.Session.State == InGameStateId.None)
            {
                // In multiplayer only the hero whose turn it is gets ended, with the arguments 2
                // and false; with no current hero nothing happens.
                if (AppData.Session.SessionModeId == GameSessionModeId.Multiplayer)
                {
                    if (AppData.Session.HeroTurnRef != null)
                    {
                        AppData.Session.HeroTurnRef.ActionsRemaining = 0;
                        AppData.Session.HeroTurnRef.MovesRemaining = 0;
                        AppSupportFunctions.CharacterHasMadeHisMove(AppData.Session.HeroTurnRef, 2, false);
                        return;
                    }
                }
                else
                {
                    // In single player, with autofollow off or no heroes selected, every hero's
                    // actions and moves are zeroed and each reports its move with the arguments 1
                    // and false; otherwise only the leader is ended, when there is one.
                    if (!AppData.Settings.IsEnabled(GameSettingsOptionId.AutofollowEnabled) || AppData.Session.Data.SelectedHeroes.Count == 0)
                    {
                        for (int i = 0; i < AppData.Session.HeroRefs.Count; i++)
                        {
                            AppData.Session.HeroRefs[i].ActionsRemaining = 0;
                            AppData.Session.HeroRefs[i].MovesRemaining = 0;
                            AppSupportFunctions.CharacterHasMadeHisMove(AppData.Session.HeroRefs[i], 1, false);
                        }
                    }
                    else if(AppData.Session.LeaderHeroRef != null)
                    {
                        AppData.Session.LeaderHeroRef.ActionsRemaining = 0;
                        AppData.Session.LeaderHeroRef.MovesRemaining = 0;
                        AppSupportFunctions.CharacterHasMadeHisMove(AppData.Session.LeaderHeroRef, 2, false);
                    }
                }
            }
        }

        /// <summary>
        /// Advances the current dialogue by one line: it clears the speech shown for the finished
        /// line, then either ends the dialogue or starts the next line. A line whose speaker is
        /// missing or dead is skipped by calling this method again, which always ends because the
        /// index grows on every call.
        /// </summary>
        public void ContinueDialogue(Variables variablesInput, FunctionResultId resultInput, out Variables variablesOutput, out FunctionResultId resultOutput)
        {
            variablesOutput = null;
            resultOutput = FunctionResultId.Unknown;
            AppAudio.PlaySfx(SoundId.Tick);
            string speaker = AppData.Session.Data.DialogueSpeeches[AppData.Session.Data.DialogueSpeechIndex].MapObjectName;
            // A null, empty or Azkallor speaker means the line was shown in Azkallor's speech
            // bubble, so that bubble is cleared; otherwise the named map object's DialogueText is
            // cleared and it is remembered as LastSpeaker.
            if (speaker == null || speaker == string.Empty || speaker == "Azkallor")
            {
                AppData.Session.Azkallor.Speech(null);
            }
            else
            {
                AppData.Session.Data.LastSpeaker = AppHelpers.FindGlobalMapObjectWithName(AppData.Session.Map, speaker);
                if (AppData.Session.Data.LastSpeaker != null)
                {
                    AppData.Session.Data.LastSpeaker.DialogueText = null;
                }
            }
            AppData.Session.Data.DialogueSpeechIndex++;
            // Past the last line the game returns to None and FindOutWhosPlayingNextAfterDialogue
            // decides who acts next.
            if (AppData.Session.Data.DialogueSpeechIndex >= AppData.Session.Data.DialogueSpeeches.Count)
            {
                AppData.Session.State = InGameStateId.None;
                AppSupportFunctions.FindOutWhosPlayingNextAfterDialogue();
                if (AppData.Session.Data.Script != null)
                {
                    //give a chance for the dialogue to request to keep controls.
                    ScriptComponent script = AppData.Session.Data.Script;
                    // The script is detached before OnEndDialogue is raised, so a handler that
                    // starts another dialogue can install its own script without it being cleared
                    // afterwards.
                    AppData.Session.Data.Script = null;
                    script.RaiseEvent(AdvancedScriptEventId.OnEndDialogue);
                }
            }
            else
            {
                // Example: with lines for a live guard, a dead guard and Azkallor, finishing the
                // first line skips the dead guard's line through the recursive call and starts
                // Azkallor's.
                speaker = AppData.Session.Data.DialogueSpeeches[AppData.Session.Data.DialogueSpeechIndex].MapObjectName;
                MapObject speakingCharacter = AppHelpers.FindGlobalMapObjectWithName(AppData.Session.Map, AppData.Session.Data.DialogueSpeeches[AppData.Session.Data.DialogueSpeechIndex].MapObjectName);
                if (speaker == null || speaker == string.Empty || speaker == "Azkallor")
                {
                    AppData.Session.Data.TextTyper.Start(AppData.Session.Data.DialogueSpeeches[AppData.Session.Data.DialogueSpeechIndex].Text);
                }
                else if (speakingCharacter != null && !speakingCharacter.IsDead)
                {
                    // DialogueCompleted is reset so the Dialogue state can set it again once this
                    // line is fully typed; the camera then centres on the speaker.
                    speakingCharacter.DialogueCompleted = false;
                    App.Singleton.MainPage.GameControl.MapControl.CenterToObject(speakingCharacter.Position, CenterAnimationId.Default);
                    AppData.Session.Data.TextTyper.Start(AppData.Session.Data.DialogueSpeeches[AppData.Session.Data.DialogueSpeechIndex].Text);
                }
                else
                {
                    ContinueDialogue(variablesInput, resultInput, out variablesOutput, out resultOutput);
                }
            }
        }

        /// <summary>
        /// Handles a player leaving: the hero at index Byte1 is killed unless there is no session,
        /// the index is out of range, or the hero is already dead, exited or hidden.
        /// </summary>
        public void PlayerLeftGame(Variables variablesInput, FunctionResultId resultInput, out Variables variablesOutput, out FunctionResultId resultOutput)
        {
            variablesOutput = null;
            resultOutput = FunctionResultId.Unknown;
            byte heroIndex = variablesInput.Byte1;
            if (AppData.Session == null)
            {
                return;
            }
            if (heroIndex >= AppData.Session.HeroRefs.Count)
            {
                return;
            }
            if (!AppData.Session.HeroRefs[heroIndex].IsDead && !AppData.Session.HeroRefs[heroIndex].IsExitedDungeon)
            {
                if (AppData.Session.HeroRefs[heroIndex].IsHidden)
                {
                    return;
                }
                AppSupportFunctions.KillCharacter(AppData.Session.HeroRefs[heroIndex], null);
                // If it was that hero's turn, the turn is also ended with the arguments 1 and
                // false so play moves on.
                if (AppData.Session.HeroTurnRef == AppData.Session.HeroRefs[heroIndex])
                {
                    AppData.Session.HeroTurnRef.ActionsRemaining = 0;
                    AppData.Session.HeroTurnRef.MovesRemaining = 0;
                    AppSupportFunctions.CharacterHasMadeHisMove(AppData.Session.HeroTurnRef, 1, false);
                }
            }
        }

        public void PlayerTurnCompleted(Variables variablesInput, FunctionResultId resultInput, out Variables variablesOutput, out FunctionResultId resultOutput)
        {
            variablesOutput = null;
            resultOutput = FunctionResultId.Unknown;
            MapObject character = (MapObject)variablesInput.ObjectSlot1;
            AppSupportFunctions.CharacterHasMadeHisMove(character);
        }

        public void MoveCharacterInMap(Variables variablesInput, FunctionResultId resultInput, out Variables variablesOutput, out FunctionResultId resultOutput)
        {
            variablesOutput = null;
            resultOutput = FunctionResultId.Unknown;
        }

        public void MoveMonsterInMap(Variables variablesInput, FunctionResultId resultInput, out Variables variablesOutput, out FunctionResultId resultOutput)
        {
            variablesOutput = null;
            resultOutput = FunctionResultId.Unknown;
        }

        public void GainPartyExperience(Variables variablesInput, FunctionResultId resultInput, out Variables variablesOutput, out FunctionResultId resultOutput)
        {
            variablesOutput = null;
            resultOutput = FunctionResultId.Unknown;
            int gain = variablesInput.Int1;
        }

        /// <summary>
        /// Applies the result of a dice roll set up on AppData.DiceRoller. Rolling stops and the
        /// roller spends an action point whatever the outcome.
        /// </summary>
        public void DiceRoll(Variables variablesInput, FunctionResultId resultInput, out Variables variablesOutput, out FunctionResultId resultOutput)
        {
            variablesOutput = null;
            resultOutput = FunctionResultId.Unknown;
            AppData.DiceRoller.IsRolling = false;
            AppSupportFunctions.ReduceActionPoint(AppData.DiceRoller.Hero);
            // For a Jumb roll, Int1 0 is success and moves the hero onto the roll's point of
            // interest; 1 is failure and deals Lethal damage with an amount of 0; any other value
            // does nothing beyond the action point. Other roll ids have no case.
            switch (AppData.DiceRoller.RollId)
            {
                case DiceRollId.Jumb:
                    if (variablesInput.Int1 == 0)
                    {
                        //success
                        AppData.DiceRoller.Hero.Position = AppData.DiceRoller.PointOfInterest;
                        AppData.DiceRoller.Hero.SetVisualPositionFromGridPosition();
                    }
                    else if (variablesInput.Int1 == 1)
                    {
                        //failure fall to pit (fall)
                        AppSupportFunctions.ReceiveDamage(null, AppData.DiceRoller.Hero, 0, DamageType.Lethal, false);
                    }
                    break;
            }
        }

        public void ConnectOnline(Variables variablesInput, FunctionResultId resultInput, out Variables variablesOutput, out FunctionResultId resultOutput)
        {
            variablesOutput = null;
            resultOutput = FunctionResultId.Unknown;
        }

        public void ChangeCharacter(Variables variablesInput, FunctionResultId resultInput, out Variables variablesOutput, out FunctionResultId resultOutput)
        {
            variablesOutput = null;
            resultOutput = FunctionResultId.Unknown;
            MapObject mapObject = (MapObject)variablesInput.ObjectSlot1;
        }

        /// <summary>
        /// Clears the interactable object of the map object in ObjectSlot1.
        /// </summary>
        public void StopInteracting(Variables variablesInput, FunctionResultId resultInput, out Variables variablesOutput, out FunctionResultId resultOutput)
        {
            variablesOutput = null;
            resultOutput = FunctionResultId.Unknown;
            MapObject mapObject = (MapObject)variablesInput.ObjectSlot1;
            mapObject.InteractableObject = null;
        }

        /// <summary>
        /// Handles a click on tile GridCellSlot1 by the object in ObjectSlot1.
        /// DetermineInteractionTypeWithTile decides what the click means and the branches act on
        /// it: selecting another hero, teleporting, tile actions, attacking, disarming traps,
        /// taking stairs, or by default planning a walk. A walk is only planned here; the path is
        /// stored and UpdateGameState's MoveHero state carries it out step by step.
        /// </summary>
        public void PerformActionOnTile(Variables variablesInput, FunctionResultId resultInput, out Variables variablesOutput, out FunctionResultId resultOutput)
        {
            variablesOutput = null;
            resultOutput = FunctionResultId.Unknown;

            // Clicks that arrive while a save is in progress are ignored.
            if (StateSaveLoading.IsSaving)
            {
                return;
            }

            GridCell position = variablesInput.GridCellSlot1;
            MapObject mapObject = (MapObject)variablesInput.ObjectSlot1;
            byte mapAreaIndex = variablesInput.Byte1;

            // A click is player input, so the hero is marked as not AI controlled; BeginCompanions
            // sets this flag when it plans a companion's walk.
            AppData.Session.Data.IsHeroAIControlled = false;

            MapObject interactableObject = null;
            // interactableObject is filled by reference with the object the interaction concerns,
            // such as the hero to select or the stairs to enter.
            TileInteractionId interaction = AppSupportFunctions.DetermineInteractionTypeWithTile(mapObject, position, ref interactableObject);

            ItemHolder disarmHolder = null;
            // The first spellDisarmTrap holder is looked up for the disarm branches below; null
            // means this hero cannot disarm.
            for (int i = 0; i < mapObject.Items.Count; i++)
            {
                if (mapObject.Items[i].Object.Id == "spellDisarmTrap")
                {
                    disarmHolder = mapObject.Items[i];
                    break;
                }
            }

            // Clicking a tile with a visible, undisarmed trap sets the override that lets a hero
            // step onto a trap; BeginCompanions clears it again.
            if (AppSupportFunctions.TileHasVisibleUndisarmedTrap(position, mapObject.MapAreaRef))
            {
                AppData.Session.Data.ManualOverrideAllowStepToTrap = true;
            }

            // An object with an Attack of 0 clicking a tile with an enemy only shows a message and
            // does nothing else.
            if (mapObject.Attack == 0 && AppSupportFunctions.TileHasEnemyUnity(mapObject, position))
            {
                App.Singleton.MainPage.GameControl.MapControl.PlayNewTextEffect("I can't attack", mapObject.Position);
                return;
            }

            // Selecting another hero makes it the current, active and leading hero and clears the
            // group selection and the wrong-hero counter; picking the Wizard or the DwarfHero also
            // records a tutorial flag.
            if (interaction == TileInteractionId.ChangeCharacter)
            {
                App.Singleton.MainPage.GameControl.MapControl.CreateScaleSignalOnTiles(position, mapObject);
                AppData.Session.Data.SelectedHeroes.Clear();
                AppData.Session.WrongHeroTryToActCounter = 0;

                AppData.Session.HeroTurnRef = interactableObject;
                AppData.Session.Data.ActiveMapObject = interactableObject;
                AppData.Session.LeaderHeroRef = interactableObject;

                if (interactableObject.Id == "Wizard" && AppData.Checkpoint != null)
                {
                    AppData.Checkpoint.TutorialHasSelectedWizard = true;
                }
                if (interactableObject.Id == "DwarfHero" && AppData.Checkpoint != null)
                {
                    AppData.Checkpoint.TutorialHasSelectedThief = true;
                }
            }
            else if (interaction == TileInteractionId.ActivateTeleporter)
            {
                // A teleporter costs an action point and reports the move straight away, after
                // visibility is recomputed for whatever area the hero is in after the teleport.
                App.Singleton.MainPage.GameControl.ResetLastMapObjectCheckedForWalking();
                App.Singleton.MainPage.GameControl.ClearDotPath();
                App.Singleton.MainPage.GameControl.MapControl.CreateScaleSignalOnTiles(position, mapObject);
                AppSupportFunctions.PerformActionOnTile(mapObject, position, interactableObject, interaction);
                //recalculate map visibility
                AppFunctionsManager.ComputeHeroVisibility(mapObject.MapAreaRef);
                AppSupportFunctions.ReduceActionPoint(mapObject);
                AppSupportFunctions.CharacterHasMadeHisMove(mapObject);

            }
            else if (interaction == TileInteractionId.DoNothing)
            {
                //do nothing
            }
            else if (interaction == TileInteractionId.ReturnVillage
                || interaction == TileInteractionId.Pickup
                || interaction == TileInteractionId.OpenDoor
                || interaction == TileInteractionId.Search
                || interaction == TileInteractionId.OpenChest
                || interaction == TileInteractionId.ActivatePickup
                || interaction == TileInteractionId.BreakTreasure
                || interaction == TileInteractionId.InteractWithInventory
                || interaction == TileInteractionId.Interact)
            {
                // These tile actions recompute visibility after acting but spend no action point
                // and report no move in this method.
                App.Singleton.MainPage.GameControl.ResetLastMapObjectCheckedForWalking();
                App.Singleton.MainPage.GameControl.ClearDotPath();
                App.Singleton.MainPage.GameControl.MapControl.CreateScaleSignalOnTiles(position, mapObject);
                AppSupportFunctions.PerformActionOnTile(mapObject, position, interactableObject, interaction);
                //recalculate map visibility
                AppFunctionsManager.ComputeHeroVisibility(mapObject.MapAreaRef);
            }
            else if (interaction == TileInteractionId.Attack)
            {
                // With no actions left the hero says one of four random lines and the wrong-hero
                // counter grows; Random.Next(0, 4) yields 0 to 3, one value per line.
                if (mapObject.ActionsRemaining <= 0)
                {

                    AppData.Session.WrongHeroTryToActCounter++;
                    int takeTurn = AppData.Session.Random.Next(0, 4);
                    if (takeTurn == 0)
                    {
                        ScriptComponent.CharacterTalk(mapObject, "I am done for this turn!");
                    }
                    else if (takeTurn == 1)
                    {
                        ScriptComponent.CharacterTalk(mapObject, "I can do only 1 action per turn!");
                    }
                    else if (takeTurn == 2)
                    {
                        ScriptComponent.CharacterTalk(mapObject, "I used my action for this turn!");
                    }
                    else if (takeTurn == 3)
                    {
                        ScriptComponent.CharacterTalk(mapObject, "Choose another character to play!");
                    }
                    return;
                }
                // An attack clears the dotted path and is handed to
                // AppSupportFunctions.PerformActionOnTile without spending an action point in this
                // method.
                App.Singleton.MainPage.GameControl.ClearDotPath();
                App.Singleton.MainPage.GameControl.MapControl.CreateScaleSignalOnTiles(position, mapObject);
                AppSupportFunctions.PerformActionOnTile(mapObject, position, interactableObject, interaction);
            }
            else if (mapObject.Position == position && interaction == TileInteractionId.None)
            {
                // Clicking the hero's own tile when there is nothing to do there is ignored.
                return;
            }
            else if(interaction == TileInteractionId.DisarmTrap && disarmHolder == null)
            {
                // Without a disarm spell the hero only says one of three random lines; nothing is
                // spent.
                App.Singleton.MainPage.GameControl.MapControl.CreateScaleSignalOnTiles(position, mapObject);
                int rolled = AppData.Session.Random.Next(0, 3);
                if (rolled == 0)
                {
                    ScriptComponent.CharacterTalk(mapObject, "I can't disarm traps!");
                }
                else if (rolled == 1)
                {
                    ScriptComponent.CharacterTalk(mapObject, "I don't have the skills for that!");
                }
                else if (rolled == 2)
                {
                    ScriptComponent.CharacterTalk(mapObject, "I don't know anything about disarming traps!");
                }
            }
            else if (interaction == TileInteractionId.DisarmTrap)
            {
                App.Singleton.MainPage.GameControl.MapControl.CreateScaleSignalOnTiles(position, mapObject);
                // With the spell it is cast on the clicked tile, passing true where the CastSpell
                // handler passes !MustBeInRange.
                AppSupportFunctions.CastSpell(mapObject, new GridCell[1] { position }, disarmHolder.Object.GetComponent<SpecialPowerComponent>(), disarmHolder, true);
            }
            else if (interaction == TileInteractionId.EnterStairs)
            {
                // Taking stairs zeroes the hero's actions and its Movement value before
                // HeroEnterStairs runs.
                mapObject.ActionsRemaining = 0;
                mapObject.Movement = 0;
                AppSupportFunctions.HeroEnterStairs(mapObject, interactableObject);
            }
            else
            {
                // Default branch, a walk. Nothing happens for an object that cannot move, or that
                // is already on the clicked tile.
                if (AppSupportFunctions.IsAbleToMove(mapObject))
                {
                    if (mapObject.Position == position)
                    {
                        //do not move to the same place
                        return;
                    }
                    // A hero with neither actions nor moves left ends its move silently when
                    // heroes are selected as a group; otherwise it complains with one of four
                    // random lines and the wrong-hero counter grows.
                    if(mapObject.ActionsRemaining <= 0 && mapObject.MovesRemaining <= 0)
                    {
                        if (AppData.Session.Data.SelectedHeroes.Count > 0)
                        {
                            AppSupportFunctions.CharacterHasMadeHisMove(mapObject);
                            return;
                        }

                        AppData.Session.WrongHeroTryToActCounter++;
                        int takeTurn = AppHelpers.Random.Next(0, 4);
                        if (takeTurn == 0)
                        {
                            ScriptComponent.CharacterTalk(mapObject, "I am done for this turn!");
                        }
                        else if (takeTurn == 1)
                        {
                            ScriptComponent.CharacterTalk(mapObject, "I can do only 1 action per turn!");
                        }
                        else if (takeTurn == 2)
                        {
                            ScriptComponent.CharacterTalk(mapObject, "I used my action for this turn!");
                        }
                        else if (takeTurn == 3)
                        {
                            ScriptComponent.CharacterTalk(mapObject, "Choose another character to play!");
                        }
                        return;
                    }
                    //find out what is on the clicked tile first
                    List<MapObject> mapObjectOnTile = AppSupportFunctions.TilesAt(position, mapObject.MapAreaRef);
                    //check if tiles are blocked but we are the only object at that tile
                    bool isPathBlocked = false;
                    // A blocked tile orthogonally next to the hero sets isPathBlocked, which stops
                    // the walk at once with the blocked message.
                    if (AppSupportFunctions.IsTilePathBlocked(mapObject.MapAreaRef, position))
                    {
                        if (position == mapObject.Position + new GridCell(0, 1)
                            || position == mapObject.Position + new GridCell(0, -1)
                            || position == mapObject.Position + new GridCell(-1, 0)
                            || position == mapObject.Position + new GridCell(1, 0))
                        {
                            isPathBlocked = true;
                        }
                    }
                    if (isPathBlocked || (mapObjectOnTile == null || mapObjectOnTile.Count == 0 && AppSupportFunctions.AreCellsWithinMaxRange(position, mapObject.Position, 1, false)))
                    {
                        ScriptComponent.CharacterTalk(mapObject, "Can't move there, my path is blocked!");
                        return;
                    }

                    //check if we are attacking a monster that is standing in the way, and pick an adjecent tile before doing further ai computations
                    MapObject enemy = AppSupportFunctions.FindEnemyInTile(mapObject, position);
                    List<GridCell> positionChoices = new List<GridCell>();
                    if (enemy != null)
                    {
                        if (!AppSupportFunctions.IsTilePathBlocked(mapObject.MapAreaRef, position + new GridCell(-1, 0)) && !AppSupportFunctions.TileHasVisibleUndisarmedTrap(position + new GridCell(-1, 0), mapObject.MapAreaRef))
                        {
                            positionChoices.Add(position + new GridCell(-1, 0));
                        }
                        if (!AppSupportFunctions.IsTilePathBlocked(mapObject.MapAreaRef, position + new GridCell(1, 0)) && !AppSupportFunctions.TileHasVisibleUndisarmedTrap(position + new GridCell(1, 0), mapObject.MapAreaRef))
                        {
                            positionChoices.Add(position + new GridCell(1, 0));
                        }
                        if (!AppSupportFunctions.IsTilePathBlocked(mapObject.MapAreaRef, position + new GridCell(0, 1)) && !AppSupportFunctions.TileHasVisibleUndisarmedTrap(position + new GridCell(0, 1), mapObject.MapAreaRef))
                        {
                            positionChoices.Add(position + new GridCell(0, 1));
                        }
                        if (!AppSupportFunctions.IsTilePathBlocked(mapObject.MapAreaRef, position + new GridCell(0, -1)) && !AppSupportFunctions.TileHasVisibleUndisarmedTrap(position + new GridCell(0, -1), mapObject.MapAreaRef))
                        {
                            positionChoices.Add(position + new GridCell(0, -1));
                        }
                    }
                    else
                    {
                        positionChoices.Add(position);
                    }
                    //since our tile is blocked, we want to allow us to move to an adjecent tile. We will check all 4 adjecent tiles to the desired tile and find the shortest path from each
                    bool found = false;
                    List<PathFinderNode> final = null;
                    FunctionResultId result;
                    float len = float.MaxValue;
                    GridCell final2 = new GridCell(0,0);
                    // Each candidate is pathed within the hero's remaining moves, and the one with
                    // the fewest path nodes is kept in final2; on a tie the earlier candidate
                    // wins, in the order x - 1, x + 1, y + 1, y - 1.
                    for (int i = 0; i < positionChoices.Count; i++)
                    {
                        result = AppSupportFunctions.FindAStarPathBetweenTiles(mapObject.MapAreaRef, mapObject, positionChoices[i], mapObject.Position, false, mapObject.MovesRemaining, false, true, out final, false);
                        if (result == FunctionResultId.Succesfull)
                        {
                            found = true;
                            if (final.Count < len)
                            {
                                final2 = positionChoices[i];
                                len = final.Count;
                            }
                        }
                    }
                    positionChoices.Remove(final2);
                    // After the loop final holds the last candidate's path, not the best one, so
                    // the best candidate is pathed again to put its nodes back into final.
                    if (len != float.MaxValue)
                    {
                        result = AppSupportFunctions.FindAStarPathBetweenTiles(mapObject.MapAreaRef, mapObject, final2, mapObject.Position, false, mapObject.MovesRemaining, false, true, out final, false);
                        if (result == FunctionResultId.Succesfull)
                        {
                            found = true;
                        }
                    }
                    //if path was not found, we try a path that allows passing through blocked tiles
                    if (!found)
                    {
                        //we need to make sure to find a path that is short enough to be able to handle it with all remaining move points from hero
                        result = AppSupportFunctions.FindAStarPathBetweenTiles(mapObject.MapAreaRef, mapObject, position, mapObject.Position, false, mapObject.MovesRemaining, true, out final, false);
                        // A path from the relaxed search is accepted only when its first step,
                        // final[1] turned into an absolute cell by adding the area's X and Y, is
                        // not blocked for this hero.
                        GridCell final3 = new GridCell(0, 0);
                        if (result == FunctionResultId.Succesfull)
                        {
                            final3 = new GridCell(mapObject.MapAreaRef.X + final[1].X, mapObject.MapAreaRef.Y + final[1].Y);
                        }
                        if (result == FunctionResultId.Succesfull && !AppSupportFunctions.IsTilePathBlocked(mapObject.MapAreaRef, final3, false, true, mapObject))
                        {
                            found = true;
                        }
                    }
                    //if still not, we will attempt to clicked another part of the monster/character so we can bypass complexities
                    if (!found)
                    {
                        //find out what is on the clicked tile first
                        List<MapObject> temp = AppSupportFunctions.TilesAt(position, mapObject.MapAreaRef);
                        // Last resort for objects bigger than one cell: each cell of the clicked
                        // object's footprint is tried in row order and the first reachable one
                        // replaces the clicked position. Example: a 2x2 monster at (8,3) tries
                        // (8,3), (9,3), (8,4) and (9,4).
                        if (temp != null)
                        {
                            for (int i = 0; i < temp.Count; i++)
                            {
                                if (temp[i].Size.X > 1 || temp[i].Size.Y > 1)
                                {
                                    for (int y = 0; y < temp[i].Size.Y; y++)
                                    {
                                        for (int x = 0; x < temp[i].Size.X; x++)
                                        {
                                            result = AppSupportFunctions.FindAStarPathBetweenTiles(mapObject.MapAreaRef, mapObject, temp[i].Position + new GridCell(x, y), mapObject.Position, false, mapObject.MovesRemaining, false, true, out final, false);
                                            if (result == FunctionResultId.Succesfull)
                                            {
                                                //if we found a path between tiles, we will set this point to be the position and pass it to the movement path
                                                position = temp[i].Position + new GridCell(x, y);
                                                found = true;
                                                break;
                                            }
                                        }
                                        if (found)
                                        {
                                            break;
                                        }
                                    }
                                }
                                if (found)
                                {
                                    break;
                                }
                            }
                        }
                    }
                    if (found)
                    {
                        //transform the grid cells to non relative
                        List<GridCell> path = new List<GridCell>(final.Count);
                        int i;
                        // final[0] is the hero's own cell, so the walk path starts at index 1;
                        // path nodes are relative to the area and get the area's X and Y added.
                        for (i = 1; i < final.Count; i++)
                        {
                            path.Add(new GridCell(final[i].X + mapObject.MapAreaRef.X, final[i].Y + mapObject.MapAreaRef.Y));
                        }
                        //check a last time, if the last tile in path results in a length greater than available movement points, find another path with all areas allowed instead. there might be traps between that we want moving unit to avoid.
                        GridCell lastCell = new GridCell(final[final.Count - 1].X + mapObject.MapAreaRef.X, final[final.Count - 1].Y + mapObject.MapAreaRef.Y);
                        //final.Count - 1 includes the starting unit position, which is why we do -1
                        if (final.Count - 1 > mapObject.MovesRemaining)
                        {
                            //we need to make sure to find a path that is short enough to be able to handle it with all remaining move points from hero
                            List<PathFinderNode> final5;
                            // Example: with 4 moves left and a normal path of 7 nodes (6 steps),
                            // the relaxed search runs; its path replaces the normal one if it has
                            // fewer than 4 nodes or if its last cell is closer to the clicked tile
                            // than the normal path's last cell.
                            result = AppSupportFunctions.FindAStarPathBetweenTiles(mapObject.MapAreaRef, mapObject, position, mapObject.Position, false, mapObject.MovesRemaining, true, true, out final5, false);
                            if (result == FunctionResultId.Succesfull)
                            {
                                GridCell final6 = new GridCell(final5[final5.Count - 1].X + mapObject.MapAreaRef.X, final5[final5.Count - 1].Y + mapObject.MapAreaRef.Y);
                                float distance = GridCell.Distance(lastCell, position);
                                float distance2 = GridCell.Distance(final6, position);
                                if (final5.Count < mapObject.MovesRemaining || distance2 < distance)
                                {
                                    final = final5;
                                    path.Clear();
                                    for (i = 1; i < final.Count; i++)
                                    {
                                        path.Add(new GridCell(final[i].X + mapObject.MapAreaRef.X, final[i].Y + mapObject.MapAreaRef.Y));
                                    }
                                }
                            }                          
                        }

                        // The clicked tile is appended when the path stops short of it, as in the
                        // enemy case where the path ends beside the enemy; MoveHero then finds the
                        // interaction at that final waypoint.
                        if (path[path.Count - 1] != position)
                        {
                            path.Add(position);
                        }

                        //if path dots are visible, we click first time to activate with mouse. avoid errors with teampath
                        if (AppData.Settings.IsEnabled(GameSettingsOptionId.ShowPathBeforeMoving))
                        {
                            // With ShowPathBeforeMoving on, a click only draws the dotted path
                            // unless dots are already shown and end on this same tile, so the walk
                            // starts on the second click at the same destination.
                            if (QuadTreePresentationList.MovementOverlayLayerDots.Count == 0 || position != App.Singleton.MainPage.GameControl.DotPathEndPoint)
                            {
                                App.Singleton.MainPage.GameControl.CreateDotPath(path, mapObject, position);
                                return;
                            }
                        }
                        //we need the exact path that we commit to, in our list, so that the next update we can proces it correctly. not the generic recomputed path
                        App.Singleton.MainPage.GameControl.MapControl.CreateScaleSignalOnTiles(position, mapObject);
                        // LastPathHeroMoved records the hero's starting cell followed by the
                        // committed path.
                        AppData.Session.Data.LastPathHeroMoved.Clear();
                        AppData.Session.Data.LastPathHeroMoved.Add( new GridCell(mapObject.MapAreaRef.X + final[0].X, mapObject.MapAreaRef.Y + final[0].Y));
                        AppData.Session.Data.LastPathHeroMoved.AddRange(path);
                        // From here the MoveHero state walks ActiveMapObjectMovementPath from
                        // waypoint 0, one waypoint per step.
                        AppData.Session.State = InGameStateId.MoveHero;
                        AppData.Session.Data.ActiveMapObjectMovementPath = path;
                        AppData.Session.Data.MovementWaypointIndex = 0;
                        if (AppData.Checkpoint != null)
                        {
                            AppData.Checkpoint.TutorialHasUsedMoveFirsTime = true;
                        }
                        // The group movement list is emptied because this walk belongs to a single
                        // hero.
                        AppData.Session.Data.HeroesMovingThisTurn.Clear();
                    }
                    else
                    {
                        ScriptComponent.CharacterTalk(mapObject, "Can't move there, my path is blocked!");
                    }
                }
            }
        }

        public void LoadTemplates(Variables variablesInput, FunctionResultId resultInput, out Variables variablesOutput, out FunctionResultId resultOutput)
        {
            variablesOutput = null;
            resultOutput = FunctionResultId.Unknown;
            Stream sessionMods = null, dlc = null;
            TemplateMonster mergedTemplates = new TemplateMonster();
            if (sessionMods != null)
            {
                mergedTemplates.Load(sessionMods);
                sessionMods.Close();
            }
            if (dlc != null)
            {
                mergedTemplates.Load(dlc);
                dlc.Close();
            }
            // AppData.Templates is replaced by the newly built TemplateMonster.
            AppData.Templates = mergedTemplates;
        }

        /// <summary>
        /// Updates fog of war for one map area: it marks sight blockers, traces a straight line
        /// from every hero to each tile within distance 8, marks each crossed tile visible and
        /// discovered up to and including the first blocker, and then wakes monsters and raises
        /// OnExplored scripts on tiles discovered for the first time. It only ever sets tiles
        /// visible or discovered and never clears them.
        /// </summary>
        public void ComputeHeroVisibility(Variables variablesInput, FunctionResultId resultInput, out Variables variablesOutput, out FunctionResultId resultOutput)
        {
            variablesOutput = null;
            resultOutput = FunctionResultId.Unknown;
            MapArea mapArea = (MapArea)variablesInput.ObjectSlot1;

            //no visibility computation when fog of war is disabled on this map
            if (mapArea.MapRef.FogofWarDisabled)
            {
                return;
            }
            
            // Heroes are characters in the teams HeroesA to HeroesD, gathered in that order; the
            // order decides which hero counts as explorer when several see a new tile in the same
            // call.
            List<MapObject> heroesInTeamA = AppHelpers.FindMapbojectInTeamAndType(mapArea, "HeroesA", MapObjectType.Character);
            List<MapObject> heroesInTeamB = AppHelpers.FindMapbojectInTeamAndType(mapArea, "HeroesB", MapObjectType.Character);
            List<MapObject> heroesInTeamC = AppHelpers.FindMapbojectInTeamAndType(mapArea, "HeroesC", MapObjectType.Character);
            List<MapObject> heroesInTeamD = AppHelpers.FindMapbojectInTeamAndType(mapArea, "HeroesD", MapObjectType.Character);
            
            List<MapObject> allHeroes = new List<MapObject>();
            allHeroes.AddRange(heroesInTeamA);
            allHeroes.AddRange(heroesInTeamB);
            allHeroes.AddRange(heroesInTeamC);
            allHeroes.AddRange(heroesInTeamD);

            // The static buffers are reused between calls and reallocated only when the tile count
            // differs from the last area's; they are then cleared so nothing carries over from the
            // previous call.
            if (computeVisExploredBy == null || computeVisExploredBy.Length != mapArea.Tiles.Length)
            {
                computeVisExploredBy = new MapObject[mapArea.Tiles.Length];
                computeVisNewTilesVisible = new bool[mapArea.Tiles.Length];
                computeVisTileSightStatus = new bool[mapArea.Tiles.Length];
            }
            Array.Clear(computeVisExploredBy, 0, computeVisExploredBy.Length);
            Array.Clear(computeVisNewTilesVisible, 0, computeVisNewTilesVisible.Length);
            Array.Clear(computeVisTileSightStatus, 0, computeVisTileSightStatus.Length);
            
            // Every cell of a sight-blocking object's footprint is marked; a 2x1 blocker at (3,5)
            // marks (3,5) and (4,5).
            for (int i = 0; i < mapArea.MapObjects.Count; i++)
            {
                MapObject mapObject = mapArea.MapObjects[i];
                for (int y = 0; y < mapObject.Size.Y; y++)
                {
                    for (int x = 0; x < mapObject.Size.X; x++)
                    {
                        if (AppSupportFunctions.IsSightBlocker(mapObject))
                        {
                            computeVisTileSightStatus[AppHelpers.GetSingleMapRelativeIndex(mapObject.Position + new GridCell(x, y), mapArea)] = true;
                        }
                    }
                }
            }
            // A tile with no objects at all also blocks sight.
            for (int i = 0; i < mapArea.Tiles.Length; i++)
            {
                if (mapArea.Tiles[i].Count == 0)
                {
                    computeVisTileSightStatus[i] = true;
                }
            }
            for (int k = 0; k < allHeroes.Count; k++)
            {
                // The hero's own tile is always discovered and visible, because the line tracing
                // below never visits its starting cell.
                GridCell positionCurrentHero = AppHelpers.GetRelativePosition(allHeroes[k]);
                // The visibility arrays are row-major, index y * Width + x; in a 20-wide area the
                // cell (3,2) is index 43.
                mapArea.TilesDiscovered[positionCurrentHero.Y * mapArea.Width + positionCurrentHero.X] = true;
                mapArea.TilesVisible[positionCurrentHero.Y * mapArea.Width + positionCurrentHero.X] = true;
                for (int y = 0; y < mapArea.Height; y++)
                {
                    for (int x = 0; x < mapArea.Width; x++)
                    {
                        GridCell cell01 = positionCurrentHero;
                        GridCell cell02 = new GridCell(x, y);
                        //only tiles within a range of 8 are considered, lines are traced with bresenham
                        if (Vector2.Distance(new Vector2(cell01.X, cell01.Y), new Vector2(cell02.X, cell02.Y)) > 8)
                        {
                            // Only tiles at a Euclidean distance of at most 8 are traced; a tile 6
                            // across and 6 down (distance about 8.49) is skipped.
                            continue;
                        }
                        // Bresenham line from the hero to (x, y). For steep lines, where y changes
                        // more than x, both ends are swapped to (y, x) so the loop always steps
                        // one x at a time, and xp and yp swap them back when indexing.
                        bool steep = System.Math.Abs(cell02.Y - cell01.Y) > System.Math.Abs(cell02.X - cell01.X);
                        GridCell temp;
                        if (steep)
                        {
                            temp = new GridCell(cell01.X, cell01.Y);
                            cell01 = new GridCell(temp.Y, temp.X);
                            temp = cell02;
                            cell02 = new GridCell(temp.Y, temp.X);
                        }
                        int deltaX = System.Math.Abs(cell02.X - cell01.X);
                        int deltaY = System.Math.Abs(cell02.Y - cell01.Y);
                        int error = 0;
                        int deltaError = deltaY;
                        int yStep = 0;
                        int xStep = 0;
                        int y2 = cell01.Y;
                        int x2 = cell01.X;
                        if (cell01.Y < cell02.Y)
                        {
                            yStep = 1;
                        }
                        else
                        {
                            yStep = -1;
                        }
                        if (cell01.X < cell02.X)
                        {
                            xStep = 1;
                        }
                        else
                        {
                            xStep = -1;
                        }
                        int xp = 0;
                        int yp = 0;
                        // Example from the hero at (0,0) to (4,2): deltaX 4, deltaY 2. The first
                        // step gives (1,0); then error is 4 and 2 * 4 > 4, so y steps and error
                        // drops to 0, giving (2,1); then (3,1) and (4,2). When the target is the
                        // hero's own tile the loop does not run.
                        while (x2 != cell02.X)
                        {
                            x2 += xStep;
                            error += deltaError;
                            if ((2 * error) > deltaX)
                            {
                                y2 += yStep;
                                error -= deltaX;
                            }
                            if (steep)
                            {
                                xp = y2;
                                yp = x2;
                            }
                            else
                            {
                                xp = x2;
                                yp = y2;
                            }
                            int referenceCellIndex = yp * mapArea.Width + xp;
                            // Only the first trace to reach an undiscovered tile records it as new
                            // and stores its hero, because the lines below mark it discovered; so
                            // the explorer is the first hero in team order whose line got there.
                            if (!mapArea.TilesDiscovered[referenceCellIndex])
                            {
                                computeVisNewTilesVisible[referenceCellIndex] = true;
                                computeVisExploredBy[referenceCellIndex] = allHeroes[k];
                            }
                            mapArea.TilesVisible[referenceCellIndex] = true;
                            mapArea.TilesDiscovered[referenceCellIndex] = true;
                            // The blocking tile itself is marked before the line stops, so a
                            // blocker is seen but the tiles behind it on this line are not.
                            if (computeVisTileSightStatus[referenceCellIndex])
                            {
                                break;
                            }
                        }
                    }
                }
            }
            //newly found tiles get their scripts checked if they contain anything, to allow us to alarm
            for (int i = 0; i < computeVisNewTilesVisible.Length; i++)
            {
                // On each new tile, a character of type Monster that is neither a trigger nor
                // hidden is woken.
                if (computeVisNewTilesVisible[i])
                {
                    List<MapObject> objectsOnTile = mapArea.Tiles[i];
                    for (int j = 0; j < objectsOnTile.Count; j++)
                    {
                        GridCell relativePosition = AppHelpers.GetRelativePosition(objectsOnTile[j]);
                        if (objectsOnTile[j].Type == MapObjectType.Character && objectsOnTile[j].CharacterType == CharacterTypeId.Monster && !objectsOnTile[j].IsTrigger && !objectsOnTile[j].IsHidden)
                        {
                            objectsOnTile[j].IsMonsterAwake = true;
                        }
                        // Scripted objects on a new tile get ClearValues with the first hero that
                        // saw the tile and with the object's area, and then OnExplored is raised.
                        ScriptComponent script = objectsOnTile[j].GetComponent<ScriptComponent>();
                        if (script != null && computeVisExploredBy[i] != null)
                        {
                            script.ClearValues(computeVisExploredBy[i], objectsOnTile[j].MapAreaRef);
                            script.RaiseEvent(AdvancedScriptEventId.OnExplored);
                        }
                    }
                }
            }
            App.Singleton.MainPage.GameControl.ResetLastMapObjectCheckedForWalking();
        }

        /// <summary>
        /// Removes the object in ObjectSlot1 from its area: from its tile's bucket when the area
        /// has a tile index, then from MapObjects, and finally clears MapAreaRef. The order
        /// matters, since both lists are reached through MapAreaRef.
        /// </summary>
        public void DestroyMapObject(Variables variablesInput, FunctionResultId resultInput, out Variables variablesOutput, out FunctionResultId resultOutput)
        {
            variablesOutput = null;
            resultOutput = FunctionResultId.Unknown;
            MapObject mapObject = (MapObject)variablesInput.ObjectSlot1;
            // When the area has no Tiles index only the MapObjects list is updated.
            if (mapObject.MapAreaRef.Tiles != null)
            {
                mapObject.MapAreaRef.Tiles[AppHelpers.GetSingleMapRelativeIndex(mapObject)].Remove(mapObject);
            }
            mapObject.MapAreaRef.MapObjects.Remove(mapObject);
            mapObject.MapAreaRef = null;
        }

        /// <summary>
        /// Activates the teleporter linked from the trigger in ObjectSlot1: the object named by
        /// LinkToObject, searched across the whole map, is unhidden, and every hero-team character
        /// on the trigger tile is moved to its position and area. Nothing happens when no object
        /// has that name.
        /// </summary>
        public void TeleporterActivated(Variables variablesInput, FunctionResultId resultInput, out Variables variablesOutput, out FunctionResultId resultOutput)
        {
            variablesOutput = null;
            resultOutput = FunctionResultId.Unknown;
            MapObject triggerObject = (MapObject)variablesInput.ObjectSlot1;
            //find the teleporter
            MapObject reference = AppHelpers.FindGlobalMapObjectWithName(triggerObject.MapAreaRef.MapRef, triggerObject.LinkToObject);
            if (reference != null)
            {
                reference.IsHidden = false;
                //move all units currently on the activator tile (us)
                List<MapObject> itemsAtPosition = AppHelpers.FindMapbojectsOnTile(triggerObject.MapAreaRef, triggerObject.Position.X, triggerObject.Position.Y);

                for (int j = 0; j < itemsAtPosition.Count; j++)
                {
                    // Only objects whose Team starts with Heroes are considered, and among those
                    // only characters are moved; visibility is recomputed for the destination area
                    // after each move.
                    if (itemsAtPosition[j].Team == null || !itemsAtPosition[j].Team.StartsWith("Heroes"))
                    {
                        continue;
                    }
                    if (itemsAtPosition[j].Type == MapObjectType.Character)
                    {
                        AppSupportFunctions.AlterPosition(itemsAtPosition[j], reference.Position, reference.MapAreaRef);
                        itemsAtPosition[j].SetVisualPositionFromGridPosition();
                        AppFunctionsManager.ComputeHeroVisibility(itemsAtPosition[j].MapAreaRef);
                    }
                }
            }
        }

        /// <summary>
        /// Repairs the item at index Int1 of the object's items for 2 gold per missing durability
        /// point, paid from the purse AppHelpers picks for this hero. Example: Durability 40 with
        /// 25 remaining costs (40 - 25) * 2 = 30 gold.
        /// </summary>
        public void RepairItem(Variables variablesInput, FunctionResultId resultInput, out Variables variablesOutput, out FunctionResultId resultOutput)
        {
            variablesOutput = null;
            resultOutput = FunctionResultId.Unknown;
            MapObject mapObject = (MapObject)variablesInput.ObjectSlot1;
            ItemComponent item = mapObject.Items[variablesInput.Int1].Object.GetComponent<ItemComponent>();
            int gold = AppHelpers.GetGoldFromHeroOrPary(mapObject);
            int repairDamage = item.Durability - item.DurabilityRemaining;
            int repairCost = repairDamage * 2;
            // A cost above the available gold returns NotEnoughGold and changes nothing; an exact
            // amount is accepted and leaves 0. A fully repaired item costs 0.
            if (repairCost > gold)
            {
                resultOutput = FunctionResultId.NotEnoughGold;
                return;
            }
            gold -= repairCost;
            AppHelpers.SetGoldFromHeroOrPary(mapObject, gold);
            item.DurabilityRemaining = item.Durability;
        }

        /// <summary>
        /// Sells from the holder in ObjectSlot2 into PartyGold. Bulk holders sell the whole stack
        /// at one ninth of Gold each, with integer division: Gold 100 and a stack of 4 pays 100 / 9
        /// = 11, times 4 = 44. Other holders sell one unit for the full Gold.
        /// </summary>
        public void SellItem(Variables variablesInput, FunctionResultId resultInput, out Variables variablesOutput, out FunctionResultId resultOutput)
        {
            variablesOutput = null;
            resultOutput = FunctionResultId.Unknown;
            MapObject mapObject = (MapObject)variablesInput.ObjectSlot1;
            ItemHolder holderPower = (ItemHolder)variablesInput.ObjectSlot2;
            int price = holderPower.Object.GetComponent<SpecialPowerComponent>().Gold;
            if (holderPower.Object.GetComponent<SpecialPowerComponent>().IsBulk)
            {
                //if bulk, sellprice is one 9th of the gold value x count
                price = holderPower.Object.GetComponent<SpecialPowerComponent>().Gold / 9;
                price *= holderPower.Stack;
                AppData.Session.PartyGold += price;
                holderPower.Stack = 0;
            }
            else
            {
                AppData.Session.PartyGold += holderPower.Object.GetComponent<SpecialPowerComponent>().Gold;
                holderPower.Stack--;
            }
            if (holderPower.Stack <= 0)
            {
                // The holder is removed once its stack reaches 0 or below; a bulk sale always gets
                // here, a single sale only when it sold the last unit.
                mapObject.Items.Remove(holderPower);
            }
        }

        /// <summary>
        /// Buys the GameObject in ObjectSlot2 for the object in ObjectSlot1, paying its
        /// SpecialPowerComponent Gold from PartyGold.
        /// </summary>
        public void PurchaseItem(Variables variablesInput, FunctionResultId resultInput, out Variables variablesOutput, out FunctionResultId resultOutput)
        {
            variablesOutput = null;
            resultOutput = FunctionResultId.Unknown;
            GameObject item = (GameObject)variablesInput.ObjectSlot2;
            MapObject mapObject = (MapObject)variablesInput.ObjectSlot1;
            int price = item.GetComponent<SpecialPowerComponent>().Gold;
            //check if we have enough gold
            if (price > AppData.Session.PartyGold)
            {
                // A price above the party's gold returns NotEnoughGold before anything is paid; an
                // exact match is allowed and leaves 0.
                resultOutput = FunctionResultId.NotEnoughGold;
                return;
            }
            AppData.Session.PartyGold -= price;
            ItemHolder createdItemHolder = AppSupportFunctions.CreateHolderPower(item.Id, mapObject);
            // Bulk powers arrive with a full stack of AppConstants.MaxStackPerPower instead of a
            // single unit.
            if (createdItemHolder != null && item.GetComponent<SpecialPowerComponent>().IsBulk)
            {
                createdItemHolder.Stack = AppConstants.MaxStackPerPower;
            }
            // Buying spellDetectTraps or spellDisarmTrap records the matching tutorial flag when a
            // checkpoint exists.
            if (item.Id == "spellDetectTraps")
            {
                if (AppData.Checkpoint != null)
                {
                    AppData.Checkpoint.TutorialVillageBuyDetectTraps = true;
                }
            }
            else if(item.Id == "spellDisarmTrap")
            {
                if (AppData.Checkpoint != null)
                {
                    AppData.Checkpoint.TutorialVillageBuyDisarmTraps = true;
                }
            }
        }

        /// <summary>
        /// Forwards the attacker, the defender, and the defence and damage values from Int1 and
        /// Int2 to AppSupportFunctions.AttackCharacter.
        /// </summary>
        public void AttackCharacter(Variables variablesInput, FunctionResultId resultInput, out Variables variablesOutput, out FunctionResultId resultOutput)
        {
            variablesOutput = null;
            resultOutput = FunctionResultId.Unknown;
            MapObject attacker = (MapObject)variablesInput.ObjectSlot1;
            MapObject defender = (MapObject)variablesInput.ObjectSlot2;
            int defence = variablesInput.Int1;
            int damage = variablesInput.Int2;
            AppSupportFunctions.AttackCharacter(attacker, defender, defence, damage);
        }

        /// <summary>
        /// Only sets a flag, and only during the Dialogue state; UpdateGameState's Dialogue case
        /// reads it on its next run and ends the dialogue.
        /// </summary>
        public void SkipDialogue(Variables variablesInput, FunctionResultId resultInput, out Variables variablesOutput, out FunctionResultId resultOutput)
        {
            variablesOutput = null;
            resultOutput = FunctionResultId.Unknown;
            if (AppData.Session.State == InGameStateId.Dialogue)
            {
                AppData.Session.Data.SkipDialogue = true;
            }
        }

        /// <summary>
        /// Turns a path search result from NextVariables.ObjectSlot1 into monster movement. A
        /// failed search moves on to the next monster.
        /// </summary>
        public void CreateMonsterMovementFromAStarResult(Variables variablesInput, FunctionResultId resultInput, out Variables variablesOutput, out FunctionResultId resultOutput)
        {
            variablesOutput = null;
            resultOutput = FunctionResultId.Unknown;
            MapObject monster = (MapObject)variablesInput.ObjectSlot1;
            if (resultInput == FunctionResultId.Succesfull)
            {
                List<PathFinderNode> foundpath = (List<PathFinderNode>)variablesInput.NextVariables.ObjectSlot1;
                List<GridCell> newPath = new List<GridCell>(foundpath.Count);
                // Nodes 1 to Count - 2 are kept, dropping the monster's own cell and the last
                // node. Example: nodes (2,2), (3,2), (4,2), (5,2) in an area at (10,0) give the
                // path (13,2), (14,2).
                for (int i = 1; i < foundpath.Count - 1; i++)
                {
                    newPath.Add(new GridCell(foundpath[i].X + monster.MapAreaRef.X, foundpath[i].Y + monster.MapAreaRef.Y));
                }

                AppFunctionsManager.MoveMonsterInMap(monster, newPath, 0, 0);
                return;
            }
            AppData.Session.State = InGameStateId.BeginMonstersTurn;
        }

        /// <summary>
        /// Runs the path search for the area, object and two cells in the input slots, limited by
        /// the object's remaining moves, with Bool1 as the first flag. On success the node list
        /// goes into a new bundle's ObjectSlot1; otherwise the output bundle stays null and the
        /// result carries the failure.
        /// </summary>
        public void FindAStarPathBetweenTiles(Variables variablesInput, FunctionResultId resultInput, out Variables variablesOutput, out FunctionResultId resultOutput)
        {
            variablesOutput = null;
            resultOutput = FunctionResultId.Unknown;
            List<PathFinderNode> final = null;
            MapArea mapArea = (MapArea)variablesInput.ObjectSlot1;
            MapObject sourceObject = (MapObject)variablesInput.ObjectSlot2;
            GridCell source = variablesInput.GridCellSlot1;
            GridCell target = variablesInput.GridCellSlot2;
            resultOutput = AppSupportFunctions.FindAStarPathBetweenTiles(mapArea, sourceObject, source, target, variablesInput.Bool1, sourceObject.MovesRemaining, false, out final, false);
            if (resultOutput == FunctionResultId.Succesfull)
            {
                variablesOutput = Variables.Create();
                variablesOutput.ObjectSlot1 = final;
            }
        }
        #region Update State Machine
        /// <summary>
        /// Running-clock time at which the current state was first seen; every timed state measures
        /// elapsedTimeStart minus this value.
        /// </summary>
        private float LastTimeStateChanged = 0;
        /// <summary>
        /// State recorded by the previous UpdateGameState run. A current state that differs from it
        /// is being run for the first time; writing to it directly, as BattleAttack and
        /// BeginMonstersTurn do, makes the next run treat the state as newly entered.
        /// </summary>
        private InGameStateId LastState = InGameStateId.None;
        /// <summary>
        /// Collects frame time in FinalBossDefeated to space out the monster kills.
        /// </summary>
        private float StateTimerHelper;
        private int phase;
        /// <summary>
        /// Update state machine
        /// </summary>
        /// <param name="elapsedTime">Time that has passed</param>
        public void UpdateGameState(float elapsedTime, float elapsedTimeStart)
        {
            // Runs one step of the in-game state machine. elapsedTime is the time since the last
            // call and elapsedTimeStart a running clock. Nothing runs without a session, outside
            // AppState.Game, or while the pause or encyclopedia grid is visible.
            if (AppData.Session == null)
            {
                return;
            }
            if (AppData.State != AppState.Game)
            {
                return;
            }

            InGameStateId oldState = AppData.Session.State;
            // lastState, and lastStateTemp taken further down, both hold LastState as it stood
            // before this run, so a state that differs from them is being run for the first time.
            InGameStateId lastState = LastState;
            if (App.Singleton.MainPage.pauseGrid.IsVisible())
            {
                return;
            }
            if (App.Singleton.MainPage.GameControl.EncyclopediaGrid.IsVisible())
            {
                return;
            }
            // When at least one hero exists, none is still in the dungeon (each is dead or exited)
            // and no end, load, victory or dialogue state is running, the defeat sequence starts.
            bool oneAlive = false;
            for (int i = 0; i < AppData.Session.HeroRefs.Count; i++)
            {
                if (!AppData.Session.HeroRefs[i].IsDead && !AppData.Session.HeroRefs[i].IsExitedDungeon)
                {
                    oneAlive = true;
                    break;
                }
            }
            if (AppData.Session.HeroRefs.Count > 0 && AppData.Session.State != InGameStateId.DeathGameOver && !oneAlive && AppData.Session.State != InGameStateId.BeginDeathGameOver && AppData.Session.State != InGameStateId.LoadCheckpoint && AppData.Session.State != InGameStateId.VictoryScreen && AppData.Session.State != InGameStateId.Dialogue)
            {
                AppData.Session.State = InGameStateId.BeginDeathGameOver;
            }
            // While the boss is defeated and the game has not ended, the state is forced to
            // FinalBossDefeated on every run; that case sets GameEnded once its closing dialogue
            // is queued, which releases it. The border lerp is reset when the current state
            // differs from the last recorded one.
            if (AppData.Session.Data.BossDefeated && !AppData.Session.Data.GameEnded)
            {
                if (AppData.Session.State != LastState)
                {
                    App.Singleton.MainPage.GameControl.EnemyTurnBorderLerp = 0;
                }
                AppData.Session.State = InGameStateId.FinalBossDefeated;
            }
            InGameStateId lastStateTemp = LastState;
            // A state set since the last run, including by the two checks above, is stamped with
            // the running clock here, so timed states count from the start of this run.
            if (LastState != AppData.Session.State)
            {
                LastTimeStateChanged = elapsedTimeStart;
                LastState = AppData.Session.State;
            }
            float elapsedSec;
            switch (AppData.Session.State)
            {
                // FadingIn: once the black screen has collapsed, the state is set to None before
                // the map's OnStart script runs, so the script can move the game into another
                // state such as a dialogue. If it stays None and no hero has both actions and
                // moves left, HeroRefs[0] reports its move so play advances.
                case InGameStateId.FadingIn:
                    if (App.Singleton.MainPage.BlackScreen.Visibility == Visibility.Collapsed)
                    {
                        AppData.Session.State = InGameStateId.None;
                        AppData.Session.Map.Script.RaiseEvent(AdvancedScriptEventId.OnStart);
                        if (AppData.Session.State == InGameStateId.None)
                        {
                            bool somebodyHasActions = false;
                            for (int i = 0; i < AppData.Session.HeroRefs.Count; i++)
                            {
                                if (AppData.Session.HeroRefs[i].ActionsRemaining > 0 && AppData.Session.HeroRefs[i].MovesRemainingProperty > 0)
                                {
                                    somebodyHasActions = true;
                                    break;
                                }
                            }
                            if (!somebodyHasActions)
                            {
                                AppSupportFunctions.CharacterHasMadeHisMove(AppData.Session.HeroRefs[0]);
                            }
                        }
                    }
                    break;
                // RollSkullEventCompleted: after 0.25 s the picked-up roll object is hidden, the
                // pickup character and its number become the only roller and roll result, the
                // object's script gets OnRollCompleted with the character's tile as target, and
                // the character spends an action and reports its move.
                case InGameStateId.RollSkullEventCompleted:
                    elapsedSec = elapsedTimeStart - LastTimeStateChanged;
                    if (elapsedSec >= 0.25f)
                    {
                        AppData.Session.Data.RollPickupObject.IsHidden = true;
                        AppData.Session.Data.RollNumbers.Clear();
                        AppData.Session.Data.Rollers.Clear();
                        AppData.Session.Data.Rollers.Add(AppData.Session.Data.RollPickupCharacter);
                        AppData.Session.Data.RollNumbers.Add(AppData.Session.Data.RollPickupNumber);
                        ScriptComponent scriptTemp = AppData.Session.Data.RollPickupObject.GetComponent<ScriptComponent>();
                        if (scriptTemp != null)
                        {
                            scriptTemp.ClearValues(AppData.Session.Data.RollPickupCharacter, AppData.Session.Data.RollPickupCharacter.MapAreaRef);
                            scriptTemp.TargetLocations.Add(AppData.Session.Data.RollPickupCharacter.Position);
                            scriptTemp.RaiseEvent(AdvancedScriptEventId.OnRollCompleted);
                        }
                        AppData.Session.State = InGameStateId.None;
                        AppSupportFunctions.ReduceActionPoint(AppData.Session.Data.RollPickupCharacter);
                        AppSupportFunctions.CharacterHasMadeHisMove(AppData.Session.Data.RollPickupCharacter);
                    }
                    break;
                // Applies the skull result two seconds after the state was entered. Azkallor's
                // bubble is cleared and the state returns to None first, so the effects below can
                // set a new state.
                case InGameStateId.AzkallorInterventionRollSkullProccessingResults:
                    elapsedSec = elapsedTimeStart - LastTimeStateChanged;
                    //proccess the result
                    if (elapsedSec >= 2)
                    {
                        AppData.Session.Azkallor.Speech(null);
                        AppData.Session.State = InGameStateId.None;
                        switch (AppData.Session.Azkallor.InterventionId)
                        {
                            case AzkallorInterventionId.None:
                                break;
                            case AzkallorInterventionId.NothingHappens:
                                break;
                            // RiseDead brings each roller back alive and visible with 2 health but
                            // no actions or moves this turn, reports its move, resets its draw
                            // order and centres the camera on it.
                            case AzkallorInterventionId.RiseDead:
                                for (int i = 0; i < AppData.Session.Data.Rollers.Count; i++)
                                {
                                    AppData.Session.Data.Rollers[i].HappyTimer = 1.20f;
                                    AppData.Session.Data.Rollers[i].ActionsRemaining = 0;
                                    AppData.Session.Data.Rollers[i].MovesRemaining = 0;
                                    AppData.Session.Data.Rollers[i].IsDead = false;
                                    AppData.Session.Data.Rollers[i].IsHidden = false;
                                    AppData.Session.Data.Rollers[i].Health = 2;
                                    AppSupportFunctions.CharacterHasMadeHisMove(AppData.Session.Data.Rollers[i]);
                                    App.Singleton.MainPage.GameControl.MapControl.QuadTreePresentation.SetDrawOrderAs(AppData.Session.Data.Rollers[i].Presentator, false);
                                    App.Singleton.MainPage.GameControl.MapControl.CenterToObject(AppData.Session.Data.Rollers[i], CenterAnimationId.Fast);
                                }
                                break;
                            case AzkallorInterventionId.Custom:
                                break;
                            // LoseTurnActions zeroes each roller's actions and moves and reports
                            // its move, so its turn ends.
                            case AzkallorInterventionId.LoseTurnActions:
                                for (int i = 0; i < AppData.Session.Data.Rollers.Count; i++)
                                {
                                    AppData.Session.Data.Rollers[i].UnhappyTimer = 1.20f;
                                    AppData.Session.Data.Rollers[i].ActionsRemaining = 0;
                                    AppData.Session.Data.Rollers[i].MovesRemaining = 0;
                                    AppSupportFunctions.CharacterHasMadeHisMove(AppData.Session.Data.Rollers[i]);
                                }
                                break;
                            // LoseTurn takes an action point from every hero, not only the
                            // rollers, and ends the current hero's turn through
                            // CharacterHasMadeHisMove with the arguments 2 and false.
                            case AzkallorInterventionId.LoseTurn:
                                for (int i = 0; i < AppData.Session.HeroRefs.Count; i++)
                                {
                                    AppSupportFunctions.ReduceActionPoint(AppData.Session.HeroRefs[i]);
                                }
                                AppSupportFunctions.CharacterHasMadeHisMove(AppData.Session.HeroTurnRef, 2, false);
                                for (int i = 0; i < AppData.Session.Data.Rollers.Count; i++)
                                {
                                    AppData.Session.Data.Rollers[i].UnhappyTimer = 1.20f;
                                }
                                break;
                            // LoseGold subtracts the 20 to 40 gold rolled in RollSkull and clamps
                            // at 0: with 25 gold and a change of 30 the party ends at 0. The text
                            // appears over the first roller, so Rollers must hold at least one
                            // hero here.
                            case AzkallorInterventionId.LoseGold:
                                AppData.Session.PartyGold -= AppData.Session.Azkallor.GoldChange;
                                if (AppData.Session.PartyGold <= 0)
                                {
                                    AppData.Session.PartyGold = 0;
                                }
                                App.Singleton.MainPage.GameControl.MapControl.PlayNewTextEffect(string.Format("-{0} gold", AppData.Session.Azkallor.GoldChange), AppData.Session.Data.Rollers[0].Position);
                                for (int i = 0; i < AppData.Session.Data.Rollers.Count; i++)
                                {
                                    AppData.Session.Data.Rollers[i].UnhappyTimer = 1.20f;
                                }
                                break;
                            case AzkallorInterventionId.GainExtraAction:
                                for (int i = 0; i < AppData.Session.Data.Rollers.Count; i++)
                                {
                                    AppData.Session.Data.Rollers[i].HappyTimer = 1.20f;
                                    AppData.Session.Data.Rollers[i].ActionsRemaining++;
                                }
                                break;
                            // Lose1Health and Lose2Health share one branch: 1 point, or 2 for
                            // Lose2Health, of Chaotic damage to each roller; a leader killed this
                            // way is replaced through SearchForNewLeader.
                            case AzkallorInterventionId.Lose1Health:
                            case AzkallorInterventionId.Lose2Health:
                                int healthLost = 1;
                                if (AppData.Session.Azkallor.InterventionId == AzkallorInterventionId.Lose2Health)
                                {
                                    healthLost = 2;
                                }
                                for (int i = 0; i < AppData.Session.Data.Rollers.Count; i++)
                                {
                                    AppSupportFunctions.ReceiveDamage(null, AppData.Session.Data.Rollers[i], healthLost, DamageType.Chaotic, false);
                                    App.Singleton.MainPage.GameControl.MapControl.PlayNewTextEffect("-" + healthLost.ToString() + " Health", AppData.Session.Data.Rollers[i].Position);
                                    AppData.Session.Data.Rollers[i].HurtTimer = 1.20f;
                                    if (AppData.Session.Data.Rollers[i].IsDead && AppData.Session.Data.Rollers[i] == AppData.Session.LeaderHeroRef)
                                    {
                                        AppSupportFunctions.SearchForNewLeader();
                                    }
                                }
                                break;
                            // Gain1HealthPoint adds one health, capped at the Life attribute: a
                            // roller at 5 of 5 stays at 5, one at 3 of 5 goes to 4.
                            case AzkallorInterventionId.Gain1HealthPoint:
                                for (int i = 0; i < AppData.Session.Data.Rollers.Count; i++)
                                {
                                    AppData.Session.Data.Rollers[i].Health++;
                                    if (AppData.Session.Data.Rollers[i].Health > AppSupportFunctions.GetAttributeValueFromMapObject(AttributeId.Life, AppData.Session.Data.Rollers[i]))
                                    {
                                        AppData.Session.Data.Rollers[i].Health = AppSupportFunctions.GetAttributeValueFromMapObject(AttributeId.Life, AppData.Session.Data.Rollers[i]);
                                    }
                                    App.Singleton.MainPage.GameControl.MapControl.PlayNewTextEffect("+1 Health!", AppData.Session.Data.Rollers[i].Position);
                                    AppData.Session.Data.Rollers[i].HappyTimer = 1.20f;
                                }
                                break;
                        }
                        //fix for skullroll when we try to press "restart level" when we have just rolled skull infront of the dice only to find that we want to replay the level
                        AppData.Session.Azkallor.InterventionId = AzkallorInterventionId.None;
                        //back to the users
                        if (AppData.Session.HeroTurnRef != null)
                        {
                            // Control goes back through CharacterHasMadeHisMove only if the
                            // current hero has no moves left or, with AutoselectNextCharacter on,
                            // has died; && binds tighter than ||, so the autoselect rule applies
                            // only to the death case.
                            if (AppData.Session.HeroTurnRef.MovesRemaining <= 0 || AppData.Session.Ruleset.AutoselectNextCharacter && AppData.Session.HeroTurnRef.IsDead)
                            {
                                AppSupportFunctions.CharacterHasMadeHisMove(AppData.Session.HeroTurnRef);
                            }
                        }
                    }
                    break;
                // AzkallorInterventionFadeIn waits until the black screen is fully opaque, then
                // starts TurntoWhite(2.0f) and begins the speech.
                case InGameStateId.AzkallorInterventionFadeIn:
                    if (App.Singleton.MainPage.BlackScreen.Opacity >= 1)
                    {
                        App.Singleton.MainPage.TurntoWhite(2.0f);
                        AppData.Session.State = InGameStateId.AzkallorIntervention;
                    }
                    break;
                // AzkallorIntervention types the speech lines through TextTyper and mirrors the
                // typed text into Azkallor's bubble; the first run only starts the first line.
                // After the last line the heroes chosen for the intervention become the rollers
                // and the skull roll state follows.
                case InGameStateId.AzkallorIntervention:
                    if (!AppData.Session.Data.SpeechStarted)
                    {
                        AppData.Session.Data.SpeechStarted = true;
                        AppData.Session.Data.TextTyper.Start(AppData.Session.Data.DialogueSpeeches[AppData.Session.Data.DialogueSpeechIndex].Text, true);
                    }
                    else
                    {
                        AppData.Session.Data.TextTyper.Update(elapsedTime, elapsedTimeStart);

                        string speaker = AppData.Session.Data.DialogueSpeeches[AppData.Session.Data.DialogueSpeechIndex].MapObjectName;
                        if (AppData.Session.Data.TextTyper.IsCompleted)
                        {
                            AppData.Session.Data.DialogueSpeechIndex++;
                            if (AppData.Session.Data.DialogueSpeechIndex >= AppData.Session.Data.DialogueSpeeches.Count)
                            {
                                //azkallor intervention is complete
                                //set up roll skull
                                //put the rollers into the queue
                                AppData.Session.Data.Rollers.Clear();
                                AppData.Session.Data.Rollers.AddRange(AppData.Session.Azkallor.InterventionHeroes);
                                AppData.Session.State = InGameStateId.AzkallorInterventionRollSkull;
                            }
                            else
                            {
                                AppData.Session.Data.TextTyper.Start(AppData.Session.Data.DialogueSpeeches[AppData.Session.Data.DialogueSpeechIndex].Text, false);
                            }
                        }
                        else
                        {
                            AppData.Session.Azkallor.Speech(AppData.Session.Data.TextTyper.TextTyped);
                        }
                    }
                    break;
                // Dialogue: DialogueIsApproved is set on every run in this state. A pending
                // SkipDialogue ends the dialogue at once: the flag is reset, the state returns to
                // None, both speech outputs are cleared and the next player is chosen.
                case InGameStateId.Dialogue:
                    AppData.Session.Data.DialogueIsApproved = true;
                    if (AppData.Session.Data.SkipDialogue)
                    {
                        AppData.Session.Data.SkipDialogue = false;
                        AppData.Session.State = InGameStateId.None;
                        AppData.Session.Azkallor.Speech(null);
                        if (AppData.Session.Data.LastSpeaker != null)
                        {
                            AppData.Session.Data.LastSpeaker.DialogueText = null;
                        }
                        AppSupportFunctions.FindOutWhosPlayingNextAfterDialogue();
                    }
                    else
                    {
                        // First run of a line: typing starts, and a named speaker that exists and
                        // is alive gets the camera; a missing or dead speaker is skipped through
                        // ContinueDialogue.
                        if (!AppData.Session.Data.SpeechStarted)
                        {
                            AppData.Session.Data.SpeechStarted = true;
                            AppData.Session.Data.TextTyper.Start(AppData.Session.Data.DialogueSpeeches[AppData.Session.Data.DialogueSpeechIndex].Text);
                            string speaker = AppData.Session.Data.DialogueSpeeches[AppData.Session.Data.DialogueSpeechIndex].MapObjectName;
                            if (speaker != null && speaker != string.Empty && speaker != "Azkallor")
                            {
                                var speakingCharacter = AppHelpers.FindGlobalMapObjectWithName(AppData.Session.Map, AppData.Session.Data.DialogueSpeeches[AppData.Session.Data.DialogueSpeechIndex].MapObjectName);
                                if (speakingCharacter != null)
                                {
                                    speakingCharacter.DialogueCompleted = false;
                                }
                                if (speakingCharacter != null && !speakingCharacter.IsDead)
                                {
                                    App.Singleton.MainPage.GameControl.MapControl.CenterToObject(speakingCharacter.Position, CenterAnimationId.Default);
                                }
                                else
                                {
                                    AppFunctionsManager.ContinueDialogue();
                                }
                            }
                        }
                        else
                        {
                            // Later runs feed the typed text either to Azkallor's bubble or to the
                            // speaking object's DialogueText, mark the object's line completed
                            // once every character is shown, and set the waiting flag when typing
                            // is done.
                            AppData.Session.Data.TextTyper.Update(elapsedTime, elapsedTimeStart);
                            string speaker = AppData.Session.Data.DialogueSpeeches[AppData.Session.Data.DialogueSpeechIndex].MapObjectName;
                            if (speaker == null || speaker == string.Empty || speaker == "Azkallor")
                            {
                                AppData.Session.Azkallor.Speech(AppData.Session.Data.TextTyper.TextTyped);
                            }
                            else
                            {
                                AppData.Session.Data.LastSpeaker = AppHelpers.FindGlobalMapObjectWithName(AppData.Session.Map, speaker);
                                if (AppData.Session.Data.LastSpeaker != null)
                                {
                                    AppData.Session.Data.LastSpeaker.DialogueText = AppData.Session.Data.TextTyper.TextTyped;
                                    if (AppData.Session.Data.TextTyper.TextTyped == AppData.Session.Data.TextTyper.TextToType)
                                    {
                                        AppData.Session.Data.LastSpeaker.DialogueCompleted = true;
                                    }
                                }
                            }
                            if (AppData.Session.Data.TextTyper.IsCompleted)
                            {
                                AppData.Session.Data.IsWaitingUserInputForNextDialogue = true;
                            }
                        }
                    }
                    break;
                // TimeIsUp centres on the leader and shows the time-up lines in Azkallor's bubble;
                // after the last line every hero is killed, flagged dead with 0 health, and the
                // defeat sequence begins.
                case InGameStateId.TimeIsUp:
                    if (!AppData.Session.Data.SpeechStarted)
                    {

                        if (AppData.Session.LeaderHeroRef != null)
                        {
                            App.Singleton.MainPage.GameControl.MapControl.CenterToObject(AppData.Session.LeaderHeroRef, CenterAnimationId.Default);
                        }
                        AppData.Session.Data.SpeechStarted = true;
                        AppData.Session.Data.TextTyper.Start(AppData.Session.Data.DialogueSpeeches[AppData.Session.Data.DialogueSpeechIndex].Text);
                    }
                    else
                    {
                        AppData.Session.Data.TextTyper.Update(elapsedTime, elapsedTimeStart);
                        AppData.Session.Azkallor.Speech(AppData.Session.Data.TextTyper.TextTyped);
                        if (AppData.Session.Data.TextTyper.IsCompleted)
                        {
                            AppData.Session.Data.DialogueSpeechIndex++;
                            if (AppData.Session.Data.DialogueSpeechIndex >= AppData.Session.Data.DialogueSpeeches.Count)
                            {
                                for (int i = 0; i < AppData.Session.HeroRefs.Count; i++)
                                {
                                    MapObject character = AppData.Session.HeroRefs[i];
                                    AppSupportFunctions.KillCharacter(character, null);
                                    character.IsDead = true;
                                    character.Health = 0;
                                }
                                AppData.Session.Azkallor.Speech(null);
                                AppData.Session.State = InGameStateId.BeginDeathGameOver;
                            }
                            else
                            {
                                AppData.Session.Data.TextTyper.Start(AppData.Session.Data.DialogueSpeeches[AppData.Session.Data.DialogueSpeechIndex].Text);
                            }
                        }
                    }
                    break;
                // DeathGameOver fades the result screen in at 1.25 opacity per second, about 0.8
                // s, then slides the result canvas from a top margin of 720 to 0 following the
                // movement animator's lerp value.
                case InGameStateId.DeathGameOver:
                    App.Singleton.MainPage.GameControl.VictoryScreen.Opacity += elapsedTime * 1.25f;
                    if (App.Singleton.MainPage.GameControl.VictoryScreen.Opacity >= 1)
                    {
                        App.Singleton.MainPage.GameControl.VictoryScreen.Opacity = 1;
                        App.Singleton.MainPage.GameControl.VictoryDefeatMovementAnimator.PlayToMax();
                        float margin = AppHelpers.Lerp(720, 0, App.Singleton.MainPage.GameControl.VictoryDefeatMovementAnimator.LerpValue);
                        App.Singleton.MainPage.GameControl.VictoryCanvas.Margin = new Thickness(0, margin, 0, 0);
                        // Once the canvas is in place the button panels appear, the second panel
                        // only in single player, and their top margins follow the button animator
                        // from 0 to 312 and from 0 to 577.
                        if (App.Singleton.MainPage.GameControl.VictoryCanvas.Margin.Top == 0)
                        {
                            App.Singleton.MainPage.GameControl.VictoryDefeatButtonBackground1.Parent.Visibility = Visibility.Visible;
                            if (AppData.Session.SessionModeId == GameSessionModeId.Singleplayer)
                            {
                                App.Singleton.MainPage.GameControl.VictoryDefeatButtonBackground2.Parent.Parent.Visibility = Visibility.Visible;
                            }
                            App.Singleton.MainPage.GameControl.VictoryDefeatAnimator.PlayToMax();
                            float margin2 = AppHelpers.Lerp(0, 312, App.Singleton.MainPage.GameControl.VictoryDefeatAnimator.LerpValue);
                            float margin3 = AppHelpers.Lerp(0, 577, App.Singleton.MainPage.GameControl.VictoryDefeatAnimator.LerpValue);
                            Thickness margin4 = ((Grid)App.Singleton.MainPage.GameControl.VictoryDefeatButtonBackground1.Parent).Margin;
                            ((Grid)App.Singleton.MainPage.GameControl.VictoryDefeatButtonBackground1.Parent).Margin = new Thickness(margin4.Left, margin2, margin4.Right, 0);
                            Thickness margin5 = ((Grid)App.Singleton.MainPage.GameControl.VictoryDefeatButtonBackground2.Parent.Parent).Margin;
                            ((Grid)App.Singleton.MainPage.GameControl.VictoryDefeatButtonBackground2.Parent.Parent).Margin = new Thickness(margin5.Left, margin3, margin5.Right, 0);
                        }
                    }
                    break;
                // BeginDeathGameOver waits one second, then prepares the shared result screen for
                // a defeat: defeat image on, victory image off, every button hidden and re-shown
                // per mode (quit in multiplayer; quit and replay in single player), margins,
                // animators and stars reset, and the state moves to DeathGameOver.
                case InGameStateId.BeginDeathGameOver:
                    elapsedSec = elapsedTimeStart - LastTimeStateChanged;
                    if (elapsedSec >= 1)
                    {
                        App.Singleton.MainPage.GameControl.DefeatImage.Visibility = Visibility.Visible;
                        App.Singleton.MainPage.GameControl.VictoryImage.Visibility = Visibility.Collapsed;
                        App.Singleton.MainPage.GameControl.TravelVillageTextButton.Parent.Visibility = Visibility.Collapsed;
                        App.Singleton.MainPage.GameControl.PlayAgainButton.Parent.Visibility = Visibility.Collapsed;
                        App.Singleton.MainPage.GameControl.QuitToMenuButtonFromMultiplayer.Parent.Visibility = Visibility.Collapsed;
                        App.Singleton.MainPage.GameControl.QuitToMenuButton.Parent.Visibility = Visibility.Collapsed;
                        App.Singleton.MainPage.GameControl.ReplayLevelButton.Parent.Visibility = Visibility.Collapsed;
                        if (AppData.Session.SessionModeId == GameSessionModeId.Multiplayer)
                        {
                            App.Singleton.MainPage.GameControl.QuitToMenuButtonFromMultiplayer.Parent.Visibility = Visibility.Visible;
                        }
                        else
                        {
                            App.Singleton.MainPage.GameControl.QuitToMenuButton.Parent.Visibility = Visibility.Visible;
                            App.Singleton.MainPage.GameControl.ReplayLevelButton.Parent.Visibility = Visibility.Visible;
                        }
                        XNAClient.GamepadUI.ActiveUI = XNAClient.GamepadUIDefeatMenu.Singleton;
                        AppData.Session.State = InGameStateId.DeathGameOver;
                        AppAudio.PlaySfx(SoundId.Defeat);
                        App.Singleton.MainPage.GameControl.VictoryScreen.Visibility = Visibility.Visible;
                        App.Singleton.MainPage.GameControl.VictoryScreen.Opacity = 0;
                        App.Singleton.MainPage.GameControl.VictoryCanvas.Margin = new Thickness(0, 720, 0, 0);
                        Thickness margin6 = ((Grid)App.Singleton.MainPage.GameControl.VictoryDefeatButtonBackground1.Parent).Margin;
                        ((Grid)App.Singleton.MainPage.GameControl.VictoryDefeatButtonBackground1.Parent).Margin = new Thickness(margin6.Left, 0, margin6.Right, margin6.Bottom);
                        Thickness margin7 = ((Grid)App.Singleton.MainPage.GameControl.VictoryDefeatButtonBackground2.Parent.Parent).Margin;
                        ((Grid)App.Singleton.MainPage.GameControl.VictoryDefeatButtonBackground2.Parent.Parent).Margin = new Thickness(margin7.Left, 0, margin7.Right, margin7.Bottom);
                        App.Singleton.MainPage.GameControl.VictoryDefeatButtonBackground1.Parent.Visibility = Visibility.Collapsed;
                        App.Singleton.MainPage.GameControl.VictoryDefeatButtonBackground2.Parent.Parent.Visibility = Visibility.Collapsed;
                        App.Singleton.MainPage.GameControl.VictoryDefeatMovementAnimator.PlayToMin();
                        App.Singleton.MainPage.GameControl.VictoryDefeatMovementAnimator.LerpValue = 0;
                        App.Singleton.MainPage.GameControl.VictoryDefeatAnimator.PlayToMin();
                        App.Singleton.MainPage.GameControl.VictoryDefeatAnimator.LerpValue = 0;
                        App.Singleton.MainPage.GameControl.Star1Full.Visibility = Visibility.Collapsed;
                        App.Singleton.MainPage.GameControl.Star2Full.Visibility = Visibility.Collapsed;
                        App.Singleton.MainPage.GameControl.Star3Full.Visibility = Visibility.Collapsed;
                    }
                    break;
                // LoadCheckpoint waits for a fully opaque black screen so the level is rebuilt out
                // of sight. It loads the adventure named by the checkpoint, or
                // AppData.SelectedAdventureToPlay when there is no checkpoint.
                case InGameStateId.LoadCheckpoint:
                    if (App.Singleton.MainPage.BlackScreen.Opacity >= 1)
                    {
                        App.Singleton.MainPage.LoadingScreenIsVisible = false;
                        string adventure = AppData.SelectedAdventureToPlay;
                        string mapareaid = string.Empty;
                        if (AppData.Checkpoint != null)
                        {
                            adventure = AppData.Checkpoint.AdventureId;
                            mapareaid = AppData.Checkpoint.MapAreaId;
                        }
                        XmlData xml = AppHelpers.LoadXmlFromPackagedContents("Content/Adventures/" + adventure);

                        bool playingSaved = false;
                        // When a saved state file (SaveFileName plus _state) exists it is loaded
                        // through StateSaveLoading, and the heroes are collected from
                        // AppData.Session.Map as the Hero characters of team HeroesA, replacing
                        // the old list so no hero appears twice. Without a save file the adventure
                        // XML is executed instead.
                        if (AppData.Checkpoint != null && CheckpointData.FileExistsOnDisk(AppData.Checkpoint.SaveFileName + "_state"))
                        {
                            //clear any duplicates heroes (since they are attached to map)
                            AppData.Session.HeroRefs.Clear();

                            playingSaved = true;
                            StateSaveLoading.Load(AppData.Checkpoint.SaveFileName + "_state", AppData.Checkpoint.SaveFileName + "_state_static");
                            //set up heroes
                            for (int i = 0; i < AppData.Session.Map.Areas.Count; i++)
                            {
                                for (int j = 0; j < AppData.Session.Map.Areas[i].MapObjects.Count; j++)
                                {
                                    if (AppData.Session.Map.Areas[i].MapObjects[j].Type == MapObjectType.Character
                                        && AppData.Session.Map.Areas[i].MapObjects[j].CharacterType == CharacterTypeId.Hero
                                        && AppData.Session.Map.Areas[i].MapObjects[j].Team == "HeroesA")
                                    {
                                        AppData.Session.HeroRefs.Add(AppData.Session.Map.Areas[i].MapObjects[j]);
                                    }
                                }
                            }
                        }
                        else if (xml != null)
                        {
                            XmlScriptingLanguage xmlExecuter = new XmlScriptingLanguage();
                            xmlExecuter.Execute(xml);
                        }
                        AppData.AdventureXml = xml;
                        App.Singleton.MainPage.GameControl.MapControl.ClearMapObjects();
                        // The objective text is read from the adventure XML, which must have
                        // loaded.
                        App.Singleton.MainPage.GameControl.QuestSpeech.Text = xml.GetValue("Objective");
                        List<MapObject> heroes = new List<MapObject>();
                        List<MapObject> sortedHeroes = new List<MapObject>();

                        // Without a saved map, heroes are rebuilt from the checkpoint records as
                        // in LoadGame, and a replay adds one health to each; with a saved map the
                        // heroes found above are kept.
                        if (AppData.Checkpoint != null && !playingSaved)
                        {
                            for (int i = 0; i < AppData.Checkpoint.Heroes.Count; i++)
                            {
                                MapObject character = AppSupportFunctions.CreateHeroCharacter(AppData.Checkpoint.Heroes[i].Id);
                                heroes.Add(character);
                                character.IsDead = AppData.Checkpoint.Heroes[i].IsDead;
                                character.IsHidden = AppData.Checkpoint.Heroes[i].IsHidden;
                                character.Health = AppData.Checkpoint.Heroes[i].Health;
                                character.Items.Clear();
                                if (AppData.Session.IsReplayingGame)
                                {
                                    character.Health++;
                                }
                                for (int j = 0; j < AppData.Checkpoint.Heroes[i].Items.Count; j++)
                                {
                                    ItemHolder item = AppSupportFunctions.CreateHolderPower(AppData.Checkpoint.Heroes[i].Items[j].Id, character);
                                    item.Index = AppData.Checkpoint.Heroes[i].Items[j].SlotIndex;
                                    item.Stack = AppData.Checkpoint.Heroes[i].Items[j].Count;
                                    item.Slot = AppData.Checkpoint.Heroes[i].Items[j].Slot;
                                }
                            }
                        }
                        else
                        {
                            heroes.AddRange(AppData.Session.HeroRefs.ToArray());
                        }
                        // Heroes are reordered as Barbarian, Wizard, DwarfHero, RangerSheila; a
                        // hero with any other Id is left out of HeroRefs, and two heroes with the
                        // same Id keep their relative order.
                        for (int i = 0; i < heroes.Count; i++)
                        {
                            if (heroes[i].Id == "Barbarian")
                            {
                                sortedHeroes.Add(heroes[i]);
                            }
                        }
                        for (int i = 0; i < heroes.Count; i++)
                        {
                            if (heroes[i].Id == "Wizard")
                            {
                                sortedHeroes.Add(heroes[i]);
                            }
                        }
                        for (int i = 0; i < heroes.Count; i++)
                        {
                            if (heroes[i].Id == "DwarfHero")
                            {
                                sortedHeroes.Add(heroes[i]);
                            }
                        }
                        for (int i = 0; i < heroes.Count; i++)
                        {
                            if (heroes[i].Id == "RangerSheila")
                            {
                                sortedHeroes.Add(heroes[i]);
                            }
                        }
                        // Turn, spell and monster queue references from the previous run of the
                        // level are cleared before the new hero list takes over.
                        AppData.Session.HeroTurnRef = null;
                        AppData.Session.Data.ActiveMapObject = null;
                        AppData.Session.Data.SpellHolderToCast = null;
                        AppData.Session.Data.SpellTargets = null;
                        AppData.Session.Data.SpellToCast = null;
                        AppData.MonstersAIQueue.Clear();
                        //sorted heroes will be the reference for the game from now on
                        AppData.Session.HeroRefs.Clear();
                        AppData.Session.HeroRefs.AddRange(sortedHeroes);

                        // The start area is the one whose Id matches the checkpoint's MapAreaId;
                        // an empty id means the first area, and a null id or no match also leaves
                        // the first area.
                        MapArea areaToTransfer = AppData.Session.Map.Areas[0];
                        if (mapareaid == string.Empty)
                        {
                            mapareaid = AppData.Session.Map.Areas[0].Id;
                        }
                        int stairsCount = 0;
                        for (int i = 0; i < AppData.Session.Map.Areas.Count; i++)
                        {
                            MapArea area = AppData.Session.Map.Areas[i];
                            if (mapareaid != null && AppData.Session.Map.Areas[i].Id == mapareaid)
                            {
                                areaToTransfer = area;
                                break;
                            }
                        }
                        // On a fresh start every object in the start area is reset: moves refilled
                        // from Movement, characters given one action, non-heroes healed to their
                        // Life attribute, monsters put to sleep, and gold pickups given 20 to 40
                        // gold. Each StartLocation object receives the next hero in HeroRefs order
                        // until every hero is placed.
                        if (!playingSaved)
                        {
                            for (int m = 0; m < areaToTransfer.MapObjects.Count; m++)
                            {
                                areaToTransfer.MapObjects[m].MovesRemaining = areaToTransfer.MapObjects[m].Movement;
                                if (areaToTransfer.MapObjects[m].Type == MapObjectType.Character)
                                {
                                    areaToTransfer.MapObjects[m].ActionsRemaining = 1;
                                }
                                if (!AppData.Session.HeroRefs.Contains(areaToTransfer.MapObjects[m]))
                                {
                                    areaToTransfer.MapObjects[m].Health = AppSupportFunctions.GetAttributeValueFromMapObject(AttributeId.Life, areaToTransfer.MapObjects[m]);
                                }
                                areaToTransfer.MapObjects[m].IsMonsterAwake = false;
                                //change gold amount to something random
                                if (areaToTransfer.MapObjects[m].Type == MapObjectType.Pickup && areaToTransfer.MapObjects[m].Gold > 0)
                                {
                                    areaToTransfer.MapObjects[m].Gold = AppData.Session.Random.Next(20, 41);
                                }
                                if (areaToTransfer.MapObjects[m].Id == "StartLocation" && stairsCount < AppData.Session.HeroRefs.Count)
                                {
                                    // Heroes appended to MapObjects here are reached later by this
                                    // same loop, since it rereads Count, so they also get their
                                    // moves refilled and, if they are characters, one action;
                                    // their health is untouched because they are in HeroRefs.
                                    areaToTransfer.MapObjects.Add(AppData.Session.HeroRefs[stairsCount]);
                                    AppData.Session.HeroRefs[stairsCount].Position = areaToTransfer.MapObjects[m].Position;
                                    AppData.Session.HeroRefs[stairsCount].Team = "HeroesA";
                                    AppData.Session.HeroRefs[stairsCount].MapAreaRef = areaToTransfer;
                                    AppData.Session.HeroRefs[stairsCount].SetVisualPositionFromGridPosition();
                                    AppSupportFunctions.AlterPosition(AppData.Session.HeroRefs[stairsCount], areaToTransfer.MapObjects[m].Position);
                                    stairsCount++;
                                }
                            }
                        }
                        // Gold pickups are labelled with their amount, for example 32 gold, in
                        // both the fresh and the saved case.
                        for (int j = 0; j < areaToTransfer.MapObjects.Count; j++)
                        {
                            if (areaToTransfer.MapObjects[j].Type == MapObjectType.Pickup && areaToTransfer.MapObjects[j].Gold > 0)
                            {
                                areaToTransfer.MapObjects[j].DisplayName = areaToTransfer.MapObjects[j].Gold.ToString() + " gold";
                            }
                        }
                        AppData.Session.Azkallor.Speech(null);
                        // IntVariables slots 0, 1 and 2 hold the lucky stars found, Azkallor's
                        // intervention count and the level score; without a checkpoint score,
                        // total score and gold start at 0.
                        if (AppData.Checkpoint != null)
                        {
                            AppData.Session.TotalScore = AppData.Checkpoint.Score;
                            AppData.Session.PartyGold = AppData.Checkpoint.Gold;
                            AppData.Session.Azkallor.TimesIntervened = AppData.Checkpoint.IntVariables[1];
                            AppData.Session.LuckyStarsFound = AppData.Checkpoint.IntVariables[0];
                            AppData.Session.Score = AppData.Checkpoint.IntVariables[2];
                            AppData.Session.Turn = AppData.Checkpoint.Turn;
                        }
                        else
                        {
                            AppData.Session.Score = 0;
                            AppData.Session.TotalScore = 0;
                            AppData.Session.PartyGold = 0;
                        }
                        // MaxTurns is only replaced when the adventure XML defines it.
                        string maxTurns = xml.GetValue("MaxTurns");
                        if (maxTurns != null)
                        {
                            AppData.Session.MaxTurns = int.Parse(maxTurns);
                        }
                        App.Singleton.MainPage.GameControl.MapControl.LastMapUpdated = areaToTransfer;
                        App.Singleton.MainPage.GameControl.MapControl.CenterToObject(AppData.Session.HeroRefs[0], CenterAnimationId.None);
                        AppData.Session.Data.PartyMovesMadeThisTurn = 1;
                        // The first hero that has not exited, is not dead and is not hidden takes
                        // the turn and leadership; with none, HeroRefs[0] does, so at least one
                        // hero is needed here.
                        AppData.Session.HeroTurnRef = AppData.Session.HeroRefs[0];
                        for (int i = 0; i < AppData.Session.HeroRefs.Count; i++)
                        {
                            if (!AppData.Session.HeroRefs[i].IsExitedDungeon && !AppData.Session.HeroRefs[i].IsDead && !AppData.Session.HeroRefs[i].IsHidden)
                            {
                                AppData.Session.HeroTurnRef = AppData.Session.HeroRefs[i];
                                break;
                            }
                        }
                        AppData.Session.LeaderHeroRef = AppData.Session.HeroTurnRef;
                        AppData.Session.Data.ActiveMapObject = AppData.Session.HeroTurnRef;
                        AppData.Session.Data.SelectedHeroes.Clear();
                        App.Singleton.MainPage.GameControl.Reset();
                        // Starting in the first area raises the map's OnStart and fades in through
                        // FadingIn; starting in any other area calls TurntoWhite(1.6f) and goes
                        // straight to None.
                        if (areaToTransfer == AppData.Session.Map.Areas[0])
                        {
                            AppData.Session.Map.Script.MapAreaRef = areaToTransfer;
                            AppData.Session.Map.Script.RaiseEvent(AdvancedScriptEventId.OnStart);
                            AppData.Session.State = InGameStateId.FadingIn;
                        }
                        else
                        {
                            App.Singleton.MainPage.TurntoWhite(1.6f);
                            AppData.Session.State = InGameStateId.None;
                        }
                        App.Singleton.MainPage.GameControl.MapControl.OnMapAreaActivated(areaToTransfer);
                        App.Singleton.MainPage.GameControl.MapControl.MouseGridPosition = AppData.Session.HeroTurnRef.Position;
                        AppFunctionsManager.ComputeHeroVisibility(AppData.Session.HeroRefs[0].MapAreaRef);
                        GC.Collect();
                    }
                    break;
                // BeginMinions slides the enemy-turn border in: on entry it is made visible at
                // opacity 0, then its lerp grows by 2.55 per second, about 0.39 s to reach 1,
                // driving both opacity and a left margin from -500 to 0, before the monsters' turn
                // starts.
                case InGameStateId.BeginMinions:
                    if (lastState != InGameStateId.BeginMinions)
                    {
                        App.Singleton.MainPage.GameControl.EnemyTurnBackground.Opacity = 0;
                        App.Singleton.MainPage.GameControl.EnemyTurnBorder.Opacity = 0;
                        App.Singleton.MainPage.GameControl.EnemyTurnBorder.Visibility = Visibility.Visible;
                        App.Singleton.MainPage.GameControl.EnemyTurnBorder.Margin = new Thickness(-App.Singleton.MainPage.GameControl.EnemyTurnBorder.Width, App.Singleton.MainPage.GameControl.EnemyTurnBorder.Margin.Top, 0, 0);
                        App.Singleton.MainPage.GameControl.EnemyTurnBorderLerp = 0;
                    }
                    App.Singleton.MainPage.GameControl.EnemyTurnBorderLerp += elapsedTime * 2.55f;
                    if (App.Singleton.MainPage.GameControl.EnemyTurnBorderLerp >= 1)
                    {
                        App.Singleton.MainPage.GameControl.EnemyTurnBorderLerp = 1;
                        AppData.Session.State = InGameStateId.BeginMonstersTurn;
                    }
                    App.Singleton.MainPage.GameControl.EnemyTurnBorder.Opacity = App.Singleton.MainPage.GameControl.EnemyTurnBorderLerp;
                    App.Singleton.MainPage.GameControl.EnemyTurnBorder.Margin = new Thickness(AppHelpers.Lerp(-500, 0, App.Singleton.MainPage.GameControl.EnemyTurnBorderLerp), App.Singleton.MainPage.GameControl.EnemyTurnBorder.Margin.Top, 0, 0);
                    break;
                // EndMinions resets the border lerp on entry and runs AnimateOutMonstersTurn on
                // every run.
                case InGameStateId.EndMinions:
                    if (lastState != InGameStateId.EndMinions)
                    {
                        App.Singleton.MainPage.GameControl.EnemyTurnBorderLerp = 0;
                    }
                    AppSupportFunctions.AnimateOutMonstersTurn(elapsedTime);
                    break;
                // Projectiles waits until every projectile's TimeCreated plus TimeLength has
                // passed, destroying finished ones as it goes.
                case InGameStateId.Projectiles:
                    int projectilesFinished = 0;
                    for (int i = 0; i < AppData.Session.Data.Projectiles.Count; i++)
                    {
                        Projectile projectileTemp1 = AppData.Session.Data.Projectiles[i];
                        if (elapsedTimeStart >= projectileTemp1.TimeLength + projectileTemp1.TimeCreated)
                        {
                            projectilesFinished++;
                            App.Singleton.MainPage.GameControl.MapControl.DestroyProjectile(projectileTemp1);
                        }
                    }
                    // Once all have landed, a default attack goes on to BattleAttack and any other
                    // attack raises OnImpact on the pending script.
                    if (projectilesFinished == AppData.Session.Data.Projectiles.Count)
                    {
                        AppData.Session.State = InGameStateId.None;
                        if (AppData.Session.Data.IsDefaultAttack)
                        {
                            AppData.Session.State = InGameStateId.BattleAttack;
                        }
                        else
                        {
                            AppData.Session.Data.Script.RaiseEvent(AdvancedScriptEventId.OnImpact);
                        }

                        Projectile[] projectileTemp = AppData.Session.Data.Projectiles.ToArray();
                        AppData.Session.Data.Projectiles.Clear();
                        // Each projectile with bounces left looks for enemies touching its
                        // target's footprint on the four sides that it has not hit yet. For a 2x1
                        // target at (5,5) the cells checked are (4,5), (7,5), (5,4), (6,4), (5,6)
                        // and (6,6). An enemy touching several of these cells is listed once per
                        // cell, which raises its chance of being picked.
                        for (int i = 0; i < projectileTemp.Length; i++)
                        {
                            if (projectileTemp[i].Bounces < projectileTemp[i].MaxBounces)
                            {
                                List<MapObject> enemiesToBounceTo = new List<MapObject>();
                                //normally bounce sideways not diagonally
                                for (int j = 0; j < projectileTemp[i].Target.Size.Y; j++)
                                {
                                    //left
                                    MapObject leftTry = AppSupportFunctions.FindEnemyInTile(projectileTemp[i].Creator, projectileTemp[i].Target.Position + new GridCell(-1, j));
                                    if (leftTry != null && !projectileTemp[i].BouncedTargets.Contains(leftTry))
                                    {
                                        enemiesToBounceTo.Add(leftTry);
                                    }
                                    MapObject rightTry = AppSupportFunctions.FindEnemyInTile(projectileTemp[i].Creator, projectileTemp[i].Target.Position + new GridCell(projectileTemp[i].Target.Size.X, j));
                                    if (rightTry != null && !projectileTemp[i].BouncedTargets.Contains(rightTry))
                                    {
                                        enemiesToBounceTo.Add(rightTry);
                                    }
                                }
                                for (int j = 0; j < projectileTemp[i].Target.Size.X; j++)
                                {
                                    //top
                                    MapObject topTry = AppSupportFunctions.FindEnemyInTile(projectileTemp[i].Creator, projectileTemp[i].Target.Position + new GridCell(j, -1));
                                    if (topTry != null && !projectileTemp[i].BouncedTargets.Contains(topTry))
                                    {
                                        enemiesToBounceTo.Add(topTry);
                                    }
                                    MapObject bottomTry = AppSupportFunctions.FindEnemyInTile(projectileTemp[i].Creator, projectileTemp[i].Target.Position + new GridCell(j, projectileTemp[i].Target.Size.Y));
                                    if (bottomTry != null && !projectileTemp[i].BouncedTargets.Contains(bottomTry))
                                    {
                                        enemiesToBounceTo.Add(bottomTry);
                                    }
                                }
                                if (enemiesToBounceTo.Count > 0)
                                {
                                    // The new projectile starts at the last target hit, becomes
                                    // the only defender, gets the bounce count plus one, shares
                                    // the same BouncedTargets list, and keeps the state in
                                    // Projectiles.
                                    MapObject randomOne = enemiesToBounceTo[AppData.Session.Random.Next(0, enemiesToBounceTo.Count)];
                                    Projectile proj = AppSupportFunctions.LaunchProjectile(projectileTemp[i].BouncedTargets[projectileTemp[i].BouncedTargets.Count - 1].Position, randomOne.Position, projectileTemp[i].Creator, randomOne, projectileTemp[i].MapAreaRef, 0);
                                    AppData.Session.Data.Defenders.Clear();
                                    AppData.Session.Data.Defenders.Add(randomOne);
                                    projectileTemp[i].BouncedTargets.Add(randomOne);
                                    proj.Bounces = projectileTemp[i].Bounces + 1;
                                    proj.MaxBounces = projectileTemp[i].MaxBounces;
                                    proj.AllowDiagonalBounce = projectileTemp[i].AllowDiagonalBounce;
                                    proj.BouncedTargets = projectileTemp[i].BouncedTargets;
                                    AppData.Session.State = InGameStateId.Projectiles;
                                }
                            }
                        }
                        // With no bounce and no battle state to continue, the first projectile's
                        // creator decides who goes next: a hero reports its move, anything else
                        // continues the monsters' turn.
                        if (AppData.Session.State == InGameStateId.None)
                        {
                            if (projectileTemp[0].Creator.CharacterType == CharacterTypeId.Hero)
                            {
                                AppSupportFunctions.CharacterHasMadeHisMove(projectileTemp[0].Creator);
                            }
                            else
                            {
                                AppData.Session.State = InGameStateId.BeginMonstersTurn;
                            }
                        }
                    }
                    break;
                // EndSpellSession returns a hero caster to its turn flow with the arguments 1 and
                // false or passes to the next monster, then clears the spell, holder and targets.
                case InGameStateId.EndSpellSession:
                    AppData.Session.State = InGameStateId.None;
                    if (AppData.Session.Data.ActiveMapObject.CharacterType == CharacterTypeId.Hero)
                    {
                        SpecialPowerComponent power = AppData.Session.Data.SpellHolderToCast.Object.GetComponent<SpecialPowerComponent>();
                        AppSupportFunctions.CharacterHasMadeHisMove(AppData.Session.Data.ActiveMapObject, 1, false);
                    }
                    else if (AppData.Session.Data.ActiveMapObject.CharacterType == CharacterTypeId.Monster)
                    {
                        AppData.Session.State = InGameStateId.BeginMonstersTurn;
                    }
                    AppData.Session.Data.SpellToCast = null;
                    AppData.Session.Data.SpellHolderToCast = null;
                    AppData.Session.Data.SpellTargets = null;
                    break;
                // Roll waits 1.5 s, raises OnRollCompleted on the pending script, then every hero
                // among the rollers spends an action and reports its move; monsters in the list
                // are left alone.
                case InGameStateId.Roll:
                    if (elapsedTimeStart - LastTimeStateChanged >= 1.5f)
                    {
                        AppData.Session.State = InGameStateId.None;
                        if (AppData.Session.Data.Script != null)
                        {
                            AppData.Session.Data.Script.RaiseEvent(AdvancedScriptEventId.OnRollCompleted);
                        }
                        for (int i = 0; i < AppData.Session.Data.Rollers.Count; i++)
                        {
                            if (AppData.Session.Data.Rollers[i].CharacterType == CharacterTypeId.Hero)
                            {
                                AppSupportFunctions.ReduceActionPoint(AppData.Session.Data.Rollers[i]);
                                AppSupportFunctions.CharacterHasMadeHisMove(AppData.Session.Data.Rollers[i]);
                            }
                        }
                    }
                    break;
                // BattleAttack: the first run sets up the attack and later runs animate it.
                case InGameStateId.BattleAttack:
                    if (AppData.Session.State != lastStateTemp)
                    {
                        // A non-ranged attacker plays its sound, switches to its attack weapon
                        // sprite aimed at the first defender, and all defenders hide their
                        // weapons.
                        if (AppData.Session.Data.Attacker.AttackType != AttackType.Ranged)
                        {
                            AppAudio.PlaySfx(AppData.Session.Data.Attacker.AttackSound);
                            //animate the attack visual
                            AppData.Session.Data.Attacker.PrimaryWeaponAttackPresentator.Visible = true;
                            AppData.Session.Data.Attacker.PrimaryWeaponPresentator.Visible = false;
                            AppData.Session.Data.Attacker.PrimaryWeaponAttackPresentator.RenderingHasChanged = true;
                            AppSupportFunctions.CalculateWeaponOrientation(AppData.Session.Data.Attacker, AppData.Session.Data.Defenders[0]);

                            //hide the weapons for the defenders
                            for (int i = 0; i < AppData.Session.Data.Defenders.Count; i++)
                            {
                                AppData.Session.Data.Defenders[i].PrimaryWeaponPresentator.Visible = false;
                            }
                        }

                        // Magical damage skips the dice: each defender takes Attack plus
                        // AttackSkullsExtra as Magical damage, or, when the attacker is powered
                        // up, Chaotic damage equal to its health with a minimum of 1. A defender
                        // whose health dropped gets HurtTimer 0.75.
                        if (AppData.Session.Data.AttackDamageType == DamageType.Magical)
                        {
                            for (int i = 0; i < AppData.Session.Data.Defenders.Count; i++)
                            {
                                int oldDefenderHealth = AppData.Session.Data.Defenders[i].Health;
                                if (AppData.Session.Data.Attacker.IsPowerUp)
                                {
                                    ScriptComponent.CharacterTalk(AppData.Session.Data.Attacker, "Slaughter!");
                                    ScriptComponent.Damage(Math.Max(1, AppData.Session.Data.Defenders[i].Health), DamageType.Chaotic, AppData.Session.Data.Attacker, AppData.Session.Data.Defenders[i], true);
                                }
                                else
                                {
                                    ScriptComponent.Damage(AppData.Session.Data.Attacker.Attack + AppData.Session.Data.AttackSkullsExtra, DamageType.Magical, AppData.Session.Data.Attacker, AppData.Session.Data.Defenders[i], true);
                                }
                                if (oldDefenderHealth > AppData.Session.Data.Defenders[i].Health)
                                {
                                    AppData.Session.Data.Defenders[i].HurtTimer = 0.75f;
                                }
                            }
                            AppData.Session.Data.Attacker.IsPowerUp = false;

                            // The attacker spends an action; only if the damage calls left the
                            // state as BattleAttack does control go to None and on to the hero's
                            // move report or the monsters' turn. Retaliation is attempted either
                            // way.
                            AppSupportFunctions.ReduceActionPoint(AppData.Session.Data.Attacker);

                            if (AppData.Session.State == InGameStateId.BattleAttack)
                            {
                                AppData.Session.State = InGameStateId.None;
                                if (AppData.Session.Data.Attacker.CharacterType == CharacterTypeId.Hero)
                                {
                                    AppSupportFunctions.CharacterHasMadeHisMove(AppData.Session.Data.Attacker);
                                }
                                else if (AppData.Session.Data.Attacker.CharacterType == CharacterTypeId.Monster)
                                {
                                    AppData.Session.State = InGameStateId.BeginMonstersTurn;
                                }
                            }
                            AppSupportFunctions.AttemptRetaliationAttack();
                            // Restoring LastState to the state before BattleAttack makes the next
                            // run treat BattleAttack as newly entered if the state is still, or
                            // again, BattleAttack, so this entry block runs once more.
                            LastState = lastStateTemp;
                        }
                        else
                        {
                            // Physical attacks roll skulls for the attacker plus
                            // AttackSkullsExtra, and a powered-up attacker gets 100 instead. Zero
                            // skulls skip the defence rolls and end as a miss in BattleResult.
                            AppData.Session.Data.AttackSkulls = AppSupportFunctions.RollAttackDice(AppData.Session.Data.Attacker) + AppData.Session.Data.AttackSkullsExtra;
                            if (AppData.Session.Data.Attacker.IsPowerUp)
                            {
                                AppData.Session.Data.AttackSkulls = 100;
                                ScriptComponent.CharacterTalk(AppData.Session.Data.Attacker, "Slaughter!");
                            }
                            if (AppData.Session.Data.AttackSkulls > 0)
                            {
                                AppData.Session.Data.DefenseShields.Clear();
                                // One shield roll per defender, kept in the same order as
                                // Defenders; a powered-up attack records 0 without rolling, and a
                                // defender blocking this turn gets shields equal to the skulls,
                                // which is a full block.
                                for (int i = 0; i < AppData.Session.Data.Defenders.Count; i++)
                                {
                                    //dont bother rolling for defence when we are powered up, the data wont we used anyway, rolling takes unnecessary time
                                    if (AppData.Session.Data.Attacker.IsPowerUp)
                                    {
                                        AppData.Session.Data.DefenseShields.Add(0);
                                    }
                                    else
                                    {
                                        AppData.Session.Data.DefenseShields.Add(AppSupportFunctions.RollDefenceShields(AppData.Session.Data.Defenders[i], AppData.Session.Data.AttackDamageType));
                                        if (AppData.Session.Data.Defenders[i].IsBlockingAttacksThisTurn)
                                        {
                                            AppData.Session.Data.DefenseShields[i] = AppData.Session.Data.AttackSkulls;
                                        }
                                        // A full block shows the shield sprite at the defender's
                                        // sprite position minus half its footprint times
                                        // GridWidth; for a 2x2 defender that is one GridWidth left
                                        // and up.
                                        if (AppData.Session.Data.DefenseShields[i] >= AppData.Session.Data.AttackSkulls)
                                        {
                                            MapobjectPresentator presentator2 = AppData.Session.Data.Defenders[i].Presentator;
                                            AppData.Session.Data.Defenders[i].PrimaryShieldPresentator.X = presentator2.X - AppData.Session.Data.Defenders[i].Size.X * AppConstants.GridWidth / 2;
                                            AppData.Session.Data.Defenders[i].PrimaryShieldPresentator.Y = presentator2.Y - AppData.Session.Data.Defenders[i].Size.Y * AppConstants.GridWidth / 2;
                                            AppData.Session.Data.Defenders[i].PrimaryShieldPresentator.Visible = true;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // Later runs spread 1.1 s evenly over the defenders and aim the weapon at
                        // each in turn: with two defenders the first gets 0 to 0.55 s and the
                        // second 0.55 to 1.1 s. After 1.1 s the result is applied.
                        float attackAnimationTime = 1.1f;
                        float attackPerTargetFraction = attackAnimationTime / AppData.Session.Data.Defenders.Count;
                        float state2PlayedFor = elapsedTimeStart - LastTimeStateChanged;
                        AppData.Session.Data.Attacker.PrimaryWeaponAttackPresentator.Visible = true;
                        AppData.Session.Data.Attacker.PrimaryWeaponPresentator.Visible = false;
                        AppData.Session.Data.Attacker.PrimaryWeaponAttackPresentator.RenderingHasChanged = true;
                        for (int i = 0; i < AppData.Session.Data.Defenders.Count; i++)
                        {
                            if (state2PlayedFor >= i * attackPerTargetFraction && state2PlayedFor < ((i + 1) * attackPerTargetFraction))
                            {
                                AppSupportFunctions.CalculateWeaponOrientation(AppData.Session.Data.Attacker, AppData.Session.Data.Defenders[i]);
                            }
                        }
                        if (elapsedTimeStart - LastTimeStateChanged >= attackAnimationTime)
                        {
                            AppData.Session.State = InGameStateId.BattleResult;
                        }
                    }
                    break;
                // BattleDefend waits 0.9 s before the result.
                case InGameStateId.BattleDefend:
                    if (elapsedTimeStart - LastTimeStateChanged >= 0.9f)
                    {
                        AppData.Session.State = InGameStateId.BattleResult;
                    }
                    break;
                // BattleResult swaps the attack sprite back, then compares skulls with each
                // defender's shields: skulls not above shields is a block, otherwise
                // ProccessAttackResults applies the attack. Example: 3 skulls against shields 3
                // and 1 block the first defender and hit the second with 3 skulls against 1
                // shield.
                case InGameStateId.BattleResult:
                    AppData.Session.Data.Attacker.PrimaryWeaponAttackPresentator.Visible = false;
                    AppData.Session.Data.Attacker.PrimaryWeaponPresentator.Visible = true;
                    int damageApplied = 0;
                    if (AppData.Session.Data.AttackSkulls == 0)
                    {
                        AppAudio.PlaySfx(SoundId.Miss);
                        App.Singleton.MainPage.GameControl.MapControl.PlayNewTextEffect(string.Format("Miss!"), AppData.Session.Data.Attacker.Position);
                    }
                    else
                    {
                        bool hitSomeShield = false;
                        for (int i = 0; i < AppData.Session.Data.Defenders.Count; i++)
                        {
                            if (AppData.Session.Data.AttackSkulls <= AppData.Session.Data.DefenseShields[i])
                            {
                                App.Singleton.MainPage.GameControl.MapControl.PlayNewTextEffect(string.Format("Blocked!"), AppData.Session.Data.Defenders[i].Position);
                                hitSomeShield = true;
                            }
                            else
                            {
                                int attackTemp = AppData.Session.Data.AttackSkulls;
                                if (AppData.Session.Data.Attacker.IsPowerUp)
                                {
                                    //cap attack because otherwise it will come up negative
                                    attackTemp = Math.Max(1, AppData.Session.Data.Defenders[i].Health);
                                }
                                AppSupportFunctions.ProccessAttackResults(AppData.Session.Data.Attacker, AppData.Session.Data.Defenders[i], attackTemp, AppData.Session.Data.DefenseShields[i]);
                                if (!AppData.Session.Data.Defenders[i].IsDead)
                                {
                                    damageApplied++;
                                    AppData.Session.Data.Defenders[i].HurtTimer = 0.75f;
                                }
                            }
                        }
                        AppData.Session.Data.Attacker.IsPowerUp = false;
                        if (hitSomeShield)
                        {
                            AppAudio.PlaySfx(SoundId.HitShield);
                        }
                    }
                    // Afterwards every defender hides its shield, and only living defenders show
                    // their weapon again.
                    for (int i = 0; i < AppData.Session.Data.Defenders.Count; i++)
                    {
                        if (!AppData.Session.Data.Defenders[i].IsDead)
                        {
                            AppData.Session.Data.Defenders[i].PrimaryShieldPresentator.Visible = false;
                            AppData.Session.Data.Defenders[i].PrimaryWeaponPresentator.Visible = true;
                        }
                        else
                        {
                            AppData.Session.Data.Defenders[i].PrimaryShieldPresentator.Visible = false;
                            AppData.Session.Data.Defenders[i].PrimaryWeaponPresentator.Visible = false;
                        }
                    }
                    // A retaliation attack ends by returning to the monsters' turn; a normal
                    // attack costs the attacker an action, hands control to its side and then
                    // gives the defenders a chance to retaliate.
                    if (AppData.Session.Data.IsRetaliationAttack)
                    {
                        AppData.Session.Data.IsRetaliationAttack = false;
                        //we come from a retaliation attack, so go to the monster turn
                        AppData.Session.State = InGameStateId.BeginMonstersTurn;
                    }
                    else
                    {
                        AppSupportFunctions.ReduceActionPoint(AppData.Session.Data.Attacker);
                        AppData.Session.State = InGameStateId.None;
                        if (AppData.Session.Data.Attacker.CharacterType == CharacterTypeId.Hero)
                        {
                            AppSupportFunctions.CharacterHasMadeHisMove(AppData.Session.Data.Attacker);
                        }
                        else if (AppData.Session.Data.Attacker.CharacterType == CharacterTypeId.Monster)
                        {
                            AppData.Session.State = InGameStateId.BeginMonstersTurn;
                        }
                        AppSupportFunctions.AttemptRetaliationAttack();
                    }
                    break;
                // BattleShowHurt waits 0.75 s, then hands control back like BattleResult but
                // without spending an action.
                case InGameStateId.BattleShowHurt:
                    if (elapsedTimeStart - LastTimeStateChanged >= 0.75f)
                    {
                        AppData.Session.State = InGameStateId.None;
                        if (AppData.Session.Data.Attacker.CharacterType == CharacterTypeId.Hero)
                        {
                            AppSupportFunctions.CharacterHasMadeHisMove(AppData.Session.Data.Attacker);
                        }
                        else if (AppData.Session.Data.Attacker.CharacterType == CharacterTypeId.Monster)
                        {
                            AppData.Session.State = InGameStateId.BeginMonstersTurn;
                        }
                    }
                    break;
                // ChangeCharacterTurn switches the active and current hero to NextCharacterTurn
                // after 0.25 s.
                case InGameStateId.ChangeCharacterTurn:
                    if (elapsedTimeStart - LastTimeStateChanged >= 0.25f)
                    {
                        AppData.Session.State = InGameStateId.None;
                        AppData.Session.Data.ActiveMapObject = AppData.Session.Data.NextCharacterTurn;
                        AppData.Session.HeroTurnRef = AppData.Session.Data.NextCharacterTurn;
                    }
                    break;
                // RotateHourglassAndBeginNewTurn plays the end-of-turn sound and sets the
                // hourglass to 0 degrees on entry; after 0.25 s the turn advances. The rotation
                // code after the switch turns it 720 degrees per second, so it reaches 180 in the
                // same 0.25 s.
                case InGameStateId.RotateHourglassAndBeginNewTurn:
                    if (lastState != InGameStateId.RotateHourglassAndBeginNewTurn)
                    {
                        AppAudio.PlaySfx(SoundId.EndofTurn);
                        AppData.Session.Data.HourglassRotation = 0;
                    }
                    //animate hourglass rotation
                    if (elapsedTimeStart - LastTimeStateChanged >= 0.25f)
                    {
                        AppData.Session.State = InGameStateId.None;
                        AppSupportFunctions.AdvanceTurn();
                    }
                    break;
                // MoveObjectAnimation slides the active object one step: the blend grows 10.5 per
                // second, or 6 when a hero is being swapped, and the drawn position uses it
                // clamped to 1. The state lasts until the blend reaches 1.8, about 0.17 s at 10.5
                // and 0.3 s at 6, so the object rests briefly on the new tile.
                case InGameStateId.MoveObjectAnimation:
                    float realspeed1 = 10.5f;
                    if (AppData.Session.Data.SwapCharacter != null)
                    {
                        realspeed1 = 6f;
                    }
                    AppData.Session.Data.MovementAnimationBlend += elapsedTime * realspeed1;
                    float blend = AppData.Session.Data.MovementAnimationBlend;
                    if (blend >= 1)
                    {
                        blend = 1;
                    }
                    float x = AppHelpers.Lerp(AppData.Session.Data.MovementAnimationStartPoint.X, AppData.Session.Data.MovementAnimationEndPoint.X, blend);
                    float y = AppHelpers.Lerp(AppData.Session.Data.MovementAnimationStartPoint.Y, AppData.Session.Data.MovementAnimationEndPoint.Y, blend);
                    AppData.Session.Data.ActiveMapObject.SetVisualPositionFromGridPosition(x, y);
                    // The swapped hero slides from its old tile, kept in SwapPosition, to its
                    // Position, which MoveHero already set to the mover's old tile.
                    if (AppData.Session.Data.SwapCharacter != null)
                    {
                        float x2 = AppHelpers.Lerp(AppData.Session.Data.SwapPosition.X, AppData.Session.Data.SwapCharacter.Position.X, blend);
                        float y2 = AppHelpers.Lerp(AppData.Session.Data.SwapPosition.Y, AppData.Session.Data.SwapCharacter.Position.Y, blend);
                        AppData.Session.Data.SwapCharacter.SetVisualPositionFromGridPosition(x2, y2);
                    }
                    if (AppData.Session.Data.MovementAnimationBlend >= 1.8f)
                    {
                        AppData.Session.Data.SwapCharacter = null;
                        // For a hero, visibility is recomputed and traps under it checked; when no
                        // trap fires, an end-of-action step reports the move and any other step
                        // returns to MoveHero for the next waypoint.
                        if (AppData.Session.Data.ActiveMapObject.CharacterType == CharacterTypeId.Hero)
                        {
                            AppFunctionsManager.ComputeHeroVisibility(AppData.Session.Data.ActiveMapObject.MapAreaRef);
                            //check if we have stepped on a trap - which will halt our movement abruptly
                            {
                                if (!AppSupportFunctions.TriggerTrapsOnMapObjectPosition(AppData.Session.Data.ActiveMapObject))
                                {
                                    if (AppData.Session.Data.MovementAnimationIsEndAction)
                                    {
                                        MapObject heroTemp = AppData.Session.Data.ActiveMapObject;
                                        //I dont reduce AP here, since it should result in instant character has move anyway, in this trow away the ap and do it directly
                                        AppData.Session.State = InGameStateId.None;
                                        AppSupportFunctions.CharacterHasMadeHisMove(heroTemp);
                                    }
                                    else
                                    {
                                        AppData.Session.State = InGameStateId.MoveHero;
                                    }
                                }
                            }
                        }
                        else if (AppData.Session.Data.ActiveMapObject.CharacterType == CharacterTypeId.Monster)
                        {
                            // For a monster at the end of its walk, the turn goes back to
                            // BeginMonstersTurn unless it can now attack its target hero, in which
                            // case a melee attack or a projectile is set up; a mid-path step
                            // returns to MoveMonster.
                            if (AppData.Session.Data.MovementAnimationIsEndAction)
                            {
                                MapObject temp = AppData.Session.Data.ActiveMapObject;
                                AppData.Session.State = InGameStateId.BeginMonstersTurn;
                                if (AppData.Session.Data.HeroToBeAttackedByMonster != null
                                    && (AppSupportFunctions.CanAttack(temp, AppData.Session.Data.HeroToBeAttackedByMonster)))
                                {
                                    AppData.Session.Data.Attacker = temp;
                                    AppData.Session.Data.AttackDamageType = temp.DamageTypeFinal;
                                    AppData.Session.Data.AttackSkullsExtra = 0;
                                    AppData.Session.Data.IsDefaultAttack = true;
                                    AppData.Session.Data.Defenders.Clear();
                                    AppData.Session.Data.Defenders.Add(AppData.Session.Data.HeroToBeAttackedByMonster);
                                    if (temp.AttackType == AttackType.Melee)
                                    {
                                        AppData.Session.State = InGameStateId.BattleAttack;
                                    }
                                    else
                                    {
                                        AppAudio.PlaySfx(temp.AttackSound);
                                        AppData.Session.State = InGameStateId.Projectiles;
                                        AppData.Session.Data.Projectiles.Clear();
                                        AppSupportFunctions.LaunchProjectile(temp.Position, AppData.Session.Data.HeroToBeAttackedByMonster.Position, temp, AppData.Session.Data.HeroToBeAttackedByMonster, temp.MapAreaRef, 0);
                                    }
                                }
                            }
                            else
                            {
                                AppData.Session.State = InGameStateId.MoveMonster;
                            }
                        }
                    }
                    break;
                // The backtrack animation is the same slide for the active object only, at the
                // same speeds; afterwards, unless a trap fires, MoveHeroBacktrack takes the next
                // waypoint.
                case InGameStateId.MoveObjectAnimationBacktrack:
                    float realspeed2 = 10.5f;
                    if (AppData.Session.Data.SwapCharacter != null)
                    {
                        realspeed2 = 6f;
                    }
                    AppData.Session.Data.MovementAnimationBlend += elapsedTime * realspeed2;
                    float blend2 = AppData.Session.Data.MovementAnimationBlend;
                    if (blend2 >= 1)
                    {
                        blend2 = 1;
                    }
                    float xx = AppHelpers.Lerp(AppData.Session.Data.MovementAnimationStartPoint.X, AppData.Session.Data.MovementAnimationEndPoint.X, blend2);
                    float yy = AppHelpers.Lerp(AppData.Session.Data.MovementAnimationStartPoint.Y, AppData.Session.Data.MovementAnimationEndPoint.Y, blend2);
                    AppData.Session.Data.ActiveMapObject.SetVisualPositionFromGridPosition(xx, yy);
                    if (AppData.Session.Data.MovementAnimationBlend >= 1.8f)
                    {
                        AppData.Session.Data.SwapCharacter = null;
                        if (AppData.Session.Data.ActiveMapObject.CharacterType == CharacterTypeId.Hero)
                        {
                            //check if we have stepped on a trap - which will halt our movement abruptly
                            {
                                if (!AppSupportFunctions.TriggerTrapsOnMapObjectPosition(AppData.Session.Data.ActiveMapObject))
                                {
                                    AppData.Session.State = InGameStateId.MoveHeroBacktrack;
                                }
                            }
                        }
                    }
                    break;
                // A 0.1 s pause before backtracking starts.
                case InGameStateId.MoveHeroBacktrackBegin:
                    if (elapsedTimeStart - LastTimeStateChanged >= 0.10f)
                    {
                        AppData.Session.State = InGameStateId.MoveHeroBacktrack;
                    }
                    break;
                // MoveHeroBacktrack walks the active hero along ActiveMapObjectMovementPath one
                // waypoint per animation without spending movement points, then reports the move
                // with the arguments 0 and true.
                case InGameStateId.MoveHeroBacktrack:
                    MapObject hero = AppData.Session.Data.ActiveMapObject;
                    List<GridCell> path = AppData.Session.Data.ActiveMapObjectMovementPath;
                    if (AppData.Session.Data.MovementWaypointIndex < path.Count)
                    {
                        AppData.Session.Data.MovementAnimationStartPoint = hero.Position;
                        AppData.Session.Data.MovementAnimationEndPoint = path[AppData.Session.Data.MovementWaypointIndex];
                        AppData.Session.Data.MovementAnimationIsEndAction = true;
                        AppData.Session.Data.MovementAnimationBlend = 0;
                        AppData.Session.State = InGameStateId.MoveObjectAnimationBacktrack;
                        AppSupportFunctions.AlterPosition(hero, path[AppData.Session.Data.MovementWaypointIndex++]);
                        AppAudio.PlaySfx(SoundId.CharacterMovement);
                    }
                    else
                    {
                        AppData.Session.State = InGameStateId.None;
                        AppSupportFunctions.CharacterHasMadeHisMove(AppData.Session.Data.ActiveMapObject, 0, true);
                    }
                    break;
                // Group animation slides every hero in HeroesMovingThisTurn toward its own next
                // cell; as soon as any entry's blend reaches 1.8 the next group step is taken.
                case InGameStateId.MoveHeroAsGroupAnimation:
                    float realspeed3 = 10.5f;
                    if (AppData.Session.Data.SwapCharacter != null)
                    {
                        realspeed3 = 6f;
                    }
                    bool movingAnimation1 = false;
                    for (int i = 0; i < AppData.Session.Data.HeroesMovingThisTurn.Count; i++)
                    {
                        MapObject hero2 = AppData.Session.Data.HeroesMovingThisTurn[i].Hero;
                        List<GridCell> path2 = AppData.Session.Data.HeroesMovingThisTurn[i].Path;
                        int waypointIndex = AppData.Session.Data.HeroesMovingThisTurn[i].WaypointIndex;
                        AppData.Session.Data.HeroesMovingThisTurn[i].MovementAnimationBlend += elapsedTime * realspeed3;
                        float blend3 = AppData.Session.Data.HeroesMovingThisTurn[i].MovementAnimationBlend;
                        if (blend3 >= 1)
                        {
                            blend3 = 1;
                        }
                        float visualX = AppHelpers.Lerp(AppData.Session.Data.HeroesMovingThisTurn[i].MovementAnimationStartPoint.X, AppData.Session.Data.HeroesMovingThisTurn[i].MovementAnimationEndPoint.X, blend3);
                        float visualY = AppHelpers.Lerp(AppData.Session.Data.HeroesMovingThisTurn[i].MovementAnimationStartPoint.Y, AppData.Session.Data.HeroesMovingThisTurn[i].MovementAnimationEndPoint.Y, blend3);
                        hero2.SetVisualPositionFromGridPosition(visualX, visualY);
                        if (AppData.Session.Data.HeroesMovingThisTurn[i].MovementAnimationBlend >= 1.8f)
                        {
                            movingAnimation1 = true;
                        }
                    }
                    if (movingAnimation1)
                    {
                        AppData.Session.State = InGameStateId.MoveHeroAsGroup;
                    }
                    break;
                // Each group member with both moves and actions left steps to its next waypoint
                // and spends a movement point. The step ends its action, costing an action point,
                // when AlterPosition fails, moves run out or the path ends. When no member could
                // step, every member reports its move with the arguments 100 and true.
                case InGameStateId.MoveHeroAsGroup:
                    bool movingAnimation = false;
                    for (int i = 0; i < AppData.Session.Data.HeroesMovingThisTurn.Count; i++)
                    {
                        MapObject hero2 = AppData.Session.Data.HeroesMovingThisTurn[i].Hero;
                        List<GridCell> path2 = AppData.Session.Data.HeroesMovingThisTurn[i].Path;
                        int waypointIndex = AppData.Session.Data.HeroesMovingThisTurn[i].WaypointIndex;
                        if (hero2.MovesRemaining > 0 && hero2.ActionsRemaining > 0)
                        {
                            movingAnimation = true;
                            AppData.Session.Data.HeroesMovingThisTurn[i].MovementAnimationStartPoint = hero2.Position;
                            AppData.Session.Data.HeroesMovingThisTurn[i].MovementAnimationEndPoint = path2[waypointIndex];
                            AppData.Session.Data.HeroesMovingThisTurn[i].MovementAnimationBlend = 0;
                            waypointIndex++;
                            AppSupportFunctions.ReduceMovementPoint(hero2, hero2);
                            if (!AppSupportFunctions.AlterPosition(hero2, path2[waypointIndex - 1]) || hero2.MovesRemaining <= 0 || waypointIndex >= path2.Count)
                            {
                                AppSupportFunctions.ReduceActionPoint(hero2);
                                AppData.Session.Data.HeroesMovingThisTurn[i].MovementAnimationIsEndAction = true;
                            }
                            else
                            {
                                AppData.Session.Data.HeroesMovingThisTurn[i].MovementAnimationIsEndAction = false;
                            }
                            AppData.Session.Data.HeroesMovingThisTurn[i].WaypointIndex = waypointIndex;
                            AppData.Session.Data.TimeMovementOccured = elapsedTimeStart;
                        }
                    }
                    if (movingAnimation)
                    {
                        AppData.Session.State = InGameStateId.MoveHeroAsGroupAnimation;
                        AppAudio.PlaySfx(SoundId.CharacterMovement);
                    }
                    else
                    {
                        AppData.Session.State = InGameStateId.None;
                        for (int i = 0; i < AppData.Session.Data.HeroesMovingThisTurn.Count; i++)
                        {
                            AppSupportFunctions.CharacterHasMadeHisMove(AppData.Session.Data.HeroesMovingThisTurn[i].Hero, 100, true);
                        }
                    }
                    break;
                // MoveHero takes the active hero one waypoint along its planned path per run, or
                // resolves the interaction at the path's final tile.
                case InGameStateId.MoveHero:
                    MapObject mapObject = AppData.Session.Data.ActiveMapObject;
                    List<GridCell> waypoints = AppData.Session.Data.ActiveMapObjectMovementPath;
                    int waypointIndex__ = AppData.Session.Data.MovementWaypointIndex;
                    bool showWindow = true;
                    // With no moves and no pooled movement left, the step logic only runs if the
                    // final tile offers an interaction; otherwise a spell, or a ranged attack at
                    // an enemy, gets the reason it failed (no sight or out of range), and the else
                    // branch at the end ends the action.
                    if (mapObject.MovesRemaining + mapObject.MovementPoolRemaining <= 0)
                    {
                        showWindow = false;
                        if (waypointIndex__ < waypoints.Count)
                        {
                            MapObject interactableObject = null;
                            bool isObjectInRange = false;
                            bool objectSight = false;
                            TileInteractionId interaction01 = AppSupportFunctions.DetermineInteractionTypeWithTile(mapObject, waypoints[waypoints.Count - 1], ref interactableObject, ref objectSight, ref isObjectInRange);
                            if (interaction01 != TileInteractionId.None)
                            {
                                showWindow = true;
                            }
                            else if (AppData.Session.Data.SpellToCast != null || (AppSupportFunctions.TileHasEnemyUnity(mapObject, waypoints[waypoints.Count - 1]) && mapObject.AttackType == AttackType.Ranged))
                            {
                                if (!objectSight)
                                {
                                    ScriptComponent.CharacterTalk(mapObject, "I can't see from here!");
                                }
                                else if (!isObjectInRange)
                                {
                                    ScriptComponent.CharacterTalk(mapObject, "The taget is too far away!");
                                }
                            }
                        }
                    }
                    if (showWindow)
                    {
                        ItemHolder spelltemp = null;
                        for (int i = 0; i < mapObject.Items.Count; i++)
                        {
                            if (mapObject.Items[i].Object.Id == "spellDisarmTrap")
                            {
                                spelltemp = mapObject.Items[i];
                                break;
                            }
                        }
                        MapObject interactableObject = null;
                        // The interaction is judged against the final waypoint of the path on
                        // every run, whatever waypoint the hero has reached.
                        TileInteractionId interaction = AppSupportFunctions.DetermineInteractionTypeWithTile(mapObject, waypoints[waypoints.Count - 1], ref interactableObject);
                        if (interaction == TileInteractionId.Attack && mapObject.AttackType == AttackType.Ranged)
                        {
                            //find out what happends at that place
                            AppSupportFunctions.PerformActionOnTile(mapObject, waypoints[waypointIndex__++], interactableObject, interaction);
                        }
                        else if (interaction == TileInteractionId.CastSpell)
                        {
                            // Casting sets the state to None first; only a successful cast spends
                            // the action and reports the move.
                            AppData.Session.State = InGameStateId.None;
                            bool success = AppSupportFunctions.CastSpell(mapObject, AppData.Session.Data.SpellTargets, AppData.Session.Data.SpellToCast, AppData.Session.Data.SpellHolderToCast, false);
                            if (success)
                            {
                                AppSupportFunctions.ReduceActionPoint(mapObject);
                                AppSupportFunctions.CharacterHasMadeHisMove(mapObject);
                            }
                        }
                        else if (interaction == TileInteractionId.DisarmTrap && spelltemp == null)
                        {
                            // A disarm without the spell ends the action with one of three random
                            // lines.
                            int rolled = AppData.Session.Random.Next(0, 3);
                            if (rolled == 0)
                            {
                                ScriptComponent.CharacterTalk(mapObject, "I can't disarm traps!");
                            }
                            else if (rolled == 1)
                            {
                                ScriptComponent.CharacterTalk(mapObject, "I don't have the skills for that!");
                            }
                            else if (rolled == 2)
                            {
                                ScriptComponent.CharacterTalk(mapObject, "I don't know anything about disarming traps!.");
                            }
                            AppData.Session.State = InGameStateId.None;
                            AppSupportFunctions.ReduceActionPoint(mapObject);
                            AppSupportFunctions.CharacterHasMadeHisMove(mapObject);
                        }
                        else if (waypointIndex__ >= waypoints.Count - 1)
                        {
                            if (interaction == TileInteractionId.CastSpell)
                            {
                                AppData.Session.State = InGameStateId.None;
                                bool success = AppSupportFunctions.CastSpell(mapObject, AppData.Session.Data.SpellTargets, AppData.Session.Data.SpellToCast, AppData.Session.Data.SpellHolderToCast, false);
                                if (success)
                                {
                                    AppSupportFunctions.ReduceActionPoint(mapObject);
                                    AppSupportFunctions.CharacterHasMadeHisMove(mapObject);
                                }
                                else
                                {
                                    AppSupportFunctions.ReduceMovementPoint(mapObject, mapObject);
                                }
                            }
                            else if (interaction == TileInteractionId.DisarmTrap)
                            {
                                // With the spell, the first spellDisarmTrap holder is cast at the
                                // final tile.
                                for (int i = 0; i < mapObject.Items.Count; i++)
                                {
                                    if (mapObject.Items[i].Object.Id == "spellDisarmTrap")
                                    {
                                        AppSupportFunctions.CastSpell(mapObject, new GridCell[] { waypoints[waypoints.Count - 1] }, mapObject.Items[i].Object.GetComponent<SpecialPowerComponent>(), mapObject.Items[i], false);
                                        break;
                                    }
                                }
                            }
                            else if (interaction == TileInteractionId.Attack)
                            {
                                //find out what happends at that place
                                AppSupportFunctions.PerformActionOnTile(mapObject, waypoints[waypointIndex__++], interactableObject, interaction);
                            }
                            else if (interaction == TileInteractionId.EnterStairs)
                            {
                                // Taking stairs zeroes actions, spends an action point and lets
                                // HeroEnterStairs move the hero.
                                AppData.Session.State = InGameStateId.None;
                                mapObject.ActionsRemaining = 0;
                                AppSupportFunctions.ReduceActionPoint(mapObject);
                                AppSupportFunctions.HeroEnterStairs(mapObject, interactableObject);
                            }
                            else
                            {
                                // Final step with no special interaction: walking onto a blocked
                                // tile that holds no friendly character ends the action; otherwise
                                // the last step is animated as an end-of-action step. Example: a
                                // path of 4 waypoints walks indices 0 to 2 in the branch further
                                // down and the step to index 3 here.
                                AppData.Session.State = InGameStateId.None;
                                //allow heroes to walk on top of each other, but just at the end of the walk, autoplace is enabled only in this situation
                                if (interaction == TileInteractionId.None || interaction == TileInteractionId.EnterStairs)
                                {
                                    //not friendly but blocked on last point
                                    bool isFriendly = AppSupportFunctions.IsFriendlyCharacterOnTile(mapObject.MapAreaRef, waypoints[waypoints.Count - 1], mapObject);
                                    if (AppSupportFunctions.IsTilePathBlocked(mapObject.MapAreaRef, waypoints[waypoints.Count - 1]) && !isFriendly)
                                    {
                                        AppSupportFunctions.ReduceActionPoint(mapObject);
                                        AppSupportFunctions.CharacterHasMadeHisMove(mapObject);
                                        break;
                                    }
                                    AppData.Session.Data.MovementAnimationStartPoint = mapObject.Position;
                                    AppData.Session.Data.MovementAnimationEndPoint = waypoints[waypointIndex__];
                                    AppData.Session.Data.MovementAnimationIsEndAction = true;
                                    AppData.Session.Data.MovementAnimationBlend = 0;
                                    AppData.Session.State = InGameStateId.MoveObjectAnimation;
                                    //check if any hero is on the tile we are going to, so we can move that hero if we step on him - allow = 1 hero shuffle per action
                                    List<MapObject> allObjectsOnTile = AppSupportFunctions.TilesAt(waypoints[waypointIndex__], mapObject.MapAreaRef);
                                    // The first living hero found on the destination is moved to
                                    // the mover's current tile before the mover takes the
                                    // destination, and the animation slides both.
                                    for (int i = 0; i < allObjectsOnTile.Count; i++)
                                    {
                                        if (allObjectsOnTile[i].CharacterType == CharacterTypeId.Hero && !allObjectsOnTile[i].IsDead)
                                        {
                                            AppData.Session.Data.SwapCharacter = allObjectsOnTile[i];
                                            AppData.Session.Data.SwapPosition = allObjectsOnTile[i].Position;
                                            AppSupportFunctions.AlterPosition(allObjectsOnTile[i], mapObject.Position);
                                            break;
                                        }
                                    }
                                    AppSupportFunctions.ReduceMovementPoint(mapObject, mapObject);
                                    AppSupportFunctions.ReduceActionPoint(mapObject);
                                    AppSupportFunctions.AlterPosition(mapObject, waypoints[waypointIndex__++]);
                                    AppAudio.PlaySfx(SoundId.CharacterMovement);
                                    break;
                                }
                                // Any other final-tile interaction costs an action point, is
                                // performed on the final tile, recomputes visibility and reports
                                // the move.
                                AppSupportFunctions.ReduceActionPoint(mapObject);
                                //find out what happends at that place
                                AppSupportFunctions.PerformActionOnTile(mapObject, waypoints[waypointIndex__++], interactableObject, interaction);
                                AppFunctionsManager.ComputeHeroVisibility(AppData.Session.Data.ActiveMapObject.MapAreaRef);
                                AppSupportFunctions.CharacterHasMadeHisMove(mapObject);
                            }
                        }
                        else
                        {
                            // Mid-path step: a blocked tile holding no friendly character stops
                            // the walk with a message and ends the action.
                            bool isFriendly = AppSupportFunctions.IsFriendlyCharacterOnTile(mapObject.MapAreaRef, waypoints[waypointIndex__], mapObject);
                            if (AppSupportFunctions.IsTilePathBlocked(mapObject.MapAreaRef, waypoints[waypointIndex__]) && !isFriendly)
                            {
                                AppData.Session.State = InGameStateId.None;
                                AppSupportFunctions.ReduceActionPoint(mapObject);
                                AppSupportFunctions.CharacterHasMadeHisMove(mapObject);
                                ScriptComponent.CharacterTalk(mapObject, "My path is blocked, i can't walk any further!");
                            }
                            else
                            {
                                AppData.Session.Data.MovementAnimationStartPoint = mapObject.Position;
                                AppData.Session.Data.MovementAnimationEndPoint = waypoints[waypointIndex__];
                                // When normal moves are spent but pooled movement remains, the
                                // step uses a pool point instead. A failed AlterPosition costs an
                                // action point and makes this the last step.
                                if (mapObject.MovesRemaining <= 0 && mapObject.MovementPoolRemaining > 0)
                                {
                                    mapObject.MovementPoolRemaining--;
                                }
                                else
                                {
                                    AppSupportFunctions.ReduceMovementPoint(mapObject, mapObject);
                                }
                                if (!AppSupportFunctions.AlterPosition(mapObject, waypoints[waypointIndex__++]))
                                {
                                    AppSupportFunctions.ReduceActionPoint(mapObject);
                                    AppData.Session.Data.MovementAnimationIsEndAction = true;
                                }
                                else
                                {
                                    AppData.Session.Data.MovementAnimationIsEndAction = false;
                                }
                                AppData.Session.Data.MovementAnimationBlend = 0;
                                AppData.Session.State = InGameStateId.MoveObjectAnimation;
                                AppData.Session.Data.MovementWaypointIndex = waypointIndex__;
                                AppData.Session.Data.TimeMovementOccured = elapsedTimeStart;
                                AppAudio.PlaySfx(SoundId.CharacterMovement);
                            }
                        }
                    }
                    else
                    {
                        bool goBack = false;
                        if (!goBack)
                        {
                            {
                                // No step logic ran, so the action ends here.
                                AppData.Session.State = InGameStateId.None;
                                AppSupportFunctions.ReduceActionPoint(mapObject);
                                AppSupportFunctions.CharacterHasMadeHisMove(mapObject);
                            }
                        }
                    }
                    break;
                // MoveMonster steps the active monster along its path one waypoint per run. A dead
                // monster passes the turn to the next one.
                case InGameStateId.MoveMonster:
                    MapObject mapObject3 = AppData.Session.Data.ActiveMapObject;
                    List<GridCell> waypoints3 = AppData.Session.Data.ActiveMapObjectMovementPath;
                    int waypointIndex3 = AppData.Session.Data.MovementWaypointIndex;
                    bool movementFinished = false;
                    if (mapObject3.IsDead)
                    {
                        AppData.Session.State = InGameStateId.BeginMonstersTurn;
                    }
                    else
                    {
                        if (mapObject3.MovesRemaining >= 0)
                        {
                            // An attack takes priority over walking: if the target hero can be
                            // attacked and the monster has an action and a positive Attack, a
                            // melee attack or a projectile is set up.
                            if (AppData.Session.Data.HeroToBeAttackedByMonster != null && mapObject3.Attack > 0 && (AppSupportFunctions.CanAttack(mapObject3, AppData.Session.Data.HeroToBeAttackedByMonster)) && mapObject3.ActionsRemaining > 0)
                            {
                                AppData.Session.Data.Attacker = mapObject3;
                                AppData.Session.Data.AttackDamageType = mapObject3.DamageTypeFinal;
                                AppData.Session.Data.IsDefaultAttack = true;
                                AppData.Session.Data.Defenders.Clear();
                                AppData.Session.Data.Defenders.Add(AppData.Session.Data.HeroToBeAttackedByMonster);
                                AppData.Session.Data.AttackSkullsExtra = 0;
                                if (mapObject3.AttackType == AttackType.Melee)
                                {
                                    AppData.Session.State = InGameStateId.BattleAttack;
                                }
                                else
                                {
                                    AppAudio.PlaySfx(mapObject3.AttackSound);
                                    AppData.Session.State = InGameStateId.Projectiles;
                                    AppData.Session.Data.Projectiles.Clear();
                                    AppSupportFunctions.LaunchProjectile(mapObject3.Position, AppData.Session.Data.HeroToBeAttackedByMonster.Position, mapObject3, AppData.Session.Data.HeroToBeAttackedByMonster, mapObject3.MapAreaRef, 0);
                                }
                            }
                            else if (AppSupportFunctions.IsTilePathBlockedForUnit(mapObject3.MapAreaRef, waypoints3[waypointIndex3], mapObject3))
                            {
                                // A blocked next waypoint ends this monster's movement.
                                AppData.Session.State = InGameStateId.BeginMonstersTurn;
                                movementFinished = true;
                            }
                            else if (mapObject3.MovesRemaining > 0)
                            {
                                // Each step spends a movement point before the move; a failed
                                // AlterPosition ends the movement.
                                AppSupportFunctions.ReduceMovementPoint(mapObject3, mapObject3);
                                AppData.Session.Data.MovementAnimationStartPoint = mapObject3.Position;
                                AppData.Session.Data.MovementAnimationEndPoint = waypoints3[waypointIndex3];
                                if (!AppSupportFunctions.AlterPosition(mapObject3, waypoints3[waypointIndex3++]))
                                {
                                    AppData.Session.State = InGameStateId.BeginMonstersTurn;
                                    movementFinished = true;
                                }
                                //this is the last step in the path
                                else if (waypointIndex3 >= waypoints3.Count)
                                {
                                    AppData.Session.Data.MovementAnimationIsEndAction = true;
                                    AppData.Session.Data.MovementAnimationBlend = 0;
                                    AppData.Session.State = InGameStateId.MoveObjectAnimation;
                                    AppAudio.PlaySfx(SoundId.CharacterMovement);
                                    App.Singleton.MainPage.GameControl.MapControl.CenterToObject(mapObject3, CenterAnimationId.Slow);
                                }
                                else if (AppData.Session.State == InGameStateId.MoveMonster)
                                {
                                    // A mid-path step only continues if AlterPosition left the
                                    // state as MoveMonster; it stores the advanced waypoint index
                                    // for the next run.
                                    App.Singleton.MainPage.GameControl.MapControl.CenterToObject(mapObject3, CenterAnimationId.Slow);
                                    AppAudio.PlaySfx(SoundId.CharacterMovement);
                                    AppData.Session.Data.MovementAnimationIsEndAction = false;
                                    AppData.Session.Data.MovementAnimationBlend = 0;
                                    AppData.Session.State = InGameStateId.MoveObjectAnimation;
                                    AppData.Session.Data.MovementWaypointIndex = waypointIndex3;
                                    AppData.Session.Data.TimeMovementOccured = elapsedTimeStart;
                                }
                            }
                            else
                            {
                                movementFinished = true;
                                //keep moving with next character
                                AppData.Session.State = InGameStateId.BeginMonstersTurn;
                            }
                        }
                        else
                        {
                            movementFinished = true;
                            AppData.Session.State = InGameStateId.BeginMonstersTurn;
                        }
                        // Whenever movement finishes, the spell fields are cleared.
                        if (movementFinished)
                        {
                            AppData.Session.Data.SpellToCast = null;
                            AppData.Session.Data.SpellHolderToCast = null;
                            AppData.Session.Data.SpellTargets = null;
                        }
                    }
                    break;
                // On entry the next monster is popped from the end of MonstersAIQueue, so the
                // queue is used last in, first out. A dead monster sets LastState to None, which
                // makes the next run enter this state afresh and pop again; an empty queue ends
                // the monsters' turn through EndMinions.
                case InGameStateId.BeginMonstersTurn:
                    if (lastStateTemp != AppData.Session.State)
                    {
                        if (AppData.MonstersAIQueue.Count > 0)
                        {
                            MapObject tempMonster = AppData.MonstersAIQueue[AppData.MonstersAIQueue.Count - 1];
                            AppData.MonstersAIQueue.RemoveAt(AppData.MonstersAIQueue.Count - 1);
                            if (tempMonster.IsDead)
                            {
                                LastState = InGameStateId.None;
                            }
                            else
                            {
                                AppData.Session.Data.ActiveMapObject = tempMonster;
                                // The camera speed depends on distance: DefaultSlower when the
                                // monster is on screen, MediumFast when it only passes IsOnScreen
                                // with half the control's width and height as the last two
                                // arguments, and Fast otherwise.
                                var animationSpeed = CenterAnimationId.DefaultSlower;
                                if (!PresentatorHelpers.IsOnScreen(tempMonster.Position, App.Singleton.MainPage.GameControl.MapControl.MapScrolling, App.Singleton.MainPage.GameControl.MapControl.ActualWidth, App.Singleton.MainPage.GameControl.MapControl.ActualHeight, Application.Current.ScaleFactor, 0f, 0f))
                                {
                                    if (PresentatorHelpers.IsOnScreen(tempMonster.Position, App.Singleton.MainPage.GameControl.MapControl.MapScrolling, App.Singleton.MainPage.GameControl.MapControl.ActualWidth, App.Singleton.MainPage.GameControl.MapControl.ActualHeight, Application.Current.ScaleFactor, App.Singleton.MainPage.GameControl.MapControl.ActualWidth / 2, App.Singleton.MainPage.GameControl.MapControl.ActualHeight / 2))
                                    {
                                        animationSpeed = CenterAnimationId.MediumFast;
                                    }
                                    else
                                    {
                                        animationSpeed = CenterAnimationId.Fast;
                                    }
                                }
                                App.Singleton.MainPage.GameControl.MapControl.CenterToObject(tempMonster, animationSpeed);
                                App.Singleton.MainPage.GameControl.MapControl.SignalAlpha(tempMonster);
                            }
                        }
                        else
                        {
                            AppData.Session.State = InGameStateId.EndMinions;
                        }
                    }
                    else
                    {
                        //wait till player is watching
                        if (elapsedTimeStart - LastTimeStateChanged >= 0.8f)
                        {
                            // After 0.8 s in this state the monster's AI runs.
                            AppData.Session.State = InGameStateId.CalculateNextMonsterAI;
                        }
                    }
                    break;
                // BeginCompanions lets the next companion act on its own: the first hero that is
                // not the leader, not blocking, not exited, not dead and still has an action.
                // Reaching this state with no such hero, or without a leader, throws.
                case InGameStateId.BeginCompanions:
                    AppData.Session.Data.ManualOverrideAllowStepToTrap = false;
                    MapObject mapObject2 = AppData.Session.LeaderHeroRef;
                    MapObject temp2 = null;
                    for (int i = 0; i < AppData.Session.HeroRefs.Count; i++)
                    {
                        if (!AppData.Session.HeroRefs[i].IsBlockingAttacksThisTurn && AppData.Session.HeroRefs[i] != AppData.Session.LeaderHeroRef && AppData.Session.HeroRefs[i].ActionsRemaining > 0 && !AppData.Session.HeroRefs[i].IsExitedDungeon && !AppData.Session.HeroRefs[i].IsDead)
                        {
                            temp2 = AppData.Session.HeroRefs[i];
                            break;
                        }
                    }
                    if (temp2 == null || mapObject2 == null)
                    {
                        throw new Exception("must never come here, check at charactermadehismove if we are allowed to come to this state");
                    }
                    AppData.Session.Data.ActiveMapObject = temp2;
                    // The companion acts after 0.1 s in this state: it attacks the nearest monster
                    // it can attack, ends its action if it already stands orthogonally next to the
                    // leader or on the leader's tile, or else walks toward the leader.
                    if (lastStateTemp == AppData.Session.State && elapsedTimeStart - LastTimeStateChanged >= 0.1f)
                    {
                        MapObject closestEnemyHero = AppSupportFunctions.HeroFindNearestMonsterToAttack(temp2);
                        if (closestEnemyHero != null && AppSupportFunctions.CanAttack(temp2, closestEnemyHero))
                        {
                            AppData.Session.Data.Attacker = temp2;
                            AppData.Session.Data.AttackDamageType = temp2.DamageType;
                            AppData.Session.Data.IsDefaultAttack = true;
                            AppData.Session.Data.Defenders.Clear();
                            AppData.Session.Data.Defenders.Add(closestEnemyHero);
                            AppData.Session.Data.AttackSkullsExtra = 0;

                            if (temp2.AttackType == AttackType.Melee)
                            {
                                AppData.Session.State = InGameStateId.BattleAttack;
                            }
                            else
                            {
                                AppAudio.PlaySfx(temp2.AttackSound);
                                AppData.Session.State = InGameStateId.Projectiles;
                                AppData.Session.Data.Projectiles.Clear();
                                AppSupportFunctions.LaunchProjectile(temp2.Position, closestEnemyHero.Position, temp2, closestEnemyHero, temp2.MapAreaRef, 0);
                            }
                        }
                        else if ((temp2.Position + new GridCell(1, 0) == mapObject2.Position) || (temp2.Position + new GridCell(-1, 0) == mapObject2.Position) || (temp2.Position + new GridCell(0, 1) == mapObject2.Position) || (temp2.Position + new GridCell(0, -1) == mapObject2.Position) || (temp2.Position == mapObject2.Position))
                        {
                            AppData.Session.State = InGameStateId.None;
                            AppSupportFunctions.ReduceActionPoint(temp2);
                            AppSupportFunctions.CharacterHasMadeHisMove(temp2);
                        }
                        else
                        {
                            List<PathFinderNode> path5;
                            // The walk first tries a normal path within the companion's moves,
                            // then the relaxed search used for the player; nodes 1 to Count - 2
                            // form the path, leaving out the companion's own cell and the final
                            // node, and MoveHero then walks it with the AI flag set.
                            FunctionResultId result5 = AppSupportFunctions.FindAStarPathBetweenTiles(temp2.MapAreaRef, temp2, mapObject2.Position, temp2.Position, false, temp2.MovesRemaining, false, out path5, false);
                            bool foundPath = false;

                            if (result5 == FunctionResultId.Succesfull)
                            {
                                foundPath = true;
                            }
                            else
                            {
                                result5 = AppSupportFunctions.FindAStarPathBetweenTiles(temp2.MapAreaRef, temp2, mapObject2.Position, temp2.Position, false, temp2.MovesRemaining, true, out path5, false);
                                if (result5 == FunctionResultId.Succesfull)
                                {
                                    foundPath = true;
                                }
                            }
                            if (foundPath)
                            {
                                List<GridCell> path6 = new List<GridCell>(path5.Count);
                                for (int i = 1; i < path5.Count - 1; i++)
                                {
                                    path6.Add(new GridCell(path5[i].X + temp2.MapAreaRef.X, path5[i].Y + temp2.MapAreaRef.Y));
                                }
                                AppData.Session.Data.LastPathHeroMoved.Clear();
                                AppData.Session.Data.LastPathHeroMoved.Add(new GridCell(temp2.MapAreaRef.X + path5[0].X, temp2.MapAreaRef.Y + path5[0].Y));
                                AppData.Session.Data.LastPathHeroMoved.AddRange(path6);
                                AppData.Session.Data.ActiveMapObject = temp2;
                                AppData.Session.Data.ActiveMapObjectMovementPath = path6;
                                AppData.Session.Data.MovementWaypointIndex = 0;
                                AppData.Session.Data.IsHeroAIControlled = true;
                                AppData.Session.State = InGameStateId.MoveHero;
                            }
                            else
                            {
                                // With no path the companion ends its action.
                                AppData.Session.State = InGameStateId.None;
                                AppSupportFunctions.ReduceActionPoint(temp2);
                                AppSupportFunctions.CharacterHasMadeHisMove(temp2);
                            }
                        }
                    }
                    break;
                // CalculateNextMonsterAI picks the active monster's move. With no active monster
                // the round ends and the hourglass turns. Without a target hero the next monster
                // goes; a hero in reach with an action left is attacked at once.
                case InGameStateId.CalculateNextMonsterAI:
                    if (AppData.Session.Data.ActiveMapObject != null)
                    {
                        MapObject monster1 = AppData.Session.Data.ActiveMapObject;
                        AppData.Session.Data.HeroToBeAttackedByMonster = AppSupportFunctions.MonsterFindNearestHeroToAttack(monster1);
                        if (AppData.Session.Data.HeroToBeAttackedByMonster == null)
                        {
                            AppData.Session.State = InGameStateId.BeginMonstersTurn;
                        }
                        else if ((AppSupportFunctions.CanAttack(monster1, AppData.Session.Data.HeroToBeAttackedByMonster)) && monster1.ActionsRemaining > 0)
                        {
                            AppData.Session.Data.Attacker = monster1;
                            AppData.Session.Data.AttackDamageType = monster1.DamageTypeFinal;
                            AppData.Session.Data.IsDefaultAttack = true;
                            AppData.Session.Data.Defenders.Clear();
                            AppData.Session.Data.Defenders.Add(AppData.Session.Data.HeroToBeAttackedByMonster);
                            AppData.Session.Data.AttackSkullsExtra = 0;

                            if (monster1.AttackType == AttackType.Melee)
                            {
                                AppData.Session.State = InGameStateId.BattleAttack;
                            }
                            else
                            {
                                AppAudio.PlaySfx(SoundId.MonsterAttack);
                                AppData.Session.State = InGameStateId.Projectiles;
                                AppData.Session.Data.Projectiles.Clear();
                                AppSupportFunctions.LaunchProjectile(monster1.Position, AppData.Session.Data.HeroToBeAttackedByMonster.Position, monster1, AppData.Session.Data.HeroToBeAttackedByMonster, monster1.MapAreaRef, 0);
                            }
                        }
                        else
                        {
                            //try to find a spot from which a hero can be attacked
                            List<GridCell> attackSpots = new List<GridCell>();
                            // FindBestSpotToAttackAHero fills attackSpots and targetHeroes as
                            // parallel lists; the first spot reachable within the monster's moves
                            // wins, its path keeps the spot itself as the last step, and the
                            // matching hero becomes the target.
                            List<MapObject> targetHeroes = new List<MapObject>();
                            AppSupportFunctions.FindBestSpotToAttackAHero(monster1, attackSpots, targetHeroes);
                            List<GridCell> path66 = null;
                            List<PathFinderNode> pathNodes;
                            bool foundPath = false;
                            for (int i = 0; i < attackSpots.Count; i++)
                            {
                                FunctionResultId result8 = AppSupportFunctions.FindAStarPathBetweenTiles(monster1.MapAreaRef, monster1, attackSpots[i], monster1.Position, false, monster1.MovesRemaining, false, false, out pathNodes, false);
                                if (result8 == FunctionResultId.Succesfull)
                                {
                                    path66 = new List<GridCell>(pathNodes.Count);
                                    for (int j = 1; j < pathNodes.Count; j++)
                                    {
                                        path66.Add(new GridCell(pathNodes[j].X + monster1.MapAreaRef.X, pathNodes[j].Y + monster1.MapAreaRef.Y));
                                    }
                                    AppData.Session.Data.HeroToBeAttackedByMonster = targetHeroes[i];
                                    foundPath = true;
                                    break;
                                }
                            }
                            if (!foundPath)
                            {
                                //we need to make sure to find a path that is short enough to be able to handle it with all remaining move points from monster
                                FunctionResultId result2 = AppSupportFunctions.FindAStarPathBetweenTiles(monster1.MapAreaRef, monster1, AppData.Session.Data.HeroToBeAttackedByMonster.Position, monster1.Position, false, monster1.MovesRemaining, true, out pathNodes, false);
                                // Fallback: the relaxed search toward the target hero's tile, with
                                // the first node, the monster, and the last node left out of the
                                // path.
                                if (result2 == FunctionResultId.Succesfull)
                                {
                                    path66 = new List<GridCell>(pathNodes.Count);
                                    for (int i = 1; i < pathNodes.Count - 1; i++)
                                    {
                                        path66.Add(new GridCell(pathNodes[i].X + monster1.MapAreaRef.X, pathNodes[i].Y + monster1.MapAreaRef.Y));
                                    }
                                    foundPath = true;
                                }
                            }
                            // A path starts MoveMonster from waypoint 0; no path passes to the
                            // next monster.
                            if (foundPath)
                            {
                                AppData.Session.Data.ActiveMapObject = monster1;
                                AppData.Session.Data.ActiveMapObjectMovementPath = path66;
                                AppData.Session.Data.MovementWaypointIndex = 0;
                                AppData.Session.State = InGameStateId.MoveMonster;
                            }
                            else
                            {
                                AppData.Session.State = InGameStateId.BeginMonstersTurn;
                            }
                        }
                    }
                    else
                    {
                        AppData.Session.State = InGameStateId.RotateHourglassAndBeginNewTurn;
                    }
                    break;
                // FinalBossDefeated animates the monster turn display out and, every 0.35 s, kills
                // one awake, living monster in the first hero's area. When none remain, Azkallor's
                // seven closing lines are queued as a dialogue and GameEnded is set, which stops
                // the forced return to this state at the top of the method.
                case InGameStateId.FinalBossDefeated:
                    if (lastState != InGameStateId.FinalBossDefeated)
                    {
                        StateTimerHelper = 0;
                    }
                    else
                    {
                        AppSupportFunctions.AnimateOutMonstersTurn(elapsedTime);
                        StateTimerHelper += elapsedTime;
                        if (StateTimerHelper >= 0.35f)
                        {
                            StateTimerHelper = 0;
                            bool allClear = true;
                            for (int i = 0; i < AppData.Session.HeroRefs[0].MapAreaRef.MapObjects.Count; i++)
                            {
                                MapObject areaObject = AppData.Session.HeroRefs[0].MapAreaRef.MapObjects[i];
                                if (areaObject.CharacterType == CharacterTypeId.Monster && areaObject.Type == MapObjectType.Character && areaObject.IsMonsterAwake && !areaObject.IsDead)
                                {
                                    allClear = false;
                                    AppSupportFunctions.KillCharacter(areaObject, null);
                                    break;
                                }
                            }
                            if (allClear)
                            {
                                AppData.Session.State = InGameStateId.Dialogue;
                                AppData.Session.Data.DialogueSpeeches.Clear();
                                AppData.Session.Data.DialogueSpeechIndex = 0;
                                AppData.Session.Data.SpeechStarted = false;
                                AppData.Session.Data.Script = null;
                                AppData.Session.Data.DialogueSpeeches.Add(new SpeechTextData() { MapObjectName = "Azkallor", Text = "Pathetic fools..." });
                                AppData.Session.Data.DialogueSpeeches.Add(new SpeechTextData() { MapObjectName = "Azkallor", Text = "You fell victim to your own success..." });
                                AppData.Session.Data.DialogueSpeeches.Add(new SpeechTextData() { MapObjectName = "Azkallor", Text = "While you were so eagerly trying to seal this dungeon" });
                                AppData.Session.Data.DialogueSpeeches.Add(new SpeechTextData() { MapObjectName = "Azkallor", Text = "my minions from the north have launched an attack on your castle" });
                                AppData.Session.Data.DialogueSpeeches.Add(new SpeechTextData() { MapObjectName = "Azkallor", Text = "and butchered everyone." });
                                AppData.Session.Data.DialogueSpeeches.Add(new SpeechTextData() { MapObjectName = "Azkallor", Text = "Your king is dead." });
                                AppData.Session.Data.DialogueSpeeches.Add(new SpeechTextData() { MapObjectName = "Azkallor", Text = "Enjoy your moment of victory..." });
                                AppData.Session.Data.GameEnded = true;
                            }
                        }
                    }
                    break;
                // VictoryScreen sets up the shared result screen on entry for a win: victory sound
                // and image, the victory gamepad UI, buttons per mode (quit in multiplayer; travel
                // to the village and play again in single player), and reset margins and
                // animators.
                case InGameStateId.VictoryScreen:
                    if (lastState != InGameStateId.VictoryScreen)
                    {
                        AppAudio.PlaySfx(SoundId.Victory);
                        XNAClient.GamepadUI.ActiveUI = XNAClient.GamepadUIVictoryMenu.Singleton;
                        App.Singleton.MainPage.GameControl.VictoryScreen.Visibility = Visibility.Visible;
                        App.Singleton.MainPage.GameControl.VictoryScreen.Opacity = 0;
                        App.Singleton.MainPage.GameControl.VictoryCanvas.Margin = new Thickness(0, 720, 0, 0);
                        App.Singleton.MainPage.GameControl.VictoryImage.Visibility = Visibility.Visible;
                        App.Singleton.MainPage.GameControl.DefeatImage.Visibility = Visibility.Collapsed;
                        App.Singleton.MainPage.GameControl.QuitToMenuButton.Parent.Visibility = Visibility.Collapsed;
                        App.Singleton.MainPage.GameControl.ReplayLevelButton.Parent.Visibility = Visibility.Collapsed;
                        App.Singleton.MainPage.GameControl.QuitToMenuButtonFromMultiplayer.Parent.Visibility = Visibility.Collapsed;
                        App.Singleton.MainPage.GameControl.TravelVillageTextButton.Parent.Visibility = Visibility.Collapsed;
                        App.Singleton.MainPage.GameControl.PlayAgainButton.Parent.Visibility = Visibility.Collapsed;
                        
                        if (AppData.Session.SessionModeId == GameSessionModeId.Multiplayer)
                        {
                            App.Singleton.MainPage.GameControl.QuitToMenuButtonFromMultiplayer.Parent.Visibility = Visibility.Visible;
                        }
                        else
                        {
                            App.Singleton.MainPage.GameControl.TravelVillageTextButton.Parent.Visibility = Visibility.Visible;
                            App.Singleton.MainPage.GameControl.PlayAgainButton.Parent.Visibility = Visibility.Visible;
                        }
                        Thickness margin = ((Grid)App.Singleton.MainPage.GameControl.VictoryDefeatButtonBackground1.Parent).Margin;
                        ((Grid)App.Singleton.MainPage.GameControl.VictoryDefeatButtonBackground1.Parent).Margin = new Thickness(margin.Left, 0, margin.Right, margin.Bottom);
                        Thickness margin2 = ((Grid)App.Singleton.MainPage.GameControl.VictoryDefeatButtonBackground2.Parent.Parent).Margin;
                        ((Grid)App.Singleton.MainPage.GameControl.VictoryDefeatButtonBackground2.Parent.Parent).Margin = new Thickness(margin2.Left, 0, margin2.Right, margin2.Bottom);
                        App.Singleton.MainPage.GameControl.VictoryDefeatButtonBackground1.Parent.Visibility = Visibility.Collapsed;
                        App.Singleton.MainPage.GameControl.VictoryDefeatButtonBackground2.Parent.Parent.Visibility = Visibility.Collapsed;
                        App.Singleton.MainPage.GameControl.VictoryDefeatMovementAnimator.PlayToMin();
                        App.Singleton.MainPage.GameControl.VictoryDefeatMovementAnimator.LerpValue = 0;
                        App.Singleton.MainPage.GameControl.VictoryDefeatAnimator.PlayToMin();
                        App.Singleton.MainPage.GameControl.VictoryDefeatAnimator.LerpValue = 0;
                        App.Singleton.MainPage.GameControl.Star1Full.Visibility = Visibility.Collapsed;
                        App.Singleton.MainPage.GameControl.Star2Full.Visibility = Visibility.Collapsed;
                        App.Singleton.MainPage.GameControl.Star3Full.Visibility = Visibility.Collapsed;
                        // Stars fill by count: 2 lucky stars show the first two, 3 or more show
                        // all three.
                        if (AppData.Session.LuckyStarsFound > 0)
                        {
                            App.Singleton.MainPage.GameControl.Star1Full.Visibility = Visibility.Visible;
                        }
                        if (AppData.Session.LuckyStarsFound > 1)
                        {
                            App.Singleton.MainPage.GameControl.Star2Full.Visibility = Visibility.Visible;
                        }
                        if (AppData.Session.LuckyStarsFound > 2)
                        {
                            App.Singleton.MainPage.GameControl.Star3Full.Visibility = Visibility.Visible;
                        }
                    }
                    else
                    {
                        // Later runs fade and slide the screen in the same way as DeathGameOver,
                        // except that the second button panel is shown whenever the session is not
                        // multiplayer.
                        App.Singleton.MainPage.GameControl.VictoryScreen.Opacity += elapsedTime * 1.25f;
                        if (App.Singleton.MainPage.GameControl.VictoryScreen.Opacity >= 1)
                        {
                            App.Singleton.MainPage.GameControl.VictoryScreen.Opacity = 1;
                            App.Singleton.MainPage.GameControl.VictoryDefeatMovementAnimator.PlayToMax();
                            float margin = AppHelpers.Lerp(720, 0, App.Singleton.MainPage.GameControl.VictoryDefeatMovementAnimator.LerpValue);
                            App.Singleton.MainPage.GameControl.VictoryCanvas.Margin = new Thickness(0, margin, 0, 0);
                            if (App.Singleton.MainPage.GameControl.VictoryCanvas.Margin.Top == 0)
                            {
                                if (AppData.Session.SessionModeId != GameSessionModeId.Multiplayer)
                                {
                                    App.Singleton.MainPage.GameControl.VictoryDefeatButtonBackground2.Parent.Parent.Visibility = Visibility.Visible;
                                }
                                App.Singleton.MainPage.GameControl.VictoryDefeatButtonBackground1.Parent.Visibility = Visibility.Visible;
                                App.Singleton.MainPage.GameControl.VictoryDefeatAnimator.PlayToMax();
                                float margin2 = AppHelpers.Lerp(0, 312, App.Singleton.MainPage.GameControl.VictoryDefeatAnimator.LerpValue);
                                float margin3 = AppHelpers.Lerp(0, 577, App.Singleton.MainPage.GameControl.VictoryDefeatAnimator.LerpValue);
                                Thickness margin4 = ((Grid)App.Singleton.MainPage.GameControl.VictoryDefeatButtonBackground1.Parent).Margin;
                                ((Grid)App.Singleton.MainPage.GameControl.VictoryDefeatButtonBackground1.Parent).Margin = new Thickness(margin4.Left, margin2, margin4.Right, 0);
                                Thickness margin5 = ((Grid)App.Singleton.MainPage.GameControl.VictoryDefeatButtonBackground2.Parent.Parent).Margin;
                                ((Grid)App.Singleton.MainPage.GameControl.VictoryDefeatButtonBackground2.Parent.Parent).Margin = new Thickness(margin5.Left, margin3, margin5.Right, 0);
                            }
                        }
                    }
                    break;
            }
            // The hourglass rotation runs after the state switch on every run that gets this far:
            // it rises by 720 degrees per second (180 * 4) and is clamped at 180, so a rotation
            // reset to 0 finishes in 0.25 s.
            if (AppData.Session.Data.HourglassRotation < 180)
            {
                AppData.Session.Data.HourglassRotation += elapsedTime * 180.0f * 4;
                if (AppData.Session.Data.HourglassRotation >= 180)
                {
                    AppData.Session.Data.HourglassRotation = 180;
                }
            }
        }
        #endregion
    }
}
