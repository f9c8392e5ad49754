/*
 * Time-protocol header values for leap indicator, association mode and stratum, each member pinned
 * to an explicit integer so casts to and from numbers stay fixed.
 */
namespace ELRONEX.Core.Networking
{
    public enum _LeapIndicator
    { 
        NoWarning = 0,
        LastMinute61 = 1,
        LastMinute59 = 2,
        Alarm = 3
    }

    public enum _Mode
    { 
        SymmetricActive = 0,
        SymmetricPassive = 1,
        Client = 2,
        Server = 3,
        Broadcast = 4,
        Unknown = 5
     }

    public enum _Stratum
    { 
        Unspecified = 0,
        PrimaryReference = 1,
        SecondaryReference = 2,
        Reserved = 3
     }
}
