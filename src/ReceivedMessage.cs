/*
 * Pairs a receive buffer with the number of bytes actually read into it. The buffer always has the
 * full configured size, so only the first SizeOfMessage bytes hold data.
 */
namespace ELRONEX.Core.Networking
{
    public class ReceivedMessage
    {
        private byte[] _buffer;
        private int _sizeOfMessage;

        public ReceivedMessage(byte[] buffer, int sizeOfMessage)
        {
            Buffer = buffer;
            SizeOfMessage = sizeOfMessage;
        }

        public byte[] Buffer
        {
            get { return _buffer; }
            private set { _buffer = value; }
        }

        public int SizeOfMessage
        {
            get { return _sizeOfMessage; }
            private set { _sizeOfMessage = value; }
        }
    }
}
