/*
 * Accepts IPv4 TCP connections on a fixed port through an asynchronous accept loop and raises an
 * event for each one. ListenForConnections creates and binds the socket and starts the first
 * BeginAccept. Each completion wraps the new socket in TcpSocket, raises ConnectionEvent and
 * starts the next accept on the same listening socket. A SocketException from the accept ends the
 * loop with ListenInterruptedEvent, while disposal closes the socket so the pending accept ends
 * quietly.
 */
using System;
using System.Net.Sockets;
using System.Net;
using System.Runtime.CompilerServices;
using ELRONEX.Core.Interfaces;
using ELRONEX.Core.Networking.EventArgs;
using ELRONEX.Core.Networking.Interfaces;



namespace ELRONEX.Core.Networking
{
    public class TcpListener : ITcpListener
    {
        private readonly ILogger logger;
        private Socket listener;
        /// <summary>
        /// Set in the accept callback to the listening socket carried as async state.
        /// </summary>
        private Socket listeningSocket;

        private bool disposed;
        private EventHandler connectionHandlers;
        private EventHandler interruptedHandlers;
        private int port;

        public TcpListener(int listenPort, ILogger logger)
        {
            Port = listenPort;
            this.logger = logger;
        }


        #region ITcpListener Members

        public event EventHandler ConnectionEvent
        {
           // Synchronized locks on this instance, so concurrent subscribe and unsubscribe calls
           // cannot lose a handler.
           [MethodImpl(MethodImplOptions.Synchronized)]
            add {
                connectionHandlers += value;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            remove {
                connectionHandlers -= value;
            }
        }

        public event EventHandler ListenInterruptedEvent
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add {
                interruptedHandlers += value;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            remove {
                interruptedHandlers -= value;
            }
        }

        public int Port
        {
            get { return port; }
            private set { port = value; }
        }


        public bool ListenForConnections()
        {
            if (disposed)
            {
                return false;
            }
            try
            {
                // A socket from an earlier call is closed, leaving the listener undisposed.
                if (listener != null)
                    listener.Close();
                listener = new Socket(AddressFamily.InterNetwork,
                                      SocketType.Stream, ProtocolType.Tcp);
                // IPAddress.Any binds every local IPv4 interface; Bind throws SocketException if
                // the port is taken, which returns false below.
                listener.Bind(new IPEndPoint(IPAddress.Any, Port));

                listener.Listen(1);
                // The listening socket is passed as state so the callback can end and re-arm the
                // accept on that same socket.
                listener.BeginAccept(TcpListenerAcceptCallback, listener);
            }
            catch (SocketException e)
            {
                logger.Info("Exception occured while listening: " + e.Message);
                return false;
            }
            return true;
        }


        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// The disposed flag makes repeated calls do nothing; the finally closes and clears
        /// listener even when Shutdown throws.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    if (listener != null)
                    {
                        try
                        {
                            if (listener.Connected)
                                listener.Shutdown(SocketShutdown.Both);
                        }
                        catch (ObjectDisposedException)
                        {
                        }
                        finally
                        {
                            listener.Close();
                            listener = null;
                        }
                    }
                }
                disposed = true;
            }
        }

        #endregion


        #region Private And Protected

        private void TcpListenerAcceptCallback(IAsyncResult o)
        {
            listeningSocket = (Socket) o.AsyncState;
            Socket socket = null;

            try
            {
                // Throws ObjectDisposedException when Dispose has closed the listener while this
                // accept was pending.
                socket = listeningSocket.EndAccept(o);
            }
            catch (SocketException e)
            {
                logger.Info("Exception occured while listening: " + e.Message);
                // No new accept is started after this, so no further connections arrive on this
                // socket.
                listeningSocket.Close();
                FireConnectionInterruptedEvent(e);
                return;
            }
            catch (ObjectDisposedException)
            {
                logger.Info("Listener was disposed");
                return;
            }

            // Handlers run on the thread completing the accept; their exceptions are logged and
            // swallowed so one failing subscriber does not stop the loop.
            try
            {
                FireConnectionEvent(new TcpSocket(socket));
            }
            catch
            {
                logger.Info("Exception occured firing connection event");
            }

            // Re-arming only after each connection keeps exactly one accept pending at a time. A
            // handler may have disposed the listener meanwhile, which ends the loop quietly.
            try
            {
                listeningSocket.BeginAccept(TcpListenerAcceptCallback, listeningSocket);
            }
            catch (ObjectDisposedException)
            {
                logger.Info("Listener was disposed");
            }
            
        }



        private void FireConnectionInterruptedEvent(SocketException e)
        {
            if (interruptedHandlers != null)
            {
                interruptedHandlers(this, new ListenInterruptedEventArgs(e));
            }
        }

        private void FireConnectionEvent(ISocket socket)
        {
            if (connectionHandlers != null)
            {
                connectionHandlers(this, new ConnectionReceivedEventArgs(socket));
            }
        }

        #endregion
    }
}
