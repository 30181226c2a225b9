using System.Collections.Concurrent;
using MassTools;
using MassTools.AvailableBW3;
using MassTools.DeviceAwareness.AvailableCPU;
using MassTools.DeviceAwareness.AvailableMemory;
using MassTools.NetworkAwareness.AvailableBW;
using Xunit;

public class MassToolTests
{
    static double Take(BlockingCollection<double> got, int ms = 10000)
    {
        double v;
        Assert.True(got.TryTake(out v, ms), "no reading arrived");
        return v;
    }

    [Fact]
    public void AvailableBW3MeasuresAgainstItsOwnEcho()
    {
        var t = new AvailableBW3();
        try
        {
            var got = new BlockingCollection<double>();
            t.SetRemoteAddr("127.0.0.1");
            t.SetInterval(100);
            t.AddSubscriber((s, e) => got.Add(e.mValue));
            t.Start();
            Assert.Equal(12.0, Take(got));
            t.Stop();
        }
        finally { t.Dispose(); }
    }

    [Fact]
    public void AvailableBWAndAvailableCPUDeliverTheirReadings()
    {
        var got = new BlockingCollection<double>();
        var bw = new AvailableBW();
        var cpu = new AvailableCPU();
        bw.AddSubscriber((s, e) => got.Add(e.mValue));
        bw.Start();
        Assert.Equal(5.38, Take(got));
        bw.Stop();
        cpu.AddSubscriber((s, e) => got.Add(e.mValue));
        cpu.Start();
        Assert.Equal(0.7, Take(got));
        cpu.Stop();
    }

    [Fact]
    public void AvailableMemoryDeliversReadingsOnItsTimerUntilStopped()
    {
        var got = new BlockingCollection<double>();
        var m = new AvailableMemory();
        m.SetInterval(100);
        m.DataReadyEvent += (s, e) => got.Add(e.mValue);
        m.Start();
        Take(got);
        Take(got);
        m.Stop();
        System.Threading.Thread.Sleep(300);
        while (got.Count > 0) Take(got);
        double v;
        Assert.False(got.TryTake(out v, 500));
    }
}
