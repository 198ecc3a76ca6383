/*
 * Queues received packet bytes for NetworkScript.Update() to parse; the other transport hooks have
 * empty bodies here.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;
using XNAClient;

namespace DarkQuestSilverlight
{
	public class NetworkScriptIOS : NetworkScript
	{
        public override void ExchangeAliveBeep()
        {            
        }
		public override void Connect()
		{
        }

        public override void FindGame(bool friendsOnly)
        {
        }
		
		public override void Send()
		{
		}
        public override void ReceiveByteData(byte[] bytes)
        {
            PacketData pdata = new PacketData();
            pdata.Bytes = bytes;
            // Locks the same object Update() holds, so a packet is never added mid-drain.
            lock (LockObject)
            {
                Packets.Add(pdata);
            }
        }
		public override void Disconnect()
		{
		}
	}
}
