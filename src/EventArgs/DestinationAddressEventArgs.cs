/*
 * Carries the IP address of a data stream to event handlers. The address is set once by the
 * constructor and is read-only afterwards; it may be null because no check is made.
 */
using System;
using System.Net;

namespace ELRONEX.Core.Networking.EventArgs
{
    /// <summary>
    ///     The destination address from a <see cref="UdpListener" /> call to Listen
    /// </summary>
    public class DestinationAddressEventArgs : System.EventArgs
    {
        /// <summary>
        ///     Initializes a new instance of the <see cref="DestinationAddressEventArgs"/> class.
        /// </summary>
        /// <param name="address">The address.</param>
        public DestinationAddressEventArgs(IPAddress address)
        {
            Address = address;
        }

        /// <summary>
        ///     The address of the data stream.
        /// </summary>
        public IPAddress Address { get; private set; }
    }
}
