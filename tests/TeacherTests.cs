/*
 * Drives the teacher's StudentTable against fake students on loopback. Each student has a real TCP
 * chat connection and two UDP sockets, and their endpoints go into its StudentRecord. Text sent by
 * the table is read at the far ends of the chat connections, while slides and video arrive at the
 * UDP sockets. Setting the active client key moves a 3D border between the students' picture
 * boxes.
 */
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using Teacher;
using Xunit;

public class TeacherTests
{
    // A student: a connected chat socket pair and UDP endpoints for video and slides.
    class Student
    {
        public Socket Far;
        /// <summary>
        /// Port 0 binds each UDP socket to a free loopback port, which is then read back into the
        /// record.
        /// </summary>
        public UdpClient Video = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        public UdpClient Slide = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        public StudentRecord Record = new StudentRecord();

        public Student(TcpListener l, string name)
        {
            // The record gets the near end, which the table writes to; the test reads from the
            // accepted far end.
            var near = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            near.Connect(l.LocalEndpoint);
            Far = l.AcceptSocket();
            // A five-second receive timeout turns a lost message into a failure instead of a hang.
            Far.ReceiveTimeout = Video.Client.ReceiveTimeout = Slide.Client.ReceiveTimeout = 5000;
            Record.m_sockChbox = near;
            Record.m_endPointVideo = (IPEndPoint)Video.Client.LocalEndPoint;
            Record.m_endPointSlide = (IPEndPoint)Slide.Client.LocalEndPoint;
            Record.m_picBox = new PictureBox { BorderStyle = BorderStyle.FixedSingle };
            Record.m_strName = name;
        }

        public string Chat()
        {
            var buf = new byte[64];
            // Decodes what a single Receive returns, up to 64 bytes; the test reads each message
            // before the next is sent, so they stay apart.
            return System.Text.Encoding.ASCII.GetString(buf, 0, Far.Receive(buf));
        }

        public bool HasChat()
        {
            // Waits up to 300000 microseconds (0.3 s) for data; false means nothing was sent to
            // this student.
            return Far.Poll(300000, SelectMode.SelectRead);
        }
    }

    static byte[] Ascii(string s) { return System.Text.Encoding.ASCII.GetBytes(s); }

    [Fact]
    public void StudentTableSendsMessagesSlidesVideoAndMovesTheHighlight()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var table = new StudentTable(2);
        var a = new Student(l, "a");
        var b = new Student(l, "b");
        table.Add("10.0.0.1", a.Record);
        table.Add("10.0.0.2", b.Record);
        try
        {
            // With no active client set, SendMsg reaches every student.
            table.SendMsg(Ascii("all"));
            Assert.Equal("all", a.Chat());
            Assert.Equal("all", b.Chat());

            // Setting the active key gives that student's picture box the 3D border and limits
            // SendMsg to that student.
            table.m_strActiveClientIP = "10.0.0.2";
            Assert.Equal(BorderStyle.Fixed3D, b.Record.m_picBox.BorderStyle);
            table.SendMsg(Ascii("you"));
            Assert.Equal("you", b.Chat());
            Assert.False(a.HasChat());

            table.m_strActiveClientIP = "10.0.0.1";
            Assert.Equal(BorderStyle.FixedSingle, b.Record.m_picBox.BorderStyle);
            Assert.Equal(BorderStyle.Fixed3D, a.Record.m_picBox.BorderStyle);
            // A student with no chat socket, made active, is skipped.
            table.Add("10.0.0.3", new StudentRecord { m_picBox = new PictureBox() });
            table.m_strActiveClientIP = "10.0.0.3";
            table.SendMsg(Ascii("none"));
            Assert.False(a.HasChat());
            // The "All" key clears the highlight from every box.
            table.m_strActiveClientIP = "All";
            Assert.Equal(BorderStyle.FixedSingle, a.Record.m_picBox.BorderStyle);

            // Slide and video bytes each arrive at both students' matching UDP sockets.
            table.SendSlide(new byte[] { 1 });
            table.SendVideo(new byte[] { 2 });
            IPEndPoint from = null;
            foreach (var s in new[] { a, b })
            {
                Assert.Equal(new byte[] { 1 }, s.Slide.Receive(ref from));
                Assert.Equal(new byte[] { 2 }, s.Video.Receive(ref from));
            }
        }
        finally
        {
            table.Close();
            l.Stop();
        }
    }
}
