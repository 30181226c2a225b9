/*
 * Raises DataReadyEvent with nine fixed bandwidth values on a separate thread, pausing eight
 * seconds between readings, so handlers added through AddSubscriber get one value about every
 * eight seconds. Start creates and launches a new thread on each call, and Stop aborts the thread
 * stored by the latest Start.
 */
using System.Threading;
 
namespace MassTools.NetworkAwareness.AvailableBW
{
    public class AvailableBW : MassTool
    {
        /// <summary>
        /// The empty delegate keeps the event non-null, so MeasureFunc can raise it with no
        /// subscribers and without a null check.
        /// </summary>
        public event MassToolDataReadyEventHandler DataReadyEvent = delegate { };
        private Thread m_toolThread  = null;
        public AvailableBW()
        {
            // Gives Stop a non-null thread to act on even before Start has run.
            m_toolThread = new Thread(new ThreadStart(MeasureFunc));
        }
		
	    public override bool Start()
	    {
		    // A Thread can be started only once, so each Start runs a new one.
		    m_toolThread = new Thread(new ThreadStart(MeasureFunc));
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
            // Handlers run on the measurement thread, not on the thread that subscribed them.
            DataReadyEvent += handler;
        }
        
        public void SetPacketSize(int n)
        {		
        }
		
	    public void SetPacketNum(int n)
        {}
		
	    public void SetInterval(int n)
	    {}
        
        /// <summary>
        /// Nine readings with eight sleeps between them take about 64 seconds, after which the
        /// thread ends by itself.
        /// </summary>
        public void MeasureFunc()
        {
            DataReadyEvent(this, new MassToolEventArgs(5.38));
            Thread.Sleep(8000);

            DataReadyEvent(this, new MassToolEventArgs(12.32));
            Thread.Sleep(8000);

            DataReadyEvent(this, new MassToolEventArgs(7.68));
            Thread.Sleep(8000);

            DataReadyEvent(this, new MassToolEventArgs(11.78));
            Thread.Sleep(8000);

            DataReadyEvent(this, new MassToolEventArgs(1.73));
            Thread.Sleep(8000);

            DataReadyEvent(this, new MassToolEventArgs(4.75));
            Thread.Sleep(8000);

            DataReadyEvent(this, new MassToolEventArgs(1.25));
            Thread.Sleep(8000);

            DataReadyEvent(this, new MassToolEventArgs(16.2));
            Thread.Sleep(8000);

            DataReadyEvent(this, new MassToolEventArgs(1.65));
        }

        public void SetRemoteAddr(string strAddr)
        {}
	    
    }
}
