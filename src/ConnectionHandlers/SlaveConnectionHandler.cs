/*
 * Runs the slave side of the handshake asynchronously: HandleConnection starts a receive into a
 * buffer sized to the expected connection message and returns at once. ReceiveCallback runs when
 * data arrives, receives again until the buffer is full, and checks that the bytes match the
 * connection message; only then does it create the session and raise the session created event.
 * A CallbackState object carries the buffer, the socket and the caller's pending queue and parser
 * from the start of the receive to its callback.
 * A failed or mismatched handshake closes the socket and raises no exception to the caller.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using ELRONEX.Core.Networking.ConnectionHandlers.Abstract_Classes;
using ELRONEX.Core.Networking.Encodings;
using ELRONEX.Core.Networking.EventArgs;
using ELRONEX.Core.Networking.Factories.TcpSessionFactory;
using ELRONEX.Core.Networking.Interfaces;

namespace ELRONEX.Core.Networking.ConnectionHandlers
{
    /// <summary>
    ///     Handles connections as a <b>Slave</b> instance.
    /// </summary>
    public class SlaveConnectionHandler<T> : ConnectionHandler<T>
        where T : class
    {
        /// <summary>
        ///     Initializes a new instance of the <see cref="SlaveConnectionHandler{T}" /> class.
        /// </summary>
        /// <param name="sessionFactory">The session provider.</param>
        /// <param name="messageHandlerFactory">The message handler.</param>
        public SlaveConnectionHandler(ITcpSessionFactory<T> sessionFactory, IMessageHandlerFactory<T> messageHandlerFactory)
            : base(sessionFactory, messageHandlerFactory)
        {
        }

        #region Class Members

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
            // Receive the connection message to the server
            var state = new CallbackState
            {
                Buffer = new byte[MessageHandlerFactory.ConnectionMessage.ConnectionMessageBytes.Length],
                Socket = socket,
                Session = session,
                PendingQueue = pendingQueue,
                MessageParser = messageParser
            };

            // The receive asks for exactly ConnectionMessageBytes.Length bytes, one connection
            // message's worth, and the callback receives again until all of them are in.
            socket.BeginReceive(state.Buffer, 0, state.Buffer.Count(), SocketFlags.None, new AsyncCallback(ReceiveCallback), state);
        }

        #endregion

        /// <summary>
        ///     Completes the receive of the connection message and creates the session.
        /// </summary>
        /// <param name="callbackResult">The asynchronous result.</param>
        private void ReceiveCallback(IAsyncResult callbackResult)
        {
            // The state is the CallbackState passed to BeginReceive, which is how the callback
            // reaches the buffer and the caller's queue and parser.
            var state = (CallbackState)callbackResult.AsyncState;
            ISocket socket = state.Socket;

            try
            {
                var length = socket.EndReceive(callbackResult);
                state.Received += length;
                // A part of the message is kept, and the receive goes on for the rest of it.
                if (length != 0 && state.Received < state.Buffer.Length)
                {
                    socket.BeginReceive(state.Buffer, state.Received, state.Buffer.Length - state.Received, SocketFlags.None, new AsyncCallback(ReceiveCallback), state);
                    return;
                }
                // A length of zero means the peer closed the connection. Otherwise the whole
                // buffer must equal the connection message byte for byte; a buffer that differs at
                // any position is rejected like a closed connection.
                if (length == 0 || !state.Buffer.SequenceEqual(MessageHandlerFactory.ConnectionMessage.ConnectionMessageBytes))
                {
                    throw new SocketException();
                }
                // A new message handler is built for each accepted connection from the pending
                // queue and parser captured in the state.
                ITcpSession tcpSession = SessionFactory.CreateTcpSession(socket, MessageHandlerFactory.CreateMessageHandler(state.PendingQueue, state.MessageParser));

                InvokeSessionCreatedEvent(new SessionCreatedEventArgs(tcpSession));
            }
            catch (SocketException)
            {
                // The connection is dead - close the socket and call it dead
                socket.Shutdown(SocketShutdown.Both);
                // The failure is not rethrown, because the callback runs apart from
                // HandleConnection's caller; a failed handshake shows only as the absence of a
                // session created event.
                socket.Close();
            }
                // Thrown when beginReceive has not been cancelled and is still active,
                // trying to read and write to the socket inside the receive response.
            catch (NullReferenceException)
            {
                // Ignore, and let the cancellation end the async request.
            }
        }

        /// <summary>
        ///     The state passed to the receive callback.
        /// </summary>
        private class CallbackState
        {
            /// <summary>
            /// The buffer is sized to ConnectionMessageBytes.Length and is compared with the
            /// connection message in ReceiveCallback.
            /// </summary>
            public byte[] Buffer { get; set; }

            /// <summary>
            /// The number of bytes of the connection message received so far.
            /// </summary>
            public int Received { get; set; }

            public ISocket Socket { get; set; }

            public ITcpSession Session { get; set; }

            public Utils.PendingQueue<T> PendingQueue { get; set; }

            public IMessageParser MessageParser { get; set; }
        }

        #endregion
    }
}
