using System;

namespace Masslets
{
    public delegate void MassletDataReadyEventHandler(object sender, MassletEventArgs e);

    /// <summary>
    /// Carries one buffer of data from a masslet to its subscribers.
    /// </summary>
    public class MassletEventArgs : EventArgs
    {
        public byte[] mData;

        public MassletEventArgs(byte[] dt)
        {
            mData = dt;
        }
    }

    /// <summary>
    /// Base class of the components that MassWare wires into chains.
    /// </summary>
    public abstract class Masslet
    {
        public abstract bool Start();
        public abstract bool Stop();
    }
}
