/*
 * Contract for rebuilding whole messages from timestamped segments: callers set segment and header
 * sizes, append data, then collect completed messages.
 */
using System;
using System.Collections.Generic;

namespace ELRONEX.Core.Networking.Interfaces
{
    public interface IMessageAssembler
    {
        void SetSegmentSize(int segmentSize);
        void SetHeaderSize(int headerSize);

        void AppendData(DateTime time, byte[] dataBytes);

        IEnumerable<AssembledMessage> GetCompleteMessages();

        bool ClearBuffers(DateTime time);
        void ClearBuffers();
    }
}
