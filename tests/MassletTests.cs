/*
 * Tests the masslets one at a time, without MassWare. The two UDP receivers must hand each
 * datagram to a subscriber and go quiet after Stop. The two UDP senders must send each buffer to
 * every destination, in order. Display must both paint a frame into a window and pass its bytes
 * on. Take, Frame and Window are also used by the MassTool and MassWare tests. Take waits on a
 * BlockingCollection and fails with "nothing arrived" at the timeout. Frame builds an 8 x 8 red
 * PNG, and Window shows a form so that a picture box has a real window handle to draw on.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using Masslets;
using Masslets.ImageProcess;
using Xunit;

public class MassletTests
{
    /// <summary>
    /// The default of 5000 ms serves the network tests; the tool tests pass 10000.
    /// </summary>
    internal static T Take<T>(BlockingCollection<T> got, int ms = 5000)
    {
        T v;
        Assert.True(got.TryTake(out v, ms), "nothing arrived");
        return v;
    }

    static void ReceivesEachDatagramUntilStopped(Masslet m, Action<MassletDataReadyEventHandler> subscribe, int port)
    {
        var got = new BlockingCollection<byte[]>();
        // The second datagram's handler stops the masslet; the outer Stop below then finds it stopped.
        subscribe((s, e) => { got.Add(e.mData); if (e.mData.Length == 2) m.Stop(); });
        m.Start();
        using (var c = new UdpClient())
        {
            c.Send(new byte[] { 1, 2, 3 }, 3, "127.0.0.1", port);
            c.Send(new byte[] { 4, 5 }, 2, "127.0.0.1", port);
            // Order is checked: first the three-byte datagram, then the two-byte one whose length
            // triggers the stop inside the handler.
            Assert.Equal(new byte[] { 1, 2, 3 }, Take(got));
            Assert.Equal(new byte[] { 4, 5 }, Take(got));
            m.Stop();
            // This datagram is sent after both stops. Half a second with nothing arriving shows
            // the masslet no longer passes datagrams on.
            c.Send(new byte[] { 6 }, 1, "127.0.0.1", port);
            byte[] d;
            Assert.False(got.TryTake(out d, 500));
        }
    }

    [Fact]
    public void ImageReceiverHandsEachDatagramOnAndStops()
    {
        var r = new ImageReceiver(5365);
        // The cast to the ImageProcess DataOutput interface selects which AddSubscriber is called.
        ReceivesEachDatagramUntilStopped(r, h => ((Masslets.ImageProcess.DataOutput)r).AddSubscriber(h, true), 5365);
    }

    [Fact]
    public void UDPServerMassletHandsEachDatagramOnAndStops()
    {
        var r = new Masslets.UDPServer.UDPServer();
        // Here the cast targets the UDPServer namespace's DataOutput instead.
        ReceivesEachDatagramUntilStopped(r, h => ((Masslets.UDPServer.DataOutput)r).AddSubscriber(h, true), 7788);
    }

    static void SendsEachBufferToEveryDestination(Action<EndPoint[]> setDestinations, MassletDataReadyEventHandler input)
    {
        using (var a = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
        using (var b = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
        {
            // The 5 s timeouts make Receive throw rather than block when a buffer never arrives.
            a.Client.ReceiveTimeout = b.Client.ReceiveTimeout = 5000;
            setDestinations(new EndPoint[] { a.Client.LocalEndPoint, b.Client.LocalEndPoint });
            // input is called directly with a null sender, since no chain is built in front of the
            // masslet.
            input(null, new MassletEventArgs(new byte[] { 7, 8 }));
            input(null, new MassletEventArgs(new byte[] { 9 }));
            IPEndPoint from = null;
            // Each socket must get both buffers, in send order.
            foreach (var c in new[] { a, b })
            {
                Assert.Equal(new byte[] { 7, 8 }, c.Receive(ref from));
                Assert.Equal(new byte[] { 9 }, c.Receive(ref from));
            }
        }
    }

    [Fact]
    public void ImageSenderSendsEachBufferToEveryDestination()
    {
        var s = new ImageSender();
        // Passing the method groups lets the shared helper drive this one instance.
        SendsEachBufferToEveryDestination(s.SetDestinations, s.DataReceiveCallBack);
    }

    [Fact]
    public void UDPClientMassletSendsEachBufferToEveryDestination()
    {
        var s = new Masslets.UDPClient.UDPClient();
        SendsEachBufferToEveryDestination(s.SetDestinations, s.DataReceiveCallBack);
    }

    // A red PNG frame, as a camera masslet would send it.
    internal static byte[] Frame()
    {
        using (var bmp = new Bitmap(8, 8))
        using (var ms = new MemoryStream())
        {
            using (var g = Graphics.FromImage(bmp)) g.Clear(Color.Red);
            bmp.Save(ms, ImageFormat.Png);
            // ToArray copies the bytes out before the stream is disposed. PNG is lossless, so the
            // pixel check in the Display test sees exact red.
            return ms.ToArray();
        }
    }

    // A shown window at the screen's corner with a 64 x 48 picture box.
    internal static PictureBox Window(Form form)
    {
        form.StartPosition = FormStartPosition.Manual;
        // Placing the form manually at (0, 0) keeps the box on screen for CopyFromScreen.
        form.Location = new Point(0, 0);
        var box = new PictureBox { Width = 64, Height = 48 };
        form.Controls.Add(box);
        form.Show();
        // Lets the newly shown form process its pending messages and paint before a masslet draws
        // into it.
        Application.DoEvents();
        return box;
    }

    [Fact]
    public void DisplayDrawsEachFrameAndHandsItsBytesOn()
    {
        byte[] frame = Frame();
        using (var form = new Form())
        {
            var box = Window(form);
            // Display gets the box's native handle and its 64 x 48 size, and draws into that
            // window.
            var d = new Display(box.Handle, 64, 48);
            var got = new BlockingCollection<byte[]>();
            ((Masslets.ImageProcess.DataOutput)d).AddSubscriber((s, e) => got.Add(e.mData), true);

            // Called directly with a null sender, since no chain feeds Display here.
            d.DataReceiveCallBack(null, new MassletEventArgs(frame));

            Assert.Equal(frame, Take(got));
            using (var shot = new Bitmap(64, 48))
            {
                // CopyFromScreen reads what is actually shown, starting at the box's top-left
                // corner. Pixel (32, 24) is the middle of the 64 x 48 box, so the frame must be
                // drawn over the box's centre.
                using (var g = Graphics.FromImage(shot)) g.CopyFromScreen(box.PointToScreen(Point.Empty), Point.Empty, shot.Size);
                Assert.Equal(Color.Red.ToArgb(), shot.GetPixel(32, 24).ToArgb());
            }
        }
    }
}
