/*
 * Receives UDP datagrams on one port and raises ReceivedMessage with each payload and the sender's
 * IP address. Start binds to all IPv4 interfaces and posts a single receive. Its callback copies
 * the datagram, raises the event and then posts the next receive, so datagrams are handled one at
 * a time. A fresh StateObjectUdp is built for every receive, which keeps each buffer and sender
 * endpoint separate. Close disposes the socket, and that ends the loop.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;

namespace MySocket
{
    /// <summary>
    /// Used to store the socket and the endpoint objects.
    /// </summary>
    public class StateObjectUdp
    {
        /// <summary>
        /// Larger than any IPv4 UDP payload, so the buffer never cuts a datagram short.
        /// </summary>
        public const int BUFFER_SIZE = 65536;
        public byte[] dataBuffer = new byte[BUFFER_SIZE];
        public Socket sock = null;
        public EndPoint remoteEndPoint = null;// Remote endpoint.
    }

    public class UDPServer
    {
        public const int PORTVIDEO = 5365;
        public const int PORTAUDIO = 5366;
        public const int PORTSLIDE = 5368;

        Socket m_sock;                      // Server socket
        int m_nPort;                        // Port number
        public AsyncCallback pfnReceivingCallBack;
        public delegate void ReceivedMsgEventHandler(object sender, UDPSocketEventArgs e);
        public event ReceivedMsgEventHandler ReceivedMessage;

        public UDPServer()
        {
            m_nPort = 7788;
        }
        public UDPServer(int port)
        {
            m_nPort = port;
        }
        /// <summary>
        /// Exposes the bound socket; it is null before Start and after Close.
        /// </summary>
        public Socket m_socket
        {
            get
            {
                return m_sock;
            }
        }
        public void Start()
        {
            m_sock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            IPEndPoint ipEndPoint = new IPEndPoint(IPAddress.Any, m_nPort);
            m_sock.Bind(ipEndPoint);
            WaitForUDPData(m_sock);
        }
        public void Close()
        {
            if (m_sock != null)
            {
                m_sock.Close();
                m_sock = null;
            }
        }
        public void WaitForUDPData(Socket sc)
        {
            try
            {
                // BeginReceiveFrom needs an endpoint of the socket's address family; this
                // placeholder is replaced by the sender's endpoint when the receive completes.
                EndPoint epTemp = new IPEndPoint(IPAddress.Any, 0);
                StateObjectUdp so = new StateObjectUdp();
                so.sock = sc;
                so.remoteEndPoint = epTemp;

                // Start receiving data
                if (pfnReceivingCallBack == null)
                {
                    pfnReceivingCallBack = new AsyncCallback(OnUDPDataReceived);
                }

                // Start listening to the data asynchronously

                sc.BeginReceiveFrom(so.dataBuffer, 0, StateObjectUdp.BUFFER_SIZE,
                                            SocketFlags.None, ref epTemp,
                                            pfnReceivingCallBack,
                                            so);
            }
            catch (System.Net.Sockets.SocketException se)
            {
                MessageBox.Show(se.Message);
            }
        }
        public void OnUDPDataReceived(IAsyncResult asyn)
        {
            try
            {
                StateObjectUdp so = (StateObjectUdp)asyn.AsyncState;
                // The ref argument writes the actual sender into so.remoteEndPoint, replacing the
                // placeholder.
                int nReadBytes = so.sock.EndReceiveFrom(asyn, ref so.remoteEndPoint);

                byte[] msg = new byte[nReadBytes];
                for (int i = 0; i < nReadBytes; i++) msg[i] = so.dataBuffer[i];
                // Only the address is kept and the sender's port is dropped, so two senders on the
                // same host look alike to handlers.
                string clientIP = ((IPEndPoint)so.remoteEndPoint).Address.ToString();
                ReceivedMessage(this, new UDPSocketEventArgs(msg, clientIP));
                WaitForUDPData(so.sock);
            }
            catch (ObjectDisposedException)
            {
                System.Diagnostics.Debugger.Log(0, "1", "\nOnDataReceived: Socket has been closed\n");
            }
            catch (System.Net.Sockets.SocketException se)
            {
                // A failed receive does not stop the server: a new receive is posted before the
                // message box, which blocks this thread until dismissed.
                WaitForUDPData(((StateObjectUdp)asyn.AsyncState).sock);
                MessageBox.Show(se.Message);
            }
        }
    }

    /// <summary>
    /// m_data holds exactly the received bytes, and m_strIp holds the sender's address as text,
    /// without the port.
    /// </summary>
    public class UDPSocketEventArgs : EventArgs
    {
        byte[] data;
        string strip;
        public UDPSocketEventArgs(byte[] dt, string str)
        {
            data = dt;
            strip = str;
        }
        public byte[] m_data
        {
            get
            {
                return data;
            }
        }
        public string m_strIp
        {
            get
            {
                return strip;
            }
        }
    }
}
