/*
 * Cuts a stream of bytes into frames of FrameSize bytes that start with the header, carrying an
 * incomplete frame over between calls in _parserData. When a filled frame does not begin with the
 * header, MatchTest finds where the header or its start appears. The bytes from there are moved to
 * the front and reading goes on, so misaligned data is skipped until frames line up again.
 */
using System;
using System.Linq;
using ELRONEX.Core.Networking.Interfaces;

namespace ELRONEX.Core.Networking.Utils
{
    /// <summary>
    /// This is a generic byte parser that will parse for a passed in header and return the bytes in 
    /// a frame of the specified frame size.
    /// </summary>
    public class ByteParser : IByteParser
    {
        /// <summary>
        /// With the parameterless constructor, SetHeader must be called before SetFrameSize or
        /// AppendBytes, since both read the header length.
        /// </summary>
        private byte[] _header;
        private byte[] _parserData;
        /// <summary>
        /// Count of bytes of the current partial frame held in _parserData; always below FrameSize
        /// between calls.
        /// </summary>
        private int _writeIndex;

        public ByteParser(int frameSize, byte[] header)
        {
            SetHeader(header);
            SetFrameSize(frameSize);
        }

        public ByteParser()
        {
        }

        public int FrameSize { get; private set; }

        public void SetFrameSize(int frameSize)
        {
            // A frame exactly the size of the header is allowed.
            if (frameSize < _header.Count())
            {
                throw new Exception("frame size must be larger than header size");
            }
            FrameSize = frameSize;
            _parserData = new byte[FrameSize];
            _writeIndex = 0;
        }

        public void SetHeader(byte[] header)
        {
            _header = header;
        }

        public void ClearBuffer()
        {
            _parserData = new byte[FrameSize];
            _writeIndex = 0;
        }

        /// <summary>
        ///     Append bytes to buffers
        /// </summary>
        /// <param name="data">Stream of bytes</param>
        public byte[] AppendBytes(byte[] data, int bytesRead)
        {
            // Upper bound on frames this call can complete: 5 bytes held plus 20 read with
            // FrameSize 8 gives 25 / 8 = 3; realigning only discards bytes, so no more frames can
            // fit.
            int parsedBytes = (bytesRead + _writeIndex) / FrameSize;
            var parsed = new byte[parsedBytes * FrameSize];

            int parsedIndex = 0;

            for (int i = 0; i < bytesRead; i++)
            {
                _parserData[_writeIndex++] = data[i];
                if (_writeIndex != FrameSize)
                {
                    continue;
                }
                _writeIndex = 0;

                var header = _parserData.Take(_header.Length);
                if (!header.SequenceEqual(_header))
                {
                    // Example with FrameSize 8: a header found at position 3 keeps bytes 3 to 7,
                    // so _writeIndex becomes 5; if the header's first byte is absent, position is
                    // 0, _writeIndex stays 0 and the whole frame is dropped.
                    int position = MatchTest(_parserData);
                    if (position != 0)
                    {
                        _writeIndex = FrameSize - position;
                    }
                    Array.Copy(_parserData, position, _parserData, 0, _writeIndex);
                }
                else
                {
                    Buffer.BlockCopy(_parserData, 0, parsed, parsedIndex*FrameSize, FrameSize);
                    parsedIndex++;
                }
            }
            // Frames rejected for a bad header leave the array partly unused, so it is trimmed to
            // the frames actually found.
            if (parsedIndex != parsedBytes)
            {
                var temp = new byte[parsedIndex*FrameSize];
                Array.Copy(parsed, temp, parsedIndex*FrameSize);
                return temp;
            }

            return parsed;
        }

        /// <summary>
        ///     Attempts to match header
        /// </summary>
        /// <param name="source">the array to search in</param>
        /// <returns>Position of the header, or 0 if it is not found</returns>
        private int MatchTest(byte[] source)
        {
            int index = 0;
            // Index 0 cannot match here, since the caller only searches after the full header
            // failed there; near the end only the bytes that remain are compared, so a header cut
            // off by the frame's end counts as a match and is kept for the next bytes.
            for (; index < source.Length; index++)
            {
                int location = Array.IndexOf(source, _header[0], index);
                if (location == -1)
                {
                    // The header's first byte does not occur from here on, so 0 is returned, which
                    // the caller treats as no match.
                    index = 0;
                    break;
                }
                index = location;

                // check if we are at the end of the array
                int remainingLength = source.Length - location;
                if (remainingLength > _header.Length)
                {
                    remainingLength = _header.Length;
                }

                var temp = new byte[remainingLength];
                Array.Copy(source, index, temp, 0, remainingLength);

                if (temp.SequenceEqual(_header.Take(remainingLength)))
                {
                    break;
                }
            }

            return index;
        }
    }
}
