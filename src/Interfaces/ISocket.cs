/*
 * Mirrors the subset of System.Net.Sockets.Socket members this layer uses, with matching
 * signatures, so callers depend on this interface rather than a concrete Socket. EndAccept returns
 * the accepted connection as another ISocket, and the Begin and End pairs follow the Socket
 * asynchronous pattern, where each End call takes the IAsyncResult returned by its Begin.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace ELRONEX.Core.Networking.Interfaces
{
    public interface ISocket : IDisposable
    {
        bool Connected { get; }

        EndPoint LocalEndPoint { get; }

        EndPoint RemoteEndPoint { get; }

        IAsyncResult BeginConnect(EndPoint remoteEP, AsyncCallback callback, object state);

        IAsyncResult BeginReceive(byte[] buffer, int offset, int size, SocketFlags socketFlags, AsyncCallback callback, object state);

        void Close();

        ISocket EndAccept(IAsyncResult asyncResult);

        void EndConnect(IAsyncResult asyncResult);

        int EndReceive(IAsyncResult asyncResult);

        int Receive(byte[] buffer, int offset, int size, SocketFlags socketFlags);

        void Shutdown(SocketShutdown how);

        int Send(byte[] buffer, int offset, int size, SocketFlags socketFlags);

        void Bind(EndPoint localEP);
    }
}
