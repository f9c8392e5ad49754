/*
 * What the tests share: a logger that keeps its lines, a clock that the test moves, a socket that
 * sends a few bytes a call, and a node whose string session manager the program's own
 * CreateSessionManager wires.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using ELRONEX.Core.Interfaces;
using ELRONEX.Core.Networking.EventArgs;
using ELRONEX.Core.Networking.Interfaces;
using ELRONEX.Core.Networking.Utils;
using Xunit;

namespace ELRONEX.Core.Networking.Tests
{
    public class ListLogger : ILogger
    {
        public readonly ConcurrentQueue<string> Lines = new ConcurrentQueue<string>();

        public void Info(string message) => Lines.Enqueue(message);
    }

    public class TestClock : IDateTime
    {
        private long ticks = new DateTime(2026, 1, 1).Ticks;

        /// <summary>Milliseconds that each read of Now moves the clock on.</summary>
        public int StepPerRead;

        public DateTime Now => new DateTime(Interlocked.Add(ref ticks, TimeSpan.TicksPerMillisecond * StepPerRead));

        public void Advance(int milliseconds) => Interlocked.Add(ref ticks, TimeSpan.TicksPerMillisecond * milliseconds);
    }

    public static class Net
    {
        public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

        public static int FreePort()
        {
            var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint) probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public static IPEndPoint Loopback(int port) => new IPEndPoint(IPAddress.Loopback, port);

        public static Socket Connect(int port)
        {
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp) { ReceiveTimeout = 10000 };
            socket.Connect(Loopback(port));
            return socket;
        }

        /// <summary>Reads exactly count bytes, or fewer when the peer closes.</summary>
        public static byte[] Read(Socket socket, int count)
        {
            var buffer = new byte[count];
            int read = 0, n = 1;
            while (read < count && (n = socket.Receive(buffer, read, count - read, SocketFlags.None)) > 0)
                read += n;
            return read == count ? buffer : buffer[..read];
        }

        public static void Eventually(Func<bool> condition) => Assert.True(SpinWait.SpinUntil(condition, Timeout));

        public static void Signalled(SemaphoreSlim signal) => Assert.True(signal.Wait(Timeout));

        public static T Next<T>(BlockingCollection<T> items)
        {
            Assert.True(items.TryTake(out T item, Timeout));
            return item;
        }
    }

    /// <summary>A socket that sends at most three bytes a call, as one with a full send buffer may.</summary>
    public class ShortSendSocket : DispatchProxy
    {
        private ISocket inner;

        public static ISocket Over(ISocket inner)
        {
            var socket = Create<ISocket, ShortSendSocket>();
            ((ShortSendSocket) (object) socket).inner = inner;
            return socket;
        }

        protected override object Invoke(MethodInfo method, object[] args)
        {
            if (method.Name == nameof(ISocket.Send))
                args[2] = Math.Min((int) args[2], 3);
            try
            {
                return method.Invoke(inner, args);
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Throw(e.InnerException);
                throw;
            }
        }
    }

    /// <summary>
    ///     A string session manager wired by the program's own CreateSessionManager, with its events
    ///     collected for the test.
    /// </summary>
    public sealed class Node : IDisposable
    {
        public readonly int Port = Net.FreePort();
        public readonly ListLogger Logger = new ListLogger();
        public readonly TcpSessionManager<string> Manager;
        public readonly PendingQueue<string> Queue;
        public readonly BlockingCollection<string> Received = new BlockingCollection<string>();
        public readonly BlockingCollection<string> Acknowledged = new BlockingCollection<string>();
        public readonly SemaphoreSlim Created = new SemaphoreSlim(0), Closed = new SemaphoreSlim(0), Lost = new SemaphoreSlim(0);
        public readonly BlockingCollection<IPAddress> AddressChanges = new BlockingCollection<IPAddress>();

        public Node(bool master, IDateTime clock = null, int queueCap = 1000000, int assemblerTimeout = 5000)
        {
            Queue = new PendingQueue<string>(queueCap);
            Manager = Program.CreateSessionManager(Port, master, Logger, clock ?? new SystemDateTime(), Queue, assemblerTimeout);

            Manager.SessionCreatedEvent += (s, e) => Created.Release();
            Manager.SessionClosedEvent += (s, e) => Closed.Release();
            Manager.MessageLostEvent += (s, e) => Lost.Release();
            Manager.MessageReceivedEvent += (s, e) => Received.Add(((MessageReceivedEventArgs<string>) e).Message);
            Manager.AcknowledgeReceivedEvent += (s, e) => Acknowledged.Add(((MessageReceivedEventArgs<string>) e).Message);
            Manager.DestinationAddressChangedEvent += (s, e) => AddressChanges.Add(((DestinationAddressEventArgs) e).Address);
        }

        /// <summary>A listening slave and a master connected to it, each with a session.</summary>
        public static (Node master, Node slave) Pair()
        {
            var slave = new Node(false);
            Assert.True(slave.Manager.StartListening());
            var master = new Node(true);
            master.Manager.EstablishConnection(Net.Loopback(slave.Port));
            Net.Signalled(master.Created);
            Net.Signalled(slave.Created);
            return (master, slave);
        }

        public void Dispose() => Manager.Dispose();
    }
}
