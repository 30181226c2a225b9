/*
 * Forwards each data payload it gets as an event to every configured remote endpoint over one IPv4
 * UDP socket. SetDestinations must be called before any data event fires, since the callback walks
 * the stored endpoint array.
 */
using System;
using Masslets;
using System.Net;
using System.Net.Sockets;

namespace Masslets.UDPClient
{
    public class UDPClient: Masslet,DataInput 
    {
        private Socket m_localSocket;
        private EndPoint[] m_remoteEndPoints;
        public MassletDataReadyEventHandler DataRequestHandler;

        public UDPClient()
        {
            m_localSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        }

        /// <summary>
        /// Creates the handler once and returns the same instance on later calls, so repeated
        /// subscriptions share one delegate.
        /// </summary>
        MassletDataReadyEventHandler DataInput.GetSubscriber()
        {
            if (DataRequestHandler == null)
                DataRequestHandler = new MassletDataReadyEventHandler(DataReceiveCallBack);
            return DataRequestHandler;
        }


        public void DataReceiveCallBack(object sender, MassletEventArgs e)
        {
            // Sends the same bytes once per destination, in array order.
            foreach (EndPoint remote in this.m_remoteEndPoints)
            {
                this.m_localSocket.SendTo(e.mData, remote);
            }
        }

        public override bool Start()
        {
 	        throw new Exception("The method or operation is not implemented.");
        }

        public override bool Stop()
        {
            throw new Exception("The method or operation is not implemented.");

        }


        /// <summary>
        /// Keeps a reference to the caller's array rather than a copy.
        /// </summary>
        public void SetDestinations(EndPoint[] remotes)
        {
            m_remoteEndPoints = remotes;
        }
    }
    interface DataInput
    {
        MassletDataReadyEventHandler GetSubscriber();
    }
}
