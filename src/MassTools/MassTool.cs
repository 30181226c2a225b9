using System;

namespace MassTools
{
    public delegate void MassToolDataReadyEventHandler(object sender, MassToolEventArgs e);

    /// <summary>
    /// Carries one reading of a measurement tool.
    /// </summary>
    public class MassToolEventArgs : EventArgs
    {
        public double mValue;

        public MassToolEventArgs(double value)
        {
            mValue = value;
        }
    }

    /// <summary>
    /// Base class of the measurement tools whose readings drive MassWare's rules.
    /// </summary>
    public abstract class MassTool
    {
        public event MassToolDataReadyEventHandler DataReadyEvent;

        public abstract bool Start();
        public abstract bool Stop();
    }
}
