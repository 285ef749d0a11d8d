/*
 * Pairs a terminal flag with a list of sub-sinks, which starts empty and is filled by callers
 * through the returned list.
 */
using System.Collections.Generic;
using RtpStack.Audio.MediaSinks;

namespace RtpStack.Audio
{
    public class MediaSinkReferences
    {
        public bool IsTerminal { get; private set; }

        public List<IMediaSink> SubSinks { get; private set; }

        public MediaSinkReferences( bool is_terminal )
        {
            IsTerminal = is_terminal;
            SubSinks = new List<IMediaSink>();
        }
    }
}
