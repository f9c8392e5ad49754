/*
 * The fixed texts of the string protocol: the handshake, acknowledge and heartbeat messages.
 */
namespace ELRONEX.Core.Utilities
{
    public static class Strings
    {
        public const string CONNECT = "CONNECT";
        public const string ACK = "ACK";
        public const string HEARTBEAT = "HEARTBEAT";
    }
}
