/*
 * Drains queued network packets on the game thread and turns them into menu state changes, session
 * setup and gameplay actions. Subclasses implement the transport and add raw packet bytes to
 * Packets. Update() takes LockObject, sends an alive beep every two seconds, then parses each
 * packet as an int length, a packet id and a payload read in a fixed order per id. Gameplay
 * packets carry a turn number and are deferred through RedoPackets when it differs from
 * AppData.Session.Turn, so they are retried on later updates. Start packets fill Players, MyPlayer
 * and the two generator seeds, then switch the presentation to multiplayer loading.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using XNAClient;
using DarkQuestSilverlight;

namespace DarkQuestSilverlight
{
	public abstract class NetworkScript
	{
        /// <summary>
        /// Guards Packets across threads; Update() holds it for the whole drain, so anything adding
        /// packets must lock it too.
        /// </summary>
        public object LockObject = new object();
        public string GameCenterIOSMyPlayerId;
		public PacketWriter Writer = new PacketWriter();
		public PacketReader Reader = new PacketReader();
		public List<PacketData> Packets = new List<PacketData>();
		public List<GamePlayer> Players = new List<GamePlayer>();
		/// <summary>
		/// Masking the ticks with int.MaxValue clears the sign bit, so each seed is a non-negative
		/// int; both are replaced by the values read from a start packet.
		/// </summary>
		public int RandomGeneratorId = (int)(System.DateTime.Now.Ticks & int.MaxValue);
		public int LevelGeneratorId = (int)(System.DateTime.Now.Ticks & int.MaxValue);
		/// <summary>
		/// Collects packets whose turn number did not match; it is rebuilt on every Update() pass.
		/// </summary>
		protected List<PacketData> RedoPackets = new List<PacketData>();
        private float AliveBeepTimer = 0f;
        public bool HasSentFindGame = false;
        public GamePlayer MyPlayer;
        public int RandomInstanceNumber;

        public NetworkScript()
        {
            RandomInstanceNumber = AppHelpers.Random.Next();
        }
        
		/// <summary>
		/// Transport hooks each subclass supplies; of these, this class itself calls only
		/// ExchangeAliveBeep(), from Update().
		/// </summary>
		public abstract void Connect();
		public abstract void Send();
		public abstract void Disconnect();
		public abstract void FindGame(bool friendsOnly);
		public abstract void ReceiveByteData(byte[] bytes);
        public abstract void ExchangeAliveBeep();
        /// <summary>
        /// With timeElapsed of 0.5 per call, the timer reaches 2.0 on the fourth call, fires
        /// ExchangeAliveBeep() and restarts from 0; any overshoot past 2.0 is dropped.
        /// </summary>
        public void Update(float timeElapsed, float timeElapsedStart)
        {
            lock (LockObject)
            {
                AliveBeepTimer += timeElapsed;
                if (AliveBeepTimer >= 2.0f)
                {
                    AliveBeepTimer = 0f;
                    ExchangeAliveBeep();
                }

                // While the menu is disconnecting, queued packets are discarded unprocessed; the
                // alive beep above still runs first.
                if (System.Windows.App.Singleton.MainPage.MainMenuControl.MenuState == DarkQuestSilverlight.Controls.MainMenuStatusId.DisconnectAndCloseNetwork)
                {
                    Packets.Clear();
                    return;
                }

                // Redo packets are packets that were sent for a wrong turn and should be redone next
                // update.
                RedoPackets.Clear();

                // Each packet is read from index 0 of its own bytes, and the leading length int is
                // read and discarded.
                for (int i = 0; i < Packets.Count; i++)
                {
                    //Vars
                    Reader.BufferIndex = 0;
                    Reader.Data = Packets[i].Bytes;
                    Reader.ReadInt(); // packet length
                    PacketId packetId = Reader.ReadPacketId();

                    UnityEngine.Debug.Log(packetId.ToString());

                    switch (packetId)
                    {
                        //
                        // Connection Packets
                        //
                        case PacketId.ConnectedAccepted:
                            System.Windows.App.Singleton.MainPage.MainMenuControl.MenuState = DarkQuestSilverlight.Controls.MainMenuStatusId.ConnectionAccepted;
                            break;
                        case PacketId.LoginReply:
                        {
                            // A reply other than Succesfull leaves the menu state unchanged;
                            // continue moves to the next packet, and the Clear() after the loop
                            // still removes this one.
                            NetFunctionResultId result = Reader.ReadFunctionResultId();
                            if (result == NetFunctionResultId.Succesfull)
                                    System.Windows.App.Singleton.MainPage.MainMenuControl.MenuState = DarkQuestSilverlight.Controls.MainMenuStatusId.LoginAccepted;
                                else
                                    continue;
                            break;
                        }
                        // Payload: random seed int, level seed int, player count byte, then one
                        // player id string per player in index order.
                        case PacketId.StartGameIOS:
                        {
                            RandomGeneratorId = Reader.ReadInt();
                            LevelGeneratorId = Reader.ReadInt();					
                            byte playeramount = Reader.ReadByte();
                            Players.Clear();
                            for (int p = 0; p < playeramount; p++)
                            {
                                GamePlayer gplayer = new GamePlayer();
                                Players.Add(gplayer);
                                gplayer.PlayerIndex = (byte)p;
                                gplayer.IOSPlayerId = Reader.ReadString();
                                // MyPlayer is the entry whose id equals GameCenterIOSMyPlayerId;
                                // if none matches, MyPlayer keeps its previous value.
                                if (gplayer.IOSPlayerId == GameCenterIOSMyPlayerId)
                                    MyPlayer = Players[p];
                            }
							
                            System.Windows.App.Singleton.MainPage.TurntoBlack(4f); //Temp
                            PresentationData.State = PresentationStateId.FadeoutLoadXmlGameMultiplayer;
                            break;
                        }
                        case PacketId.StartGame:
                        {
							// The leading uint is read and not stored; the seeds and counts after
							// it must still be read in this order.
							uint randomrand =  Reader.ReadUInt();
							RandomGeneratorId = Reader.ReadInt();
							LevelGeneratorId = Reader.ReadInt();
							byte playeramount = Reader.ReadByte();
							byte myplayerid = Reader.ReadByte();
							Players.Clear();
							for (int p=0; p < playeramount; p++)
							{
								GamePlayer gplayer =  new GamePlayer();
								Players.Add(gplayer);
								gplayer.PlayerIndex = (byte)p;
							}
							// myplayerid must be less than playeramount, otherwise indexing
							// Players throws ArgumentOutOfRangeException.
							MyPlayer = Players[(int)myplayerid];
							
							System.Windows.App.Singleton.MainPage.TurntoBlack(4f); //Temp
							PresentationData.State = PresentationStateId.FadeoutLoadXmlGameMultiplayer;
                            break;
                        }
                        //
                        // Gameplay Packets
                        //
						case PacketId.ChangeCharacter:
						{
							// Character changes carry no turn number and take effect as soon as
							// they are processed.
							byte playerId = Reader.ReadByte();
							AppSupportFunctions.ChangeCharacterForPlayerDynamically(playerId);
							break;
						}
						case PacketId.RollSkull:
						{
							byte characterIndex = Reader.ReadByte();
							uint unique = Reader.ReadUInt();
							int turnNumber = Reader.ReadInt();
							
							//Not our turn
							if (turnNumber != AppData.Session.Turn)
							{
								// Any mismatch, earlier or later, is requeued; break leaves the
								// switch, so nothing in the payload is acted on this pass.
								RedoPackets.Add(Packets[i]);
								break;
							}
							
							// Check if character is in play.
							if (!AppSupportFunctions.IsMultiplayerHeroSummonedForSkullofFate(characterIndex))
								break;
							
							// Reached only when the turn matches and the character is summoned; a
							// packet for an unsummoned character is consumed without effect rather
							// than retried.
							AppFunctionsManager.RollSkull();
							break;
						}
                        case PacketId.OnPlayerIssuedCommand:
                        {
                            // Payload: player index byte, target tile X and Y ints, the acting
                            // object's network uid, then the turn number.
                            byte playerIndex = Reader.ReadByte();
                            int tileX = Reader.ReadInt();
                            int tileY = Reader.ReadInt();
                            uint unique = Reader.ReadUInt();
                            int turnNumber = Reader.ReadInt();

                            if (turnNumber != AppData.Session.Turn)
                            {
                                RedoPackets.Add(Packets[i]);
                                break;
                            }

                            // Searches every map area for the object with the matching
                            // UniqueNetworkUid; the inner break ends one area's scan and the outer
                            // check stops at the first match. If no object matches, or it is not
                            // this player's hero turn, the command is consumed without effect.
                            MapObject replica = null;
                            for (int q2 = 0; q2 < AppData.Session.Map.Areas.Count; q2++)
                            {
                                for (int w = 0; w < AppData.Session.Map.Areas[q2].MapObjects.Count; w++)
                                {
                                    if (AppData.Session.Map.Areas[q2].MapObjects[w].UniqueNetworkUid == unique)
                                    {
                                        replica = AppData.Session.Map.Areas[q2].MapObjects[w];
                                        break;
                                    }
                                }
                                if (replica != null) break;
                            }

                            // Perform action.
                            if (replica != null && AppSupportFunctions.IsMultiplayerHeroTurnForPlayerIndex(playerIndex))
                                AppFunctionsManager.PerformActionOnTile(replica, new GridCell(tileX, tileY), playerIndex);

                            break;
                        }
                        case PacketId.CastSpell:
                        {
                            byte playerIndex = Reader.ReadByte();
                            uint unique = Reader.ReadUInt();
                            byte itemSlot = Reader.ReadByte();

                            // Target Cells.
                            byte targetCount = Reader.ReadByte();
                            // targetCells stays null when the count is 0; the loop below then
                            // reads nothing, and the spell is cast with a null target array.
                            GridCell[] targetCells = null;
                            if (targetCount > 0)
                                targetCells = new GridCell[targetCount];
                            for (byte i2 = 0; i2 < targetCount; i2++)
                            {
                                targetCells[i2].X = Reader.ReadInt();
                                targetCells[i2].Y = Reader.ReadInt();
                            }

                            // The turn number follows the variable-length target list, so the
                            // whole payload must be read before the turn can be checked.
                            int turnNumber = Reader.ReadInt();

                            if (turnNumber != AppData.Session.Turn)
                            {
                                RedoPackets.Add(Packets[i]);
                                break;
                            }

                            MapObject replica = null;
                            for (int q2 = 0; q2 < AppData.Session.Map.Areas.Count; q2++)
                            {
                                for (int w = 0; w < AppData.Session.Map.Areas[q2].MapObjects.Count; w++)
                                {
                                    if (AppData.Session.Map.Areas[q2].MapObjects[w].UniqueNetworkUid == unique)
                                    {
                                        replica = AppData.Session.Map.Areas[q2].MapObjects[w];
                                        break;
                                    }
                                }
                                if (replica != null) break;
                            }

                            // itemSlot indexes the found object's Items, and that holder's
                            // SpecialPowerComponent is the power that gets cast.
                            ItemHolder itemholder = replica != null ? replica.Items[(int)itemSlot] : null;

                            // Perform action.
                            if (replica != null && AppSupportFunctions.IsMultiplayerHeroTurnForPlayerIndex(playerIndex))
                                AppFunctionsManager.CastSpell(replica, itemholder.Object.GetComponent<SpecialPowerComponent>(), itemholder, targetCells);
							
							break;
                        }
						case PacketId.PlayerLeftGame:
							{
							    byte playerIndex = Reader.ReadByte();
								// Leaving takes effect without any turn check.
								AppFunctionsManager.PlayerLeftGame(playerIndex);
							
								break;
							}
						case PacketId.Chat:
							{
							    byte playerIndex = Reader.ReadByte();
								string playerMessage = Reader.ReadString();
								// The player index is used directly as a position in HeroRefs, so
								// heroes must be ordered by player index.
								ScriptComponent.CharacterTalkLongSpeech(AppData.Session.HeroRefs[playerIndex],playerMessage);
								break;
							}
						case PacketId.PlayerEndTurn:
							{
							    byte playerIndex = Reader.ReadByte();
                                uint unique = Reader.ReadUInt();
                                int turnNumber = Reader.ReadInt();

                                if (turnNumber != AppData.Session.Turn)
                                {
                                    RedoPackets.Add(Packets[i]);
                                    break;
                                }

                                MapObject replica = null;
                                for (int q2 = 0; q2 < AppData.Session.Map.Areas.Count; q2++)
                                {
                                    for (int w = 0; w < AppData.Session.Map.Areas[q2].MapObjects.Count; w++)
                                    {
                                        if (AppData.Session.Map.Areas[q2].MapObjects[w].UniqueNetworkUid == unique)
                                        {
                                            replica = AppData.Session.Map.Areas[q2].MapObjects[w];
                                            break;
                                        }
                                    }
                                    if (replica != null) break;
                                }

                                // Process end of turn.
                                if (replica != null && AppSupportFunctions.IsMultiplayerHeroTurnForPlayerIndex(playerIndex))
                                {
                                    // The turn ends only when the uid resolves and it is this
                                    // player's hero turn; other end-turn packets are consumed
                                    // without effect.
                                    AppFunctionsManager.EndofTurn(0f);
                                }


								break;
							}
                    }
                }

                // Clearing and then re-adding RedoPackets leaves exactly the deferred packets
                // queued, in their original order, for the next Update().
                Packets.Clear();

                // Add redo packets in for the next update.
                if (RedoPackets.Count > 0)
                    Packets.AddRange(RedoPackets);

            }
        }
	}
}
