/*
 * Creates sessions for the connection handlers: each call wraps the given socket and message
 * handler in a new TcpSession and adds the session handler supplied at construction. All sessions
 * from one factory therefore share that session handler.
 */
using ELRONEX.Core.Networking.Interfaces;

namespace ELRONEX.Core.Networking.Factories.TcpSessionFactory
{
    /// <summary>
    ///     The default TCP session provider factory
    /// </summary>
    public class TcpSessionFactory<T> : ITcpSessionFactory<T> where T : class
    {
        #region Fields

        private readonly ISessionHandler<T> _sessionHandler;

        #endregion

        #region Constructors

        /// <summary>
        ///     Initializes a new instance of the <see cref="TcpSessionFactory{T}" /> class.
        /// </summary>
        /// <param name="sessionHandler">The session handler.</param>
        public TcpSessionFactory(ISessionHandler<T> sessionHandler)
        {
            _sessionHandler = sessionHandler;
        }

        #endregion

        #region ISessionProviderFactory Members

        /// <summary>
        ///     Creates a TCP session over the given socket.
        /// </summary>
        /// <param name="socket">The incoming socket.</param>
        /// <param name="messageHandler">The message handler.</param>
        public ITcpSession CreateTcpSession(ISocket socket, IMessageHandler<T> messageHandler)
        {
            // A new session is made on every call, and the factory keeps no reference to it; the
            // caller gets it only through the return value.
            return new TcpSession<T>(socket, messageHandler, _sessionHandler);
        }

        #endregion
    }
}
