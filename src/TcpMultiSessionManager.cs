/*
 * Opens and accepts TCP connections and hands each connected socket to subscribers. Outgoing
 * connections start asynchronously in EstablishConnection and are reported by
 * ConnectionEstablishedEvent once connected. Incoming connections arrive through the listener's
 * ConnectionEvent and are forwarded as ConnectionListenEvent. No socket is kept here; each one
 * goes to the event handlers, except a socket whose connect failed, which is disposed.
 */
using System;
using System.Net;
using System.Net.Sockets;
using ELRONEX.Core.Interfaces;
using ELRONEX.Core.Networking.EventArgs;
using ELRONEX.Core.Networking.Interfaces;

namespace ELRONEX.Core.Networking
{
    public class TcpMultiSessionManager : ITcpMultiSessionManager, IDisposable
    {
        private readonly ITcpListener _tcpListener;
        private readonly ILogger _logger;
        private bool _disposed;


        /// <summary>
        /// A settable field, so code in the same assembly can swap the socket creator. The default
        /// creates an IPv4 stream socket using TCP.
        /// </summary>
        internal static Func<ISocket> TcpSocketFactory = () => new TcpSocket(new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp));

        public TcpMultiSessionManager(ITcpListener tcpListener, ILogger logger)
        {
            _tcpListener = tcpListener;
            _logger = logger;
            tcpListener.ConnectionEvent += HandleConnectionEvent;
        }

        public event EventHandler ConnectionListenEvent;
        public event EventHandler ConnectionEstablishedEvent;

        public bool StartListening()
        {
            _logger.Info("Listening for connections");
            return _tcpListener.ListenForConnections();
        }

        public void StopListening()
        {
            // Disposes the listener but leaves HandleConnectionEvent subscribed; only Dispose
            // detaches it.
            _tcpListener.Dispose();
        }

        public void EstablishConnection(string address, int port)
        {
            var socket = TcpSocketFactory.Invoke();
            // IPAddress.Parse takes only a literal address and throws on anything else before any
            // connect starts; the socket is then disposed before the exception goes on. The socket
            // is passed as state so the callback can finish or dispose it.
            try
            {
                socket.BeginConnect(new IPEndPoint(IPAddress.Parse(address), port), ConnectedCallback,
                        socket);
            }
            catch
            {
                socket.Dispose();
                throw;
            }
        }

        private void ConnectedCallback(IAsyncResult ar)
        {
            var socket = (ISocket)ar.AsyncState;
            try
            {
               // A failed connect surfaces here as a SocketException. Only that exception type is
               // caught, and in that case the socket is disposed and never reported.
               socket.EndConnect(ar);
               OnEstablishConnection(socket);
            }
            catch (SocketException e)
            {
                socket.Dispose();
                _logger.Info("Could not connect - socket timeout" + e.Message);
            }
        }

        //Dispose
        public void Dispose()
        {
            Dispose(true);
        }
        protected void Dispose(bool disposing)
        {
            // _disposed makes any later Dispose call do nothing.
            if (!_disposed)
            {
                if (disposing)
                {
                    _tcpListener.ConnectionEvent -= HandleConnectionEvent;
                    _tcpListener.Dispose();
                }
                _disposed = true;
            }
        }

        //Events
        private void OnEstablishConnection(ISocket socket)
        {
            var args = new ConnectionReceivedEventArgs(socket);
            if (ConnectionEstablishedEvent != null)
            {
                ConnectionEstablishedEvent(this, args);
            }
        }

        private void HandleConnectionEvent(object sender, System.EventArgs args)
        {
            // Arguments of any other type become null and are forwarded as null.
            var connectionReceivedEventArgs = args as ConnectionReceivedEventArgs;
            if (ConnectionListenEvent != null)
            {
                ConnectionListenEvent(this, connectionReceivedEventArgs);
            }
        }
    }
}
