// Stand-in for what Windows itself gives the tools: the HARDWARE\DESCRIPTION\System\CentralProcessor\0
// key it writes into the registry at boot (~MHz, VendorIdentifier), and the "Memory"/"Available MBytes"
// performance counter. Under Mono neither exists: Start() writes the key from this machine's
// Win32_Processor figures and registers the counter, kept current from /proc/meminfo. Mono keeps a
// counter within one process, so a program calls Start() first. Where the host has its own, it does nothing.
using System;
using System.Diagnostics;
using System.IO;
using System.Management;
using Microsoft.Win32;

public static class WindowsHost
{
    private static PerformanceCounter s_available;
    private static System.Timers.Timer s_timer;

    public static void Start()
    {
        if (Environment.OSVersion.Platform == PlatformID.Win32NT || s_available != null)
            return;

        using (RegistryKey key = Registry.LocalMachine.CreateSubKey("HARDWARE\\DESCRIPTION\\System\\CentralProcessor\\0"))
        {
            foreach (ManagementObject cpu in new ManagementClass("Win32_Processor").GetInstances())
            {
                key.SetValue("VendorIdentifier", cpu.GetPropertyValue("Manufacturer"));
                if (cpu.GetPropertyValue("CurrentClockSpeed") != null)
                    key.SetValue("~MHz", Convert.ToInt32(cpu.GetPropertyValue("CurrentClockSpeed")));
                break;
            }
        }

        if (!PerformanceCounterCategory.Exists("Memory"))
            PerformanceCounterCategory.Create("Memory", "Physical memory", PerformanceCounterCategoryType.SingleInstance,
                "Available MBytes", "Physical memory available to processes, in MB");
        s_available = new PerformanceCounter("Memory", "Available MBytes", false);
        s_timer = new System.Timers.Timer(250);
        s_timer.Elapsed += delegate { Update(); };
        Update();
        s_timer.Start();
    }

    private static void Update()
    {
        foreach (string line in File.ReadAllLines("/proc/meminfo"))
            if (line.StartsWith("MemAvailable:"))
                s_available.RawValue = long.Parse(line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[1]) / 1024;
    }
}
