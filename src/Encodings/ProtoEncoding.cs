/*
 * Adapts the Functions serializer to IMessageEncoder so that protocol buffer messages of type T
 * can be sent and received as byte arrays. Both methods hand the work straight to Functions,
 * passing T as the type argument.
 */
using ELRONEX.Core.Networking.Interfaces;
using ELRONEX.ProtocolBuffers;

namespace ELRONEX.Core.Networking.Encodings
{
    /// <summary>
    ///     A proto encoder.
    /// </summary>
    /// <typeparam name="T">The type of protobuf message.</typeparam>
    public class ProtoEncoding<T> : IMessageEncoder<T> where T : class
    {
        /// <summary>
        ///     Decodes the specified message.
        /// </summary>
        /// <param name="message">
        ///     The message.
        /// </param>
        /// <returns>
        ///     The decoded <typeparamref name="T" />.
        /// </returns>
        public T Decode(byte[] message)
        {
            // T selects the message type to read; malformed or empty input is handled however
            // Functions.Deserialize handles it.
            return Functions.Deserialize<T>(message);
        }

        /// <summary>
        ///     Encodes the specified message.
        /// </summary>
        /// <param name="message">
        ///     The message.
        /// </param>
        /// <returns>
        ///     The <see cref="byte" />.
        /// </returns>
        public byte[] Encode(T message)
        {
            return Functions.Serialize<T>(message);
        }
    }
}
