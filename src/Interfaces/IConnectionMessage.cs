/*
 * Supplies the fixed acknowledgement, connection and heartbeat messages, both as typed objects of
 * T and as encoded byte arrays.
 */
using ELRONEX.Core.Utilities;

namespace ELRONEX.Core.Networking.Interfaces
{    
    public interface IConnectionMessage<T> where T : class
    {
        byte[] AckMessageBytes { get; }

        byte[] ConnectionMessageBytes { get; }

        byte[] HeartbeatMessageBytes { get; }

        T HeartbeatMessage { get; }

        T ConnectionMessage { get; }

        T AcknowledgeMessage { get; }
    }
}
