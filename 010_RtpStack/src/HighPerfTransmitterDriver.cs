/*
 * Drives transmitter channels on the base class's thread, calling SendData on each channel once
 * per pass and removing a channel as soon as it returns false.
 */
using System.Net.Sockets;
using RtpStack.Utils;

namespace RtpStack
{
    public class HighPerfTransmitterDriver : MediaChannelDriverBase
    {
        protected override void DriveChannels(SingleSocket_DrivenMediaChannelBase[] channels)
        {
            // Every channel is cast to SingleSocket_DrivenMediaTransmitter, so any other channel
            // type throws on each pass.
            foreach (SingleSocket_DrivenMediaTransmitter channel in channels)
            {
                #region Process Packets

                if (!channel.SendData())
                {
                        RemoveChannel(channel);
                }

                #endregion
            }
        }

        public HighPerfTransmitterDriver() : base("High Perf Transmitter Drv")
        {
            if (System.Environment.OSVersion.Platform == System.PlatformID.Win32NT)
                MediaUtils.MM_BeginPeriod(1);
        }
    }
}
