/*
 * Moves data over a socket for one session: sends queued or single pending messages, reads bytes
 * into a ReceivedMessage, and signals lost messages.
 */
using ELRONEX.Core.Networking.Utils;
using System;

namespace ELRONEX.Core.Networking.Interfaces
{
    public interface ISessionHandler<T> where T : class
    {
        event EventHandler MessageLostEvent;

        void SendMessages(ISocket socket);

        void SendMessage(PendingMessage<T> message, ISocket socket);

        ReceivedMessage ReceiveBytes(ISocket socket);
    }
}
