/*
 * Tracks one SCCP call on a device line and translates between the protocol and a generic call
 * model. Commands such as Answer, Hold and Hangup become softkey packets sent through the context.
 * The protocol state pushed into SccpCallState is mapped to CallState and raised as StateChanged.
 * An outbound call starts with zero line and call ids and a queued number; UpdateRequisites later
 * supplies real ids and sends the digits. Media is built in AcknowledgeReceiveChannel and started
 * in StartMedia, and the call becomes Active only once it is Connected and both audio directions
 * have started.
 */
using System;
using BuildingBlocksForThreadedDesigns.Extensions;
using DomainModel;
using Logging;
using RtpStack;
using RtpStack.Audio;
using skinny_stack.Core;
using skinny_stack.PacketModels;
using BuildingBlocksForThreadedDesigns.General;
using System.Net;

namespace skinny_stack.TelephonyModel
{
    public class SkinnyCall : ICall 
    {
        /// <summary>
        /// Has an empty body, so every debug message routed through it is dropped, although its
        /// arguments are still evaluated at each call site.
        /// </summary>
        private void _degugLogMessage(string format, params object[] args)
        {
        }
        // If _numberToDial != null we should start SCCP call
        internal SkinnyCall(ISkinnyCallContext context, string local_device_id, int line_instance, int call_id) 
        {
            _context = context;
            _localDeviceId = local_device_id;
            _lineInstance = line_instance;
            _callId = call_id;
            // The id returned by ToString embeds the call id as eight hex digits, e.g. call id 255
            // gives SkinnyCallx000000FF.
            _str_id = string.Format("SkinnyCallx{0:X8}", _callId);
        }
        
        // If _numberToDial == null means that SccpLocalUser sent us the 
        // packet which initiated this call
        internal SkinnyCall(ISkinnyCallContext context, string local_device_id, string number_to_dial)
        {
            _context = context;
            _localDeviceId = local_device_id;
            // Line instance and call id stay 0 until UpdateRequisites supplies real ones, so the
            // NewCall softkey sent by Run carries these zeros.
            _lineInstance = 0;
            _callId = 0; 
            _numberToDial = number_to_dial;
            // A temporary id such as SkinnyCallTmp<1234> for number 1234 is used until
            // UpdateRequisites renames the call by its call id.
            _str_id = string.Format("SkinnyCallTmp<{0}>", number_to_dial);
        }
        
        public void SetLocalLineId(string local_line_id)
        {
            _localLineId = local_line_id;
        }

        internal void SetRemoteLineId(string remote_line_id)
        {
            _remoteLineId = remote_line_id;
        }
        
        private void _createMedia()
        {
            // Any stream left from an earlier receive channel is closed and disposed first, so a
            // repeated open replaces it instead of keeping two streams alive.
            _stopAndDisposeMedia();
            AudioStream = _context.GetAudioStream();
        }

        private void _stopAndDisposeMedia()
        {
            if (AudioStream != null)
            {
                // Both directions are closed before disposal, and the property is then nulled so
                // _isChannelReady, StartMedia, StopMedia and ProcessDTMFSymbol treat the call as
                // having no media.
                AudioStream.Receiver.Close();
                AudioStream.Transmitter.Close();
                AudioStream.Dispose();
                AudioStream = null;
            }
        }

        bool _isChannelReady()
        {
            // Active needs both halves: Connected signalling plus a started receiver and
            // transmitter. Whichever arrives last promotes the call, which is why this check runs
            // in the Connected case and again at the end of StartMedia.
            return SccpCallState == SkinnyCallState.Connected && 
                AudioStream != null && AudioStream.Receiver != null && AudioStream.Receiver.IsStarted && 
                AudioStream.Transmitter != null && AudioStream.Transmitter.IsStarted;
        }
        
        public void Answer()
        {            
            // AlertingInbound is entered only from the RingIn protocol state; calling Answer in
            // any other state throws instead of sending.
            if (CallState.AlertingInbound == State) 
            {
                _context.SendPacket(new SkinnyPacket_SoftKeyEvent(SkinnySoftKey.Answer, _lineInstance, _callId));
            }
            else 
            {
                throw new Exception(ToString() + ": Answer() can only be called in AlertingInbound state");
            }
        }
        
        public void Hangup()
        {
            // There is no state check: EndCall is sent in any state, and before UpdateRequisites
            // it carries line instance and call id 0.
            _context.SendPacket(new SkinnyPacket_SoftKeyEvent(SkinnySoftKey.EndCall, _lineInstance, _callId)); 
        }

