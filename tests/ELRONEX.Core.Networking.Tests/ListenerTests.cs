using System.Collections.Concurrent;
using System.Linq;
using System.Net.Sockets;
using ELRONEX.Core.Networking.EventArgs;
using ELRONEX.Core.Networking.Interfaces;
using Xunit;

namespace ELRONEX.Core.Networking.Tests
{
    public class ListenerTests
    {
        private readonly ListLogger logger = new ListLogger();
        private readonly BlockingCollection<ISocket> accepted = new BlockingCollection<ISocket>();

        private void Collect(object sender, System.EventArgs e) => accepted.Add(((ConnectionReceivedEventArgs) e).Socket);

        [Fact]
        public void ListenerRaisesAnEventPerConnectionUntilDisposed()
        {
            int port = Net.FreePort();
            var listener = new TcpListener(port, logger);
            listener.ConnectionEvent += Collect;
            // A handler may dispose the listener: the second connection does.
            int connections = 0;
            listener.ConnectionEvent += (s, e) => { if (++connections == 2) listener.Dispose(); };
            Assert.True(listener.ListenForConnections());
            // Listening again replaces the socket, and the new one still closes on Dispose.
            Assert.True(listener.ListenForConnections());
            Assert.False(new TcpListener(port, logger).ListenForConnections());

            using (Net.Connect(port))
            using (Net.Connect(port))
            {
                Assert.True(Net.Next(accepted).Connected);
                Assert.True(Net.Next(accepted).Connected);
            }

            Net.Eventually(() => logger.Lines.Contains("Listener was disposed"));
            Assert.False(listener.ListenForConnections());
            Assert.Throws<SocketException>(() => Net.Connect(port));
        }

        [Fact]
        public void MultiSessionManagerReportsListenedAndEstablishedConnections()
        {
            int port = Net.FreePort();
            var established = new BlockingCollection<ISocket>();
            using (var manager = new TcpMultiSessionManager(new TcpListener(port, logger), logger))
            {
                manager.ConnectionListenEvent += Collect;
                manager.ConnectionEstablishedEvent += (s, e) => established.Add(((ConnectionReceivedEventArgs) e).Socket);
                Assert.True(manager.StartListening());

                manager.EstablishConnection("127.0.0.1", port);
                var outgoing = Net.Next(established);
                Assert.Equal(outgoing.LocalEndPoint, Net.Next(accepted).RemoteEndPoint);

                manager.StopListening();
                Assert.Throws<SocketException>(() => Net.Connect(port));
                manager.EstablishConnection("127.0.0.1", port);
                Net.Eventually(() => logger.Lines.Any(l => l.StartsWith("Could not connect")));
                Assert.Empty(established);
            }
        }
    }
}
