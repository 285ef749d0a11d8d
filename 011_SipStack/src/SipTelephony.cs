/*
 * Exposes a SIP stack as an ITelephony. It builds one SipStack and turns each inbound invite
 * session the stack reports into a Call, raised through InboundCall; it also creates registrations
 * and outbound calls from a SipLineConfiguration. Work that touches stack state (creating
 * registrations and calls, the outbound proxy, switching STUN) runs on the stack's
 * UaCoreDispatcher. Invoke is used where the code reads a value set inside the delegate right
 * after the call or expects the change to have been made; BeginInvoke is used where it does not.
 * Audio pipeline specs, statistics, the RTP port range and shutdown go straight to the stack on
 * the caller's thread.
 */
using System;

using BuildingBlocksForThreadedDesigns;
using BuildingBlocksForThreadedDesigns.General;
using BuildingBlocksForThreadedDesigns.Extensions;

using SipStack.Core.Dialogs;
using SipStack.Core.Transactions;
using SipStack.TelephonyModel;

using RtpStack;
using RtpStack.Audio;

using DomainModel;

namespace SipStack {
    public class SipTelephony : ITelephony {
        /// <summary>
        /// Guards the inbound-call handler list; the same lock is held while that list is raised,
        /// so handlers run under it.
        /// </summary>
        private Object _eventLock;
        private SipStack _sipStack;
        /// <summary>
        /// Written only inside UseStun's setter on the dispatcher thread, but read by UseStun's
        /// getter from whatever thread calls it and by the queued STUN restart in StunServerHost.
        /// </summary>
        private bool _useStun;

        private EventHandler<InboundCallEventArgs> _inboundCallEvent;

        /// <summary>
        /// Both bounds default to 0 and are handed to the SipStack unchanged along with a fixed
        /// third argument. The inbound-session subscription is made here, before any caller can
        /// subscribe to InboundCall.
        /// </summary>
        public SipTelephony(ushort local_port_range_low_bound = 0, ushort local_port_range_high_bound = 0) {
            this._eventLock = new Object();

            this._sipStack = new SipStack(local_port_range_low_bound, local_port_range_high_bound, 1);
            this._sipStack.InboundSession += _handleInboundSession;
        }

        /// <summary>
        /// The Call is built before the lock is taken, then InboundCall is raised while holding
        /// _eventLock. Subscribers added or removed from other threads wait until all handlers
        /// return; C# locks are reentrant, so a handler may subscribe or unsubscribe on its own
        /// thread.
        /// </summary>
        private void _handleInboundSession(Object sender, RefEventArgs<InviteSession_Dialog> e) {
            Call call = new Call(e.Reference);
            lock(this._eventLock)
                this._inboundCallEvent.Raise(this, new InboundCallEventArgs(call));
        }


        /// <summary>
        /// Throws ArgumentException for anything that is not a SipLineConfiguration or whose LineId
        /// is null, empty or whitespace. The registration is created inside the dispatcher delegate
        /// and handed back once Invoke returns. Domain is read at that moment, so it must be set
        /// beforehand.
        /// </summary>
        public ILineRegistration MakeRegistration(ITelephonyLineConfiguration telephony_line_configuration) {
            SipLineConfiguration sipConfiguration = telephony_line_configuration as SipLineConfiguration;
            if(sipConfiguration == null || string.IsNullOrWhiteSpace(sipConfiguration.LineId))
                throw new ArgumentException("telephony_configuration must have a SipConfiguration type and telephony_configuration.LineId must be a non-empty, non-whilespace string.");
            
            ILineRegistration sipRegistration = null;
            this._sipStack.UaCoreDispatcher.Invoke(() => {
                sipRegistration = new global::SipStack.TelephonyModel.LineRegistration(this._sipStack.CreateRegistration(sipConfiguration.AuthUsername, sipConfiguration.Password, sipConfiguration.LineId, this.Domain));
            });

            return sipRegistration;
        }


        /// <summary>
        /// Uses the same configuration check as MakeRegistration and also rejects a null or blank
        /// target_number. Constructing the Call only subscribes to the session's events; starting
        /// the session is left to Call.Run.
        /// </summary>
        public ICall MakeCall(ITelephonyLineConfiguration telephony_line_configuration, string target_number) {
            SipLineConfiguration sipConfiguration = telephony_line_configuration as SipLineConfiguration;
            if(sipConfiguration == null || string.IsNullOrWhiteSpace(sipConfiguration.LineId))
                throw new ArgumentException("telephony_configuration must have a SipConfiguration type and telephony_configuration.LineId must be a non-empty, non-whilespace string.");

            if(string.IsNullOrWhiteSpace(target_number))
                throw new ArgumentException("target_number must be a non-empty, non-whilespace string.");

            ICall call = null;
            this._sipStack.UaCoreDispatcher.Invoke(() => {
                call = new Call(_sipStack.CreateInviteSession(sipConfiguration.AuthUsername, sipConfiguration.Password, sipConfiguration.LineId, target_number, null, this.Domain));
            });

            return call;
        }


