/*
 * Carries to ArchChangeEvent subscribers which actuator kind changed, proactive (0) or reactive
 * (1), and the new actuator's structure string; both are fixed at construction.
 */
using System;

namespace MassWare
{
    public class MassWareArchEventArgs : EventArgs
    {
        public const byte PROACTIVE_CHANGE = 0;
        public const byte REACTIVE_CHANGE = 1;

        private byte type;
        private string message;

        public MassWareArchEventArgs(byte t, string msg)
        {
            type = t;
            message = msg;
        }

        public byte mType
        {
            get { return type; }
        }

        public string mMessage
        {
            get { return message; }
        }
    }
}
