/*
 * Sending side of the single-socket channel: SendData passes the owning stream's socket to the
 * subclass's OnSendData and logs any exception, returning false. With no owner it sends nothing
 * but still returns true. Transmitters are on the driver only while started.
 */
using System.Net.Sockets;

namespace RtpStack
{
    public abstract class SingleSocket_DrivenMediaTransmitter
        : SingleSocket_DrivenMediaChannelBase
    {
        protected abstract void OnSendData(Socket s);

        protected override bool IsDrivenWhenStopped { get { return false; } }

        public bool SendData()
        {
            var result = false;

            try
            {
                var mediaStream = Owner as SingleSocketMediaStreamBase;
                if (mediaStream != null)
                {
                    OnSendData(mediaStream.Socket);
                }

                result = true;
            }
            catch (System.Exception ex)
            {
                Logging.LogServices.Log.EnqueueErrorMessage(ex.ToString());
            }

            return result;
        }

        public SingleSocket_DrivenMediaTransmitter(
            IMediaChannelDriver driver
            )
            : base(driver)
        {
        }
    }
}
