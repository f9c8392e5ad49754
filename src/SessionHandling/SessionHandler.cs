/*
 * Drives the socket side of a session. SendMessages walks the pending queue, sends each message
 * that is due and tracks attempts, while SendMessage writes all of a message's frames and
 * ReceiveBytes reads one chunk. A message is resent after the timeout until the message handler
 * removes its entry on acknowledgement. After the third send the entry is removed and
 * MessageLostEvent is raised. Heartbeats are sent once and never retried.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using ELRONEX.Core.Interfaces;
using ELRONEX.Core.Networking.EventArgs;
using ELRONEX.Core.Networking.Interfaces;
using ELRONEX.Core.Networking.Utils;

namespace ELRONEX.Core.Networking.SessionHandling
{
    public class SessionHandler<T> : ISessionHandler<T>
        where T : class
    {
        private readonly PendingQueue<T> _pendingQueue;
        private readonly IMessageEncoder<T> _messageEncoder;
        private readonly int _timeout;
        private readonly int _bufferSize;
        private readonly ILogger _logger;
        private readonly IDateTime _dateTime;
        /// <summary>
        /// Serialises socket writes. It is taken per frame, so concurrent sends never mix bytes
        /// within a frame, but two messages may interleave frame by frame.
        /// </summary>
        private readonly object _lock = new object();

        public event EventHandler MessageLostEvent;

        public SessionHandler(PendingQueue<T> pendingQueue, IMessageEncoder<T> messageEncoder, IDateTime dateTime, int timeout, int bufferSize, ILogger logger)
        {
            _pendingQueue = pendingQueue;
            _messageEncoder = messageEncoder;
            _dateTime = dateTime;
            _timeout = timeout;
            _bufferSize = bufferSize;
            _logger = logger;
        }

        public void SendMessages(ISocket socket)
        {
            // The loop dequeues from what GrabAll returns, while all counter updates and removals
            // go to _pendingQueue by key.
            var pendingMessages = _pendingQueue.GrabAll();

            while (pendingMessages.Any())
            {
                var pendingMessageKeyPair = pendingMessages.Dequeue();
                var pendingMessage = pendingMessageKeyPair.Value;
                // A default timestamp means never sent. Otherwise a message sent less than
                // _timeout milliseconds ago is skipped until a later call. Example with a 500 ms
                // timeout: sent at 0, skipped at 300, resent at 600.
                if (pendingMessage.TimeStamp != default(DateTime))
                {
                    if (_dateTime.Now.Subtract(pendingMessage.TimeStamp).TotalMilliseconds < _timeout)
                    {
                        continue;
                    }
                }

                SendMessage(pendingMessage, socket);

                PendingMessage<T> itemInQueue = null;
                try
                {
                     // The entry is re-read after the send because an acknowledgement may have
                     // removed it meanwhile. The counters are updated on this live entry.
                     itemInQueue = _pendingQueue.Get(pendingMessageKeyPair.Key);
                }
                catch (KeyNotFoundException)
                {
                    _logger.Info("An ack may have arrived and Message has been removed");
                    continue;
                }

                itemInQueue.TimeStamp = _dateTime.Now;
                itemInQueue.Attempt += 1;
                

                // Example: the first send sets Attempt to 1, the second to 2 and the third to 3,
                // which removes the entry straight away. A message therefore goes out at most
                // three times.
                if (itemInQueue.Attempt >= 3)
                {
                    _logger.Info("Have attempted 3 times on " + pendingMessageKeyPair.Key + ". Removing message from queue and triggering callback");
                    _pendingQueue.Remove(pendingMessageKeyPair.Key);
                    OnMessageLost();
                    continue;
                }

                // A heartbeat reaches here with Attempt 1 and is removed after its single send, so
                // it is never resent or reported lost.
                if (itemInQueue.Heartbeat)
                {
                    _pendingQueue.Remove(pendingMessageKeyPair.Key);
                }
            }
        }

        public void SendMessage(PendingMessage<T> message, ISocket tcpSocket)
        {
            foreach (var subMessage in message.Message)
            {
                var position = 0;

                try
                {
                    System.Threading.Monitor.Enter(_lock);
                    while (position < subMessage.Length)
                    {
                        // Send may write fewer bytes than asked, so the loop continues from
                        // position until the whole frame is out. A zero return is treated as a
                        // failed connection.
                        var sent = tcpSocket.Send(subMessage, position, subMessage.Length - position, SocketFlags.None);
                        position += sent;

                        if (sent == 0)
                            throw new SocketException();
                    }
                }
                finally
                {
                    System.Threading.Monitor.Exit(_lock);
                }
            }
            if (!message.Heartbeat && message.Data != null)
            {
                // The log line encodes Data again; it does not read the bytes that were sent.
                _logger.Info("Network sent - message: " + Convert.ToBase64String(_messageEncoder.Encode(message.Data)));
            }
        }

        public ReceivedMessage ReceiveBytes(ISocket tcpSocket)
        {
            // A new buffer is allocated on every call, so each ReceivedMessage has its own bytes.
            // The byte count from Receive is passed through unchanged.
            var buffer = new byte[_bufferSize];
            var receivedBytes = tcpSocket.Receive(buffer, 0, buffer.Length, SocketFlags.None);
            return new ReceivedMessage(buffer, receivedBytes);
        }

        //Events
        private void OnMessageLost()
        {
            if (MessageLostEvent != null)
            {
                MessageLostEvent(this, new MessageLostEventArgs());
            }
        }
    }
}
