/*
 * Manages a session for messages of type T: queues messages and heartbeats, and either connects
 * from an existing socket, connects to an endpoint, or listens on ListenPort for a peer. Its
 * events forward session traffic and report session creation, closure and changes of destination
 * address.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace ELRONEX.Core.Networking.Interfaces
{
    public interface ITcpSessionManager<T> : IDisposable where T : class
    {
        event EventHandler AcknowledgeReceivedEvent;
        event EventHandler DestinationAddressChangedEvent;
        event EventHandler MessageReceivedEvent;
        event EventHandler MessageLostEvent;
        event EventHandler SessionCreatedEvent;
        event EventHandler SessionClosedEvent;

        bool ActiveConnection { get; }

        bool HasMessagesQueued { get; }

        IPEndPoint RemoteEndPoint { get; }

        int ListenPort { get; }

        void AddMessage(T message);
        void SendHeartbeat();

        void EstablishConnection(ISocket socket);

        void EstablishConnection(IPEndPoint endpoint);

        bool StartListening();

        void CloseSession();
    }
}
