using System;

namespace ELRONEX.Core.Networking.EventArgs
{
    /// <summary>
    ///     Fired when a message has been lost (as determined by a <see cref="TimeSpan" /> or messages received number and a
    ///     timespan that has passed since last message received.)
    /// </summary>
    public class MessageLostEventArgs : System.EventArgs
    {
    }
}
