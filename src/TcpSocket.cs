/*
 * Wraps a Socket behind ISocket and forwards each call unchanged. The wrapper owns the socket:
 * Dispose shuts it down if connected, closes it and drops the reference, and the finalizer runs
 * the same steps. After disposal Connected reports false, and the forwarding members would
 * dereference a null socket.
 */
using System;
using System.Net;
using System.Net.Sockets;
using ELRONEX.Core.Networking.Interfaces;



namespace ELRONEX.Core.Networking
{
    public class TcpSocket : ISocket
    {
        private Socket underlyingSocket;


        public TcpSocket(Socket underlyingSocket)
        {
            this.underlyingSocket = underlyingSocket;
        }


        ~TcpSocket()
        {
            // Runs the same cleanup as Dispose when the wrapper is collected without having been
            // disposed.
            Dispose();
        }

        #region ISocket Members


        public bool Connected
        {
            // The null check makes this return false after Dispose instead of throwing.
            get { return underlyingSocket != null && underlyingSocket.Connected; }
        }

        public EndPoint LocalEndPoint
        {
            get { return underlyingSocket.LocalEndPoint; }
        }

        public EndPoint RemoteEndPoint
        {
            get { return underlyingSocket.RemoteEndPoint; }
        }

        public void Dispose()
        {
            if (underlyingSocket != null)
            {
                try
                {
                    if (underlyingSocket.Connected)
                    {
                        try
                        {
                            // Errors from Shutdown are ignored so Close still runs.
                            underlyingSocket.Shutdown(SocketShutdown.Both);
                        }
                        catch (SocketException)
                        {
                        }
                    }
                    underlyingSocket.Close();
                }
                catch (ObjectDisposedException)
                {
                }
                finally
                {
                    // Cleared in every case, so a second Dispose or the finalizer finds null and
                    // does nothing.
                    underlyingSocket = null;
                }
            }
        }

        #endregion


        #region Methods.

        public IAsyncResult BeginConnect(EndPoint remoteEP, AsyncCallback callback, object state)
        {
            return underlyingSocket.BeginConnect(remoteEP, callback, state);
        }

        public IAsyncResult BeginReceive(byte[] buffer, int offset, int size, SocketFlags socketFlags,
                                         AsyncCallback callback, object state)
        {
            // Completion must be finished with EndReceive on this wrapper, which returns the
            // number of bytes read.
            return underlyingSocket.BeginReceive(buffer, offset, size, socketFlags, callback, state);
        }

        public void Close()
        {
            underlyingSocket.Close();
        }

        public ISocket EndAccept(IAsyncResult asyncResult)
        {
            // Each accepted socket gets its own wrapper, which then owns and disposes it
            // independently of this one.
            return new TcpSocket(underlyingSocket.EndAccept(asyncResult));
        }

        public void EndConnect(IAsyncResult asyncResult)
        {
            underlyingSocket.EndConnect(asyncResult);
        }

        public int EndReceive(IAsyncResult asyncResult)
        {
            return underlyingSocket.EndReceive(asyncResult);
        }

        public int Receive(byte[] buffer, int offset, int size, SocketFlags socketFlags)
        {
            return underlyingSocket.Receive(buffer, offset, size, socketFlags);
        }

        public void Shutdown(SocketShutdown how)
        {
            underlyingSocket.Shutdown(how);
        }

        public int Send(byte[] buffer, int offset, int size, SocketFlags socketFlags)
        {
            return underlyingSocket.Send(buffer, offset, size, socketFlags);
        }

        public void Bind(EndPoint localEP)
        {
            underlyingSocket.Bind(localEP);
        }
    }

    #endregion
}
