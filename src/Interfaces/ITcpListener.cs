/*
 * Listens on Port and raises ConnectionEvent for incoming connections or ListenInterruptedEvent
 * when listening is interrupted.
 */
using System;

namespace ELRONEX.Core.Networking.Interfaces
{
    public interface ITcpListener : IDisposable
    {
        event EventHandler ConnectionEvent;

        event EventHandler ListenInterruptedEvent;

        int Port { get; }

        bool ListenForConnections();
    }
}
