/*
 * Consumes received bytes through ProcessMessages and raises events for received messages,
 * received acknowledgements and acknowledgements that must be sent.
 */
using System;

namespace ELRONEX.Core.Networking.Interfaces
{
    public interface IMessageHandler<T> where T : class
    {
        event EventHandler AcknowledgeReceivedEvent;

        event EventHandler MessageReceivedEvent;

        event EventHandler TriggerAcknowledgeEvent;

        void ProcessMessages(byte[] buffer, int size);
    }
}
