using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using RtpStack.Utils;

namespace RtpStack
{
    public class HighPerfReceiverDriver : MediaChannelDriverBase
    {
		/// <summary>
		/// Several receivers can share one socket, so each selected socket fans out to all of its
		/// receivers.
		/// </summary>
		private Dictionary<Socket, List<SingleSocket_DrivenMediaReceiver>> _socketMap;
		private List<Socket> _socketList;
		private List<Socket> _errors;

        protected override void DriveChannels(SingleSocket_DrivenMediaChannelBase[] channels)
        {
			// The collections are reused on every pass to avoid allocating each time.
			_socketMap.Clear();
			_socketList.Clear();
			_errors.Clear();

            // Assumes every channel given to this driver is a receiver; any other type throws an
            // invalid cast.
            foreach (SingleSocket_DrivenMediaReceiver channel in channels)
            {
                Socket socket = channel.Socket;
                if (socket != null)
                {
					List<SingleSocket_DrivenMediaReceiver> receivers;
					if (_socketMap.TryGetValue(socket, out receivers))
					{
						receivers.Add(channel);
					}
					else
					{
						_socketMap.Add(socket, new List<SingleSocket_DrivenMediaReceiver>{ channel });
						_socketList.Add(socket);
					}
				}
			}

            // check for data. 
            // We're waiting for 0.1 second or until any of the sockets has any data.
			try
			{
				// Select removes from _socketList the sockets that are not readable, so only ready
				// sockets remain afterwards.
				Socket.Select(_socketList, null, _errors, 100000);	// wait for un to 100.000 microseconds
			}
			catch (SocketException ex)
			{
				// NotSocket is swallowed because a socket closed by another thread makes this pass
				// empty rather than fatal.
				if (ex.SocketErrorCode != SocketError.NotSocket)
				{
					//Happens when dialog is terminated from another thread while it flushes packets.
					throw ex;
				}
			}

			//It is important to remove droppedChannels before I process any selected channels, because removing a channel will terminate the thread pumping audio packets.
			foreach (Socket socket in _errors)
			{
				_socketList.Remove(socket);
				foreach (SingleSocket_DrivenMediaReceiver channel in _socketMap[socket])
				{
					RemoveChannel(channel);
				}
			}

            // process data available for read
			foreach (Socket socket in _socketList)
			{
				foreach (SingleSocket_DrivenMediaReceiver channel in _socketMap[socket])
                {
                    if (!channel.ReceiveData())
                    {
                        #region Remove channel because error had occured
                        RemoveChannel(channel);
                        #endregion
                    }
                }
            }

        }

        #region ctor / dtor

        public HighPerfReceiverDriver() : base("High Perf Receiver Drv")
        {
            
            // Requests a 1 ms timer resolution so the driver loop's Sleep(1) stays close to 1 ms.
            if (System.Environment.OSVersion.Platform == System.PlatformID.Win32NT)
                MediaUtils.MM_BeginPeriod(1);
            
			_socketMap = new Dictionary<Socket, List<SingleSocket_DrivenMediaReceiver>>();
			_socketList = new List<Socket>();
			_errors = new List<Socket>();
        }
        #endregion
    }
}
