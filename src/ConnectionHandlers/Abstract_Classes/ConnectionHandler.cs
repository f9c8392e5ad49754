/*
 * Base for the master and slave handshake handlers: it holds the session factory and the message
 * handler factory, exposes the handshake bytes, and publishes the session created event. A
 * subclass implements HandleConnection to run its side of the handshake over a socket. It then
 * builds a session through SessionFactory, using a handler from MessageHandlerFactory, and calls
 * InvokeSessionCreatedEvent so that subscribers receive the new session. Both factories are fixed
 * at construction and shared by every connection the handler serves.
 */
using System;
using ELRONEX.Core.Networking.Encodings;
using ELRONEX.Core.Networking.EventArgs;
using ELRONEX.Core.Networking.Factories.TcpSessionFactory;
using ELRONEX.Core.Networking.Interfaces;

namespace ELRONEX.Core.Networking.ConnectionHandlers.Abstract_Classes
{
    /// <summary>
    ///     The base class for a provider of connection handling so that we may establish a <see cref="ITcpSession" />
    ///     over a given <see cref="ISocket" /> stream.
    /// </summary>
    /// <typeparam name="T">
    ///     The type of message to be handled by the session object.
    ///     See: <see cref="string" /> and <see cref="IProtoMessage" />
    /// </typeparam>
    public abstract class ConnectionHandler<T> : IConnectionHandler<T>
        where T : class
    {
        /// <summary>
        ///     Gets the session factory.
        /// </summary>
        protected readonly ITcpSessionFactory<T> SessionFactory;

        /// <summary>
        ///     Gets the message handler factory.
        /// </summary>
        protected readonly IMessageHandlerFactory<T> MessageHandlerFactory;

        /// <summary>
        ///     Initializes a new instance of the <see cref="ConnectionHandler{T}" /> class.
        /// </summary>
        /// <param name="sessionFactory">The session provider.</param>
        /// <param name="messageHandlerFactory">The message handler.</param>
        protected ConnectionHandler(ITcpSessionFactory<T> sessionFactory, IMessageHandlerFactory<T> messageHandlerFactory)
        {
            // The factories are stored without a null check, so a null factory only shows up when
            // HandleConnection or ConnectionMessage first uses it.
            SessionFactory = sessionFactory;
            MessageHandlerFactory = messageHandlerFactory;
        }

        #region IConnectionHandler<T> Members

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
        public abstract void HandleConnection(ISocket socket, ITcpSession session, Utils.PendingQueue<T> pendingQueue, IMessageParser messageParser, bool forceConnect);

        /// <summary>
        ///     Returns the Connection message.
        /// </summary>
        public IConnectionMessage<T> ConnectionMessage
        {
            // Each read goes back to the message handler factory, so the handshake and the
            // handlers it creates use the same connection message object.
            get { return MessageHandlerFactory.ConnectionMessage; }
        }

        #endregion

        #region IConnectionHandler<T> Members

        /// <summary>
        /// Backing delegate for SessionCreatedEvent. The explicit add and remove accessors change
        /// it while holding a lock on this instance.
        /// </summary>
        private EventHandler _sessionCreatedEvent;

        /// <summary>
        ///     Occurs when a session created event is invoked.
        /// </summary>
        public event EventHandler SessionCreatedEvent
        {
            add
            {
                lock (this)
                {
                    _sessionCreatedEvent += value;
                }
            }
            remove
            {
                lock (this)
                {
                    _sessionCreatedEvent -= value;
                }
            }
        }

        #endregion

        /// <summary>
        ///     Invokes the session created event.
        /// </summary>
        /// <param name="sessionArgs">The <see cref="SessionCreatedEventArgs" /> instance containing the event data.</param>
        protected void InvokeSessionCreatedEvent(SessionCreatedEventArgs sessionArgs)
        {
            // With no subscribers the field is null and the call is skipped, so the new session is
            // handed to nobody.
            if (_sessionCreatedEvent != null)
                _sessionCreatedEvent(this, sessionArgs);
        }
    }
}
