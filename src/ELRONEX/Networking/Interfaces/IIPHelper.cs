using System;

namespace ELRONEX.Networking.Interfaces
{
    public interface IIPHelper
    {
        String DeviceName { get; }

        Boolean IsConnected();
    }
}
