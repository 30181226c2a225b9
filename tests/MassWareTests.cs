/*
 * Drives MassWare end to end through its decision files: chain.xml, socket.xml, and a notools.xml
 * written during the run. It feeds datagrams to the loopback ports those chains use. It then
 * catches what reaches the application through the static AppDataReadyEvent, and the chain changes
 * through AddArchSubscriber. The tests call Initialize, SetAppParameter and Start in that order
 * and Dispose in a finally. Tests that hook the static event unhook their handler, because the
 * event outlives each MassWare instance. Without that, an earlier test's handler would still be
 * attached during later tests. The synchronisation tests share WithSyncedSelf, which makes
 * MassWare its own peer.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using MassWare;
using Xunit;

// MassWare driven as an application drives it, on the decision files beside MassWare.dll.
public class MassWareTests
{
    /// <summary>
    /// This full type name is how SetAppParameter addresses the Display masslet, and
    /// DisplayFromSocket uses it as the masslet name.
    /// </summary>
    const string DISPLAY = "Masslets.ImageProcess.Display";

    /// <summary>
    /// Sends one datagram from a fresh client to a loopback port and closes the client.
    /// </summary>
    static void Send(byte[] d, int port)
    {
        using (var c = new UdpClient()) c.Send(d, d.Length, "127.0.0.1", port);
    }

    [Fact]
    public void DecisionFileStartsAndItsChainDeliversToTheApplication()
    {
        var mw = new MassWare.MassWare("chain.xml");
        var got = new BlockingCollection<byte[]>();
        // The delegate is kept in h so the finally can remove exactly this handler from the static
        // event.
        MassWare.MassWare.AppDataReadyEventHandler h = (s, e) => got.Add(e.mData);
        MassWare.MassWare.AppDataReadyEvent += h;
        using (var form = new Form())
        {
            try
            {
                var box = MassletTests.Window(form);
                mw.Initialize();
                // Set after Initialize and before Start, this hands Display the box's window
                // handle and a 64 x 48 size.
                mw.SetAppParameter(DISPLAY, "SetDisplayInf", new object[] { box.Handle, 64, 48 });
                Assert.True(mw.Start());
                var frame = MassletTests.Frame();
                // The frame enters on 5365, the port the ImageReceiver masslet test binds, and
                // must reach the application byte for byte.
                Send(frame, 5365);
                Assert.Equal(frame, MassletTests.Take(got));
            }
            finally
            {
                MassWare.MassWare.AppDataReadyEvent -= h;
                mw.Dispose();
            }
        }
    }

    [Fact]
    public void DecisionFileWithAnEmptySectionIsReadOn()
    {
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        // Empties the MassTools section. Singleline lets .* span lines, and being greedy it runs
        // to the last closing tag.
        string xml = Regex.Replace(File.ReadAllText(Path.Combine(dir, "chain.xml")), "<MassTools>.*</MassTools>", "<MassTools></MassTools>", RegexOptions.Singleline);
        // The expr mem is replaced by the constant 1, so the rule no longer refers to a tool's
        // reading. The file goes into the base directory next to chain.xml.
        File.WriteAllText(Path.Combine(dir, "notools.xml"), xml.Replace("<expr>mem</expr>", "<expr>1</expr>"));
        var mw = new MassWare.MassWare("notools.xml");
        try { Assert.True(mw.Start()); }
        finally { mw.Dispose(); }
    }

    [Fact]
    public void ConditionSwitchesTheChainAndAppParametersReachToolAndMasslet()
    {
        var mw = new MassWare.MassWare("chain.xml");
        var changes = new BlockingCollection<MassWareArchEventArgs>();
        mw.AddArchSubscriber((s, e) => changes.Add(e));
        using (var dest = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
        {
            try
            {
                // The 5 s timeout makes Receive throw instead of hanging when nothing is
                // forwarded.
                dest.Client.ReceiveTimeout = 5000;
                mw.Initialize();
                // The file's 60 s interval would not switch within the wait below.
                mw.SetAppParameter("MassTools.DeviceAwareness.AvailableMemory.AvailableMemory", "SetInterval", new object[] { 50 });
                // The ImageSender's destination is this test's own socket, so what the switched
                // chain sends can be read back.
                mw.SetAppParameter("Masslets.ImageProcess.ImageSender", "SetDestinations", new object[] { new EndPoint[] { dest.Client.LocalEndPoint } });
                mw.Start();
                MassWareArchEventArgs e;
                // The first chain change must be proactive and must name the switch from
                // ImageReceiver to ImageSender. The 5 s wait spans many 50 ms memory readings.
                Assert.True(changes.TryTake(out e, 5000));
                Assert.Equal(MassWareArchEventArgs.PROACTIVE_CHANGE, e.mType);
                Assert.Equal("ImageReceiver -> ImageSender", e.mMessage);
                // The three bytes enter through 5365 after the switch and must come out of
                // ImageSender unchanged; they need not form an image.
                Send(new byte[] { 1, 2, 3 }, 5365);
                IPEndPoint from = null;
                Assert.Equal(new byte[] { 1, 2, 3 }, dest.Receive(ref from));
            }
            finally { mw.Dispose(); }
        }
    }

    // The reactive chain socket.xml names: Socket -> Display, and on to Application if asked.
    internal static MassWare.MassWare.MassletReflectObject DisplayFromSocket(bool toApplication)
    {
        var m = new MassWare.MassWare.MassletReflectObject();
        m.name = DISPLAY;
        m.tbInput = new Hashtable();
        m.tbOutput = new Hashtable();
        m.tbparam = new Hashtable();
        var conn = new MassWare.MassWare.Connector();
        conn.interf = "Masslets.ImageProcess.DataInput";
        conn.func = "GetSubscriber";
        m.tbInput.Add("Socket", conn);
        conn.interf = "Masslets.ImageProcess.DataOutput";
        conn.func = "AddSubscriber";
        // With toApplication false the output table stays empty, so Display ends the chain.
        if (toApplication) m.tbOutput.Add("Application", conn);
        return m;
    }

    // socket.xml: the UDPServer masslet (7788) feeds Socket; the peer's reactive chain is Display -> Application.
    // This machine is its own peer: requests, replies and payloads all cross UDP port 9730.
    static void WithSyncedSelf(System.Action<MassWare.MassWare, BlockingCollection<byte[]>, BlockingCollection<MassWareArchEventArgs>> body)
    {
        var mw = new MassWare.MassWare("socket.xml");
        var got = new BlockingCollection<byte[]>();
        var changes = new BlockingCollection<MassWareArchEventArgs>();
        MassWare.MassWare.AppDataReadyEventHandler h = (s, e) => got.Add(e.mData);
        MassWare.MassWare.AppDataReadyEvent += h;
        mw.AddArchSubscriber((s, e) => changes.Add(e));
        using (var form = new Form())
        {
            try
            {
                var box = MassletTests.Window(form);
                mw.Initialize();
                mw.SetAppParameter(DISPLAY, "SetDisplayInf", new object[] { box.Handle, 64, 48 });
                mw.Start();
                // Syncing to the loopback address makes this same MassWare the peer whose reactive
                // chain receives the data.
                mw.SyncTo(IPAddress.Loopback);
                // The pause gives the request and its reply time to cross port 9730 before body
                // sends anything.
                Thread.Sleep(500);
                body(mw, got, changes);
                // The peer leaves first, so Dispose does not send its exit to itself while reading its peer list.
                Send(new byte[] { Architecture.SYNCHRONIZATION_EXIT }, 9730);
                // Gives the exit time to be handled before Dispose runs.
                Thread.Sleep(300);
            }
            finally
            {
                MassWare.MassWare.AppDataReadyEvent -= h;
                mw.Dispose();
            }
        }
    }

    [Fact]
    public void SocketOutputReachesTheSynchronisedPeersReactiveChain()
    {
        WithSyncedSelf((mw, got, changes) =>
        {
            var frame = MassletTests.Frame();
            // The frame enters the UDPServer masslet and crosses the sync to the peer's Display ->
            // Application chain. A reactive change naming Display must then follow within 1 s.
            Send(frame, 7788);
            Assert.Equal(frame, MassletTests.Take(got));
            MassWareArchEventArgs e;
            Assert.True(changes.TryTake(out e, 1000));
            Assert.Equal(MassWareArchEventArgs.REACTIVE_CHANGE, e.mType);
            Assert.Equal("Display", e.mMessage);

            // The peer's exit removes it: the output reaches nobody.
            Send(new byte[] { Architecture.SYNCHRONIZATION_EXIT }, 9730);
            Thread.Sleep(300);
            Send(frame, 7788);
            byte[] d;
            // With the peer gone, 500 ms must pass with nothing handed up.
            Assert.False(got.TryTake(out d, 500));

            // A payload for a reactive chain the peer lacks is answered with an ask, and the sync is made again.
            var payload = new byte[frame.Length + 1];
            // payload[0] stays 0 from the zeroed array, which is the entry for this machine
            // itself; the later test uses 1 for the next entry. The frame follows from index 1.
            frame.CopyTo(payload, 1);
            Send(payload, 9730);
            // The 500 ms covers the ask and the new sync, after which a frame sent to 7788 must
            // reach the application again.
            Thread.Sleep(500);
            Send(frame, 7788);
            Assert.Equal(frame, MassletTests.Take(got));
        });
    }

    [Fact]
    public void PauseReceivingHoldsPeerDataUntilResumed()
    {
        WithSyncedSelf((mw, got, changes) =>
        {
            var frame = MassletTests.Frame();
            mw.PauseReceiving();
            // The pause takes effect after the next datagram.
            Send(frame, 7788);
            // This first frame still arrives and is drained. The second frame must be held for 500
            // ms and delivered only after ResumeReceiving.
            MassletTests.Take(got);
            Send(frame, 7788);
            byte[] d;
            Assert.False(got.TryTake(out d, 500));
            mw.ResumeReceiving();
            // Take's 5 s wait covers the release of the held frame.
            Assert.Equal(frame, MassletTests.Take(got));
        });
    }

    [Fact]
    public void ReactiveChainsKeepTheirPlaceWhenPeersLeaveOrSyncAgain()
    {
        WithSyncedSelf((mw, got, changes) =>
        {
            var frame = MassletTests.Frame();
            // The payload is one index byte followed by the frame, so it is frame.Length + 1 bytes
            // long.
            var payload = new byte[frame.Length + 1];
            payload[0] = 1;
            frame.CopyTo(payload, 1);
            using (var peer = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 0)))
            {
                Action<bool> sync = toApplication =>
                {
                    // The request is serialised by SyncRequest and prefixed with the
                    // SYNCHRONIZATION_REQUEST type byte. The 300 ms afterwards lets MassWare apply
                    // it.
                    var req = new SyncRequest();
                    req.Add(0, new List<MassWare.MassWare.MassletReflectObject> { DisplayFromSocket(toApplication) }, Actuator.SYNCTYPE.Sync);
                    byte[] b = req.ToByteArray();
                    var packet = new byte[b.Length + 1];
                    packet[0] = Architecture.SYNCHRONIZATION_REQUEST;
                    b.CopyTo(packet, 1);
                    peer.Send(packet, packet.Length, "127.0.0.1", 9730);
                    Thread.Sleep(300);
                };
                // A second peer, entry 1 after this machine's own, first with a chain that keeps its frames.
                sync(false);
                peer.Send(payload, payload.Length, "127.0.0.1", 9730);
                byte[] d;
                // Display alone keeps the frame, so 500 ms pass with nothing handed up.
                Assert.False(got.TryTake(out d, 500));
                // It syncs again, now handing frames to the application: the new chain runs.
                sync(true);
                peer.Send(payload, payload.Length, "127.0.0.1", 9730);
                Assert.Equal(frame, MassletTests.Take(got));
                // This machine leaves; the peer's entry keeps its place.
                Send(new byte[] { Architecture.SYNCHRONIZATION_EXIT }, 9730);
                Thread.Sleep(300);
                // After this machine's exit, the same index byte 1 must still deliver the frame to
                // the new chain.
                peer.Send(payload, payload.Length, "127.0.0.1", 9730);
                Assert.Equal(frame, MassletTests.Take(got));
            }
        });
    }

    [Fact]
    public void MassWareUDPServerClosedByItsHandlerStopsQuietly()
    {
        // This is MassWare's own UDPServer on 9731, not the masslet of that name. Its handler
        // closes it from inside its own callback.
        var server = new UDPServer(9731);
        var got = new BlockingCollection<UDPEventArgs>();
        server.DataReadyEvent += (s, e) => { server.Close(); got.Add(e); };
        server.Start();
        Send(new byte[] { 7, 1 }, 9731);
        // The datagram's leading 7 comes back as m_type.
        Assert.Equal(7, MassletTests.Take(got).m_type);
        Send(new byte[] { 7, 2 }, 9731);
        UDPEventArgs more;
        // Once closed inside the handler, the server must raise no event for the second datagram
        // within 500 ms.
        Assert.False(got.TryTake(out more, 500));
    }
}
