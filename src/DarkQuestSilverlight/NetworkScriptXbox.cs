/*
 * Gives every abstract NetworkScript hook an empty body, so received bytes are discarded and no
 * alive beep or connection work happens.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace DarkQuestSilverlight
{
	public class NetworkScriptXbox : NetworkScript
	{
        public override void ExchangeAliveBeep() { }
		public override void Connect()
		{ }

        public override void FindGame(bool friendsOnly)
        { }
		
		public override void Send()
		{}
        public override void ReceiveByteData(byte[] bytes) { }
		public override void Disconnect()
		{ }
	}
}
