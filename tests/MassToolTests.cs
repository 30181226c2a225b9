/*
 * Tests the measurement tools directly, without MassWare. Each test starts a tool, collects the
 * readings its event hands up in a BlockingCollection, and waits for them with MassletTests.Take,
 * which fails the test when nothing arrives in time. The constructor calls WindowsHost.Start
 * before every test, so that under Mono the processor registry key and the Memory counter are in
 * place when a tool reads them. Printed captures a tool's console text so it can be matched, and
 * MemInfo reads this machine's own figures so that expected values come from the same source the
 * tools use.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using MassTools;
using MassTools.AvailableBW3;
using MassTools.DeviceAwareness.AvailableCPU;
using MassTools.DeviceAwareness.AvailableMemory;
using MassTools.NetworkAwareness.AvailableBW;
using Xunit;

public class MassToolTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so this runs before every one of them. Start
    /// returns at once on Windows, or once its counter is already set up.
    /// </summary>
    public MassToolTests()
    {
        WindowsHost.Start();
    }

    /// <summary>
    /// Swaps Console.Out for a StringWriter while job runs and returns what was written. The
    /// finally restores the old writer even when job throws, so later tests still print to the real
    /// console.
    /// </summary>
    static string Printed(Action job)
    {
        var w = new StringWriter();
        var console = Console.Out;
        Console.SetOut(w);
        try { job(); }
        finally { Console.SetOut(console); }
        return w.ToString();
    }

    // A /proc/meminfo figure in kB.
    static long MemInfo(string key)
    {
        // First throws if no line starts with the key and a colon. The second whitespace-separated
        // field is the figure, so "MemTotal:   16318200 kB" gives 16318200.
        return long.Parse(File.ReadAllLines("/proc/meminfo").First(l => l.StartsWith(key + ":")).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[1]);
    }

    [Fact]
    public void AvailableBW3MeasuresAgainstItsOwnEcho()
    {
        var t = new AvailableBW3();
        try
        {
            var got = new BlockingCollection<double>();
            t.SetInterval(100);
            // With no echo partner nor subscriber yet, the polls time out with no one to tell.
            t.Start();
            System.Threading.Thread.Sleep(1000);
            t.Stop();
            t.SetRemoteAddr("127.0.0.1");
            t.AddSubscriber((s, e) => got.Add(e.mValue));
            t.Start();
            // Take waits up to 10 s, and the reading is compared exactly.
            Assert.Equal(12.0, MassletTests.Take(got, 10000));
            t.Stop();
        }
        finally { t.Dispose(); }
    }

    [Fact]
    public void AvailableBWAndAvailableCPUDeliverTheirReadingsAndRestart()
    {
        var got = new BlockingCollection<double>();
        var bw = new AvailableBW();
        var cpu = new AvailableCPU();
        // A run with no subscriber yet, stopped, then a run that is heard.
        bw.Start();
        System.Threading.Thread.Sleep(300);
        bw.Stop();
        bw.AddSubscriber((s, e) => got.Add(e.mValue));
        bw.Start();
        // The restarted tool must deliver its reading within 10 s; it is compared exactly.
        Assert.Equal(5.38, MassletTests.Take(got, 10000));
        bw.Stop();
        cpu.Start();
        cpu.Stop();
        cpu.AddSubscriber((s, e) => got.Add(e.mValue));
        cpu.Start();
        Assert.Equal(0.7, MassletTests.Take(got, 10000));
        cpu.Stop();
        // The serial reader is only checked to start again after a stop; no reading is awaited
        // from it.
        var sensor = new MassTools.EnvironmentAwareness.SensorReader.SerialPortReader();
        sensor.Start();
        sensor.Stop();
        Assert.True(sensor.Start());
    }

    [Fact]
    public void AvailableMemoryReadsThisMachinesAvailableMemoryUntilStopped()
    {
        var got = new BlockingCollection<double>();
        var m = new AvailableMemory();
        m.SetInterval(100);
        m.DataReadyEvent += (s, e) => got.Add(e.mValue);
        m.Start();
        // The first reading is dropped, and only the next one is checked.
        MassletTests.Take(got, 10000);
        // The check allows 10 % either side of MemAvailable in MB. For example, 8192000 kB gives
        // 8000 MB, so 7200 to 8800 passes.
        Assert.InRange(MassletTests.Take(got, 10000), MemInfo("MemAvailable") / 1024 * 0.9, MemInfo("MemAvailable") / 1024 * 1.1);
        m.Stop();
        System.Threading.Thread.Sleep(300);
        while (got.Count > 0) MassletTests.Take(got, 10000);
        double v;
        Assert.False(got.TryTake(out v, 500));
    }

    [Fact]
    public void AvailableCPUGivesThisMachinesProcessorIdAndSpeed()
    {
        var cpu = new AvailableCPU();
        string id = cpu.GetProcessorID();
        Assert.Matches("^[0-9A-F]{16}$", id);
        Assert.NotEqual(new string('0', 16), id);
        const string MIDR = "/sys/devices/system/cpu/cpu0/regs/identification/midr_el1";
        // On ARM the kernel publishes the Main ID Register here, so the id must equal it bit for
        // bit. Where the file is absent, the check is skipped.
        if (File.Exists(MIDR))
            Assert.Equal(Convert.ToUInt64(File.ReadAllText(MIDR).Trim(), 16), Convert.ToUInt64(id, 16));
        Assert.Matches(@"Current CPU Speed = \d+ MHz", Printed(cpu.GetTotalCPUSpeed));
    }

    [Fact]
    public void AvailableCPUPrintsTheRegistrysProcessorLine()
    {
        // Using \d* rather than \d+ also accepts a line that has no digits for the speed.
        Assert.Matches(@"^You have a \S+.* running at \d* MHz\.", Printed(new AvailableCPU().GetCPURegkeyInfo));
    }

    [Fact]
    public void AvailableMemoryPrintsThisMachinesTotalMemory()
    {
        // The total is expected in bytes, that is MemTotal kB times 1024: 16318200 kB gives
        // 16709836800.
        Assert.Contains("Total Memory Size = " + MemInfo("MemTotal") * 1024 + " Bytes", Printed(new AvailableMemory().GetTotalMemorySize));
    }
}
