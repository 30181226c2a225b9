/*
 * Runs the measuring routine, MeasureFunc, on a worker thread that Start creates and Stop aborts,
 * and lets callers subscribe handlers to the data-ready event. Both Start and Stop work through
 * the one thread field. The serial-port members follow get/set/is naming for line settings and
 * signal lines.
 */
namespace MassTools.EnvironmentAwareness.SensorReader
{
    public class SerialPortReader : MassTool
    {
        /// <summary>
        /// Stop-bit settings are given as codes rather than counts, so one and a half stop bits is
        /// the distinct int 3.
        /// </summary>
        public const int STOPBITS_1 = 1;
        public const int STOPBITS_2 = 2;
        public const int STOPBITS_1_5 = 3;

        public event MassToolDataReadyEventHandler DataReadyEvent;

        /// <summary>
        /// Holds the thread from the most recent Start, or the constructor's unstarted thread
        /// before any Start, so Stop only reaches the latest one.
        /// </summary>
        System.Threading.Thread m_toolThread = null;

        public SerialPortReader()
        {
            // A Thread can be started only once, so Start runs a new one each time.
            m_toolThread = new System.Threading.Thread(this.MeasureFunc);
        }


        public override bool Start()
        {
            m_toolThread = new System.Threading.Thread(this.MeasureFunc);
            // The caller returns at once while MeasureFunc runs on the new thread, so true reports
            // only that the thread was launched.
            m_toolThread.Start();
            return true;
        }

        public override bool Stop()
        {
            m_toolThread.Abort();
            return true;
        }

        public void AddSubscriber(MassToolDataReadyEventHandler handler)
        {
            // Delegates combine, so adding the same handler twice makes it run twice per raise.
            DataReadyEvent += handler;
        }

        public void MeasureFunc()
        {

        }

        public byte[] getInputStream()
        {
            return null;
        }

        public byte[] getOutputStream()
        {
            return null;
        }

        public bool open()
        {
            return true;
        }

        public void close()
        {
        }

        public void finalize()
        {
        }

        public void setSerialPortParams(int baudrate, int dataBits, int stopBits, bool parity)
        {
        }

        public int getBaudRate()
        {
            return 0;
        }

        public int getDataBits()
        {
            return 0;
        }

        public int getStopBits()
        {
            return 0;
        }

        public bool getParity()
        {
            return true;
        }

        public void sendBreak(int millis)
        {

        }

        public void setDTR(bool dtr)
        {

        }

        public void setRTS(bool rts)
        {

        }

        public bool isDTR()
        {
            return true;
        }

        public bool isRTS()
        {
            return true;
        }

        public bool isCTS()
        {
            return true;
        }

        public bool isDSR()
        {
            return true;
        }

        public bool isRI()
        {
            return true;
        }

        public bool isCD()
        {
            return true;
        }

        public void notifyOn(int serialEvent, bool enable)
        {

        }
    }
}
