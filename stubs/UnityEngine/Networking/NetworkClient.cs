// Stands in for the engine's UNET NetworkClient: no connection and no server; the bytes a client sends are
// handed at once to every other live client of this process, as a relaying server would.
using System;
using System.Collections.Generic;

namespace UnityEngine.Networking
{
	public class NetworkClient
	{
		static readonly List<NetworkClient> s_Clients = new List<NetworkClient>();

		/// <summary>The bytes relayed from another client.</summary>
		public event Action<byte[]> BytesReceived;

		public NetworkClient()
		{
			lock (s_Clients) s_Clients.Add(this);
		}

		public static List<NetworkClient> allClients
		{
			get { lock (s_Clients) return new List<NetworkClient>(s_Clients); }
		}

		public bool isConnected
		{
			get { lock (s_Clients) return s_Clients.Contains(this); }
		}

		/// <summary>Relays the first numBytes of data to the other clients; false once shut down.</summary>
		public bool SendBytes(byte[] data, int numBytes, int channelId)
		{
			if (!isConnected) return false;
			byte[] bytes = new byte[numBytes];
			Array.Copy(data, bytes, numBytes);
			foreach (NetworkClient client in allClients)
				if (client != this && client.BytesReceived != null) client.BytesReceived(bytes);
			return true;
		}

		public static void ShutdownAll()
		{
			lock (s_Clients) s_Clients.Clear();
		}
	}
}
