/*
 * Runs one connected socket as a session. Start launches a background receive thread that hands
 * each chunk read through the session handler to the message handler. It also launches a
 * background write thread that asks the session handler to send whenever TriggerSend wakes it or
 * ten seconds pass. Events from both handlers are raised again with this session as sender, and
 * acknowledgements the message handler asks for are sent straight on the socket. If the peer
 * closes or the socket fails, either loop raises SocketClosedEvent and exits; Close or Dispose
 * unhooks the handlers and disposes the socket once, under a lock that IsDisposed also takes.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ELRONEX.Core.Networking;
using ELRONEX.Core.Networking.EventArgs;
using ELRONEX.Core.Networking.Interfaces;

namespace ELRONEX.Core.Networking
{
    /// <summary>
    ///     Represents a tcp session which handles sending and receiving messages
    /// </summary>
    /// <typeparam name="T"> The type of class used to represent the message </typeparam>
    internal sealed class TcpSession<T> : ITcpSession
        where T : class
    {
        /// <summary>
        /// Guards CloseInstance and IsDisposed, so a loop that checks IsDisposed waits until a
        /// close already in progress has finished.
        /// </summary>
        private readonly object _disposeLock = new object();

        // general reading and writing
        private readonly AutoResetEvent _eventSend;
        private Thread _receiveThread;
        /// <summary>
        /// Set once by CloseInstance and never cleared, which makes the close steps run at most
        /// once.
        /// </summary>
        private volatile bool _sessionClosed = false;
        /// <summary>
        /// Keeps Start from launching a second pair of threads and is the loop condition of both
        /// threads; CloseInstance clears it after disposing the socket.
        /// </summary>
        private volatile bool _threadsOpen = false;

        private Thread _writeThread;

        private readonly IMessageHandler<T> _messageHandler;

        private readonly ISessionHandler<T> _sessionHandler;

        private readonly ISocket _socket;

        /// <summary>
        ///     Acknowledge receive event
        /// </summary>
        public event EventHandler AcknowledgeReceivedEvent;

        /// <summary>
        ///     Socket closed event handler
        /// </summary>
        public event EventHandler SocketClosedEvent;

        /// <summary>
        ///     Message received event
        /// </summary>
        public event EventHandler MessageReceivedEvent;

        /// <summary>
        ///     Message lost event
        /// </summary>
        public event EventHandler MessageLostEvent;


        /// <summary>
        /// The four subscriptions made here are exactly the ones CloseInstance removes, so the
        /// handlers stop calling back into a closed session.
        /// </summary>
        public TcpSession(ISocket socket, IMessageHandler<T> messageHandler, ISessionHandler<T> sessionHandler)
        {
            _eventSend = new AutoResetEvent(false);

            _socket = socket;
            _messageHandler = messageHandler;
            _sessionHandler = sessionHandler;

            messageHandler.AcknowledgeReceivedEvent += RaiseAcknowledgeReceived;
            messageHandler.MessageReceivedEvent += RaiseMessageReceived;
            messageHandler.TriggerAcknowledgeEvent += MessageHandlerTriggerAcknowledgeEvent;
            sessionHandler.MessageLostEvent += RaiseMessageLost;
        }

        #region ITcpSession Members

        /// <returns> The ip address of the remote endpoint </returns>
        public IPEndPoint RemoteEndPoint
        {
            get { return (IPEndPoint) _socket.RemoteEndPoint; }
        }

        public bool Active
        {
            // True only while the session has not been closed and the socket reports a connection;
            // the manager checks it before waking the write loop.
            get { return !IsDisposed() && _socket != null && _socket.Connected; }
        }

        public ISocket Socket
        {
            get { return _socket; }
        }

        public void TriggerSend()
        {
            // Only wakes the write loop; what gets sent is decided by the session handler's
            // SendMessages.
            _eventSend.Set();
        }

        public void Start()
        {
            // The flag is set before either thread starts, so both loops see it true on their
            // first check.
            if (_threadsOpen == false)
            {
                _writeThread = new Thread(WriteThread)
                {
                    IsBackground = true
                };
                _receiveThread = new Thread(ReceiveThread)
                {
                    IsBackground = true
                };
                _threadsOpen = true;

                _receiveThread.Start();
                _writeThread.Start();
            }
        }

        public void Close()
        {
            Dispose();
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        ///     Dispose objects used
        /// </summary>
        public void Dispose()
        {
            // Holding the lock makes concurrent Dispose calls run one after the other; the second
            // finds _sessionClosed set and does nothing.
            lock (_disposeLock)
            {
                CloseInstance(true);
            }
        }

        #endregion

        private void WriteThread()
        {
            while (_threadsOpen)
            {
                // Waits for TriggerSend but at most 10000 ms, so SendMessages also runs about
                // every ten seconds without a trigger; the return value is ignored because both
                // cases lead to a send attempt.
                _eventSend.WaitOne(10000, false);
                // After a close the loop stops here instead of sending on a disposed socket.
                if (IsDisposed())
                {
                    return;
                }
                try
                {
                    _sessionHandler.SendMessages(_socket);
                }
                catch (SocketException)
                {
                    // A socket error ends the link, so listeners are told before the loop ends;
                    // ObjectDisposedException and NullReferenceException end the loop without
                    // raising the event.
                    HandleSocketClosed();
                    break;
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
                catch (NullReferenceException)
                {
                    break;
                }
            }
        }

        private void ReceiveThread()
        {
            while (_threadsOpen)
            {
                try
                {
                    var msg = _sessionHandler.ReceiveBytes(_socket);
                    // A receive of zero bytes is taken as the peer closing the connection and
                    // turned into a ConnectionException, so it follows the same path as other
                    // connection failures.
                    if (msg.SizeOfMessage == 0)
                    {
                        throw new ConnectionException();
                    }

                    // Only the first SizeOfMessage bytes of the buffer are valid and passed on.
                    _messageHandler.ProcessMessages(msg.Buffer, msg.SizeOfMessage);
                }
                catch (ConnectionException)
                {
                    HandleSocketClosed();
                    break;
                }
                catch (SocketException)
                {
                    HandleSocketClosed();
                    break;
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
                catch (NullReferenceException)
                {
                    break;
                }
            }
        }

        private void RaiseAcknowledgeReceived(object sender, System.EventArgs e)
        {
            // Arguments of any other type are dropped without raising the event.
            var args = e as MessageReceivedEventArgs<T>;
            if (args != null)
            {
                OnAcknowledgeReceived(args);
            }
        }

        private void RaiseMessageReceived(object sender, System.EventArgs e)
        {
            var args = e as MessageReceivedEventArgs<T>;
            if (args != null)
            {
                OnMessageReceived(args);
            }
        }

        private void RaiseMessageLost(object sender, System.EventArgs e)
        {
            var args = e as MessageLostEventArgs;
            if (args != null)
            {
                OnMessageLost(args);
            }
        }

        private void MessageHandlerTriggerAcknowledgeEvent(object o, System.EventArgs args)
        {
            var e = args as TriggerAcknowledgeEventArgs<T>;
            if (e != null)
            {
                // Sent at once on the socket rather than waiting for the next wake of the write
                // loop.
                _sessionHandler.SendMessage(e.Message, _socket);
            }
        }

        private void CloseInstance(bool disposing)
        {
            if (_sessionClosed == false)
            {
                // Unsubscribing first stops the handlers from raising events through a session
                // that is closing.
                _messageHandler.AcknowledgeReceivedEvent -= RaiseAcknowledgeReceived;
                _messageHandler.MessageReceivedEvent -= RaiseMessageReceived;
                _messageHandler.TriggerAcknowledgeEvent -= MessageHandlerTriggerAcknowledgeEvent;
                _sessionHandler.MessageLostEvent -= RaiseMessageLost;

                if (disposing)
                {
                    try
                    {
                        // Any exception from disposing the socket is swallowed and leaves
                        // _threadsOpen set; _sessionClosed is still set below, so the write loop
                        // still stops at its IsDisposed check.
                        _socket.Dispose();
                        _threadsOpen = false;
                    }
                    catch (Exception)
                    {
                    }
                }
                _sessionClosed = true;
            }
        }

        private bool IsDisposed()
        {
            lock (_disposeLock)
            {
                // Taking the lock makes a caller wait while Dispose is running CloseInstance.
                return _sessionClosed;
            }
        }

        /// <summary>
        ///     Raise the message lost event
        /// </summary>
        private void OnMessageLost(MessageLostEventArgs e)
        {
            if (MessageLostEvent != null)
            {
                MessageLostEvent(this, e);
            }
        }

        /// <summary>
        ///     Raise the message received event
        /// </summary>
        private void OnMessageReceived(MessageReceivedEventArgs<T> e)
        {
            if (MessageReceivedEvent != null)
            {
                MessageReceivedEvent(this, e);
            }
        }

        /// <summary>
        ///     Raise the acknowledge received event
        /// </summary>
        private void OnAcknowledgeReceived(MessageReceivedEventArgs<T> e)
        {
            if (AcknowledgeReceivedEvent != null)
            {
                AcknowledgeReceivedEvent(this, e);
            }
        }

        #region Notify receive socket closed

        /// <summary>
        ///     Raise the socket closed event
        /// </summary>
        private void HandleSocketClosed()
        {
            // Raised from the receive or write thread, so both can raise it; the manager answers
            // by closing the session, which calls Dispose on this object from that same thread.
            if (SocketClosedEvent != null)
            {
                SocketClosedEvent(this, new System.EventArgs());
            }
        }

        #endregion
    }
}
