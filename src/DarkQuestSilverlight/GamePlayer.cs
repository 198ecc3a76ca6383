/*
 * Describes one participant in a networked game: slot index, platform player id, character id, map
 * object and team.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;
using DarkQuestSilverlight;

namespace DarkQuestSilverlight
{
	public class GamePlayer
	{
		public string IOSPlayerId;
		public byte PlayerIndex;
		public int CharacterUid;
		public MapObject MapObject;
		public string Team;
	}
}
