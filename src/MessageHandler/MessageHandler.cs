/*
 * Turns raw received bytes into messages and routes each one. The parser assembles frames into
 * complete messages, and heartbeats are dropped. Every other message is decoded and matched by
 * identifier against the pending queue of outgoing messages. A match removes the pending entry and
 * is reported as an acknowledgement. An unmatched message that is not itself an acknowledgement is
 * answered with an acknowledgement through TriggerAcknowledgeEvent and then reported as received.
 * The handler also counts how often the parser has had to clear its buffers, and gives up on the
 * connection when that happens too often within a time window.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ELRONEX.Core.Interfaces;
using ELRONEX.Core.Networking.EventArgs;
using ELRONEX.Core.Networking.Interfaces;
using ELRONEX.Core.Networking.Utils;

namespace ELRONEX.Core.Networking.MessageHandler
{
    public class MessageHandler<T> : IMessageHandler<T>
        where T : class
    {

        private readonly PendingQueue<T> _pendingQueue;
        private readonly IMessageParser _messageParser;
        private readonly IMessageEncoder<T> _messageEncoder;
        private readonly IConnectionMessage<T> _connectionMessage;
        private readonly IPendingMessageFactory<T> _pendingMessageFactory;
        private readonly IDateTime _dateTime;
        private readonly int _messageLostTimeTolerance;
        private readonly int _messageLostTolerance;
        private readonly ILogger _logger;
        /// <summary>
        /// Times at which the parser cleared its buffers. Only entries newer than
        /// _messageLostTimeTolerance milliseconds are kept, so the count is the number of losses
        /// inside that sliding window.
        /// </summary>
        private readonly Queue<DateTime> _messageLost;

        public MessageHandler(PendingQueue<T> pendingQueue, IMessageParser messageParser, IMessageEncoder<T> messageEncoder, IConnectionMessage<T> connectionMessage, IPendingMessageFactory<T> messageFactory, IDateTime dateTime, int messageLostTimeTolerance, int numberMessageLostTolerance, ILogger logger)
        {
            _pendingQueue = pendingQueue;
            _messageParser = messageParser;
            _messageEncoder = messageEncoder;
            _connectionMessage = connectionMessage;
            _pendingMessageFactory = messageFactory;
            _dateTime = dateTime;
            _messageLostTimeTolerance = messageLostTimeTolerance;
            _messageLostTolerance = numberMessageLostTolerance;
            _logger = logger;
            _messageLost = new Queue<DateTime>(_messageLostTolerance);
        }

        public event EventHandler AcknowledgeReceivedEvent;
        public event EventHandler MessageReceivedEvent;
        public event EventHandler TriggerAcknowledgeEvent;

        public void ProcessMessages(byte[] buffer, int size)
        {
            var now = _dateTime.Now;
            // The parser clears its buffers for the current time before the new bytes are parsed,
            // and a true result counts as one lost message.
            var messageBufferCleared = _messageParser.ClearBuffers(now);
            if (messageBufferCleared)
            {
                _messageLost.Enqueue(now);
                // The entry just added has age zero, so it stays in the queue. Example with a
                // window of 1000 ms and a tolerance of 3: losses at 0, 400 and 900 ms leave three
                // entries, and the check below throws. Losses at 0, 400 and 1500 ms drop the first
                // two, leaving two entries, so it does not throw.
                while (now.Subtract(_messageLost.Peek()).TotalMilliseconds > _messageLostTimeTolerance)
                {
                    _messageLost.Dequeue();
                }

                if (_messageLost.Count >= _messageLostTolerance)
                {
                    // The exception leaves ProcessMessages before GetCompletedMessages runs, so
                    // the bytes passed in on this call are never parsed.
                    throw new ConnectionException();
                }
                _logger.Info("Some messages were lost from the network");
            }

            var messages = _messageParser.GetCompletedMessages(now, buffer, size);

            foreach (var m in messages)
            {
                ProcessMessage(m);
            }
        }

        private void ProcessMessage(AssembledMessage assembledMessage)
        {
            if (assembledMessage.Message.SequenceEqual(_connectionMessage.HeartbeatMessageBytes))
            {
                // After receiving a heartbeat, we know the other end is alive and not timed out
                return;
            }

            _logger.Info("Networking - message received: " + Convert.ToBase64String(assembledMessage.Message));
            var decodedSuccessfully = false;
            T decodedMessage = null;
            // A decode failure is logged and not rethrown. The message still goes through the
            // acknowledgement handling below, but it raises no event.
            try
            {
                decodedMessage = _messageEncoder.Decode(assembledMessage.Message);
                decodedSuccessfully = true;
            }
            catch (Exception e)
            {
                _logger.Info("Caught exception when decoding message");
                _logger.Info("Exception: " + e);
                _logger.Info("Stack trace: " + e.StackTrace);
                _logger.Info("Message length: " + assembledMessage.Message.Length);
                _logger.Info("Message bytes: " + BitConverter.ToString(assembledMessage.Message).Replace('-', ' '));
                _logger.Info("End of decoding error");
            }

            // A successful Remove means the identifier belonged to one of this side's outgoing
            // messages still waiting. This message is taken as its acknowledgement, and
            // SessionHandler stops resending that entry.
            if (!_pendingQueue.Remove(assembledMessage.MessageIdentifier))
            {
                // An acknowledgement whose identifier is not pending, for example one already
                // dropped after its third attempt, is discarded here, so acknowledgements are
                // never themselves acknowledged.
                if (assembledMessage.Message.SequenceEqual(_connectionMessage.AckMessageBytes))
                {
                    return;
                }

                // The acknowledgement is triggered before the received event and even when
                // decoding failed, so the peer's pending entry is answered either way.
                CreateAndTriggerAcknowledge(assembledMessage);

                if (decodedSuccessfully)
                {
                    OnMessageReceivedEvent(decodedMessage);
                }
            }
            else if (decodedSuccessfully)
            {
                OnAcknowledgeReceivedEvent(decodedMessage);
            }
        }

        private void CreateAndTriggerAcknowledge(AssembledMessage assembledMessage)
        {
            if (TriggerAcknowledgeEvent != null)
            {
                try {
                     // The acknowledgement frames are AckMessageBytes segmented under the incoming
                     // message's identifier, so the peer can match them against its own pending
                     // queue. They are built with the heartbeat flag false, and this handler only
                     // passes them to subscribers.
                     TriggerAcknowledgeEvent(this, new TriggerAcknowledgeEventArgs<T>(_pendingMessageFactory.CreatePendingMessage(_messageParser.SegmentData(_connectionMessage.AckMessageBytes, assembledMessage.MessageIdentifier), _connectionMessage.AcknowledgeMessage, false)));
                }
                catch (Exception e)
                {
                    _logger.Info("Exception occured triggering the acknowledge: " + e.Message);
                }
            }
        }

        private void OnMessageReceivedEvent(T message)
        {
            if (MessageReceivedEvent != null)
            {
                MessageReceivedEvent(this, new MessageReceivedEventArgs<T>(message));
            }
        }

        private void OnAcknowledgeReceivedEvent(T message)
        {
            if (AcknowledgeReceivedEvent != null)
            {
                AcknowledgeReceivedEvent(this, new MessageReceivedEventArgs<T>(message));
            }
        }
    }
}
