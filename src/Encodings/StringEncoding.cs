/*
 * Converts strings to bytes and back through a MemoryStream with a StreamWriter or StreamReader on
 * top, so the stream's default text encoding applies in both directions.
 */
using System.IO;
using System.Linq;
using ELRONEX.Core.Networking.Interfaces;

namespace ELRONEX.Core.Networking.Encodings
{
    /// <summary>
    ///     A string encoder.
    /// </summary>
    public class StringEncoding : IMessageEncoder<string>
    {
        /// <summary>
        ///     Decodes the specified message.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <returns>The <see cref="string" />.</returns>
        public string Decode(byte[] message)
        {
            using (var strbuf = new MemoryStream())
            using (var strreader = new StreamReader(strbuf))
            {
                strbuf.Write(message, 0, message.Count());
                strbuf.Position = 0;

                // ReadToEnd returns the whole text, line breaks included, and an empty array gives
                // an empty string.
                return strreader.ReadToEnd();
            }
        }

        /// <summary>
        ///     Encodes the specified message.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <returns>The <see cref="byte" />.</returns>
        public byte[] Encode(string message)
        {
            using (var strbuf = new MemoryStream())
            using (var strwriter = new StreamWriter(strbuf) { AutoFlush = true })
            {
                // AutoFlush pushes the written characters into strbuf at once, before its written
                // bytes are taken.
                strwriter.Write(message);

                strbuf.Position = 0;

                return strbuf.ToArray();
            }
        }
    }
}
