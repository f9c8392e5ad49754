/*
 * Manages several sessions: listens for incoming connections and opens outgoing ones by address
 * and port, raising an event for each kind.
 */
using System;

namespace ELRONEX.Core.Networking.Interfaces
{
    public interface ITcpMultiSessionManager : IDisposable
    {
        bool StartListening();

        void StopListening();

        void EstablishConnection(string address, int port);

        event EventHandler ConnectionListenEvent;

        event EventHandler ConnectionEstablishedEvent;
    }
}
