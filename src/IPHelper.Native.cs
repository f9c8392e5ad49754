/*
 * The other part of IPHelper: the Win32 status codes and adapter record values that IsConnected
 * compares, and IsDeviceUp, which walks the adapter records that GetAdaptersAddresses wrote.
 */
using System;
using System.Runtime.InteropServices;

namespace ELRONEX.Core.Networking
{
    public partial class IPHelper
    {
        /// <summary>
        ///     Win32 status codes returned by GetAdaptersAddresses.
        /// </summary>
        private enum IPHelperErrors : uint
        {
            Error_Success = 0,
            Win_Error_Buffer_Overflow = 111
        }

        /// <summary>
        ///     IANA interface types (IF_TYPE_*): the type of IfType, whose values nothing compares.
        /// </summary>
        private enum InterfaceType : uint
        {
        }

        /// <summary>
        ///     Operational status of an adapter (IF_OPER_STATUS).
        /// </summary>
        private enum IfOperStatus : uint
        {
            Up = 1
        }

        /// <summary>
        ///     Follows the records from ptr through Next and answers whether the adapter whose
        ///     FriendlyName is DeviceName is up.
        /// </summary>
        private bool IsDeviceUp(IntPtr ptr)
        {
            while (ptr != IntPtr.Zero)
            {
                var adapter = Marshal.PtrToStructure<IP_ADAPTER_ADDRESSES>(ptr);
                if (adapter.FriendlyName == DeviceName)
                {
                    return adapter.OperationalStatus == IfOperStatus.Up;
                }
                ptr = adapter.Next;
            }
            return false;
        }
    }
}
