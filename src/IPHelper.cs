/*
 * Reports whether the adapter named at construction is up. It asks the Win32 IP Helper API for the
 * IPv4 adapter list and passes the filled unmanaged buffer to IsDeviceUp. IsConnected sizes the
 * buffer for one record, retries once with the size the API reports, and frees the buffer
 * afterward. The nested struct mirrors the native adapter record in sequential layout, so its
 * field order and sizes must match for marshalling.
 */
using System;
using System.Runtime.InteropServices;
using ELRONEX.Networking.Interfaces;



namespace ELRONEX.Core.Networking
{
    public partial class IPHelper: IIPHelper
    {
        public IPHelper(string deviceName)
        {
            this.DeviceName = deviceName;
        }


        #region IIPHelper Members.

        public string DeviceName { get; private set; }

        public bool IsConnected()
        {
            bool result = false;
            // The buffer starts with room for a single record, so larger adapter data makes the
            // first call return Win_Error_Buffer_Overflow and write the required byte count into
            // buflen.
            uint buflen =
	            (uint) Marshal.SizeOf(typeof (IP_ADAPTER_ADDRESSES));
			
            IntPtr ptr = Marshal.AllocHGlobal((int) buflen);

            // Family 2 is AF_INET, so only IPv4 addresses are returned; flag 0 requests the
            // default address lists.
            var ret = GetAdaptersAddresses(2, // Family
                                           0, // Flags 
                                           IntPtr.Zero, // reserved
                                           ptr, // Buffer
                                           ref buflen);

            // Need to reallocate memory and add required buffer size if failed with right error
            if (ret == IPHelperErrors.Win_Error_Buffer_Overflow)
            {
                // ReAllocHGlobal may move the block, so ptr must be replaced; buflen now holds the
                // size the first call reported.
                ptr = Marshal.ReAllocHGlobal(ptr, new IntPtr(buflen));
                ret = GetAdaptersAddresses(2, // Family
                                           0, // Flags 
                                           IntPtr.Zero, // reserved
                                           ptr, // Buffer
                                           ref buflen);
            }


            // On any other status the adapter counts as not connected.
            if (ret == IPHelperErrors.Error_Success)
            {
                result = IsDeviceUp(ptr);
            }
            Marshal.FreeHGlobal(ptr);

            return result;
        }

        #endregion


        #region Native Call
        /// <summary>
        /// Returns the Win32 status code as IPHelperErrors; bufferLength carries the buffer size in
        /// and, on overflow, the required size out.
        /// </summary>
        [DllImport("iphlpapi.dll")]
        private static extern IPHelperErrors GetAdaptersAddresses(
			UInt32 family,
			UInt32 flags,
			IntPtr reserved,
			IntPtr pAdapterAdresses,
			ref UInt32 bufferLength);

		#endregion
        #region Native Interop Structures
        // ReSharper disable InconsistentNaming
        // ReSharper disable UnassignedField.Global
        // ReSharper disable NotAccessedField.Global
        [StructLayout(LayoutKind.Sequential)]
        private struct IP_ADAPTER_ADDRESSES
        {
            /// <summary>
            /// Overlays the native Length and IfIndex pair as one 64-bit value, which also gives
            /// the struct 8-byte alignment.
            /// </summary>
            public readonly ulong Alignment;
            public readonly IntPtr Next;
            public readonly IntPtr AdapterName;
            public IntPtr FirstUnicastAddress;
            public readonly IntPtr FirstAnycastAddress;
            public readonly IntPtr FirstMulticastAddress;
            public readonly IntPtr FirstDnsServerAddress;
            [MarshalAs(UnmanagedType.LPWStr)]
            public readonly string DnsSuffix;
            [MarshalAs(UnmanagedType.LPWStr)]
            public readonly string Description;
            [MarshalAs(UnmanagedType.LPWStr)]
            public readonly string FriendlyName;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public readonly byte[] PhysicalAddress;
            public readonly uint PhysicalAddressLength;

            // Bit Field ..
            // ULONG DdnsEnabled : 1;
            // ULONG RegisterAdapterSuffix : 1;
            // ULONG Dhcpv4Enabled : 1;
            // ULONG ReceiveOnly : 1;
            // ULONG NoMulticast : 1;
            // ULONG Ipv6OtherStatefulConfig : 1;
            // ULONG NetbiosOverTcpipEnabled : 1;
            // ULONG Ipv4Enabled : 1;
            // ULONG Ipv6Enabled : 1;
            // ULONG Ipv6ManagedAddressConfigurationSupported : 1;
            public readonly uint Flags;
            public readonly uint Mtu;
            public readonly InterfaceType IfType;
            public readonly IfOperStatus OperationalStatus;
            /// <summary>
            /// Fills the four bytes between OperationalStatus and ZoneIndices so later offsets line
            /// up with the native record.
            /// </summary>
            private readonly uint Padding;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public readonly uint[] ZoneIndices;
			public readonly IntPtr FirstPrefix;
        };
        #endregion
        // ReSharper restore UnassignedField.Global
        // ReSharper restore NotAccessedField.Global
        // ReSharper restore InconsistentNaming
    }
}
