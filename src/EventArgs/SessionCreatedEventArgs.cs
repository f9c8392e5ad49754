/*
 * Hands a new session to subscribers of SessionCreatedEvent. The master and slave connection
 * handlers build it right after the session factory creates the session, so Session is the object
 * to use for further messaging.
 */
using System;
using ELRONEX.Core.Networking.Interfaces;

namespace ELRONEX.Core.Networking.EventArgs
{
    /// <summary>
    ///     Fired when a server receives BOTH ServerExists and SessionRequested requests. It will contain a valid
    ///     <see cref="ITcpSession" />
    /// </summary>
    public class SessionCreatedEventArgs : System.EventArgs
    {
        /// <summary>
        ///     Initializes a new instance of the <see cref="SessionCreatedEventArgs" /> class.
        /// </summary>
        /// <param name="session">The session.</param>
        public SessionCreatedEventArgs(ITcpSession session)
        {
            Session = session;
        }

        /// <summary>
        ///     A valid <see cref="ITcpSession" /> instance
        /// </summary>
        public ITcpSession Session { get; private set; }
    }
}
