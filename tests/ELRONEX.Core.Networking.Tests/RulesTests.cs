using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using ELRONEX.Core.Networking.Encodings;
using ELRONEX.Core.Networking.Factories.PendingMessageFactory;
using ELRONEX.Core.Networking.SessionHandling;
using ELRONEX.Core.Networking.Utils;
using IntegrityTools;
using Xunit;

namespace ELRONEX.Core.Networking.Tests
{
    /// <summary>
    ///     The queueing and resend rules that sending rests on.
    /// </summary>
    public class RulesTests
    {
        private static PendingMessage<string> Pending(int frames, bool heartbeat = false) =>
            new PendingMessage<string>(Enumerable.Range(0, frames).Select(_ => new byte[118]).ToList(), 118, "m", heartbeat);

        [Fact]
        public void PendingQueueCountsFramesAgainstItsCapAndClearsWhenFull()
        {
            var queue = new PendingQueue<string>(3 * 118);

            Assert.False(queue.Add(1, Pending(2)));
            Assert.False(queue.Remove(9));
            Assert.True(queue.Remove(1));
            Assert.Equal(0, queue.CurrentSize);

            Assert.False(queue.Add(2, Pending(2)));
            Assert.True(queue.Add(3, Pending(2)));
            Assert.Equal(2 * 118, queue.CurrentSize);
            Assert.Equal(new ushort[] { 3 }, queue.GrabAll().Select(e => e.Key));
        }

        [Fact]
        public void QueueKeyAndFrameIdentifierAgreeThroughTheRollover()
        {
            var crc = new CRCCalculator();
            var parser = new ELRONEXMessageParser(100, new ByteParser(), new MessageAssembler(1000, crc, new ListLogger()), new MessageDisassembler(crc));
            var queue = new PendingQueue<string>(int.MaxValue);
            var handler = new NetworkQueueHandler.NetworkQueueHandler<string>(new StringEncoding(), queue, parser,
                new PendingMessageFactory<string>(parser.FrameSize), 1, new ListLogger());
            var keys = new List<ushort>();

            for (int i = 0; i < 9999; i++)
            {
                handler.AppendToQueue("m", false);
                var entry = Assert.Single(queue.GrabAll());
                Assert.Equal(entry.Key, BitConverter.ToUInt16(entry.Value.Message.Single(), 6));
                keys.Add(entry.Key);
                queue.Remove(entry.Key);
            }

            Assert.Equal(Enumerable.Range(1, 9998).Select(k => (ushort) k).Append((ushort) 1), keys);
        }

        [Fact]
        public void SessionHandlerResendsWhenDueAndSendsHeartbeatsOnce()
        {
            var clock = new TestClock();
            var queue = new PendingQueue<string>(100000);
            var handler = new SessionHandler<string>(queue, new StringEncoding(), clock, 500, 4096, new ListLogger());
            int lost = 0;
            handler.MessageLostEvent += (s, e) => lost++;
            var server = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            server.Start();
            using (var client = new TcpSocket(Net.Connect(((IPEndPoint) server.LocalEndpoint).Port)))
            using (var peer = server.AcceptSocket())
            {
                queue.Add(1, Pending(1));
                queue.Add(2, Pending(1, heartbeat: true));

                handler.SendMessages(client);
                Assert.Equal(new ushort[] { 1 }, queue.GrabAll().Select(e => e.Key));
                clock.Advance(300);
                handler.SendMessages(client);
                Assert.Equal(1, queue.Get(1).Attempt);
                clock.Advance(300);
                handler.SendMessages(client);
                Assert.Equal(2, queue.Get(1).Attempt);
                clock.Advance(600);
                handler.SendMessages(client);

                Assert.Equal(0, queue.Count());
                Assert.Equal(1, lost);
                Assert.Equal(4 * 118, Net.Read(peer, 4 * 118).Length);
                Assert.Equal(0, peer.Available);
            }
            server.Stop();
        }
    }
}
