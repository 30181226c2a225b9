/*
 * Connects a TCP stream socket to a server during construction, then reports incoming bytes
 * through the ReceivedMessage event. Start raises one event with sequence 0 and a null message to
 * signal the connection. It then posts a receive whose callback copies the chunk, raises the event
 * with the next sequence number and posts the next receive, so only one receive is pending at a
 * time. Send writes synchronously on the same socket, and Close disposes it, which ends the
 * receive loop.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Diagnostics;
using System.Windows.Forms;


namespace MySocket
{
    public class TCPClient
    {
        Socket m_sock;
        AsyncCallback pfnReceivingCallBack;
        public delegate void ReceivedMsgEventHandler(object sender, TCPSocketEventArgs e);
        public event ReceivedMsgEventHandler ReceivedMessage;
        /// <summary>
        /// Accepts a host name or address text, resolved with Dns.GetHostEntry; Connect is
        /// synchronous, so the constructor blocks until connected or throws.
        /// </summary>
        public TCPClient(string strIP, int port)       
        {
            // Takes the first resolved IPv4 address, since the socket below is InterNetwork.
            IPAddress serverIP = Array.Find(Dns.GetHostEntry(strIP).AddressList, delegate(IPAddress a) { return a.AddressFamily == AddressFamily.InterNetwork; });
            m_sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            IPEndPoint remoteEP = new IPEndPoint(serverIP, port);
            m_sock.Connect(remoteEP);
        }
        public TCPClient(IPAddress ip, int port)
        {
            m_sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            IPEndPoint remoteEP = new IPEndPoint(ip, port);
            m_sock.Connect(remoteEP);
        }
        /// <summary>
        /// ReceivedMessage needs a handler before this call because it is raised without a null
        /// check; the connection notice is raised before the first receive is posted, so handlers
        /// see it first.
        /// </summary>
        public void Start()
        {
            if (m_sock.Connected)
            {
                ReceivedMessage(this, new TCPSocketEventArgs(m_sock, 0, null));
                StateObjectTcp ss = new StateObjectTcp();
                ss.sock = m_sock;
                ss.seq = 0;
                WaitForTCPData(ss);
            }
        }
        public void Close()
        {
            if (m_sock != null)
            {
                m_sock.Close();
                m_sock = null;
            }
        }
        public void WaitForTCPData(StateObjectTcp sockPkt)
        {
            try
            {
                // The delegate is created once and reused for every receive on this client.
                if (pfnReceivingCallBack == null)
                {
                    pfnReceivingCallBack = new AsyncCallback(OnTCPDataReceived);
                }

                sockPkt.sock.BeginReceive(sockPkt.dataBuffer, 0, StateObjectTcp.BUFFER_SIZE,
                                            SocketFlags.None, pfnReceivingCallBack, sockPkt);
            }
            catch (System.Net.Sockets.SocketException se)
            {
                MessageBox.Show(se.Message);
            }
        }
        public void OnTCPDataReceived(IAsyncResult asyn)
        {
            try
            {
                StateObjectTcp obj = (StateObjectTcp)asyn.AsyncState;
                // Incremented before reading so the first chunk gets 1, leaving 0 for the
                // connection notice; reads of 1024 and then 200 bytes arrive as seq 1 and seq 2.
                ++obj.seq;
                int nReadBytes = obj.sock.EndReceive(asyn);
                // A zero-length read means the server closed the connection; it is reported as an
                // empty chunk and no other receive is posted on that socket.
                byte[] msg = new byte[nReadBytes];
                for (int i = 0; i < nReadBytes; i++) msg[i] = obj.dataBuffer[i];
                ReceivedMessage(this, new TCPSocketEventArgs(obj.sock, obj.seq, msg));
                if (nReadBytes > 0) WaitForTCPData(obj);
            }
            catch (ObjectDisposedException)
            {
                System.Diagnostics.Debugger.Log(0, "1", "\nOnDataReceived: Socket has been closed\n");
            }
            catch (System.Net.Sockets.SocketException se)
            {
                MessageBox.Show(se.Message);
            }
        }
        public void Send(byte[] data)
        {
            m_sock.Send(data);
        }
        public bool Connected
        {
            get
            {
                return m_sock.Connected;
            }
        }
    }
}
