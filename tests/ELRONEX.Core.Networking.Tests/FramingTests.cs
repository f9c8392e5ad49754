using System;
using System.Collections.Generic;
using System.Linq;
using ELRONEX.Core.Networking.Utils;
using IntegrityTools;
using Xunit;

namespace ELRONEX.Core.Networking.Tests
{
    public class FramingTests
    {
        private static readonly DateTime Start = new DateTime(2026, 1, 1);
        private readonly ELRONEXMessageParser parser;

        public FramingTests()
        {
            parser = Parser(100);
        }

        private static ELRONEXMessageParser Parser(int segmentSize)
        {
            var crc = new CRCCalculator();
            return new ELRONEXMessageParser(segmentSize, new ByteParser(),
                new MessageAssembler(1000, crc, new ListLogger()), new MessageDisassembler(crc));
        }

        private static byte[] Payload(int length) => Enumerable.Range(0, length).Select(i => (byte) (i * 7)).ToArray();

        private List<AssembledMessage> Receive(DateTime time, params byte[][] chunks)
        {
            var data = chunks.SelectMany(c => c).ToArray();
            return parser.GetCompletedMessages(time, data, data.Length).ToList();
        }

        /// <summary>A copy of the frame with a header field changed and its CRC made valid again.</summary>
        private static byte[] Reframed(byte[] frame, int offset, byte[] value)
        {
            var copy = (byte[]) frame.Clone();
            value.CopyTo(copy, offset);
            BitConverter.GetBytes(new CRCCalculator().CRCCalc(0, copy.Skip(6).ToArray())).CopyTo(copy, 4);
            return copy;
        }

        [Fact]
        public void SegmentsAndReassemblesInAndOutOfOrder()
        {
            var payload = Payload(250);
            var frames = parser.SegmentData(payload, 7).ToArray();

            Assert.Equal(3, frames.Length);
            Assert.All(frames, f => Assert.Equal(118, f.Length));
            Assert.Equal(118, parser.FrameSize);

            var inOrder = Assert.Single(Receive(Start, frames));
            Assert.Equal(7, inOrder.MessageIdentifier);
            Assert.Equal(payload, inOrder.Message);

            var outOfOrder = Assert.Single(Receive(Start, frames[2], frames[0], frames[1]));
            Assert.Equal(payload, outOfOrder.Message);
        }

        [Fact]
        public void MessageOfMoreThan65535FramesComesBackWhole()
        {
            var smallFrames = Parser(1);
            var payload = Payload(65537);

            var frames = smallFrames.SegmentData(payload, 2).SelectMany(f => f).ToArray();

            var message = Assert.Single(smallFrames.GetCompletedMessages(Start, frames, frames.Length));
            Assert.Equal(payload, message.Message);
        }

        [Fact]
        public void BytesBeforeAHeaderAreSkipped()
        {
            var frames = parser.SegmentData(Payload(150), 3).ToArray();

            var message = Assert.Single(Receive(Start, new byte[] { 1, 2, 0xAA, 0xAA, 5 }, frames[0], frames[1]));
            Assert.Equal(Payload(150), message.Message);
        }

        [Fact]
        public void FramesFailingTheirCrcOrHeaderChecksAreDropped()
        {
            var frame = parser.SegmentData(Payload(50), 4).Single();
            var corrupted = (byte[]) frame.Clone();
            corrupted[40] ^= 0xFF;
            var bad = new[]
            {
                corrupted,
                Reframed(frame, 8, BitConverter.GetBytes(0u)),      // piece number 0
                Reframed(frame, 8, BitConverter.GetBytes(2u)),      // piece number above the count
                Reframed(frame, 12, BitConverter.GetBytes(0u)),     // piece count 0
                Reframed(frame, 16, BitConverter.GetBytes((ushort) 101)) // more data than a segment
            };

            foreach (var b in bad)
                Assert.Empty(Receive(Start, b));
            Assert.Equal(Payload(50), Assert.Single(Receive(Start, frame)).Message);
        }

        [Fact]
        public void ExpiredPartialMessagesAreCleared()
        {
            var frames = parser.SegmentData(Payload(150), 5).ToArray();
            Assert.Empty(Receive(Start, frames[0]));

            Assert.False(parser.ClearBuffers(Start.AddMilliseconds(1000)));
            Assert.True(parser.ClearBuffers(Start.AddMilliseconds(1001)));
            Assert.Empty(Receive(Start.AddMilliseconds(1001), frames[1]));
        }
    }
}
