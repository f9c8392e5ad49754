/*
 * Carries the pending message that an acknowledgement matched, so handlers can see which sent
 * message was confirmed. T only fixes the payload type of that PendingMessage, and the value is
 * set once in the constructor.
 */
using System;

namespace ELRONEX.Core.Networking.EventArgs
{
    /// <summary>
    ///     Fired when a trigger acknowledgement has occurred.
    /// </summary>
    /// <typeparam name="T">The type of message received (not used, just as acknowledgement message is empty)</typeparam>
    public class TriggerAcknowledgeEventArgs<T> : System.EventArgs
        where T : class
    {
        /// <summary>
        ///     Initializes a new instance of the <see cref="TriggerAcknowledgeEventArgs{T}"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        public TriggerAcknowledgeEventArgs(PendingMessage<T> message)
        {
            Message = message;
        }

        /// <summary>
        ///     The message acknowledged
        /// </summary>
        public PendingMessage<T> Message { get; private set; }
    }
}
