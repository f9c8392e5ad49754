using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ELRONEX.Core.Networking.Utils;
using IntegrityTools;
using Xunit;

namespace ELRONEX.Core.Networking.Tests
{
    public class SessionTests
    {
        private static readonly byte[] Connect = Encoding.UTF8.GetBytes("CONNECT");

        [Fact]
        public void IncomingAndOutgoingSessionsAreCreated()
        {
            var (master, slave) = Node.Pair();
            using (master)
            using (slave)
            {
                Assert.True(slave.Manager.ActiveConnection);
                Assert.True(master.Manager.ActiveConnection);
                Assert.Equal(IPAddress.Loopback, Net.Next(slave.AddressChanges));
                Assert.Equal(IPAddress.Loopback, slave.Manager.RemoteEndPoint.Address);
                Assert.Equal(new IPEndPoint(IPAddress.Loopback, slave.Port), master.Manager.RemoteEndPoint);

                // A connection message split across two reads still makes a session.
                using var split = Net.Connect(slave.Port);
                split.Send(Connect[..3]);
                Thread.Sleep(200);
                split.Send(Connect[3..]);
                Net.Signalled(slave.Created);
            }
        }

        [Fact]
        public void OutgoingSessionOverConnectedSocket()
        {
            using (var slave = new Node(false))
            using (var master = new Node(true))
            {
                slave.Manager.StartListening();
                // A socket that sends the connection message a few bytes at a time.
                master.Manager.EstablishConnection(ShortSendSocket.Over(new TcpSocket(Net.Connect(slave.Port))));

                Net.Signalled(master.Created);
                Net.Signalled(slave.Created);
                master.Manager.AddMessage("over a socket");
                Assert.Equal("over a socket", Net.Next(slave.Received));
            }
        }

        [Fact]
        public void MessagesArriveWholeAndAreAcknowledged()
        {
            var (master, slave) = Node.Pair();
            using (master)
            using (slave)
            {
                string longText = string.Concat(Enumerable.Repeat("0123456789", 35));
                master.Manager.AddMessage("hello");
                master.Manager.AddMessage(longText);
                slave.Manager.AddMessage("back");

                Assert.Equal("hello", Net.Next(slave.Received));
                Assert.Equal(longText, Net.Next(slave.Received));
                Assert.Equal("back", Net.Next(master.Received));
                Assert.Equal("ACK", Net.Next(master.Acknowledged));
                Assert.Equal("ACK", Net.Next(master.Acknowledged));
                Assert.Equal("ACK", Net.Next(slave.Acknowledged));
                Assert.Contains(master.Logger.Lines, l => l.StartsWith("Network sent - message: "));
            }
        }

        [Fact]
        public void HeartbeatIsDroppedByThePeerAndNeverAcknowledged()
        {
            var (master, slave) = Node.Pair();
            using (master)
            using (slave)
            {
                master.Manager.SendHeartbeat();
                master.Manager.AddMessage("after");

                Assert.Equal("after", Net.Next(slave.Received));
                Assert.Equal("ACK", Net.Next(master.Acknowledged));
                Assert.False(slave.Received.TryTake(out _, 300));
                Assert.False(master.Acknowledged.TryTake(out _, 300));
                Assert.False(master.Manager.HasMessagesQueued);
            }
        }

        [Fact]
        public void UnacknowledgedMessageIsLostAfterItsThirdSend()
        {
            var clock = new TestClock();
            var peer = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            peer.Start();
            using (var master = new Node(true, clock))
            {
                master.Manager.EstablishConnection((IPEndPoint) peer.LocalEndpoint);
                using (var socket = peer.AcceptSocket())
                {
                    socket.ReceiveTimeout = 10000;
                    Assert.Equal(Connect, Net.Read(socket, Connect.Length));
                    Net.Signalled(master.Created);

                    // Each new message wakes the write loop, which resends what is due; the clock
                    // moves on once the loop has counted its sends.
                    master.Manager.AddMessage("a");
                    Assert.Equal(118, Net.Read(socket, 118).Length);
                    Net.Eventually(() => master.Queue.Get(1).Attempt == 1);
                    clock.Advance(600);
                    master.Manager.AddMessage("b");
                    Assert.Equal(2 * 118, Net.Read(socket, 2 * 118).Length);
                    Net.Eventually(() => master.Queue.Get(2).Attempt == 1);
                    Assert.Equal(0, master.Lost.CurrentCount);
                    clock.Advance(600);
                    master.Manager.AddMessage("c");

                    var frames = Net.Read(socket, 3 * 118).Chunk(118).ToList();
                    Assert.Equal(new ushort[] { 1, 2, 3 }, frames.Select(f => BitConverter.ToUInt16(f, 6)));
                    Net.Signalled(master.Lost);
                    Assert.True(master.Manager.HasMessagesQueued);
                }
            }
            peer.Stop();
        }

