/*
 * Contract for accumulating received bytes into a buffer shaped by a header and frame size.
 */
namespace ELRONEX.Core.Networking.Interfaces
{
    public interface IByteParser
    {
        byte[] AppendBytes(byte[] data, int bytesRead);
        void ClearBuffer();

        void SetFrameSize(int frameSize);

        void SetHeader(byte[] header);
    }
}
