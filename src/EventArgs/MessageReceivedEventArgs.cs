/*
 * Hands a received message of type T to event handlers. The class constraint on T matches the
 * session and handler types, and the message is set once and is read-only afterwards.
 */
namespace ELRONEX.Core.Networking.EventArgs
{
    /// <summary>
    ///     Fired when a message has been received
    /// </summary>
    /// <typeparam name="T">The type of message to receive</typeparam>
    public class MessageReceivedEventArgs<T> : System.EventArgs
        where T : class
    {
        /// <summary>
        ///     Initializes a new instance of the <see cref="MessageReceivedEventArgs{T}"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        public MessageReceivedEventArgs(T message)
        {
            Message = message;
        }

        /// <summary>
        ///     The message that was received
        /// </summary>
        public T Message { get; private set; }
    }
}
