/*
 * Keeps at most one current TCP session with the mobile application and turns its activity into
 * the events the rest of the program uses. Connections arrive three ways: accepted by the
 * listener, opened asynchronously to an endpoint, or passed in as a socket. Each is handed to the
 * connection handler together with the current session, the outgoing queue and the message parser.
 * When the handler reports a new session, that session becomes current, its events are relayed
 * with this manager as sender and its threads are started. Outgoing messages and heartbeats go to
 * the queue handler and wake the session's write loop, and a closed socket closes the session and
 * clears the parser.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Net;
using System.Net.Sockets;
using ELRONEX.Core.Interfaces;
using ELRONEX.Core.Networking.EventArgs;
using ELRONEX.Core.Networking.Interfaces;

namespace ELRONEX.Core.Networking
{
    /// <summary>
    ///     Represents a tcp session which handles sending and receiving messages
    /// </summary>
    /// <typeparam name="T">The type of class used to represent the message</typeparam>
    public class TcpSessionManager<T> : ITcpSessionManager<T>
        where T : class
    {
        /// <summary>
        ///     Builds the socket used for outgoing connections
        /// </summary>
        internal static Func<ISocket> SocketBuilder =
            () => new TcpSocket(new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp));

        /// <summary>
        /// Replaced each time the connection handler reports an active session and never set back
        /// to null; after a close it stays here but reports itself inactive.
        /// </summary>
        private ITcpSession _currentSession;
        /// <summary>
        /// Taken once from the connection handler's connection message and queued as is for every
        /// heartbeat.
        /// </summary>
        private readonly T _heartbeatMessage;

        /// <summary>
        /// Not readonly because Dispose sets it to null after unsubscribing.
        /// </summary>
        private IConnectionHandler<T> _connectionHandler;

        /// <summary>
        ///     Message parser object
        /// </summary>
        private readonly IMessageParser _messageParser;

        private readonly INetworkQueueHandler<T> _queueHandler;
        private readonly ITcpListener _tcpListener;
        private readonly ILogger _logger;
        /// <summary>
        /// Sockets of outgoing attempts not yet turned into a session; an entry is removed when a
        /// session on that socket is reported or its connect fails, and whatever remains is
        /// disposed by Dispose.
        /// </summary>
        private readonly ICollection<ISocket> _waitingOutgoingAttempts;

        private bool _disposed;


        /// <summary>
        ///     Destination address changed event
        /// </summary>
        public event EventHandler DestinationAddressChangedEvent;


        /// <summary>
        ///     Message received event
        /// </summary>
        public event EventHandler MessageReceivedEvent;

        /// <summary>
        ///     Acknowledge received event
        /// </summary>
        public event EventHandler AcknowledgeReceivedEvent;

        /// <summary>
        ///     Message lost event
        /// </summary>
        public event EventHandler MessageLostEvent;

        /// <summary>
        ///     Session established event
        /// </summary>
        public event EventHandler SessionCreatedEvent;

        /// <summary>
        ///     Session closed event
        /// </summary>
        public event EventHandler SessionClosedEvent;


        /// <param name="tcpListener">Tcp listener object</param>
        /// <param name="connectionHandler">Connection handler object</param>
        /// <param name="messageParser">Message parser</param>
        /// <param name="queueHandler">Network queue handler</param>
        public TcpSessionManager(ITcpListener tcpListener, IConnectionHandler<T> connectionHandler,
                                 IMessageParser messageParser,
                                 INetworkQueueHandler<T> queueHandler, ILogger logger)
            : this(connectionHandler, messageParser, queueHandler, logger)
        {
            // Only this constructor sets the listener, so StartListening needs an instance built
            // through it.
            _tcpListener = tcpListener;
            ListenPort = tcpListener.Port;
            // AddConnection receives every connection the listener accepts.
            tcpListener.ConnectionEvent += AddConnection;
        }

        /// <param name="connectionHandler">Connection handler object</param>
        /// <param name="messageParser">Message parser</param>
        /// <param name="queueHandler">Network queue handler</param>
        public TcpSessionManager(IConnectionHandler<T> connectionHandler, IMessageParser messageParser,
                                 INetworkQueueHandler<T> queueHandler, ILogger logger)
        {
            _connectionHandler = connectionHandler;
            _messageParser = messageParser;
            _queueHandler = queueHandler;
            _logger = logger;

            _heartbeatMessage = connectionHandler.ConnectionMessage.HeartbeatMessage;

            _waitingOutgoingAttempts = new Collection<ISocket>();

            // EstablishSession is the only place a session becomes current, for incoming and
            // outgoing connections alike.
            connectionHandler.SessionCreatedEvent += EstablishSession;
        }

        #region ITcpSessionManager Members

        /// <returns>The ip address of the remote endpoint</returns>
        public IPEndPoint RemoteEndPoint { get; private set; }

        /// <summary>
        ///     Gets or sets the port to listen on
        /// </summary>
        public int ListenPort { get; private set; }

        /// <Summary>
        ///     determines if there is connection between the mobile application and this workstation
        /// </Summary>
        public bool ActiveConnection
        {
            // Goes false as soon as the current session closes, since the field itself is kept.
            get { return _currentSession != null && _currentSession.Active; }
        }

        /// <Summary>
        ///     determines if any messages are queued
        /// </Summary>
        public bool HasMessagesQueued
        {
            get { return _queueHandler.HasMessagesQueued; }
        }

        public void AddMessage(T message)
        {
            // Queued as a normal message; a full queue is only reported through MessageLostEvent.
            QueueMessage(message, false);
        }

        /// <summary>
        ///     Builds a heartbeat message based on the pre-defined message
        /// </summary>
        public void SendHeartbeat()
        {
            // The same stored message object is queued each time, flagged as a heartbeat for the
            // queue handler.
            QueueMessage(_heartbeatMessage, true);
        }

        /// <summary>
        ///     Starts listening for incoming tcp connections
        /// </summary>
        public bool StartListening()
        {
            _logger.Info("Start listening for new incoming connection");
            // The listener's result is returned unchanged.
            return _tcpListener.ListenForConnections();
        }

        /// <summary>
        /// Dispose any managed objects
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        #endregion

        /// <summary>
        ///     Establishes a new connection to the configured server
        /// </summary>
        public void EstablishConnection(ISocket socket)
        {
            // Recorded before the handoff so Dispose disposes the socket if no session is ever
            // reported for it; true is passed on both outgoing paths, while listener connections
            // pass false.
            _waitingOutgoingAttempts.Add(socket);
            _connectionHandler.HandleConnection(socket, _currentSession,
                _queueHandler.NetworkQueue, _messageParser, true);
        }

        /// <Summary>
        ///     For establishing outgoing session
        /// </Summary>
        /// <param name="endpoint"> Mobile application information</param>
        public void EstablishConnection(IPEndPoint endpoint)
        {
            _logger.Info("Connecting to end point " + endpoint);
            // SocketBuilder can be replaced within the assembly to supply a different ISocket.
            ISocket socket = SocketBuilder();
            _waitingOutgoingAttempts.Add(socket);
            // The socket itself is the async state, so ConnectCallback can finish the connect on
            // it.
            socket.BeginConnect(endpoint, ConnectCallback, socket);
        }

        /// <summary>
        ///     Closes the current network session
        /// </summary>
        public void CloseSession()
        {
            // Unsubscribing before Close means a SocketClosedEvent raised by the session's loops
            // while it shuts down no longer reaches HandleSocketClosed, so CloseSession is not
            // entered again for the same session.
            if (_currentSession != null)
            {
                _currentSession.AcknowledgeReceivedEvent -= AcknowledgeReceivedEventRaised;
                _currentSession.MessageReceivedEvent -= MessageReceivedEventRaised;
                _currentSession.MessageLostEvent -= MessageLostEventRaised;
                _currentSession.SocketClosedEvent -= HandleSocketClosed;
                _currentSession.Close();
            }
            
        	// Runs even when there is no session, discarding partial frame data so the next
        	// session's bytes start fresh.
        	_messageParser.ClearBuffers();

            // SessionClosedEvent is raised on every call, including when no session existed or it
            // had already closed.
            ClosedSession();
        }

        /// <summary>
        ///     Closes all active sockets
        /// </summary>
        /// <param name="disposing">True if disposed manually</param>
        protected virtual void Dispose(bool disposing)
        {
            // Makes repeated Dispose calls do nothing.
            if (_disposed)
            {
                return;
            }
            if (disposing)
            {
                // The session is closed first, so SessionClosedEvent is raised while the listener
                // and connection handler are still attached.
                CloseSession();
                if (_tcpListener != null)
                {
                    _tcpListener.ConnectionEvent -= AddConnection;
                    _tcpListener.Dispose();
                }
                _connectionHandler.SessionCreatedEvent -= EstablishSession;
                // After this a late ConnectCallback meets a null handler; the
                // NullReferenceException is caught and logged there.
                _connectionHandler = null;

                // Sockets whose attempts never became a session; those that did were removed in
                // EstablishSession and belong to their session.
                foreach (ISocket socket in _waitingOutgoingAttempts)
                {
                    socket.Dispose();
                }
            }
            _disposed = true;
        }

        /// <param name="message"> message object</param>
        /// <param name="isHeartbeat"> Is the message a heartbeat message?</param>
        private void QueueMessage(T message, bool isHeartbeat)
        {
            // AppendToQueue returns true when the queue was already full; the manager only reports
            // that and leaves what is dropped to the queue handler.
            var wasFull = _queueHandler.AppendToQueue(message, isHeartbeat);
            if (wasFull)
            {
                MessageLost();
            }

            // Without an active session the message stays with the queue handler; the write loop
            // is only woken when a session can send.
            if (_currentSession != null && _currentSession.Active)
            {
                _currentSession.TriggerSend();
            }
        }

        /// <summary>
        ///     Connection async callback
        /// </summary>
        /// <param name="ar">The result of the asynchronous connect call</param>
        private void ConnectCallback(IAsyncResult ar)
        {
            ISocket socket = (ISocket)ar.AsyncState;

            try
            {
                // EndConnect throws SocketException if the connect failed; the socket is then
                // taken from _waitingOutgoingAttempts and disposed.
                socket.EndConnect(ar);
                // assume connection was good and defined action will handle identification
                _connectionHandler.HandleConnection(socket, _currentSession, _queueHandler.NetworkQueue, _messageParser, true);

            }
            catch (SocketException e)
            {
                // Failures are only logged; no event is raised and no retry is made.
                _logger.Info("Error in TCPSessionManager Connection Call-Back: " + e.Message);
                _waitingOutgoingAttempts.Remove(socket);
                socket.Dispose();
            }
            catch (ConnectionException)
            {
                _logger.Info("Error in TCPSessionManager Connection Call_Back");
            }
            catch (NullReferenceException)
            {
                _logger.Info("Error in TCPSessionManager Connection Call_Back. " +
                                   "Server attempted to connect to himself. End of connection callback");
            }
        }

        private void EstablishSession(object o, System.EventArgs args)
        {
            // Direct cast, so the connection handler must raise this event with
            // SessionCreatedEventArgs.
            var e = (SessionCreatedEventArgs)args;
            var session = e.Session;
            // Removed even when the session turns out inactive, so Dispose will not dispose a
            // socket that now belongs to the session.
            _waitingOutgoingAttempts.Remove(session.Socket);
            if (session.Active)
            {
                // A session being replaced is closed and detached first, so its late socket closed
                // event cannot close the new one.
                if (_currentSession != null)
                    CloseSession();
            	// Cleared before the session starts so bytes left from the previous session are
            	// not joined to the new one's frames.
            	_messageParser.ClearBuffers();
            	_currentSession = session;

                // Example: a first session from address A sets RemoteEndPoint and raises the event
                // with A; a later session from A raises nothing; one from B overwrites only the
                // address, keeping the first port, and raises the event with B.
                if (RemoteEndPoint == null)
                {
                    RemoteEndPoint = _currentSession.RemoteEndPoint;
                    DestinationAddressChanged(_currentSession.RemoteEndPoint.Address);
                }
                else if (!_currentSession.RemoteEndPoint.Address.Equals(RemoteEndPoint.Address))
                {
                    RemoteEndPoint.Address = _currentSession.RemoteEndPoint.Address;
                    DestinationAddressChanged(_currentSession.RemoteEndPoint.Address);
                }

                // Handlers are attached before Start so nothing the receive thread raises is
                // missed.
                _currentSession.AcknowledgeReceivedEvent += AcknowledgeReceivedEventRaised;
                _currentSession.MessageReceivedEvent += MessageReceivedEventRaised;
                _currentSession.MessageLostEvent += MessageLostEventRaised;
                _currentSession.SocketClosedEvent += HandleSocketClosed;
                _currentSession.Start();

                // Raised only after the session's threads are running.
                ConnectionInitialized();
            }
        }


        /// <summary>
        ///     Raise the destination address changed event
        /// </summary>
        /// <param name="ipAddress"> IPAddress that will be set </param>
        private void DestinationAddressChanged(IPAddress ipAddress)
        {
            if (DestinationAddressChangedEvent != null)
            {
                DestinationAddressChangedEvent(this, new DestinationAddressEventArgs(ipAddress));
            }
        }

        /// <summary>
        ///     Raise the establish session event
        /// </summary>
        private void ConnectionInitialized()
        {
            if (SessionCreatedEvent != null)
            {
                SessionCreatedEvent(this, new System.EventArgs());
            }
        }

        /// <summary>
        ///     Fire the message lost event
        /// </summary>
        private void MessageLost()
        {
            if (MessageLostEvent != null)
            {
                MessageLostEvent(this, new MessageLostEventArgs());
            }
        }

        /// <summary>
        ///     Fire the session closed event
        /// </summary>
        private void ClosedSession()
        {
            if (SessionClosedEvent != null)
            {
                SessionClosedEvent(this, new SessionClosedEventArgs());
            }
        }

        /// <summary>
        ///     Receive incoming connection from server manager
        /// </summary>
        /// <param name="o">Object Sender</param>
        /// <param name="args">event data</param>
        private void AddConnection(object o, System.EventArgs args)
        {
            var e = args as ConnectionReceivedEventArgs;
            ISocket socket = e.Socket;
            // The accepted socket's remote endpoint is cast to IPEndPoint to compare addresses.
            IPAddress remoteIp = (socket.RemoteEndPoint as IPEndPoint).Address;

            // While a session is active, connections from any other address are refused and their
            // sockets disposed, and the same address may connect again. RemoteEndPoint is always
            // set once a session has been active, so it is not null here.
            if (ActiveConnection && !RemoteEndPoint.Address.Equals(remoteIp))
            {
                socket.Dispose();
                return;
            }
            try
            {
                // false marks this as an incoming connection, unlike the true passed on the
                // outgoing paths.
                _connectionHandler.HandleConnection(socket, _currentSession, _queueHandler.NetworkQueue, _messageParser, false);
            }
            catch (SocketException)
            {
                _logger.Info("Error in connection creation in TCPSessionManager; Sockets may" +
                                    "not be supported by the workstation os");
            }
        }

        /// <summary>
        ///     Interrupt received on thread, need to close current session
        /// </summary>
        /// <param name="o"> Sender object </param>
        /// <param name="args"> Event  Args</param>
        private void HandleSocketClosed(object o, System.EventArgs args)
        {
            // Raised by the session's receive or write thread, so the whole close runs on that
            // thread.
            CloseSession();
        }

        #region Private Message Received Event Raised

        /// <summary>
        ///     Raise an acknowledge as received
        /// </summary>
        /// <param name="o">Object Sender</param>
        /// <param name="args">event data</param>
        private void AcknowledgeReceivedEventRaised(object o, System.EventArgs args)
        {
            // Relays the session's arguments unchanged with the manager as sender; the cast throws
            // if another type arrives.
            var e = (MessageReceivedEventArgs<T>) args;
            if (AcknowledgeReceivedEvent != null)
            {
                AcknowledgeReceivedEvent(this, e);
            }
        }

        /// <summary>
        ///     Raise a message lost
        /// </summary>
        /// <param name="sender">Object Sender</param>
        /// <param name="args">event data</param>
        private void MessageLostEventRaised(object sender, System.EventArgs args)
        {
            var e = (MessageLostEventArgs) args;
            if (MessageLostEvent != null)
            {
                MessageLostEvent(this, e);
            }
        }

        /// <summary>
        ///     Raise message received
        /// </summary>
        /// <param name="sender">Object Sender</param>
        /// <param name="args">event data</param>
        private void MessageReceivedEventRaised(object sender, System.EventArgs args)
        {
            var e = (MessageReceivedEventArgs<T>) args;
            if (MessageReceivedEvent != null)
            {
                MessageReceivedEvent(this, e);
            }
        }

        #endregion
    }
}
