/*
 * Receiving side of the single-socket channel. ReceiveData reads one datagram from the owning
 * stream's socket, lets the STUN agent claim it, and passes anything else to HandleReceivedData.
 * The channel stays on the driver even when stopped, so datagrams, STUN traffic included, are
 * still read; the audio receiver ignores RTP until started.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace RtpStack
{
    public abstract class SingleSocket_DrivenMediaReceiver
        : SingleSocket_DrivenMediaChannelBase
    {
        private Byte[]     _buffer;
        private IPEndPoint _dummyEp;

        protected abstract void HandleReceivedData(Byte[] data);

        protected override bool IsDrivenWhenStopped { get { return true; } }

        public Socket Socket
        {
            get
            {
                var socket = default(Socket);

                var mediaStream = Owner as SingleSocketMediaStreamBase;
                if (mediaStream != null)
                {
                    socket = mediaStream.Socket;
                }

                return socket;
            }
        }


        /// <summary>
        /// Returns false only when an exception was logged. Having no owner or receiving zero bytes
        /// still counts as success.
        /// </summary>
        public bool ReceiveData()
        {
            bool result = false;

            try
            {
                var mediaStream = Owner as SingleSocketMediaStreamBase;
                if (mediaStream != null)
                {
                        // ReceiveFrom replaces remote with the sender's address, so the start
                        // condition's endpoint only supplies the initial value.
                        EndPoint remote = StartCondition == null
                                          ? _dummyEp
                                          : StartCondition.RemoteEnd;
                        Int32 received = mediaStream.Socket.ReceiveFrom(
                            _buffer, ref remote);

                        if (received > 0)
                        {
                            // The data is copied out because _buffer is reused by the next read.
                            var data = new Byte[received];
                            Array.Copy(_buffer, data, received);

                            var processedAsStun = mediaStream.StunAgent.ProcessPacketAsRequired(
                                data, remote as IPEndPoint);
                            if (!processedAsStun)
                            {
                                HandleReceivedData(data);
                            }
                        }
                }

                result = true;
            }
            catch (Exception ex)
            {
                Logging.LogServices.Log.EnqueueErrorMessage(ex.ToString());
            }

            return result;
        }

        public SingleSocket_DrivenMediaReceiver(
            IMediaChannelDriver driver
            )
            : base(driver)
        {
            // 65535 bytes covers the largest possible UDP datagram.
            _buffer = new Byte[65535];
            _dummyEp = new IPEndPoint(IPAddress.Any, 0);
        }
    }
}
