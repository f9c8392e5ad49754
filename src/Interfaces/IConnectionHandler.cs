/*
 * Contract for taking a socket and its session through connection setup, using the pending queue
 * and message parser it is given, and raising SessionCreatedEvent when a session is created.
 */
using System;
using ELRONEX.Core.Networking.Utils;

namespace ELRONEX.Core.Networking.Interfaces
{
    public interface IConnectionHandler<T> where T : class
    {
        event EventHandler SessionCreatedEvent;

        IConnectionMessage<T> ConnectionMessage { get; }

        void HandleConnection(ISocket socket,
                              ITcpSession session,
                              PendingQueue<T> pendingQueue,
                              IMessageParser messageParser,
                              bool forceConnect);
    }
}
