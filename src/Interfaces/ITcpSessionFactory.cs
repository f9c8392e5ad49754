/*
 * Creates a session that pairs a socket with a message handler.
 */
namespace ELRONEX.Core.Networking.Interfaces
{
    public interface ITcpSessionFactory<T> where T : class
    {
        ITcpSession CreateTcpSession(ISocket socket, IMessageHandler<T> messageHandler);
    }
}
