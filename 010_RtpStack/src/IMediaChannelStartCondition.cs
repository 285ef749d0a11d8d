using System.Net;

namespace RtpStack
{
    public interface IMediaChannelStartCondition
    {
        /// <summary>
        /// Read only, because setting it after the channel has started has no effect.
        /// </summary>
        IPEndPoint RemoteEnd   //there is no meaning in setting start condition after channel was started
        {
            get;
        }
    }
}
