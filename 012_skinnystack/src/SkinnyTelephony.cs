/*
 * Presents the telephony interface on top of one SkinnyStack that it creates and owns.
 * Registration and call requests are checked for a Skinny line configuration, then passed to the
 * stack on its core dispatcher. The stack's emerged calls are raised again as InboundCall with
 * this object as sender. Audio pipeline defaults, the RTP port range and shutdown are passed
 * straight through to the stack. UccmAddress and UccmPort have to be set before MakeRegistration,
 * because that call reads them.
 */
using System;

using BuildingBlocksForThreadedDesigns;
using BuildingBlocksForThreadedDesigns.Extensions;
using BuildingBlocksForThreadedDesigns.General;
using HeartBeat;
using DomainModel;
using RtpStack;
using RtpStack.Audio;

using skinny_stack.Core;
using skinny_stack.Transport;
using skinny_stack.TelephonyModel;

namespace skinny_stack
{
    public class SkinnyTelephony : ITelephony
    {
        #region Private fields

        private SkinnyStack _skinnyStack;

        #endregion

        #region Methods
        public ILineRegistration MakeRegistration(ITelephonyLineConfiguration telephony_line_configuration)
        {
            var skinny_configuration = telephony_line_configuration as SkinnyLineConfiguration;
            // A null configuration, any type other than SkinnyLineConfiguration, or a blank device
            // id is rejected before the dispatcher is touched.
            if (skinny_configuration == null || string.IsNullOrWhiteSpace(skinny_configuration.DeviceId))
            {
                throw new ArgumentException("telephony_configuration must have a SkinnyConfiguration type and telephony_configuration.DeviceId must be a non-empty, non-whilespace string.");
            }

            SkinnyLineRegistration result = null;
            // The stack is used only on its core dispatcher. result is read right after Invoke
            // returns, so this depends on the lambda having run by then.
            _skinnyStack.UaCoreDispatcher.Invoke(new Action(() =>
                {
                    // CreateSkinnyClient returns the existing client for a device id if that
                    // client is registered and builds a new one otherwise; it gives null when the
                    // server address neither parses nor resolves.
                    result = new SkinnyLineRegistration(
                        _skinnyStack.CreateSkinnyClient(UccmAddress, UccmPort, skinny_configuration.DeviceId, skinny_configuration.DeviceType) 
                        );
                }));

            return result;
        }

        public ICall MakeCall(ITelephonyLineConfiguration telephony_line_configuration, string target_number)
        {
            var skinny_configuration = telephony_line_configuration as SkinnyLineConfiguration;
            if (skinny_configuration == null || string.IsNullOrWhiteSpace(skinny_configuration.DeviceId))
            {
                throw new ArgumentException("telephony_configuration must have a SkinnyConfiguration type and telephony_configuration.DeviceId must be a non-empty, non-whilespace string.");
            }

            if (string.IsNullOrWhiteSpace(target_number))
            {
                throw new ArgumentException("target_number must be a non-empty, non-whilespace string.");
            }

            ICall result = null;
            _skinnyStack.UaCoreDispatcher.Invoke(new Action(() =>
            {
                // CreateCall logs an error and returns null when no client exists for the device
                // id, so a line that was never passed to MakeRegistration yields a null call.
                result = _skinnyStack.CreateCall(skinny_configuration.DeviceId, target_number);
            }));

            return result;
        }
        #endregion

        #region Subscribe before registering to receive incoming call notification
        public event EventHandler<InboundCallEventArgs> InboundCall
        {
            add
            {
                lock (_eventLock)
                {
                    _emergedCallEvent += value;
                }
            }
            remove
            {
                lock (_eventLock)
                {
                    _emergedCallEvent -= value;
                }
            }
        }

        /// <summary>
        /// Raises the stack's emerged call again with this object as sender, under the same lock
        /// that guards subscription.
        /// </summary>
        private void _handleEmergedCall(object sender, InboundCallEventArgs e)
        {
            lock (_eventLock)
            {
                _emergedCallEvent.Raise(this, e);
            }
        }

        private object _eventLock = new object();
        private EventHandler<InboundCallEventArgs> _emergedCallEvent;
        #endregion

        #region Media pipelining
        /** This object is not complete and throws away the audio pipeline specifications to 
         * reset the audio transmitter and audio receiver of phone objects every time they change */
        public IMediaPipelineFactory<AudioStreamTransmitterType> DefaultAudioTransmitterSpec
        {
            get { return _skinnyStack.DefaultAudioTransmitterSpec; }
            set { _skinnyStack.DefaultAudioTransmitterSpec = value; }
        }

        public IMediaPipelineFactory<AudioStreamReceiverType> DefaultAudioReceiverSpec
        {
            get { return _skinnyStack.DefaultAudioReceiverSpec; }
            set { _skinnyStack.DefaultAudioReceiverSpec = value; }
        }
        #endregion

        public string UccmAddress { get; set; }
        public int UccmPort { get; set; }

        public IDispatcher UaCoreDispatcher
        {
            get { return _skinnyStack.UaCoreDispatcher; }
        }

        /// <summary>
        /// The stack caches one media factory per network interface, so a new range applies only to
        /// interfaces that get their first factory after this call.
        /// </summary>
        public void SetRtpPortRange(UInt16 rtp_port_range_low_bound, UInt16 rtp_port_range_high_bound, bool use_even_ports = true)
        {
            _skinnyStack.SetRtpPortRange(rtp_port_range_low_bound, rtp_port_range_high_bound, use_even_ports);
        }

        public void ShutDown()
        {
            _skinnyStack.ShutDown();
        }

        #region Constructor
        public SkinnyTelephony()
        {
            _skinnyStack = new SkinnyStack();
            _skinnyStack.EmergedCall += _handleEmergedCall;
        }
        #endregion
    }
}