        /// <summary>
        /// Both accessors reach OutboundProxy only from inside a dispatcher delegate, never
        /// directly from the caller's thread.
        /// </summary>
        public string Proxy {
            get {
                string proxy = string.Empty;
                this._sipStack.UaCoreDispatcher.Invoke(() => {
                    proxy = this._sipStack.OutboundProxy;
                });
                return proxy;
            } set {
                this._sipStack.UaCoreDispatcher.Invoke(() => {
                    this._sipStack.OutboundProxy = value;
                });
            }
        }

        /// <summary>
        /// A plain property with no dispatcher involved. Its value is passed as a string when a
        /// registration or call is created, so changing it later does not alter what was already
        /// passed.
        /// </summary>
        public string Domain {
            get; set;
        }

        public string StunServerHost {
            get {
                return this._sipStack.StunManager.StunServerHost;
            }
            // The host is stored on the caller's thread, then a restart (Disable then Enable) is
            // queued. That restart only happens if STUN is on when the dispatcher runs the
            // delegate; with STUN off, only the stored host changes.
            set {
                this._sipStack.StunManager.StunServerHost = value;
                this._sipStack.UaCoreDispatcher.BeginInvoke(() => {
                    if(this._useStun) {
                        this._sipStack.StunManager.Disable();
                        this._sipStack.StunManager.Enable();
                    }
                });
            }
        }






        public IDispatcher UaCoreDispatcher {
            get {
                return this._sipStack.UaCoreDispatcher;
            }
        }




        /// <summary>
        /// The setter runs on the dispatcher and calls Enable or Disable every time, even when
        /// value equals the current setting. The getter reads the field directly without going
        /// through the dispatcher.
        /// </summary>
        public bool UseStun {
            get {
                return _useStun;
            } set {
                this._sipStack.UaCoreDispatcher.Invoke(() => {
                    if(this._useStun != value)
                        this._useStun = value;

                    if(this._useStun) {
                        this._sipStack.StunManager.Enable();
                    } else {
                        this._sipStack.StunManager.Disable();
                    }
                });
            }
        }



        /// <summary>
        /// 'value' must be EventHandler typed with sender 'object' and e 'InboundCallEventArgs'.
        /// If the delegate is an instance method it must either...
        /// 1. rely on closure to get access to the ITelephony instance in order to update GUI.
        /// 2. attain a BuildingBlocksForThreadedDesigns.Dispatcher reference to thread-safely update the GUI.
        /// </summary>
        public event EventHandler<InboundCallEventArgs> InboundCall {
            // Add and remove take the same lock that _handleInboundSession holds while raising, so
            // the handler list cannot change mid-raise.
            add {
                lock(this._eventLock) this._inboundCallEvent += value;
            }
            remove {
                lock(this._eventLock) this._inboundCallEvent -= value;
            }
        }







        #region AudioPipelineConfiguration
        public IMediaPipelineFactory<AudioStreamTransmitterType> DefaultAudioTransmitterSpec {
            get
            {
                return this._sipStack.DefaultAudioTransmitterSpec;
            }
            set
            {
                this._sipStack.DefaultAudioTransmitterSpec = value;
            }
        }

        public IMediaPipelineFactory<AudioStreamReceiverType> DefaultAudioReceiverSpec {
            get {
                return this._sipStack.DefaultAudioReceiverSpec;
            } set {
                this._sipStack.DefaultAudioReceiverSpec = value;
            }
        }
        #endregion AudioPipelineConfiguration

        #region MonitoredStatistics
        public int TransactionCount {
            get {
                return this._sipStack.TransactionCount;
            }
        }

        public int PseudoDialogCount {
            get {
                return this._sipStack.PseudoDialogCount;
            }
        }
        #endregion MonitoredStatistics


        /// <summary>
        /// The low bound, high bound and even-port flag are forwarded unchanged to the stack.
        /// </summary>
        public void SetRtpPortRange(ushort rtp_port_range_low_bound, ushort rtp_port_range_high_bound, bool use_even_ports) {
            this._sipStack.SetRtpPortRange(rtp_port_range_low_bound, rtp_port_range_high_bound, use_even_ports);
        }


        public void ShutDown() {
            this._sipStack.ShutDown();
        }


    }
}
