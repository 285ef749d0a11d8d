/*
 * Event data saying whether a sink or source stopped normally, with a message.
 */
using System;

namespace RtpStack
{
    public class SinkSourceStoppedEventArgs : EventArgs
    {
        public bool NormalStop { get; set; }
        public string Message { get; set; }
    }
}
