/*
 * Combines segmenting and reassembly behind one contract: incoming bytes with a receive time yield
 * completed messages, and outgoing data yields segments.
 */
using System;
using System.Collections.Generic;

namespace ELRONEX.Core.Networking.Interfaces
{
    public interface IMessageParser
    {
        int FrameSize { get; }

        IEnumerable<AssembledMessage> GetCompletedMessages(DateTime time, byte[] data, int bytesRead);

        ICollection<byte[]> SegmentData(byte[] data, UInt16 sendIdentifier);

        bool ClearBuffers(DateTime time);
        void ClearBuffers();
    }
}
