/*
 * Listens on one UDP port and passes each received datagram, copied into its own array, to the
 * subscribers of a data-ready delegate. Start binds an IPv4 datagram socket on any address at the
 * configured port and posts one asynchronous receive. Each completion raises the delegate, then
 * posts the next receive, so only one receive is pending at a time. Stop closes the socket, which
 * ends this loop. The event and the DataOutput interface both change the same delegate field.
 */
using System;
using System.Net.Sockets;
using System.Net;
using System.Runtime.CompilerServices;
using Masslets;
using System.Diagnostics;

namespace Masslets.UDPServer
{
	public class UDPServer : Masslet, DataOutput
	{
	    public const int PORTVIDEO = 5365;
	    public const int PORTAUDIO = 5366;
	    public const int PORTSLIDE = 5368;

		private int              m_nPort;
		public Socket            m_socket{get{return m_sock;}}
		private Socket           m_sock;
		public AsyncCallback     pfnReceivingCallBack;
		private MassletDataReadyEventHandler m_dataReady;

		public event MassletDataReadyEventHandler DataReadyEvent
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { m_dataReady += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { m_dataReady -= value; }
		}

		/// <summary>
		/// A new instance is made for each receive, so buffers are never shared between pending
		/// receives.
		/// </summary>
		public class StateObjectUdp
		{
			public Socket  sock       = null;
			public const   int BUFFER_SIZE = 65536;
			public byte[]  dataBuffer = new byte[BUFFER_SIZE];
			public EndPoint remoteEndPoint;
		}

		public UDPServer(){m_nPort = 7788;}
		public UDPServer(int port){m_nPort = port;}
		public void  WaitForUDPData(Socket sc)
		{
			try
			{
				// The sender's address is written into the state object's endpoint by
				// EndReceiveFrom.
				EndPoint remote = new IPEndPoint(IPAddress.Any, 0);
				StateObjectUdp objState = new StateObjectUdp();
				objState.sock = sc;
				objState.remoteEndPoint = remote;
							if(pfnReceivingCallBack == null)
					pfnReceivingCallBack = new AsyncCallback(OnUDPDataReceived);
				sc.BeginReceiveFrom(objState.dataBuffer, 0,StateObjectUdp.BUFFER_SIZE, SocketFlags.None, ref remote, 
					pfnReceivingCallBack, objState );
			}
			catch(SocketException se)
			{
				System.Console.WriteLine(se.Message );
			}
		}
		public void OnUDPDataReceived(IAsyncResult asyn)
		{
			try{
				StateObjectUdp obj = (StateObjectUdp)asyn.AsyncState;
				int nRecv = obj.sock.EndReceiveFrom(asyn, ref obj.remoteEndPoint);
				// With no subscribers the datagram is dropped, but receiving still continues.
				if(m_dataReady != null)
				    ProcessData(obj, nRecv);
				WaitForUDPData(obj.sock); //loop waiting for another data
			}
			catch(ObjectDisposedException )
			{
				// Closing the socket ends the loop here, because no new receive is posted.
				Debugger.Log (0, "1", "\nOnDataReceived: Socket has been closed\n");
			}
			catch(SocketException se)
			{
				System.Console.WriteLine(se.Message );
				WaitForUDPData(((StateObjectUdp)asyn.AsyncState).sock);
			}
			
		}
		private void ProcessData(StateObjectUdp spk, int revlen)
		{
			// Trims the buffer to the received length, so a 100-byte datagram yields a 100-element
			// array.
			byte[] Temp = new byte[revlen];
			for(int i=0; i<revlen; i++)
			{
				Temp[i] = spk.dataBuffer[i];
			}
			
			// A local copy stops an unsubscribe between the check and the call from leaving a null
			// delegate.
			MassletDataReadyEventHandler dataReady = m_dataReady;
			if(dataReady != null)
				dataReady(this, new MassletEventArgs(Temp));
		}
		public override bool Start()
		{
			m_sock = new Socket (AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp );
			IPEndPoint ipEndPoint = new IPEndPoint(IPAddress.Any, m_nPort);
			m_sock.Bind( ipEndPoint );
			WaitForUDPData(m_sock);
			return true;
		}
		public override bool Stop()
		{
			if(m_sock !=  null)
				m_sock.Close();
			m_sock = null;
			return true;
		}
		#region  Implementation of DataOutput
		/// <summary>
		/// Unlike the event accessors, this is not synchronized.
		/// </summary>
		void DataOutput.AddSubscriber(MassletDataReadyEventHandler subs,bool bAdd)
		{
			if(bAdd)
				m_dataReady += subs;
			else
				m_dataReady -= subs;
		}
		#endregion

		/// <summary>
		/// Takes effect only at the next Start.
		/// </summary>
		public void SetPortNumber(int port)
		{
			m_nPort = port;
		}
	}
}
