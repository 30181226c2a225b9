/*
 * Carries one received UDP datagram: its first byte as a type header, the remaining bytes as
 * payload (null when nothing follows the header), and the sender's IP address.
 */
using System;
using System.Net;

namespace MassWare
{
    public class UDPEventArgs : EventArgs
    {
        private byte type;
        private byte[] data;
        private IPAddress ipaddr;

        public UDPEventArgs(byte tp, byte[] dt, IPAddress addr)
        {
            type = tp;
            data = dt;
            ipaddr = addr;
        }

        public byte m_type
        {
            get { return type; }
        }
        public byte []m_data
        {
            get { return data; }
        }

        public IPAddress m_ipAddr
        {
            get { return ipaddr; }
        }
    }
}
