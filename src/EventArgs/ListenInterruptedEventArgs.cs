/*
 * Wraps the SocketException caught during a listen callback so that event handlers can inspect it.
 * The exception is fixed at construction and is read-only afterwards, so every handler sees the
 * same error.
 */
using System;
using System.Net.Sockets;

namespace ELRONEX.Core.Networking.EventArgs
{
    /// <summary>
    ///     Fired when a <see cref="ListenInterruptedEventArgs.Exception" /> occurs during a listen to the listener.
    /// </summary>
    public class ListenInterruptedEventArgs : System.EventArgs
    {
        /// <summary>
        ///     Initializes a new instance of the <see cref="ListenInterruptedEventArgs"/> class.
        /// </summary>
        /// <param name="exception">The exception.</param>
        public ListenInterruptedEventArgs(SocketException exception)
        {
            Exception = exception;
        }

        /// <summary>
        ///     The exception caught during the listen callback
        /// </summary>
        public SocketException Exception { get; private set; }
    }
}
