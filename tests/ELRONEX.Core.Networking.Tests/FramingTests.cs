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

        private static ELRONEXMessageParser NewParser(int assemblerTimeout = 1000)
        {
            var crc = new CRCCalculator();
            return new ELRONEXMessageParser(100, new ByteParser(),
                new MessageAssembler(assemblerTimeout, crc, new ListLogger()), new MessageDisassembler(crc));
        }

        private static byte[] Payload(int length) => Enumerable.Range(0, length).Select(i => (byte) (i * 7)).ToArray();

        private static List<AssembledMessage> Receive(ELRONEXMessageParser parser, params byte[][] chunks)
        {
            var data = chunks.SelectMany(c => c).ToArray();
            return parser.GetCompletedMessages(Start, data, data.Length).ToList();
        }

        [Fact]
        public void SegmentsAndReassemblesInAndOutOfOrder()
        {
            var parser = NewParser();
            var payload = Payload(250);
            var frames = parser.SegmentData(payload, 7).ToArray();

            Assert.Equal(3, frames.Length);
            Assert.All(frames, f => Assert.Equal(118, f.Length));
            Assert.Equal(118, parser.FrameSize);

            var inOrder = Assert.Single(Receive(parser, frames));
            Assert.Equal(7, inOrder.MessageIdentifier);
            Assert.Equal(payload, inOrder.Message);

            var outOfOrder = Assert.Single(Receive(parser, frames[2], frames[0], frames[1]));
            Assert.Equal(payload, outOfOrder.Message);
        }
    }
}