        public void Hold()
        {
            // Hold is allowed only while Active, just as Unhold below requires Held; otherwise an
            // exception is thrown and no packet is sent.
            if (CallState.Active == State)
            {
                _context.SendPacket(new SkinnyPacket_SoftKeyEvent(SkinnySoftKey.Hold, _lineInstance, _callId)); 
            }
            else 
            {
                throw new Exception(ToString() + ": Hold() can only be called in Active state");
            }
        }

        public void Unhold()
        {
            if (CallState.Held == State)
            {
                _context.SendPacket(new SkinnyPacket_SoftKeyEvent(SkinnySoftKey.Resume, _lineInstance, _callId)); 
            }
            else 
            {
                throw new Exception(ToString() + ": Unhold() can only be called in Held state");
            }
        }

        public string RemoteLineId
        {
            get { return _remoteLineId; }
        }

        public string LocalLineId
        {
            // Returns the device id given at construction, which is the line configuration id that
            // 002 routes calls by, not the value stored by SetLocalLineId.
            get { return _localDeviceId; }
        }
        
        public CallState State 
        {
            get { return _state; }

            private set 
            {
                // Events fire only on a real change. The raise happens under _eventLock, so
                // handlers run synchronously on the thread that set SccpCallState and cannot be
                // added or removed during the raise.
                if(_state != value) 
                {
                    CallState old_state = _state;
                    _state = value;
                    lock (_eventLock)
                    {
                        // The reason text combines Status with the last received packet, read by
                        // casting the context to SkinnyClient.
                        _stateChangedEvent.Raise(this, new StateChangeEventArgs<CallState>(old_state, value, 
                            string.Format("{0}. Last received packet : {1}", Status, (_context as SkinnyClient).LastReceivedPacket)));
                    }
                }
            }
        }
        
        public event EventHandler<StateChangeEventArgs<CallState>> StateChanged 
        {
            // Subscribing and unsubscribing share _eventLock with the raise in the State setter.
            add { lock(_eventLock) { _stateChangedEvent += value; } }
            remove { lock(_eventLock) { _stateChangedEvent -= value; } }

        }
        public event EventHandler MediaStarted
        {
            add { lock (_eventLock) { _mediaStarted += value; } }
            remove { lock (_eventLock) { _mediaStarted -= value; } }
        }
        
        public IMediaStream AudioStream { get; private set; }
        
        public string GetDebugMessage()
        {
            // Always returns null.
            return null;
        }
        
        /// <summary>
        /// Set only by the SccpCallState setter and describes the last protocol transition, e.g.
        /// SkinnyCallState changed from RingIn to OffHook.
        /// </summary>
        public string Status { get; private set; }
      
        public IMediaSink WholeCallRecorder { get; set; }
        
        public void Run()
        {
            _degugLogMessage("{0}: Run() called. ToDial={1}, SccpCallState={2}, CallState={3}", ToString(), _numberToDial, SccpCallState, State);
            // A non-empty queued number marks an outbound call, which begins with a NewCall
            // softkey; a call built from ids has no number.
            if (!string.IsNullOrEmpty(_numberToDial))
            {
                _context.SendPacket(new SkinnyPacket_SoftKeyEvent(SkinnySoftKey.NewCall, _lineInstance, _callId));
            }
            else
            {
                // Handle RingIn here.
                if (SkinnyCallState.RingIn == SccpCallState)
                {
                    // If RingIn was applied before Run, StateChanged is raised again from None to
                    // the current state, so subscribers attached after that transition still learn
                    // of the alerting call.
                    _stateChangedEvent.Raise(this, new StateChangeEventArgs<CallState>(CallState.None, State, "SccpCallState is RingIn, Method: SkinnyCall.Run()"));
                }
            }
        }
        
