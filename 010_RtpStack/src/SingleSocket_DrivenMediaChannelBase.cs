/*
 * Base for a media channel driven by a shared IMediaChannelDriver. The channel is on the driver
 * only while it has an owner and is either started or of a kind driven when stopped. Start stores
 * the start condition, runs OnStart and only then sets IsStarted; Stop runs OnStop first. The
 * IsStarted and Owner setters share one lock and do the driver registration.
 */
using BuildingBlocksForThreadedDesigns.Extensions;
using System;
using System.Net.Sockets;

namespace RtpStack
{
    public abstract class SingleSocket_DrivenMediaChannelBase
        : IMediaStreamChannel
    {
        private object _lock;
        private IMediaStream _owner;
        private bool _isStarted;

        protected DateTime StartTime;
        protected DateTime StopTime;
        protected abstract void OnStart();
        protected abstract void OnStop();

        /// <summary>
        /// Receivers return true and stay on the driver while stopped; transmitters return false.
        /// </summary>
        protected abstract bool IsDrivenWhenStopped { get; }

        public TimeSpan ChannelTime
        {
            get
            {
                // Before any start both times are DateTime.MinValue, so the result is zero.
                return IsStarted ? DateTime.Now - StartTime
                                 : StopTime - StartTime;
            }
        }

        public IMediaChannelStartCondition StartCondition { get; private set; }
        /// <summary>
        /// If OnStart throws, IsStarted stays false and the channel is not added to the driver.
        /// </summary>
        public void Start(IMediaChannelStartCondition start_condition)
        {
            StartCondition = start_condition;
            OnStart();
            StartTime = DateTime.Now;
            IsStarted = true;

            Logging.LogServices.Log.EnqueueInfoMessage(
                "Start SingleSocket_DrivenMediaChannelBase");
        }

        public void Stop()
        {
            OnStop();
            StopTime = DateTime.Now;
            IsStarted = false;

            Logging.LogServices.Log.EnqueueInfoMessage(
                "Stop SingleSocket_DrivenMediaChannelBase");
        }

        public virtual void Close()
        {
            // Clearing the owner first takes the channel off the driver before Stop runs.
            Owner = null;
            Stop();
        }

        public bool IsStarted
        {
            get { return _isStarted; }
            private set
            {
                lock (_lock)
                {
                    if (value != _isStarted)
                    {
                        _isStarted = value;
                        if (_isStarted)
                        {
                            // Channels driven when stopped are already registered through Owner,
                            // so starting adds only the other kind.
                            if (!IsDrivenWhenStopped
                                && _owner != null)
                            {
                                Driver.AddChannel(this);
                            }
                        }
                        else
                        {
                            if (!IsDrivenWhenStopped)
                            {
                                Driver.RemoveChannel(this);
                            }
                        }
                    }
                }
            }
        }

        public IMediaStream Owner
        {
            get { return _owner; }
            set
            {
                lock (_lock)
                {
                    if (_owner != value)
                    {
                        if (_owner != null)
                        {
                            // Removal is called whenever an owner is replaced, whether or not the
                            // channel was registered.
                            Driver.RemoveChannel(this);
                        }

                        _owner = value;

                        if (_owner != null)
                        {
                            if (IsStarted || IsDrivenWhenStopped)
                            {
                                Driver.AddChannel(this);
                            }
                        }
                    }
                }
            }
        }
        public IMediaChannelDriver Driver { get; private set; }


        public SingleSocket_DrivenMediaChannelBase(
            IMediaChannelDriver driver
            )
        {
            Driver = driver;
            _lock = new object();

            StartTime = DateTime.MinValue;
            StopTime = DateTime.MinValue;
        }


        public abstract UInt16 PacketSeqNo { get; set; }
        public abstract UInt32 SSRC { get; set; }
    }
}
