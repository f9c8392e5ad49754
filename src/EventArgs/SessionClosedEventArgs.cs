namespace ELRONEX.Core.Networking.EventArgs
{
    /// <summary>
    ///     Fired when a session closed event has been raised
    /// </summary>
    public class SessionClosedEventArgs : System.EventArgs
    {
    }
}
