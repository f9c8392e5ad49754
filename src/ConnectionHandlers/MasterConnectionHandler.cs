/*
 * Runs the master side of the handshake: it writes the connection message bytes to the socket,
 * then wraps the socket in a new session and raises the session created event. Calls are
 * serialized by a private lock, so one handler runs only one handshake at a time. When
 * forceConnect is set, an existing session is closed first; without it, an active session causes
 * the attempt to be refused. Any socket failure shuts down and closes the socket and is reported
 * as a ConnectionException.
 */
using System;
using System.Net.Sockets;
using ELRONEX.Core.Networking.ConnectionHandlers.Abstract_Classes;
using ELRONEX.Core.Networking.Encodings;
using ELRONEX.Core.Networking.EventArgs;
using ELRONEX.Core.Networking.Factories.TcpSessionFactory;
using ELRONEX.Core.Networking.Interfaces;

namespace ELRONEX.Core.Networking.ConnectionHandlers
{
    /// <summary>
    ///     Handles connections as a <b>master</b> instance.
    /// </summary>
    public class MasterConnectionHandler<T> : ConnectionHandler<T>
        where T : class 
    {
        /// <summary>
        /// The object to lock on, to make the connection synchronous
        /// </summary>
        private readonly Object _lockObject;

        /// <summary>
        ///     Initializes a new instance of the <see cref="MasterConnectionHandler{T}" /> class.
        /// </summary>
        /// <param name="sessionFactory">The session provider.</param>
        /// <param name="messageHandlerFactory">The message handler.</param>
        public MasterConnectionHandler(ITcpSessionFactory<T> sessionFactory, IMessageHandlerFactory<T> messageHandlerFactory)
            : base(sessionFactory, messageHandlerFactory)
        {
            // This lock is separate from the lock on this that the base class takes for event
            // subscriptions, so a handshake in progress does not block subscribing or
            // unsubscribing.
            _lockObject = new Object();
        }

        #region ConnectionHandler<T> Members

        /// <summary>
        ///     Handles the connection.
        /// </summary>
        /// <param name="socket">The incoming socket.</param>
        /// <param name="session">The session.</param>
        /// <param name="messageParser">The message parser.</param>
        /// <param name="pendingQueue">The pending queue.</param>
        /// <param name="forceConnect">Force a connection, overriding any previous connections.</param>
        /// <exception cref="ConnectionException">
        ///     A General failure - this implies that a connection attempt failed prematurely and the socket is now invalid.
        /// </exception>
        public override void HandleConnection(ISocket socket, ITcpSession session, Utils.PendingQueue<T> pendingQueue, IMessageParser messageParser, Boolean forceConnect)
        {
            try
            {
                System.Threading.Monitor.Enter(_lockObject);

                if (session != null)
                {
                    if (forceConnect)
                    {
                        // Only close the connection if we're forcing it
                        session.Close();
                    }
                }

                try
                {
                    // When forceConnect is false the old session was not closed, so an active one
                    // sends the attempt down the SocketException path, which also closes the new
                    // socket.
                    if (session != null && session.Active && !forceConnect)
                    {
                        throw new SocketException();
                    }

                    // Send the connection message to the server
                    Int32 writeLength = 0;
                    // writeLength counts the bytes sent so far, and each send asks for the bytes
                    // that remain until it reaches the length of the connection message.
                    while (writeLength < MessageHandlerFactory.ConnectionMessage.ConnectionMessageBytes.Length)
                    {
                        int sent = socket.Send(MessageHandlerFactory.ConnectionMessage.ConnectionMessageBytes, writeLength, MessageHandlerFactory.ConnectionMessage.ConnectionMessageBytes.Length - writeLength, SocketFlags.None);
                        writeLength += sent;
                        // A send that reports zero bytes is treated as a dead connection; without
                        // this check the loop could repeat forever.
                        if (sent == 0)
                        {
                            throw new SocketException();
                        }
                    }

                    // The session is created only after the handshake bytes are sent, with a new
                    // message handler built over the caller's pending queue and parser.
                    ITcpSession tcpSession = SessionFactory.CreateTcpSession(socket, MessageHandlerFactory.CreateMessageHandler(pendingQueue, messageParser));

                    InvokeSessionCreatedEvent(new SessionCreatedEventArgs(tcpSession));
                }
                catch (SocketException)
                {
                    // The connection is dead - close the socket and call it dead
                    socket.Shutdown(SocketShutdown.Both);
                    socket.Close();

                    // Callers see only this ConnectionException; the original SocketException is
                    // not attached to it.
                    throw new ConnectionException("A General failure - the connection attempt failed prematurely and the socket is now invalid.");
                }
            }
            finally
            {
                // Releasing the lock in finally frees it even when a ConnectionException
                // propagates.
                System.Threading.Monitor.Exit(_lockObject);
            }
        }

        #endregion
    }
}
