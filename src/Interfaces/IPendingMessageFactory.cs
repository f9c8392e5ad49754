/*
 * Wraps a message, its segment collection and its heartbeat flag into a PendingMessage.
 */
using System;
using System.Collections.Generic;

namespace ELRONEX.Core.Networking.Interfaces
{
    public interface IPendingMessageFactory<T> where T : class
    {
        PendingMessage<T> CreatePendingMessage(ICollection<byte[]> collection, T message, Boolean isHeartbeat);
    }
}
