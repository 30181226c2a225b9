/*
 * Receives UDP datagrams on one port, 7788 unless another is given, bound on all IPv4 interfaces.
 * Start creates the socket and begins an asynchronous receive into a fresh 64 KiB buffer. On
 * completion the first byte is split off as a header and DataReadyEvent is raised with the payload
 * and sender address, then the next receive begins. Pause makes the loop stop after the current
 * datagram, and Resume restarts it under the same lock. Close ends the loop by disposing the
 * socket.
 */
using System;
using System.Net.Sockets;
using System.Net;

namespace MassWare
{
    class UDPServer
    {
        //特定的端口号的含义。
        public const int PORTVIDEO = 5365;
        public const int PORTAUDIO = 5366;
        public const int PORTSLIDE = 5368;

        //接收UDP数据的Socket
        private Socket m_sock;
        //端口号
        private int m_nPort;
        //回调函数，接收数据完成后就调用该函数
        public AsyncCallback pfnReceivingCallBack;
        //存储UDP接收内容的结构
        public class StateObjectUdp
        {
            //接收的字节数
            public const int BUFFER_SIZE = 65536;
            /// <summary>
            /// Filled in by EndReceiveFrom with the sender's address.
            /// </summary>
            public EndPoint remoteEndPoint;
            public Socket sock = null;
            //用于接收的字节数组缓冲器
            public byte[] dataBuffer = new byte[BUFFER_SIZE];
        }

        //创建委托在接收事件发生时调用
        public delegate void UDPDataReadyEventHandler(object sender, UDPEventArgs e);
        public event UDPDataReadyEventHandler DataReadyEvent;
        bool m_bSetPause = false;
        /// <summary>
        /// m_bSetPause is the request and m_bPaused means the loop has actually stopped. Both are
        /// read and changed under lock(this) in OnUDPDataReceived and Resume.
        /// </summary>
        bool m_bPaused=false;
        public UDPServer()
        {
            m_nPort = 7788;            
        }
        public UDPServer(int port)
        {
            m_nPort = port;
        }
        public void Pause()
        {
            // Takes effect only when the receive already pending completes, and that datagram is
            // still delivered.
            m_bSetPause = true;
        }
        public void Resume()
        {
            lock (this)
            {
                m_bSetPause = false;
                // Restarts only if the loop actually parked. Otherwise the pending receive
                // continues and no second one is started.
                if (m_bPaused)
                {
                    m_bPaused = false;
                    WaitForUDPData(m_sock);
                }
            }
        }
        public Socket m_socket
        { get { return m_sock; } }
        //开始接收UDP数据
        public void WaitForUDPData(Socket sc)
        {
            try
            {
                //监听任何IP发来的UDP数据

                EndPoint tmpRemoteEP = new IPEndPoint(IPAddress.Any, 0);

                // A new state object and buffer for each receive, so a completed buffer is never
                // reused by the next receive.
                StateObjectUdp theSocPkt = new StateObjectUdp();
                theSocPkt.sock = sc;
                theSocPkt.remoteEndPoint = tmpRemoteEP;
                
                //分配新的回调函数
                if (pfnReceivingCallBack == null)
                {
                    pfnReceivingCallBack = new AsyncCallback(OnUDPDataReceived);
                }

                //开始接收数据
                sc.BeginReceiveFrom(theSocPkt.dataBuffer, 0,
                    StateObjectUdp.BUFFER_SIZE, SocketFlags.None,
                    ref tmpRemoteEP, pfnReceivingCallBack, theSocPkt);
            }
            catch (SocketException se)
            {
                Console.WriteLine(se.Message);
            }
        }

        //有数据接收时调用的函数
        public void OnUDPDataReceived(IAsyncResult asyn)
        {
            try
            {
                int nRev;
                StateObjectUdp theSockId = (StateObjectUdp)asyn.AsyncState;                
                nRev = theSockId.sock.EndReceiveFrom(asyn,
                    ref theSockId.remoteEndPoint);
             
                // With no subscriber the datagram is dropped, but receiving continues.
                if (DataReadyEvent != null)
                {                    
                    ProcessData(theSockId, nRev);
                }
                lock (this)
                {
                    if(!m_bSetPause)
                       WaitForUDPData(theSockId.sock);
                    else
                        m_bPaused=true;
                }

            }
            catch (ObjectDisposedException)
            {
                Console.WriteLine("\nOnDataReceived: Socket has been closed\n");
            }
            catch (SocketException se)
            {
                Console.WriteLine(se.Message);
                // After a socket error, receiving restarts on the same socket.
                WaitForUDPData(((StateObjectUdp)asyn.AsyncState).sock);
            }
        }

        //接收数据的处理函数，可以在该函数中完成相关接收数据工作
        private void ProcessData(StateObjectUdp spk, int revlen)
        {
            byte head = spk.dataBuffer[0];
            byte []data= null;
			
            // A 5-byte datagram gives header buffer[0] and a 4-byte payload from buffer[1..4]. A
            // 1-byte datagram gives a null payload.
            if(revlen >1)
            {    
				data = new byte[revlen - 1];
                for (int i=0;i<revlen-1;i++)
                    data[i]= spk.dataBuffer[i+1];
            }
            DataReadyEvent(this, new UDPEventArgs(head, data,
                ((IPEndPoint)spk.remoteEndPoint).Address));
        }

        /// <summary>
        /// Each call creates and binds a new socket. A Bind failure is not caught here.
        /// </summary>
        public bool Start()
        {
            m_sock = new Socket(AddressFamily.InterNetwork,
                SocketType.Dgram, ProtocolType.Udp);

            IPEndPoint ipLocal = new IPEndPoint(IPAddress.Any, m_nPort);
            m_sock.Bind(ipLocal);

            //开始接收数据
            WaitForUDPData(m_sock);
            return true;
        }
        public bool Close()
        {
            // Closing the socket makes the pending receive complete with ObjectDisposedException,
            // which OnUDPDataReceived catches without restarting.
            if (m_sock != null) { m_sock.Close(); m_sock = null; }
            return true;
        }
        public void SetPortNumber(int port)
        {
            // Used only by the next call to Start.
            m_nPort = port;
        }
    }
}
