/* This file implements the Available Bandwidth 3 Plugin
 * (A plugin to measure available bandwidth)
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Timers;

namespace MassTools.AvailableBW3
{
    public class AvailableBW3 : MassTool
    {
        /// <summary>
        /// Every instance binds its echo socket to this UDP port in the constructor, and
        /// SetRemoteAddr aims probes at the same port on the remote host, so each side answers the
        /// other's probes.
        /// </summary>
        private const int UDPEchoPort = 8521;
        /// <summary>
        /// Probes go out from, and echoes are read on, the socket bound to this port; the echo loop
        /// replies to the sender's address, so echoes return here.
        /// </summary>
        private const int UDPEAckPort = 8522;

        public event MassToolDataReadyEventHandler DataReadyEvent = delegate { };

        /// <summary>
        /// Sizes the send buffer, fixed once per Start, and every receive buffer; only the first 8
        /// bytes carry the tick time stamp.
        /// </summary>
        private int m_nPacketSize = 64;
        /// <summary>
        /// Together with m_nInterval this sets the loss deadline: with the defaults, 3 × 500 ms
        /// gives 1500 ms.
        /// </summary>
        private int m_nPacketNum = 3;
        private int m_nInterval = 500;

        private Socket mClientSock = null;
        private Socket mServerSock = null;
        private System.Timers.Timer sendingTimer = null; // timer for sending

        private Thread recvingThread = null;
        private Thread serverThread = null;
        private bool mbStarted = false;

        private IPEndPoint mRemoteEP = null;

        private byte[] sendingbuff = null;
        
        /// <summary>
        /// The echo socket is bound and its thread started here, so echoing runs before Start,
        /// after Stop, and until Dispose.
        /// </summary>
        public AvailableBW3()
        {
            /* Initialize a socket for echoing time stamps back */
            // create a socket
            mServerSock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            IPEndPoint localEP = new IPEndPoint(IPAddress.Any, UDPEchoPort);

            // bind to local IP address 
            mServerSock.Bind(localEP);

            serverThread = new Thread(new ThreadStart(waitingfun));
            serverThread.Start();
        }

        /// <summary>
        /// Sends the first nRet bytes of each datagram back to its sender unchanged, so the time
        /// stamp the prober wrote returns as it was.
        /// </summary>
        private void waitingfun()
        {
            while (true)
            {
                // local variables
			    EndPoint sep = new IPEndPoint(IPAddress.Any, 0);
			    // Allocated each pass from the current packet size, so a later SetPacketSize
			    // changes how much of a datagram is echoed back.
			    byte[] buf = new byte[m_nPacketSize];

			    try
			    {
				    int nRet = mServerSock.ReceiveFrom(buf, ref sep);

				    mServerSock.SendTo(buf, nRet, SocketFlags.None, sep);
			    }
			    catch (SocketException)
			    {
				    // an oversized datagram or a peer gone before the echo; wait for the next
			    }
            }
        }

        /// <summary>
        /// Releases only the echo side from the constructor; the probing socket, timer and receiver
        /// thread are released by Stop.
        /// </summary>
        public void Dispose()
        {
            // stop serverThread
            serverThread.Abort();
            serverThread = null;

            // close server socket
            mServerSock.Close();
            mServerSock = null;
        }

        /// <summary>
        /// Calling Start again while started returns true without binding the ack port a second
        /// time.
        /// </summary>
        public override bool Start()
        {
            /* Initialize a socket for receiving the echoed time stamps */
            // create a socket
            if (mbStarted == true)
                return true;

            // Allocated once per Start, so SetPacketSize after Start changes only the receive
            // buffers until the next Start.
            sendingbuff = new byte[m_nPacketSize];

            mClientSock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            IPEndPoint localEP = new IPEndPoint(IPAddress.Any, UDPEAckPort);

            // bind to local IP address 
            mClientSock.Bind(localEP);

            recvingThread = new Thread(new ThreadStart(recvfun));
            recvingThread.Start();

            // The remote end point must already be set by SetRemoteAddr, because each tick sends
            // to mRemoteEP.
            sendingTimer = new System.Timers.Timer();
            sendingTimer.Elapsed += new ElapsedEventHandler(sendingTimer_Elapsed);
            // The interval is read only here, so SetInterval takes effect at the next Start.
            sendingTimer.Interval = m_nInterval; // Interval in milliseconds
            sendingTimer.Start();

            mbStarted = true;

            return mbStarted;
        }


        public override bool Stop()
        {
            if (mbStarted == false)
                return true;

            // The timer stops first so that no tick sends on the socket closed below.
            sendingTimer.Stop();
            sendingTimer = null;

            recvingThread.Abort();
            recvingThread = null;

            mClientSock.Close();
            mClientSock = null;

            mbStarted = false;

            return !mbStarted;
        }

        public void SetPacketSize(int n)
        {
            m_nPacketSize = n;
        }

        public void SetPacketNum(int n)
        {
            m_nPacketNum = n;
        }

        public void SetInterval(int n)
        {
            m_nInterval = n;
        }

        public void SetRemoteAddr(string strAddr)
        {
            // A leading digit selects a literal IP address; anything else is resolved through DNS.
            if (Char.IsDigit(strAddr[0]))
            {
                // it is IP address
                IPAddress remoteIPAddr = IPAddress.Parse(strAddr);

                mRemoteEP = new IPEndPoint(remoteIPAddr, UDPEchoPort);
            }
            else
            {
                // it is host name
                IPHostEntry host = Dns.GetHostEntry(strAddr);

                // Takes the first IPv4 address the lookup returns, matching the IPv4 sockets.
                mRemoteEP = new IPEndPoint(Array.Find(host.AddressList, delegate(IPAddress a) { return a.AddressFamily == AddressFamily.InterNetwork; }), UDPEchoPort);
            }
        }

        public void AddSubscriber(MassToolDataReadyEventHandler handler)
        {
            DataReadyEvent += handler;
        }

        /// <summary>
        /// Each tick writes the local clock into the first 8 bytes; the echo brings it back to this
        /// machine, so the round trip is measured against one clock.
        /// </summary>
        void sendingTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            /* we send out our time stamp in the local UDP based protocol */
            byte[] timeStamp = BitConverter.GetBytes(DateTime.Now.Ticks);

            timeStamp.CopyTo(sendingbuff, 0);
            mClientSock.SendTo(sendingbuff, mRemoteEP);
        }

        private void recvfun()
        {
            while (true)
            {

                // Poll takes microseconds: 1000 × 500 × 3 = 1,500,000 µs, a 1.5 s wait with the
                // defaults.
                if (mClientSock.Poll(1000 * m_nInterval * m_nPacketNum, SelectMode.SelectRead))
                {
                    // local variables
                    EndPoint sep = new IPEndPoint(IPAddress.Any, 0);
                    byte[] buf = new byte[m_nPacketSize];

                    // receive the response messages; an unreachable echo port is a lost echo
                    try
                    {
                        mClientSock.ReceiveFrom(buf, ref sep);
                    }
                    catch (SocketException)
                    {
                        continue;
                    }

                    // Round trip: a stamp echoed back after 40 ms yields totalMillSecond 40.
                    TimeSpan ts = new TimeSpan(DateTime.Now.Ticks - BitConverter.ToInt64(buf, 0));
                    int totalMillSecond = (int)ts.TotalMilliseconds;

                    // With the defaults, 40 ms is within 1500 ms and reports 12.0, while an echo
                    // arriving after 1600 ms reports 8.0.
                    if (totalMillSecond > m_nPacketNum * m_nInterval)
                    {
                        // transmission failure, e.g. Network congestion etc.
                        this.DataReadyEvent(this, new MassToolEventArgs(8.0));
                    }
                    else
                    {
                        // transmission success
                        this.DataReadyEvent(this, new MassToolEventArgs(12.0));
                    }

                }
                else
                {
                    // Nothing arrived within the poll window, so this is reported with the same
                    // 8.0 value as a late echo.
                    this.DataReadyEvent(this, new MassToolEventArgs(8.0));
                }

            }
        }
    }
}
