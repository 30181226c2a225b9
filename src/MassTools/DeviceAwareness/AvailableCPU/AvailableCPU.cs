/*
 * Reports processor information and pushes numeric readings to subscribers. Start runs MeasureFunc
 * on a new thread, which raises DataReadyEvent with a fixed series of values, and Stop aborts that
 * thread. mbStarted makes a repeated Start or Stop do nothing. The Elapsed handler of
 * testfreqTimer raises the same event with the total processor-time counter. Separate query
 * methods read the processor ID and clock speed through WMI, and the vendor and speed from the
 * registry; the last two print to the console.
 */
using System;
using System.Threading;
using MassTools;
using System.Diagnostics;
using System.Timers;
using System.Management;
using Microsoft.Win32;

namespace MassTools.DeviceAwareness.AvailableCPU
{
	/// <summary>
	/// To get the CPU usage rate
	/// </summary>
	public class AvailableCPU : MassTool
	{
		#region Initialization Code

				/// <summary>
				/// Reads total processor time across all processors; the last constructor argument
				/// opens it read-only.
				/// </summary>
				private PerformanceCounter _perfCounter = null;
				private System.Timers.Timer testfreqTimer = null;
				public Thread cputestThread = null;
				private bool mbStarted = false;


				public AvailableCPU()
				{
					_perfCounter = new System.Diagnostics.PerformanceCounter("Processor", "% Processor Time", "_Total", true);

					testfreqTimer = new System.Timers.Timer();
					testfreqTimer.Elapsed += new System.Timers.ElapsedEventHandler(testfreqTimer_Elapsed);
					cputestThread = new Thread(new ThreadStart(recvfun));

					mbStarted = false;
				}

				public override bool Start()
				{
					// Already running: returns true without starting a second thread.
					if (mbStarted)
						return true;

					// A thread can be started only once, so each Start runs a new one.
					m_toolThread = new Thread(new ThreadStart(MeasureFunc));
					m_toolThread.Start();
					mbStarted = true;
					return true;
				}

				public override bool Stop()
				{
					if (!mbStarted)
						return true;

					// Ends the measuring thread at whatever sleep or event it has reached, so
					// subscribers may have received only the first part of the series.
					m_toolThread.Abort();
					mbStarted = false;
					return true;
				}

				public void SetInterval(int n)
				{
					m_nInterval = n;
				}

				/// <summary>
				/// Starts with an empty delegate, so raising it needs no null check when nobody has
				/// subscribed.
				/// </summary>
				public event MassToolDataReadyEventHandler DataReadyEvent = delegate { };

				private Thread m_toolThread;
				private int m_nInterval = 500;	


				public void testfreqTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
				{
					DataReadyEvent(this, new MassToolEventArgs(_perfCounter.NextValue()));
				}

				public void recvfun()
				{
				}

				public void AddSubscriber(MassToolDataReadyEventHandler handler)
				{
					DataReadyEvent += handler;
				}

		#endregion

		#region Methods

		public string GetProcessorID()
		{
			string strProcessorID=string.Empty;

			ManagementClass searcher=new ManagementClass("Win32_Processor");
			ManagementObjectCollection collection=searcher.GetInstances();
			foreach(ManagementObject obj in collection)
			{
				// Keeps the first processor's ID; later instances in the collection are ignored.
				if(strProcessorID==string.Empty)
				{
					strProcessorID=obj.Properties["ProcessorId"].Value.ToString();
				}
			}
			return strProcessorID;
		}

		public void GetTotalCPUSpeed()
		{
			double speed = 0;

			ObjectQuery query=new ObjectQuery("select * from Win32_Processor");
			ManagementObjectSearcher searcher=new ManagementObjectSearcher(query);
			ManagementObjectCollection collection=searcher.Get();
			foreach(ManagementObject mo in collection)
			{
				// Adds up every processor's clock speed, so two 2400 MHz processors sum to 4800.
				speed=speed+Convert.ToDouble(mo.GetPropertyValue("CurrentClockSpeed"));
			}
			collection.Dispose();
			searcher.Dispose();
			Console.WriteLine("Current CPU Speed = "+speed+" MHz");
			// Divides by 1000, so 2400 MHz prints as 2.4.
			Console.WriteLine("Current CPU Speed = "+(speed/1000)+" GHz");
		}

		public void GetCPURegkeyInfo()
		{
			RegistryKey rk = Registry.LocalMachine;
			// Key 0 holds the values of the first processor only.
			rk=rk.OpenSubKey("HARDWARE\\DESCRIPTION\\System\\CentralProcessor\\0");
			object obj = rk.GetValue("~MHz");
			object objarc = rk.GetValue("VendorIdentifier");
			rk.Close();
	
			Console.WriteLine("You have a {0} running at {1} MHz.", objarc, obj);
		}

		public void MeasureFunc()
		{
			// The first reading arrives after 4 s and each later one 8 s after the previous, so
			// the ninth comes about 68 s after Start.
			Thread.Sleep(4000);
			DataReadyEvent(this, new MassToolEventArgs(0.7));
			Thread.Sleep(8000);
			DataReadyEvent(this, new MassToolEventArgs(1.3));
			Thread.Sleep(8000);
			DataReadyEvent(this, new MassToolEventArgs(0.62));
			Thread.Sleep(8000);
			DataReadyEvent(this, new MassToolEventArgs(1.78));
			Thread.Sleep(8000);
			DataReadyEvent(this, new MassToolEventArgs(0.73));
			Thread.Sleep(8000);
			DataReadyEvent(this, new MassToolEventArgs(1.75));
			Thread.Sleep(8000);
			DataReadyEvent(this, new MassToolEventArgs(0.25));
			Thread.Sleep(8000);
			DataReadyEvent(this, new MassToolEventArgs(1.2));
			Thread.Sleep(8000);
			DataReadyEvent(this, new MassToolEventArgs(0.65));
		}
		#endregion
	}
}
