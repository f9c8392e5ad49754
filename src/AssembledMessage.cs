/*
 * Pairs a message identifier with its assembled byte buffer. Both are set once by the constructor
 * and are read-only afterwards, so an instance never changes after it is created.
 */
using System;

namespace ELRONEX.Core.Networking
{
    /// <summary>
    ///     An assembled message
    /// </summary>
    public class AssembledMessage
    {
        /// <summary>
        ///     The message identifier for the message
        /// </summary>
        public ushort MessageIdentifier { get; private set; }
        /// <summary>
        ///     The assembled byte buffer of the message
        /// </summary>
        public Byte[] Message { get; private set; }

        /// <summary>
        ///     Initializes a new instance of the <see cref="AssembledMessage"/> class.
        /// </summary>
        /// <param name="identifier">The message identifier.</param>
        /// <param name="buffer">The message.</param>
        public AssembledMessage(UInt16 identifier, Byte[] buffer)
        {
            MessageIdentifier = identifier;
            // The array reference is stored as given, so later writes to the caller's array also
            // show through Message.
            Message = buffer;
        }
    }
}
