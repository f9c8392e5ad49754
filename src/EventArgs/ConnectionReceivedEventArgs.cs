/*
 * Carries the accepted socket to handlers of a connection received event. The socket is set once
 * in the constructor and is read-only afterwards, so every handler sees the same instance.
 */
using System;
using ELRONEX.Core.Networking.Interfaces;

namespace ELRONEX.Core.Networking.EventArgs
{
    /// <summary>
    ///     Fired when <see cref="GenericTcpListener{T}.Listen" /> meets the requirements specified by the listener
    /// </summary>
    public class ConnectionReceivedEventArgs : System.EventArgs
    {
        /// <summary>
        ///     Initializes a new instance of the <see cref="ConnectionReceivedEventArgs" /> class.
        /// </summary>
        /// <param name="socket">The socket.</param>
        public ConnectionReceivedEventArgs(ISocket socket)
        {
            Socket = socket;
        }

        /// <summary>
        ///     The socket connection that was received
        /// </summary>
        public ISocket Socket { get; private set; }
    }
}
