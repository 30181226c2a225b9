/*
 * Samples the Windows "Memory / Available MBytes" performance counter on a timer and hands each
 * reading to handlers of DataReadyEvent as MassToolEventArgs. Start and Stop run or halt the
 * timer, and a started flag makes repeated calls do nothing. Start applies the stored interval, so
 * SetInterval only takes effect on the next real start. GetTotalMemorySize works on its own: it
 * sums the Capacity of every WMI Win32_PhysicalMemory object and prints the total to the console.
 */
using System;
using System.Diagnostics;
using System.Management;
using MassTools;

namespace MassTools.DeviceAwareness.AvailableMemory
{
    public class AvailableMemory : MassTool
    {
        private PerformanceCounter _perfCounter = null;
        private System.Timers.Timer testmemTimer = null;
        /// <summary>
        /// Timer period in milliseconds; the default of 500 gives two samples a second.
        /// </summary>
        private int m_nInterval = 500;
        private bool mbStarted = false;

        private MassToolDataReadyEventHandler m_dataReady;
        /// <summary>
        /// This hides the base event with new, so handlers added through this type are kept in
        /// m_dataReady and receive the samples.
        /// </summary>
        public new event MassToolDataReadyEventHandler DataReadyEvent
        {
            add
            {
                lock (this)
                {
                    m_dataReady += value;
                }
            }
            remove
            {
                lock (this)
                {
                    m_dataReady -= value;
                }
            }
        }
        public AvailableMemory()
        {
            _perfCounter = new PerformanceCounter("Memory", "Available MBytes");
            testmemTimer = new System.Timers.Timer();
            testmemTimer.Elapsed += new System.Timers.ElapsedEventHandler(testmemTimer_Elapsed);
            mbStarted = false;
        }
        public override bool Start()
        {
            // Returning early also skips applying the interval, so a new SetInterval value needs
            // Stop then Start.
            if (mbStarted == true)
                return true;

            testmemTimer.Interval = m_nInterval;
            testmemTimer.Start();

            mbStarted = true;

            return true;
        }
        public override bool Stop()
        {
            if (mbStarted == false)
                return true;

            testmemTimer.Stop();

            mbStarted = false;

            return true;
        }
        public void SetInterval(int n)
        {
            m_nInterval = n;
        }
        public void testmemTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Each tick reads the counter once; with no handlers attached, no sample is taken.
            if (m_dataReady != null)
                m_dataReady(this, new MassToolEventArgs(_perfCounter.NextValue()));
        }
        public void GetTotalMemorySize()
        {
            double dSize = 0;

            ObjectQuery query = new ObjectQuery("select * from Win32_PhysicalMemory");
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(query);

            ManagementObjectCollection moc = searcher.Get();

            foreach (ManagementObject mo in moc)
            {
                // Capacity is in bytes per module, e.g. two 8589934592-byte modules sum to
                // 17179869184 bytes, printed as 16384 MB.
                dSize += Convert.ToDouble(mo.GetPropertyValue("Capacity"));
            }
            moc.Dispose();
            searcher.Dispose();
            Console.WriteLine("Total Memory Size = " + dSize + " Bytes");
            Console.WriteLine("Total Memory Size = " + (dSize / 1024 / 1024) + " MB");
        }
    }
}
