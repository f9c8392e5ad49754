/*
 * Turns outgoing objects into queued frame sets. Each message is encoded, segmented by the parser
 * under the current identifier, wrapped in a pending message and added to the pending queue under
 * that identifier. Identifiers grow by one per message and roll back to the minimum before reaching
 * the minimum plus 9999.
 */
using ELRONEX.Core.Interfaces;
using ELRONEX.Core.Networking.Interfaces;
using ELRONEX.Core.Networking.Utils;

namespace ELRONEX.Core.Networking.NetworkQueueHandler
{
    public class NetworkQueueHandler<T> : INetworkQueueHandler<T>
        where T : class
    {
        private readonly ushort _minMessageIdentifier;
        private readonly ushort _maxMessageIdentifier;
        private readonly IMessageEncoder<T> _messageEncoder;
        private readonly IMessageParser _messageParser;
        private readonly IPendingMessageFactory<T> _pendingMessageFactory;
        private readonly ILogger _logger;
        private ushort _messageIdentifier;
        private PendingQueue<T> _networkQueue;

        public NetworkQueueHandler(IMessageEncoder<T> messageEncoder, PendingQueue<T> queue, IMessageParser parser, IPendingMessageFactory<T> messageFactory, ushort minMessageIdentifier, ILogger logger)
        {
            _messageEncoder = messageEncoder;
            NetworkQueue = queue;
            _messageParser = parser;
            _pendingMessageFactory = messageFactory;
            _minMessageIdentifier = minMessageIdentifier;
            MessageIdentifier = _minMessageIdentifier;
            // Upper end of the identifier range. It is never used as a queue key.
            _maxMessageIdentifier = (ushort)(_minMessageIdentifier + 9999);
            _logger = logger;
        }


        public ushort MessageIdentifier
        {
            get { return _messageIdentifier; }
            private set { _messageIdentifier = value; }
        }

        public bool HasMessagesQueued
        {
            get
            {
                return NetworkQueue.Count() > 0;
            }
        }

        public PendingQueue<T> NetworkQueue
        {
            get { return _networkQueue; }
            private set { _networkQueue = value; }
        }

        public bool AppendToQueue(T message, bool isHeartbeat)
        {
            var encodedMessage = _messageEncoder.Encode(message);

            // Example with a minimum of 1: the maximum is 10000. When the identifier is 9999 the
            // test 9999 + 1 == 10000 holds, so it is reset to 1. Queue keys therefore run from 1
            // to 9998 and then start over.
            if (MessageIdentifier + 1 == _maxMessageIdentifier)
            {
                MessageIdentifier = _minMessageIdentifier;
                _logger.Info("Roll back message identifier from start");
            }
            // Segmentation takes the identifier after the rollover check, the same one the entry
            // is queued under.
            var pendingMessageData = _messageParser.SegmentData(encodedMessage, MessageIdentifier);

            // Post-increment: the current identifier becomes the queue key, and the next call
            // starts from the value after it. The return value is whatever the queue's Add
            // reports.
            return NetworkQueue.Add(MessageIdentifier++,
                _pendingMessageFactory.CreatePendingMessage(
                    pendingMessageData, message, isHeartbeat));
        }
    }
}
