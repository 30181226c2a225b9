/*
 * Sends datagrams through one IPv4 UDP socket. The typed overload puts a single type byte in front
 * of the payload. The address overload targets Architecture.MASSWARE_SOCKET_PORT. Close releases
 * the socket and sets it to null, so Send does nothing until Start creates a new one.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace MassWare
{
	/// <summary>
	/// UDPClient 的摘要说明。
	/// </summary>
	public class UDPClient
	{
		private Socket m_localSocket;

		public UDPClient()
		{
			m_localSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
		}
		
		public void Send(byte[] data, EndPoint ep)
		{
			if (m_localSocket == null)
				return;
			m_localSocket.SendTo(data, ep);
		}
		
		public void Send(byte type, byte[] data, EndPoint ep)
		{
			byte[] btPacket;
			
			// A null or empty payload still produces a one-byte packet that holds only the type.
			if (data == null || data.Length == 0)
			{
				btPacket = new byte[1];
				btPacket[0] = type;
			}
			else
			{							
				btPacket = new byte[data.Length+1];
				btPacket[0] = type;
				data.CopyTo(btPacket, 1);
			}

			this.Send(btPacket, ep);
		}
		
		public void Send(byte type, byte[] data, IPAddress addr)
		{
			EndPoint ep = new IPEndPoint(addr, Architecture.MASSWARE_SOCKET_PORT);
			this.Send(type, data, ep);
		}		
		
		public void Start()
		{
			if (m_localSocket == null)
				m_localSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
		}
		
		public void Close()
		{
			if (m_localSocket != null)
			{
				m_localSocket.Close();
				m_localSocket = null;
			}
		}
	
	}
}
