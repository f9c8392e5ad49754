/*
 * Holds one outgoing message while it waits for acknowledgement: the frames to send, the original
 * object and whether it is a heartbeat. It also carries the attempt count and last-send time,
 * which SessionHandler updates after each send.
 */
using System;
using System.Collections.Generic;

namespace ELRONEX.Core.Networking
{
    public class PendingMessage<T>
        where T: class
    {
        private int _attempt;
        /// <summary>
        /// Frames as produced by segmentation. SessionHandler.SendMessage writes each byte array to
        /// the socket in collection order.
        /// </summary>
        private ICollection<byte[]> _message;
        private DateTime _timeStamp;
        private bool _heartbeat;
        private int _frameSize;
        /// <summary>
        /// Original unencoded object. It is re-encoded only for logging, and SendMessage skips that
        /// log when it is null.
        /// </summary>
        private T _data;

        public PendingMessage(ICollection<byte[]> message, int frameSize, T data, bool isHeartbeat)
        {
            Message = message;
            FrameSize = frameSize;
            Heartbeat = isHeartbeat;
            Data = data;

            Attempt = 0;
            // The default value marks a message that has never been sent. SessionHandler sends
            // such a message without waiting for the resend timeout.
            TimeStamp = default(DateTime);
        }

        public int Attempt
        {
            get { return _attempt; }
            set { _attempt = value; }
        }

        public ICollection<byte[]> Message
        {
            get { return _message; }
            private set { _message = value; }
        }

        public DateTime TimeStamp
        {
            get { return _timeStamp; }
            set { _timeStamp = value; }
        }

        public bool Heartbeat
        {
            get { return _heartbeat; }
            private set { _heartbeat = value; }
        }

        public int FrameSize
        {
            get { return _frameSize; }
            private set { _frameSize = value; }
        }

        public T Data
        {
            get { return _data; }
            private set { _data = value; }
        }
    }
}
