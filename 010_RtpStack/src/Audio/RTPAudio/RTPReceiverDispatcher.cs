/*
 * The constructor starts a background thread at above-normal priority, and it loops until
 * Shutdown. Each pass copies the receiver list under its lock, asks every due receiver for one
 * frame, then sleeps a millisecond. Add and Remove may run on any thread, and Shutdown blocks
 * until the current pass ends.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using Logging;

namespace RtpStack.Audio.RTPAudio
{
    /// <summary>
    /// One thread that plays out every added receiver's jitter buffer at the frame rate: a
    /// receiver is due when LastPacketTimeTicks + Delay has passed, and each frame taken moves
    /// that time on by Delay.
    /// </summary>
    public class RTPReceiverDispatcher
    {
        private List<AudioRtpReceiverBase> _receivers;
        private Thread _thread;
        private volatile bool _shutdown;

        private void _threadProc()
        {
            while (!_shutdown)
            {
                AudioRtpReceiverBase[] receivers;
                lock (_receivers)
                {
                    // The copy lets Add and Remove proceed while receivers are polled, so a
                    // receiver removed mid-pass may still be served once more.
                    receivers = _receivers.ToArray();
                }

                foreach (var receiver in receivers)
                {
                    try
                    {
                        // The check compares DateTime ticks with LastPacketTimeTicks plus Delay,
                        // so Delay is in ticks. A lagging receiver catches up only one frame per
                        // pass.
                        if (DateTime.Now.Ticks >= receiver.LastPacketTimeTicks + AudioRtpReceiverBase.Delay)
                        {
                            receiver.GetPacketFromJitterBuffer();
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure in one receiver is logged and the loop goes on, so the other
                        // receivers keep playing.
                        LogServices.Log.EnqueueErrorMessage(ex.ToString());
                    }
                }

                Thread.Sleep(1);
            }
        }

        public void Add(AudioRtpReceiverBase receiver)
        {
            lock (_receivers)
            {
                // A receiver added twice is kept once, so it is served at most once per pass.
                if (!_receivers.Contains(receiver))
                    _receivers.Add(receiver);
            }
        }

        public void Remove(AudioRtpReceiverBase receiver)
        {
            lock (_receivers)
            {
                _receivers.Remove(receiver);
            }
        }

        public void Shutdown()
        {
            _shutdown = true;
            _thread.Join();
        }

        public RTPReceiverDispatcher()
        {
            _receivers = new List<AudioRtpReceiverBase>();
            _thread = new Thread(_threadProc);
            _thread.IsBackground = true;
            _thread.Priority = ThreadPriority.AboveNormal;
            _thread.Name = "RTP Receiver Dispatcher";
            _thread.Start();
        }
    }
}
