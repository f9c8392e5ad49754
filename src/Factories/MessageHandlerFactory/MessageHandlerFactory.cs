/*
 * Holds every dependency a message handler needs and builds a new handler from them for each
 * session. The encoder, connection message, pending message factory, clock, loss tolerances and
 * logger are fixed at construction and shared by every handler it creates; only the pending queue
 * and message parser vary per call. The connection handlers read ConnectionMessage from here for
 * the handshake, so the handshake and the running handlers use the same message set.
 */
using System;
using ELRONEX.Core.Interfaces;
using ELRONEX.Core.Networking.MessageHandler;
using ELRONEX.Core.Networking.Interfaces;
using ELRONEX.Core.Networking.Utils;

namespace ELRONEX.Core.Networking.Factories.MessageHandlerFactory
{
    /// <summary>
    ///     The default TCP session message factory
    /// </summary>
    public class MessageHandlerFactory<T> : IMessageHandlerFactory<T> where T : class
    {
        #region Class Members

        #region Constructors

        /// <summary>
        ///     Initializes a new instance of the <see cref="MessageHandlerFactory{T}" /> class.
        /// </summary>
        /// <param name="messageEncoder">The message encoder.</param>
        /// <param name="connectionMessage">The connection message.</param>
        /// <param name="messageFactory">The message factory.</param>
        /// <param name="dateTime">The date time.</param>
        /// <param name="logger">The logger.</param>
        /// <param name="messageLostTimeTolerance">The message LOST time tolerance.</param>
        /// <param name="numberMessageLostTolerance">The number message LOST tolerance.</param>
        public MessageHandlerFactory(IMessageEncoder<T> messageEncoder, IConnectionMessage<T> connectionMessage, IPendingMessageFactory<T> messageFactory, IDateTime dateTime, Int32 messageLostTimeTolerance, Int32 numberMessageLostTolerance, ILogger logger)
        {
            // No argument is checked: a null dependency, or a zero or negative tolerance, is
            // stored as given and passed to every handler this factory creates.
            MessageEncoder = messageEncoder;
            ConnectionMessage = connectionMessage;
            MessageFactory = messageFactory;
            DateTime = dateTime;
            // The two tolerances are both plain ints, so callers must keep their order: the time
            // tolerance comes before the number tolerance in both this constructor and
            // CreateMessageHandler.
            TimeLostTolerance = messageLostTimeTolerance;
            NumberLostTolerance = numberMessageLostTolerance;
            Logger = logger;
        }

        #endregion

        #region IMessageHandlerFactory<T> Members

        /// <summary>
        ///     Gets the message encoder.
        /// </summary>
        public IMessageEncoder<T> MessageEncoder { get; private set; }

        /// <summary>
        ///     Gets the connection message.
        /// </summary>
        public IConnectionMessage<T> ConnectionMessage { get; private set; }

        /// <summary>
        ///     Gets the date time.
        /// </summary>
        public IDateTime DateTime { get; private set; }

        /// <summary>
        ///     Gets the logger.
        /// </summary>
        public ILogger Logger { get; private set; }

        /// <summary>
        ///     Gets the message factory.
        /// </summary>
        public IPendingMessageFactory<T> MessageFactory { get; private set; }

        /// <summary>
        ///     Gets the message LOST time tolerance.
        /// </summary>
        public int TimeLostTolerance { get; private set; }

        /// <summary>
        ///     Gets the number message LOST tolerance.
        /// </summary>
        public int NumberLostTolerance { get; private set; }

        /// <summary>
        ///     Creates a message handler.
        /// </summary>
        public IMessageHandler<T> CreateMessageHandler(PendingQueue<T> pendingQueue, IMessageParser messageParser)
        {
            // Each call builds a new MessageHandler, so the only objects handlers share across
            // sessions are the ones this factory holds. The caller's pending queue and parser are
            // passed first, followed by the factory's stored dependencies.
            return new MessageHandler<T>(pendingQueue, messageParser, MessageEncoder, ConnectionMessage,
                MessageFactory, DateTime, TimeLostTolerance, NumberLostTolerance, Logger);
        }

        #endregion

        #endregion
    }
}
