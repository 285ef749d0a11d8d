/*
 * Runs one background thread at above-normal priority that repeatedly hands the current channels
 * to the subclass's DriveChannels. While no channels are registered, the thread sleeps on a
 * monitor, and AddChannel and Shutdown wake it. Each pass works on a snapshot copied under the
 * lock, so channels added or removed in the meantime take effect on the next pass. This includes
 * removals made from inside DriveChannels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Net.Sockets;
using NetworkingUtils.Stun;
using Logging;
using RtpStack.Audio;

namespace RtpStack
{
    public abstract class MediaChannelDriverBase : IMediaChannelDriver
    {
        private Thread _driverThread;
        private List<SingleSocket_DrivenMediaChannelBase> _channels;
        private object _lock;
        private bool _shutdown;

		protected abstract void DriveChannels(SingleSocket_DrivenMediaChannelBase[] channels);

        private void _threadProc()
        {
            while (!_shutdown)
            {
                try
                {
                    SingleSocket_DrivenMediaChannelBase[] channels = null;
                    lock (_lock)
                    {
                        while (_channels.Count == 0 && !_shutdown)
                        {
                            Monitor.Wait(_lock);
                        }
                        if (!_shutdown)
                        {
                            channels = _channels.ToArray();
                        }
                        else
                        {
                            break;
                        }
                    }

                    // Runs outside the lock, so AddChannel and RemoveChannel on other threads
                    // never wait for a pass to finish.
                    DriveChannels(channels);

                    // allow other threads (UaCore, StunC) to work
                    Thread.Sleep(1);    //sleep min 1 ms
                }
                catch (Exception ex)
                {
                    // An exception from one pass is logged, and the loop goes on with the next
                    // pass.
                    LogServices.Log.EnqueueErrorMessage(ex.ToString());
                }
            }
        }

		public void AddChannel(SingleSocket_DrivenMediaChannelBase channel)
        {
            lock (_lock)
            {
                _channels.Add(channel);
                Monitor.PulseAll(_lock);
            }
        }

        public void RemoveChannel(SingleSocket_DrivenMediaChannelBase channel)
        {
            lock (_lock)
            {
                _channels.Remove(channel);
            }
        }

        public void Shutdown(bool join)
        {
            _shutdown = true;
            lock (_lock)
            {
                // Pulsing under the lock wakes a thread that is waiting for channels so it sees
                // the flag; a pass already running finishes before the thread exits.
                Monitor.PulseAll(_lock);
            }
            if (join)
            {
                _driverThread.Join();
            }
        }

		public MediaChannelDriverBase(string thread_name = null)
        {
            _channels = new List<SingleSocket_DrivenMediaChannelBase>();
            _lock = new object();

			if(string.IsNullOrEmpty(thread_name))
			{
				thread_name = this.GetType().Name;
			}

            _driverThread = new Thread(_threadProc);
            _driverThread.Priority = ThreadPriority.AboveNormal;
            _driverThread.Name = thread_name;
            _driverThread.Start();
        }
    }
}
