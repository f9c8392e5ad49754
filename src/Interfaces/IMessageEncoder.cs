/*
 * Converts messages of type T to bytes and back again.
 */
namespace ELRONEX.Core.Networking.Interfaces
{
    public interface IMessageEncoder<T> where T : class
    {
        byte[] Encode(T message);

        T Decode(byte[] message);
    }
}
