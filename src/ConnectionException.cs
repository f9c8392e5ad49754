using System;

namespace ELRONEX.Core.Networking
{
    /// <summary>
    ///     Thrown when any major error is encountered while trying to establish a connection
    /// </summary>
    public class ConnectionException : Exception
    {
        /// <summary>
        ///     Initializes a new instance of the <see cref="ConnectionException"/> class.
        /// </summary>
        public ConnectionException()
        {
        }

        /// <summary>
        ///     Initializes a new instance of the <see cref="ConnectionException"/> class.
        /// </summary>
        /// <param name="message">The message.</param>
        public ConnectionException(String message)
            : base(message)
        {
        }
    }
}
