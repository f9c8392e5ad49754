/*
 * Holds a pending queue of outgoing messages, and AppendToQueue flags heartbeats apart from
 * ordinary messages.
 */
using ELRONEX.Core.Networking.Utils;

namespace ELRONEX.Core.Networking.Interfaces
{
    public interface INetworkQueueHandler<T> where T : class
    {
        bool HasMessagesQueued { get; }

        PendingQueue<T> NetworkQueue { get; }

        bool AppendToQueue(T message, bool isHeartbeat);
    }
}
