using System;
using System.Net;
using System.Windows.Forms;

/// <summary>
/// The application's part: runs MassWare on dc.xml, shows its frames in a window, prints the data
/// it hands up and each chain change, and syncs to a peer named on the command line.
/// </summary>
static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        WindowsHost.Start();
        IPAddress peer = args.Length > 0 ? IPAddress.Parse(args[0]) : null;
        IPAddress dest = peer ?? IPAddress.Loopback;

        Form form = new Form();
        form.Text = "MassWare";
        form.ClientSize = new System.Drawing.Size(320, 240);
        PictureBox box = new PictureBox();
        box.Dock = DockStyle.Fill;
        form.Controls.Add(box);
        form.Show();

        MassWare.MassWare mw = new MassWare.MassWare();
        MassWare.MassWare.AppDataReadyEvent += (s, e) => Console.WriteLine("application data: " + e.mData.Length + " bytes");
        mw.AddArchSubscriber((s, e) => Console.WriteLine("chain change " + e.mType + ": " + e.mMessage));
        mw.Initialize();
        mw.SetAppParameter("Masslets.ImageProcess.Display", "SetDisplayInf", new object[] { box.Handle, box.Width, box.Height });
        mw.SetAppParameter("Masslets.ImageProcess.ImageSender", "SetDestinations", new object[] { new EndPoint[] { new IPEndPoint(dest, 5366) } });
        mw.SetAppParameter("Masslets.UDPClient.UDPClient", "SetDestinations", new object[] { new EndPoint[] { new IPEndPoint(dest, 7789) } });
        mw.SetAppParameter("MassTools.DeviceAwareness.AvailableCPU.AvailableCPU", "GetTotalCPUSpeed", null);
        mw.SetAppParameter("MassTools.DeviceAwareness.AvailableCPU.AvailableCPU", "GetCPURegkeyInfo", null);
        mw.SetAppParameter("MassTools.DeviceAwareness.AvailableMemory.AvailableMemory", "GetTotalMemorySize", null);
        mw.Start();
        if (peer != null)
            mw.SyncTo(peer);

        Application.Run(form);
        mw.Dispose();
        // AvailableBW3's echo thread is a foreground thread.
        Environment.Exit(0);
    }
}
