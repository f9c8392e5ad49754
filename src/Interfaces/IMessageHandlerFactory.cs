/*
 * Builds message handlers bound to a given pending queue and parser, and exposes the encoder,
 * connection messages and logger the factory holds.
 */
using ELRONEX.Core.Interfaces;
using ELRONEX.Core.Networking.Utils;

namespace ELRONEX.Core.Networking.Interfaces
{
    public interface IMessageHandlerFactory<T> where T : class
    {
        IMessageEncoder<T> MessageEncoder { get; }
        IConnectionMessage<T> ConnectionMessage { get; }
        ILogger Logger { get; }

        IMessageHandler<T> CreateMessageHandler(PendingQueue<T> pendingQueue, IMessageParser messageParser);
    }
}
