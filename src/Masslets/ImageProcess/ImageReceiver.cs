/*
 * Listens for UDP datagrams on a configurable port and passes each one to subscribers as a byte
 * array. Start binds a socket to every local IPv4 address and posts an asynchronous receive. Its
 * completion callback copies the received bytes, raises the data-ready event, then posts the next
 * receive, so one receive is outstanding at a time. Stop closes the socket, and the pending
 * completion ends the loop by catching ObjectDisposedException. Subscribers join either through
 * the event or through the DataOutput interface, and both change the same delegate field.
 */
namespace Masslets.ImageProcess
{
    using System;
    using System.Diagnostics;
    using System.Net;
    using System.Net.Sockets;
    using System.Runtime.CompilerServices;
    using Masslets;

    public class ImageReceiver : Masslet, DataOutput
    {
        public const int PORTVIDEO = 5365;
        public const int PORTAUDIO = 5366;
        public const int PORTSLIDE = 5368;
        private Socket m_sock;
        private MassletDataReadyEventHandler m_subscribers;
        /// <summary>
        /// Port bound by Start. It is 7788 unless a constructor or SetPortNumber sets another, and
        /// changing it after Start does not move the already bound socket.
        /// </summary>
        private int m_nPort;
        /// <summary>
        /// Created on the first WaitForUDPData and reused for every later receive.
        /// </summary>
        public AsyncCallback pfnReceivingCallBack;

        public event MassletDataReadyEventHandler DataReadyEvent
        {
            // Synchronized locks on the instance, so concurrent adds and removes through the event
            // accessors do not lose delegates.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                this.m_subscribers += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                this.m_subscribers -= value;
            }
        }

        public ImageReceiver()
        {
            this.m_nPort = 7788;
        }

        public ImageReceiver(int port)
        {
            this.m_nPort = port;
        }

        void DataOutput.AddSubscriber(MassletDataReadyEventHandler subs, bool bAdd)
        {
            if (bAdd)
            {
                this.m_subscribers += subs;
            }
            else
            {
                this.m_subscribers -= subs;
            }
        }

        public void OnUDPDataReceived(IAsyncResult asyn)
        {
            try
            {
                StateObjectUdp asyncState = (StateObjectUdp) asyn.AsyncState;
                int revlen = asyncState.sock.EndReceiveFrom(asyn, ref asyncState.remoteEndPoint);
                // With no subscribers the datagram is dropped, but the loop still re-arms below.
                if (this.m_subscribers != null)
                {
                    this.ProcessData(asyncState, revlen);
                }
                this.WaitForUDPData(asyncState.sock);
            }
            catch (ObjectDisposedException)
            {
                Debugger.Log(0, "1", "\nOnDataReceived: Socket has been closed\n");
            }
            catch (SocketException exception)
            {
                Console.WriteLine(exception.Message);
                // A failed receive is logged, and the loop re-arms on the same socket instead of
                // stopping.
                this.WaitForUDPData(((StateObjectUdp) asyn.AsyncState).sock);
            }
        }

        private void ProcessData(StateObjectUdp spk, int revlen)
        {
            // Copying into an array of exactly revlen bytes means subscribers see only the
            // received datagram. For example, a 1200-byte datagram yields a 1200-element array,
            // not the whole 65536-byte buffer.
            byte[] dataTemp = new byte[revlen];
            for (int i = 0; i < revlen; i++)
            {
                dataTemp[i] = spk.dataBuffer[i];
            }
            // Reading the field into a local once means that if a subscriber is removed on another
            // thread between the check and the call, the invocation cannot hit null.
            MassletDataReadyEventHandler subscribers = this.m_subscribers;
            if (subscribers != null)
            {
                subscribers(this, new MassletEventArgs(dataTemp));
            }
        }

        public void SetPortNumber(int port)
        {
            this.m_nPort = port;
        }

        public override bool Start()
        {
            this.m_sock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            IPEndPoint localEP = new IPEndPoint(IPAddress.Any, this.m_nPort);
            this.m_sock.Bind(localEP);
            this.WaitForUDPData(this.m_sock);
            return true;
        }

        public override bool Stop()
        {
            if (this.m_sock != null)
            {
                this.m_sock.Close();
                this.m_sock = null;
            }
            return true;
        }

        public void WaitForUDPData(Socket sc)
        {
            try
            {
                // Placeholder sender address. EndReceiveFrom replaces remoteEndPoint in the state
                // with the actual sender.
                EndPoint point = new IPEndPoint(IPAddress.Any, 0);
                // Each receive gets a fresh state object and buffer, so the next posted receive
                // cannot overwrite data the callback is still copying.
                StateObjectUdp state = new StateObjectUdp();
                state.sock = sc;
                state.remoteEndPoint = point;
                if (this.pfnReceivingCallBack == null)
                {
                    this.pfnReceivingCallBack = new AsyncCallback(this.OnUDPDataReceived);
                }
                // A datagram larger than the 65536-byte buffer does not fit, and the receive
                // fails with a SocketException.
                sc.BeginReceiveFrom(state.dataBuffer, 0, StateObjectUdp.BUFFER_SIZE, SocketFlags.None, ref point, this.pfnReceivingCallBack, state);
            }
            catch (SocketException exception)
            {
                Console.WriteLine(exception.Message);
            }
        }

        public Socket m_socket
        {
            get
            {
                return this.m_sock;
            }
        }

        public class StateObjectUdp
        {
            public const int BUFFER_SIZE = 65536;
            public byte[] dataBuffer = new byte[BUFFER_SIZE];
            public EndPoint remoteEndPoint;
            public Socket sock = null;
        }
    }

    public interface DataOutput
    {
        void AddSubscriber(MassletDataReadyEventHandler subs, bool bAdd);
    }
}