        public SkinnyCallState SccpCallState
        {
            get 
            {
                return _sccp_call_state;
            }
            set
            {
                // Setting the same value again is a no-op: Status, State and events stay
                // untouched.
                if (_sccp_call_state != value)
                {
                    SkinnyCallState old_sccp_state = _sccp_call_state;
                    _sccp_call_state = value;
                   
                    _degugLogMessage("{0} goes from Skinny.{1} to Skinny.{2}",
                        ToString(), old_sccp_state, value);
                    
                    Status = string.Format("SkinnyCallState changed from {0} to {1}", old_sccp_state, value);
                
                    switch(value)
                    {
                        case SkinnyCallState.Unknown:
                            State = CallState.None;
                            break;
                        
                        case SkinnyCallState.OffHook: 
                            // OffHook resets the generic state to None except while
                            // AlertingInbound, so an inbound call that goes off hook stays
                            // alerting until a later protocol state replaces it.
                            if (CallState.AlertingInbound != State) 
                            {
                                State = CallState.None;
                            }
                            break;
                        
                        case SkinnyCallState.OnHook: 
                        case SkinnyCallState.Busy: 
                        case SkinnyCallState.Congestion:
                        case SkinnyCallState.InvalidNumber:
                            
                            // State becomes Terminated before media is disposed, so StateChanged
                            // handlers for the termination still see AudioStream.
                            State = CallState.Terminated;
                            _stopAndDisposeMedia();
                            break;
        
                        case SkinnyCallState.RingOut: 
                            // Outbound ringing is raised as Ringing, which MakeCall and
                            // WaitForAnswer wait for.
                            State = CallState.Ringing;
                            break;
                        
                        case SkinnyCallState.RingIn: 
                            State = CallState.AlertingInbound;
                            break;
                       
                        case SkinnyCallState.Proceed:
                            State = CallState.None;
                            break;
                        
                        case SkinnyCallState.Connected: 
                            // Without started media this case changes nothing, and StartMedia sets
                            // Active later.
                            if (_isChannelReady())
                            {
                                State = CallState.Active;
                            }
                            break;
                        
                        case SkinnyCallState.CallTransfer:
                        case SkinnyCallState.IntercomOneWay:
                            
                            // These states count as Active without the media check applied to
                            // Connected.
                            State = CallState.Active;
                            break;
                        
                        case SkinnyCallState.Hold: 
                        case SkinnyCallState.CallPark: 
                        case SkinnyCallState.HoldYellow: 
                        case SkinnyCallState.HoldRed: 
                            
                            State = CallState.Held;
                            break;
        
                        default: 
                            // Unmapped values are only logged; Status has already been updated,
                            // but State keeps its previous value.
                            LogServices.Log.EnqueueWarningMessage("{0}: Don't know how to convert Skinny.{1} to CallState", 
                                ToString(), value);
                            break;
                    }
                }
            }
        }
        
        /// <summary>
        /// Applies the ids assigned to this call and renames it before applying the protocol state,
        /// so any StateChanged raised here already carries the new name. Queued digits are then
        /// sent once, as one keypad packet per character; characters that map to Unknown are
        /// skipped. Clearing the number stops later calls from dialling again.
        /// </summary>
        public void UpdateRequisites(int line_instance, int call_id, SkinnyCallState call_state)
        {
            _lineInstance = line_instance;
            _callId = call_id;
            string old_id = _str_id;
            _str_id = string.Format("SkinnyCallx{0:X8}", _callId);
            _degugLogMessage("{0} becomes {1}", old_id, _str_id);
            SccpCallState = call_state;

            if (!string.IsNullOrEmpty(_numberToDial))
            {
                foreach(char next_char in _numberToDial)
                {
                    SkinnyKeypadButton btn = next_char.ToSkinnyKeypadButton();
                    if (SkinnyKeypadButton.Unknown != btn)
                    {
                        _context.SendPacket(new SkinnyPacket_KeypadButton(btn, line_instance, call_id));
                    }
                }
                _numberToDial = null;
            }
        }
        
        // Call this method on monitor enter
        public void AcknowledgeReceiveChannel(int pass_thru_party_id)
        {
            // A fresh stream is built, and the reply carries its local inbound address and port.
            // If the stream or its endpoint is missing, the reply is ErrUnknown with no address
            // and port 0. The pass-through party id is echoed in both cases.
            _createMedia();
            if (AudioStream != null && AudioStream.InboundEndpoint != null)
            {
                _context.SendPacket(new SkinnyPacket_OpenReceiveChannelAck(SkinnyMediaStatus.Ok, 
                    AudioStream.InboundEndpoint.Address, AudioStream.InboundEndpoint.Port, pass_thru_party_id));
            }
            else 
            {
                LogServices.Log.EnqueueErrorMessage("{0}: Can not create AudioStream", ToString());
                _context.SendPacket(new SkinnyPacket_OpenReceiveChannelAck(SkinnyMediaStatus.ErrUnknown,
                    null, 0, pass_thru_party_id));
            }
        }
        
