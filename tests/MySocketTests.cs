/*
 * Exercises the TCP and UDP socket wrappers over loopback by putting every ReceivedMessage event
 * into a blocking queue and checking the events in arrival order. A TCP connection is first
 * reported as an event with sequence 0 and a null message, and each later chunk carries the next
 * sequence number. The socket in an event lets the test answer or close that connection. The TCP
 * tests share port 5367 and the UDP test uses 5368.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using MySocket;
using Xunit;

public class MySocketTests
{
    [Fact]
    public void TCPServerAndClientReportTheConnectAndDataBothWays()
    {
        var server = new TCPServer(5367);
        // The handlers only enqueue, and the test takes events one at a time, so each assertion
        // matches the next event seen on that side.
        var atServer = new BlockingCollection<TCPSocketEventArgs>();
        var atClient = new BlockingCollection<TCPSocketEventArgs>();
        server.ReceivedMessage += (s, e) => atServer.Add(e);
        server.Start();
        var client = new TCPClient(IPAddress.Loopback, 5367);
        TCPSocketEventArgs connect = null;
        client.ReceivedMessage += (s, e) => atClient.Add(e);
        client.Start();
        try
        {
            connect = MassletTests.Take(atServer);
            // The connect event has sequence 0 and no payload, and data chunks start at 1, as the
            // next steps check.
            Assert.Equal(0, connect.m_seq);
            Assert.Null(connect.m_msg);
            Assert.Equal(0, MassletTests.Take(atClient).m_seq);

            client.Send(Encoding.ASCII.GetBytes("hello"));
            var up = MassletTests.Take(atServer);
            Assert.Equal(1, up.m_seq);
            Assert.Equal("hello", Encoding.ASCII.GetString(up.m_msg));

            // A reply sent through the socket carried by the server's event reaches the client,
            // whose own count also goes from 0 to 1.
            up.m_sock.Send(Encoding.ASCII.GetBytes("back"));
            var down = MassletTests.Take(atClient);
            Assert.Equal(1, down.m_seq);
            Assert.Equal("back", Encoding.ASCII.GetString(down.m_msg));
        }
        finally
        {
            client.Close();
            // The client, the connection socket the server reported and the listener are all
            // closed, whatever assertion failed.
            if (connect != null) connect.m_sock.Close();
            server.Close();
        }
    }

    [Fact]
    public void TCPServerAndClientSeeTheOtherSidesCloseAsOneEmptyChunk()
    {
        var server = new TCPServer(5367);
        var atServer = new BlockingCollection<TCPSocketEventArgs>();
        var atClient = new BlockingCollection<TCPSocketEventArgs>();
        server.ReceivedMessage += (s, e) => atServer.Add(e);
        server.Start();
        TCPClient client = null;
        try
        {
            client = new TCPClient(IPAddress.Loopback, 5367);
            // This first client's events are ignored; only the server's view of its close is
            // checked.
            client.ReceivedMessage += (s, e) => { };
            client.Start();
            MassletTests.Take(atServer);
            client.Close();
            // Closing the client gives exactly one server event with an empty message, and the 300
            // ms wait shows that no second event follows.
            Assert.Empty(MassletTests.Take(atServer).m_msg);
            TCPSocketEventArgs more;
            Assert.False(atServer.TryTake(out more, 300));

            client = new TCPClient(IPAddress.Loopback, 5367);
            client.ReceivedMessage += (s, e) => atClient.Add(e);
            client.Start();
            // This takes the client's connect event; the server's matching event comes next and
            // its socket is closed, so the close is seen from the client's side.
            MassletTests.Take(atClient);
            MassletTests.Take(atServer).m_sock.Close();
            Assert.Empty(MassletTests.Take(atClient).m_msg);
            Assert.False(atClient.TryTake(out more, 300));
        }
        finally
        {
            if (client != null) client.Close();
            server.Close();
        }
    }

    [Fact]
    public void TCPServerClosedByItsConnectHandlerStopsAccepting()
    {
        var server = new TCPServer(5367);
        var atServer = new BlockingCollection<TCPSocketEventArgs>();
        // The handler closes the server from inside its first connect event.
        server.ReceivedMessage += (s, e) => { server.Close(); atServer.Add(e); };
        server.Start();
        var client = new TCPClient(IPAddress.Loopback, 5367);
        try
        {
            MassletTests.Take(atServer).m_sock.Close();
            // A later connect attempt throws, so the TCPClient constructor itself connects and
            // nothing is listening any more.
            Assert.Throws<SocketException>(() => new TCPClient(IPAddress.Loopback, 5367));
        }
        finally { client.Close(); }
    }

    [Fact]
    public void UDPServerReportsEachDatagramWithItsSender()
    {
        var server = new MySocket.UDPServer(5368);
        var got = new BlockingCollection<UDPSocketEventArgs>();
        // The handler may close the server: nothing more arrives.
        server.ReceivedMessage += (s, e) => { got.Add(e); if (e.m_data.Length == 1) server.Close(); };
        server.Start();
        try
        {
            using (var c = new UdpClient())
            {
                // The two-byte datagram leaves the server open; the one-byte datagram makes the
                // handler close it.
                c.Send(new byte[] { 1, 2 }, 2, "127.0.0.1", 5368);
                c.Send(new byte[] { 3 }, 1, "127.0.0.1", 5368);
                var first = MassletTests.Take(got);
                Assert.Equal(new byte[] { 1, 2 }, first.m_data);
                // m_strIp carries the sender's address as text.
                Assert.Equal("127.0.0.1", first.m_strIp);
                Assert.Equal(new byte[] { 3 }, MassletTests.Take(got).m_data);
                // This datagram is sent after the close and must not be reported within 500 ms.
                c.Send(new byte[] { 4 }, 1, "127.0.0.1", 5368);
                UDPSocketEventArgs more;
                Assert.False(got.TryTake(out more, 500));
            }
        }
        finally { server.Close(); }
    }
}
