/*
 * Supplies the text handshake messages for string sessions: the connect, acknowledge and heartbeat
 * strings from Strings, together with their encoded byte forms. The bytes are encoded once, when
 * the type is first used, with a shared StringEncoding, and every instance returns the same
 * arrays.
 */
using ELRONEX.Core.Networking.Encodings;
using ELRONEX.Core.Networking.Interfaces;
using ELRONEX.Core.Utilities;

namespace ELRONEX.Core.Networking.ConnectionMessages
{
    /// <summary>
    ///     Message that represent a connection protocol using a <seealso cref="string" /> message type
    /// </summary>
    public class StringConnectionMessage : IConnectionMessage<string>
    {
        #region Class Members

        #region Class Fields

        /// <summary>
        ///     The message encoding
        /// </summary>
        private static readonly IMessageEncoder<string> MessageEncoding = new StringEncoding();

        /// <summary>
        ///     The encoded connection message
        /// </summary>
        private static readonly byte[] ConnectionMessageBytesValue = MessageEncoding.Encode(Strings.CONNECT);

        /// <summary>
        ///     The acknowledgement connection message
        /// </summary>
        private static readonly byte[] AckMessageBytesValue = MessageEncoding.Encode(Strings.ACK);

        /// <summary>
        ///     The heartbeat connection message
        /// </summary>
        private static readonly byte[] HeartbeatMessageBytesValue = MessageEncoding.Encode(Strings.HEARTBEAT);

        #endregion

        #region IConnectionMessage Members

        /// <summary>
        ///     Gets the bytes of <see cref="ConnectionMessage" />
        /// </summary>
        public byte[] ConnectionMessageBytes
        {
            // Returns the shared array itself, so a caller that writes into it changes the
            // handshake bytes for every instance.
            get { return ConnectionMessageBytesValue; }
        }

        /// <summary>
        ///     Gets the bytes of <see cref="AcknowledgeMessage" />
        /// </summary>
        public byte[] AckMessageBytes
        {
            get { return AckMessageBytesValue; }
        }

        /// <summary>
        ///     Gets the bytes of <see cref="HeartbeatMessage" />
        /// </summary>
        public byte[] HeartbeatMessageBytes
        {
            get { return HeartbeatMessageBytesValue; }
        }

        /// <summary>
        ///     Gets the Acknowledge message.
        /// </summary>
        public string AcknowledgeMessage
        {
            // The string properties return the Strings values directly rather than decoding the
            // byte fields.
            get { return Strings.ACK; }
        }

        /// <summary>
        ///     Gets the Connection message.
        /// </summary>
        public string ConnectionMessage
        {
            get { return Strings.CONNECT; }
        }

        /// <summary>
        ///     Gets the Heartbeat message.
        /// </summary>
        public string HeartbeatMessage
        {
            get { return Strings.HEARTBEAT; }
        }

        #endregion

        #endregion
    }
}
