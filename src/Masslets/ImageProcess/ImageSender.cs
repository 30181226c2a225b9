using System;
using System.Net;
using System.Net.Sockets;

namespace Masslets.ImageProcess
{
    /// <summary>
    /// A simple masslet upon activation simply sends any received images from the locally connected 
    /// DataInput masslets on through a local socket to an array of Endpoints that must be specified
    /// using SetDestinations();
    /// </summary>
    public class ImageSender : Masslet, DataInput
    {
        private Socket m_localSocket;
        private EndPoint[] m_remoteEndPoints;

        public MassletDataReadyEventHandler DataRequestHandler;

        /// <summary>
        /// Basic constructor allocates a DatagramSocket to use for sending to other machines.
        /// </summary>
        public ImageSender()
        {
            // IPv4 UDP only, so every destination must be an IPv4 endpoint. The socket is never
            // bound explicitly; the first SendTo binds it.
            m_localSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        }

        /// <summary>
        /// Gets the Data handler of this masslet.
        /// </summary>
        /// <returns>Data callback.</returns>
        MassletDataReadyEventHandler DataInput.GetSubscriber()
        {
            // The delegate is created once and cached, so repeated calls return the same instance
            // and an unsubscribe matches the earlier subscribe.
            if (DataRequestHandler == null)
                DataRequestHandler = new MassletDataReadyEventHandler(DataReceiveCallBack);
            return DataRequestHandler;
        }

        /// <summary>
        /// On receiving a DataBuffer it is simply sent on via the locally configured socket to 
        /// each of the destination endpoints.
        /// </summary>
        /// <param name="sender">Masslet descriptor of the masslet sending the data.</param>
        /// <param name="e">The event args containing the data payload.</param>
        public void DataReceiveCallBack(Object sender, MassletEventArgs e)
        {
            // Throws if SetDestinations was never called, since the array is still null. An empty
            // array sends nothing.
            foreach (EndPoint remote in m_remoteEndPoints)
            {
                // Each buffer goes out as one datagram. An oversized buffer or a failed send
                // throws, and later destinations are skipped.
                m_localSocket.SendTo(e.mData, remote);
            }
        }

        /// <summary>
        /// Start() isn't implemented in this masslet.
        /// </summary>
        public override bool Start()
        {
            throw new Exception("The method or operation is not implemented.");
        }

        /// <summary>
        /// Stop() isn't implemented in this masslet.
        /// </summary>
        public override bool Stop()
        {
            throw new Exception("The method or operation is not implemented.");
        }

        /// <summary>
        /// Sets the destinations to send the images to.
        /// </summary>
        /// <param name="remotes">Array of EndPoints to send the images to.</param>
        public void SetDestinations(EndPoint[] remotes)
        {
            // Stores the caller's array itself, so later changes to it affect sending.
            m_remoteEndPoints = remotes;
        }
    } //class ImageSender
} //namespace Masslets.ImageProcess
