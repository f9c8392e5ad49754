/*
 * Contract for splitting a payload into segments tagged with a 16-bit send identifier, shaped by
 * header, header size and segment size.
 */
using System;
using System.Collections.Generic;

namespace ELRONEX.Core.Networking.Interfaces
{
    public interface IMessageDisassembler
    {
        ICollection<byte[]> SegmentData(byte[] data, UInt16 sendIdentifier);
        void SetHeaderSize(int size);

        void SetSegmentSize(UInt32 size);

        void SetHeader(byte[] header);
    }
}
