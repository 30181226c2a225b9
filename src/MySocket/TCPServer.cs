/*
 * Accepts TCP clients on one port and runs a separate receive loop for each client, reporting
 * every connection and every chunk through ReceivedMessage. The accept callback wraps the new
 * socket in its own StateObjectTcp, raises a sequence-0 notice with a null message, posts that
 * client's first receive and then re-arms the accept. Each receive callback raises the chunk with
 * that client's next sequence number, then posts another receive or closes the client. The sender
 * is the server in every event, so handlers tell clients apart by the event's socket.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using System.Diagnostics;

namespace MySocket
{
    /// <summary>
    /// Used to store the socket and the seq number pertaining to one client.
    /// </summary>
    public class StateObjectTcp
    {
        /// <summary>
        /// Each receive takes at most this many bytes, so a send larger than this reaches handlers
        /// as several events.
        /// </summary>
        public const int BUFFER_SIZE = 1024;
        public byte[] dataBuffer = new byte[BUFFER_SIZE];
        public Socket sock = null;
        /// <summary>
        /// Per-client counter: 0 for the connection notice, then 1, 2 and so on for each completed
        /// receive on that socket.
        /// </summary>
        public long seq;
    }

    public class TCPServer
    {
        public const int PORTCHBOX = 5367;
        public const int MAX_CLIENT_NUMBER = 50;

        Socket m_sock;                      // Server socket
        int m_nPort;                        // Port number
        AsyncCallback pfnReceivingCallBack;

        public delegate void ReceivedMsgEventHandler(object sender, TCPSocketEventArgs e);
        public event ReceivedMsgEventHandler ReceivedMessage;
        public TCPServer()
        {
            m_nPort = PORTCHBOX;
        }
        public TCPServer(int port)
        {
            m_nPort = port;
        }
        public void Close()
        {
            if (m_sock != null)
            {
                m_sock.Close();
                m_sock = null;
            }
        }
        public void Start()
        {
            m_sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            IPEndPoint ipEndPoint = new IPEndPoint(IPAddress.Any, m_nPort);
            m_sock.Bind(ipEndPoint);
            // MAX_CLIENT_NUMBER is passed as the listen backlog, which limits connections waiting
            // to be accepted, not the number of connected clients.
            m_sock.Listen(MAX_CLIENT_NUMBER);
            AsyncCallback pfnClientConnect = new AsyncCallback(OnTCPClientConnect);
            // The listening socket is passed as the async state, so the callback re-arms the
            // accept on it without reading m_sock.
            m_sock.BeginAccept(pfnClientConnect, m_sock);
        }
        public void OnTCPClientConnect(IAsyncResult asyn)
        {
            try
            {
                StateObjectTcp sockPkt = new StateObjectTcp();
                sockPkt.sock = ((Socket)asyn.AsyncState).EndAccept(asyn);
                sockPkt.seq = 0;
                // Raised before this client's first receive is posted, so handlers see a client's
                // notice before any of its data.
                ReceivedMessage(this, new TCPSocketEventArgs(sockPkt.sock, 0, null));
                WaitForTCPData(sockPkt);
                AsyncCallback pfnClientConnect = new AsyncCallback(OnTCPClientConnect);
                ((Socket)asyn.AsyncState).BeginAccept(pfnClientConnect, asyn.AsyncState);
 
            }
            catch (ObjectDisposedException)
            {
                // Closing the server disposes the listening socket, which completes the pending
                // accept with this exception and ends the accept loop.
                System.Diagnostics.Debugger.Log(0, "1", "\n OnTCPClientConnection: Socket has been closed\n");
            }
            catch (System.Net.Sockets.SocketException se)
            {
                ((Socket)asyn.AsyncState).BeginAccept(new AsyncCallback(OnTCPClientConnect), asyn.AsyncState);
                // The accept is re-armed before the message box, which blocks this thread until
                // dismissed, so other clients can still connect in the meantime.
                MessageBox.Show(se.Message);
            }
        }
        public void WaitForTCPData(StateObjectTcp tcpPkt)
        {
            try
            {
                if (pfnReceivingCallBack == null)
                {
                    pfnReceivingCallBack = new AsyncCallback(OnTCPDataReceived);
                }

                tcpPkt.sock.BeginReceive(tcpPkt.dataBuffer, 0, StateObjectTcp.BUFFER_SIZE,
                                            SocketFlags.None,
                                            pfnReceivingCallBack, tcpPkt);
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
                ++obj.seq;
                // Returns 0 when the peer closes; that still raises an event with an empty array,
                // then the connection is closed and no other receive is posted.
                int nReadBytes = obj.sock.EndReceive(asyn);
                byte[] msg = new byte[nReadBytes];
                for (int i = 0; i < nReadBytes; ++i) msg[i] = obj.dataBuffer[i];
                ReceivedMessage(this, new TCPSocketEventArgs(obj.sock, obj.seq, msg));
                // Receives on different clients complete independently, so handlers may run
                // concurrently for different sockets, but not for the same one, since its next
                // receive is posted only after the handler returns.
                if (nReadBytes > 0) WaitForTCPData(obj);
                else obj.sock.Close();

            }
            catch (ObjectDisposedException)
            {
                System.Diagnostics.Debugger.Log(0, "1", "\nOnDataReceived: Socket has been closed\n");
            }
            catch (System.Net.Sockets.SocketException se)
            {
                ((StateObjectTcp)asyn.AsyncState).sock.Close();
                MessageBox.Show(se.Message);
            }
        }
    }
    public class TCPSocketEventArgs : System.EventArgs
    {
        byte[] msg;
        Socket sock;
        long seq;
        public TCPSocketEventArgs(Socket s, long n, byte[] m)
        {
            sock = s;
            seq = n;
            msg = m;
        }
        public Socket m_sock
        {
            get
            {
                return sock;
            }
        }
        public long m_seq
        {
            get
            {
                return seq;
            }
        }
        public byte[] m_msg
        {
            get
            {
                return msg;
            }
        }
    }
}