        [Fact]
        public void FullQueueRaisesMessageLost()
        {
            using (var node = new Node(true, queueCap: 2 * 118))
            {
                node.Manager.AddMessage("one");
                node.Manager.AddMessage("two");
                Assert.Equal(0, node.Lost.CurrentCount);
                node.Manager.AddMessage("three");
                Net.Signalled(node.Lost);
            }
        }

        [Fact]
        public void TooManyExpiredPartialMessagesCloseTheSession()
        {
            var clock = new TestClock { StepPerRead = 300 };
            using (var slave = new Node(false, clock, assemblerTimeout: 100))
            {
                Assert.True(slave.Manager.StartListening());
                using var socket = Net.Connect(slave.Port);
                socket.Send(Connect);
                Net.Signalled(slave.Created);
                var disassembler = new MessageDisassembler(ELRONEXMessageParser.HeaderSize, 100,
                    new byte[] { 0xAA, 0xAA, 0xCC, 0xCC }, new CRCCalculator());

                // First halves only: each arrival expires the partial message before it.
                for (ushort id = 1; id <= 6 && slave.Closed.CurrentCount == 0; id++)
                {
                    socket.Send(disassembler.SegmentData(new byte[150], id).First());
                    Thread.Sleep(100);
                }

                Net.Signalled(slave.Closed);
                Assert.False(slave.Manager.ActiveConnection);
                Assert.Empty(Net.Read(socket, 1));
            }
        }

        [Fact]
        public void CloseDisposeAndPeerClosingEndTheSession()
        {
            var (master, slave) = Node.Pair();
            using (master)
            using (slave)
            {
                master.Manager.CloseSession();
                Net.Signalled(master.Closed);
                Assert.False(master.Manager.ActiveConnection);
                Net.Signalled(slave.Closed);
                Assert.False(slave.Manager.ActiveConnection);
            }

            (master, slave) = Node.Pair();
            using (slave)
            {
                master.Dispose();
                Assert.Equal(1, master.Closed.CurrentCount);
                Assert.False(master.Manager.ActiveConnection);
                Net.Signalled(slave.Closed);
            }
        }

        [Fact]
        public void ConnectingAgainReplacesTheSessionOnBothSides()
        {
            var (master, slave) = Node.Pair();
            using (master)
            using (slave)
            {
                master.Manager.EstablishConnection(Net.Loopback(slave.Port));
                Net.Signalled(master.Created);
                Net.Signalled(slave.Created);
                Net.Signalled(slave.Closed);

                master.Manager.AddMessage("still connected");
                Assert.Equal("still connected", Net.Next(slave.Received));
                Assert.Equal("ACK", Net.Next(master.Acknowledged));
                Assert.True(master.Manager.ActiveConnection);
                Assert.True(slave.Manager.ActiveConnection);
            }
        }

        [Fact]
        public void HandshakeRefusals()
        {
            var (master, slave) = Node.Pair();
            using (master)
            using (slave)
            {
                // The slave closes a socket that sends other bytes, with no session.
                using (var stranger = Net.Connect(slave.Port))
                {
                    stranger.Send(Encoding.UTF8.GetBytes("HELLO!!"));
                    Assert.Empty(Net.Read(stranger, 1));
                }

                // The master refuses an unforced connection while its session is active.
                Assert.True(master.Manager.StartListening());
                using (var incoming = Net.Connect(master.Port))
                    Assert.Empty(Net.Read(incoming, 1));

                Assert.Equal(0, slave.Created.CurrentCount + master.Created.CurrentCount);
                Assert.True(master.Manager.ActiveConnection);
                Assert.True(slave.Manager.ActiveConnection);
            }
        }
    }
}
