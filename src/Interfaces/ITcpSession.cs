/*
 * One TCP connection to a remote endpoint: Start begins it, TriggerSend prompts sending, Close
 * ends it, and events report acknowledgements, received or lost messages and socket closure.
 */
using System;
using System.Net;

namespace ELRONEX.Core.Networking.Interfaces
{
    public interface ITcpSession
    {
        IPEndPoint RemoteEndPoint { get; }

        event EventHandler AcknowledgeReceivedEvent;

        event EventHandler SocketClosedEvent;

        event EventHandler MessageReceivedEvent;

        event EventHandler MessageLostEvent;

        Boolean Active { get; }
        void TriggerSend();

        void Start();

        ISocket Socket { get; }

        void Close();
    }
}