        public void StartMedia(SkinnyPayload.PayloadCode skinny_payload, int pass_thru_party_id, int ms_per_packet, IPEndPoint ep)
        {
            if (AudioStream != null)
            {
                AudioStreamMetadata audio_stream_metadata = AudioStream.Metadata<AudioStreamMetadata>();
                if (audio_stream_metadata != null)
                {
                    // No accidental initialization of variable
                    AudioCodec codec = AudioCodec.G722;
                    // If the payload has no known codec, nothing is started, no ack is sent and
                    // MediaStarted is not raised.
                    if (SkinnyPayload.TryGetAudioCodec(skinny_payload, ref codec))
                    {
                        // Both directions share one start condition: the codec, the packet
                        // interval, the codec's default sampling rate from the stream metadata,
                        // and the remote endpoint ep.
                        AudioChannelStartCondition channel_start_cond = 
                            new AudioChannelStartCondition(codec, ms_per_packet, 
                            audio_stream_metadata.GetDefaultSamplingRateSps(codec), ep);

                        AudioStream.Receiver.Start(channel_start_cond);
                        AudioStream.Transmitter.Start(channel_start_cond);

                        // MediaStarted fires before either direction is checked, so it is raised
                        // even when a start failed.
                        _mediaStarted.Raise(this);

                        if (false == AudioStream.Receiver.IsStarted)
                        {
                            LogServices.Log.EnqueueErrorMessage("{0}: AudioStream Receiver was not started", ToString());
                        }
                        // Notify phone in case of error
                        if (false == AudioStream.Transmitter.IsStarted)
                        {
                            LogServices.Log.EnqueueErrorMessage("{0}: AudioStream Transmitter was not started", ToString());
                            // The two acks differ only in the final argument: 1 when the
                            // transmitter failed to start and 0 otherwise. A receiver failure is
                            // logged but is still acknowledged with 0.
                            _context.SendPacket(new SkinnyPacket_StartMediaTransmissionAck(_callId, pass_thru_party_id,_callId, ep.Address, 0, 1));
                        }
                        else
                        {
                            _context.SendPacket(new SkinnyPacket_StartMediaTransmissionAck(_callId, pass_thru_party_id, _callId, ep.Address, 0, 0));
                        }
                        // Promotes the call to Active here when Connected has already arrived.
                        if (_isChannelReady())
                        {
                            State = CallState.Active;
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Stops both directions but keeps the stream, which is released only by _createMedia or by
        /// a terminating protocol state.
        /// </summary>
        public void StopMedia()
        {
            if (AudioStream != null)
            {
                if (AudioStream.Receiver != null) { AudioStream.Receiver.Stop(); }
                if (AudioStream.Transmitter != null) { AudioStream.Transmitter.Stop(); }
            }
        }
        
        public void ProcessDTMFSymbol(SkinnyKeypadButton skinnyKeypadButton)
        {
            if (AudioStream != null)
            {
                // DTMF is passed on only to RTP audio receivers; other receiver types, or a
                // missing stream, ignore the symbol.
                if (AudioStream.Receiver is AudioRtpReceiverBase)
                {
                    (AudioStream.Receiver as AudioRtpReceiverBase).ProcessTelephonyDTMF(skinnyKeypadButton.ToChar());
                }
            }
        }
        
        public override string ToString()
        {
            // The returned id changes once UpdateRequisites runs.
            return _str_id;
        }

        // FIELDS
        
        private EventHandler<StateChangeEventArgs<CallState>> _stateChangedEvent;
        private EventHandler _mediaStarted;
        /// <summary>
        /// Guards both event delegates and the raise in the State setter.
        /// </summary>
        private object _eventLock = new object();  
        private CallState _state = CallState.None;
        /// <summary>
        /// Because the field starts at Unknown, an initial Unknown update is ignored by the
        /// setter's change check.
        /// </summary>
        private SkinnyCallState _sccp_call_state = SkinnyCallState.Unknown;

        private string _str_id;
        private ISkinnyCallContext _context;
       
        private int _lineInstance;
        private int _callId;
        /// <summary>
        /// Non-null only from the dialling constructor until UpdateRequisites sends the digits.
        /// </summary>
        private string _numberToDial;        
        
        private string _localLineId;
        private string _remoteLineId;
        private string _localDeviceId;
       
    }
}
