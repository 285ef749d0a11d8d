/*
 * Presents one SIP invite session as an ICall. The constructor subscribes to the session's events,
 * and the handlers translate session state, media mode and termination into CallState.
 * StateChanged is raised only when the mapped state differs from the previous one. Run, Answer,
 * Hangup, Hold and Unhold are queued with BeginInvoke on the session's dispatcher, so they return
 * before the session acts and their effect shows up later as events. Hold and Unhold renegotiate
 * the media mode, and a reported mode change maps to RemoteHold or InCall.
 */
using System;

using RtpStack;
using BuildingBlocksForThreadedDesigns.General;
using BuildingBlocksForThreadedDesigns.Extensions;

using DomainModel;

using SipStack.Core;
using SipStack.Core.Dialogs;
using SipStack.Core.Transactions;
using SipStack.Core.TransactionOperations.Fixtures_InviteRelated;

namespace SipStack.TelephonyModel {
    public class Call : ICall {
        private InviteSession_Dialog _primarySession;

        /// <summary>
        /// Keeps the reason from a ByePending or CancelOrByePending transition so the Terminated
        /// handler can report it. It stays null if the session ends without passing through either
        /// state.
        /// </summary>
        private String _terminationStatus;

        private EventHandler<StateChangeEventArgs<CallState>> _stateChangedEvent;
        private EventHandler _mediaStarted;

        private Object _eventLock;


        /// <summary>
        /// The call starts in CallState.None. The dialog is held for the Call's lifetime, and
        /// nothing in this class unsubscribes the handlers attached here.
        /// </summary>
        internal Call(InviteSession_Dialog primary_session) {
            this._eventLock                = new Object();
            this.State                     = CallState.None;
            this._primarySession           = primary_session;
            this._primarySession.SessionStateChanged      += this._handlePrimSessionStateChanged;
            this._primarySession.DialogStateChanged       += this._handlePrimSessionDialogStateChanged;
            this._primarySession.ModeChanged              += this._handlePrimSessionModeChanged;
            this._primarySession.RemoteTargetUpdated      += this._handlePrimSessionRemoteTargetUpdated;
            this._primarySession.Terminated               += this._handlePrimSessionTerminated;
            this._primarySession.MediaStarted             += this._handleMediaStarted;
        }



        #region HandleSipStackEvents
        /// <summary>
        /// Forces Ended and reports the saved termination reason. If a Bye transition already set
        /// Ended, old and new states match and nothing is raised. Example: InCall followed by
        /// ByePending raises InCall→Ended with the Bye reason; the later Terminated event sees
        /// Ended→Ended and stays silent.
        /// </summary>
        private void _handlePrimSessionTerminated(Object sender, EventArgs e) {
            CallState oldState = this.State;
            this.State = CallState.Ended;
            if(oldState != this.State) {
                lock(this._eventLock)
                    this._stateChangedEvent.Raise(this, new StateChangeEventArgs<CallState>(oldState, this.State, this._terminationStatus));
            }
        }


        /// <summary>
        /// Raised while holding _eventLock, like the state events, so the handler list cannot
        /// change mid-raise.
        /// </summary>
        private void _handleMediaStarted(Object sender, EventArgs e) {
            lock(this._eventLock)
                this._mediaStarted.Raise(this);
        }


        private void _handlePrimSessionRemoteTargetUpdated(Object sender, EventArgs e) {
        }


        /// <summary>
        /// Any mode other than sendrecv counts as RemoteHold, including the inactive mode that Hold
        /// requests. Status is passed as the reason here because mode changes carry none of their
        /// own.
        /// </summary>
        private void _handlePrimSessionModeChanged(Object sender, EventArgs e) {
            CallState oldState = this.State;
            if(this._primarySession.Mode == MediaStreamMode.sendrecv) {
                this.State = CallState.InCall;
            } else {
                this.State = CallState.RemoteHold;
            }
            if(oldState != this.State) {
                lock(this._eventLock)
                    this._stateChangedEvent.Raise(this, new StateChangeEventArgs<CallState>(oldState, this.State, this.Status));
            }
        }
        


        private void _handlePrimSessionDialogStateChanged(Object sender, StateChangeEventArgs<DialogState> e) {
        }


        /// <summary>
        /// Accept is queued rather than run inline. The caller returns at once, and the outcome
        /// arrives as session state events.
        /// </summary>
        public void Answer() {
            this._primarySession.DialogContext.UaCoreDispatcher.BeginInvoke(() => {
                this._primarySession.Accept();
            });
        }


        public void Hangup() {
            this._primarySession.DialogContext.UaCoreDispatcher.BeginInvoke(() => {
                this._primarySession.CancelOrBye();
            });
        }


        /// <summary>
        /// Through ModeChanged, the resulting inactive mode maps to RemoteHold, the same CallState
        /// that a remote hold produces.
        /// </summary>
        public void Hold() {
            this._primarySession.DialogContext.UaCoreDispatcher.BeginInvoke(() => {
                this._primarySession.RefreshTarget(MediaStreamMode.inactive);
            });
        }


        /// <summary>
        /// Requests sendrecv again; once the session reports the mode change, State returns to
        /// InCall.
        /// </summary>
        public void Unhold() {
            this._primarySession.DialogContext.UaCoreDispatcher.BeginInvoke(() => {
                this._primarySession.RefreshTarget(MediaStreamMode.sendrecv);
            });
        }


        /// <summary>
        /// Status is rewritten on every transition, even when the CallState does not change.
        /// Session states not listed in the switch leave State as it was, so they raise nothing.
        /// Example: Establishing_Outbound gives Ringing; Established_Idle then gives InCall if the
        /// mode is sendrecv, otherwise RemoteHold.
        /// </summary>
        private void _handlePrimSessionStateChanged(Object sender, StateChangeEventArgs<InviteSessionState> e) {
            CallState oldState = this.State;
            this.Status = "SIPInviteSessionState changed from " + e.OldState + " to " + e.NewState + ", Reason: " + e.Reason;
            switch(e.NewState) {
                case InviteSessionState.ByePending:
                case InviteSessionState.CancelOrByePending:
                    // Saved so that the Terminated handler, which runs later, can report why the
                    // call ended.
                    this._terminationStatus = e.Reason;
                    this.State = CallState.Ended;
                    break;
                case InviteSessionState.Established_Idle:
                    if(_primarySession.Mode == MediaStreamMode.sendrecv) {
                        this.State = CallState.InCall;
                    } else {
                        this.State = CallState.RemoteHold;
                    }
                    break;
                case InviteSessionState.Establishing_Inbound:
                    this.State = CallState.LocalNotAnswered;
                    break;
                case InviteSessionState.Establishing_Outbound:
                    this.State = CallState.Ringing;
                    break;
                // This case does not touch _terminationStatus, so a reason saved by an earlier Bye
                // state survives for the Terminated handler.
                case InviteSessionState.Terminated:
                    this.State = CallState.Ended;
                    break;
            }
            if(oldState != this.State) {
                lock(this._eventLock)
                    this._stateChangedEvent.Raise(this, new StateChangeEventArgs<CallState>(oldState, this.State, e.Reason));
            }
        }

        #endregion HandleSipStackEvents




        /// <summary>
        /// The user part of the session's remote URI, read from the session each time the property
        /// is accessed.
        /// </summary>
        public string RemoteLineId {
            get {
                return this._primarySession.RemoteUri.User;
            }
        }


        public string LocalLineId {
            get {
                return this._primarySession.LocalUri.User;
            }
        }


        public CallState State {
            get;
            private set;
        }


        public event EventHandler<StateChangeEventArgs<CallState>> StateChanged {
            add {
                lock(this._eventLock) this._stateChangedEvent += value;
            }
            remove {
                lock(this._eventLock) this._stateChangedEvent -= value;
            }
        }

        public event EventHandler MediaStarted {
            add {
                lock(_eventLock) this._mediaStarted += value;
            }
            remove {
                lock(_eventLock) this._mediaStarted -= value;
            }
        }


        /// <summary>
        /// Read through the IInviteTransactionContext view of the session rather than through a
        /// member of InviteSession_Dialog itself.
        /// </summary>
        public IMediaStream AudioStream {
            get {
                return ((IInviteTransactionContext)_primarySession).AudioStream;
            }
        }


        public string GetDebugMessage() {
            return this._primarySession.GetDebugMessage();
        }


        /// <summary>
        /// Updated only by session state changes, not by mode changes or termination. The
        /// mode-change handler reuses it as its event reason.
        /// </summary>
        public string Status {
            get;
            private set;
        }


        public IMediaSink WholeCallRecorder {
            get; set;
        }

        public void Run() {
            // Captures the state before Run because Run may move the session on; the LocalNotAnswered
            // event is raised here by hand since inbound calls never raise it otherwise.
            this._primarySession.DialogContext.UaCoreDispatcher.BeginInvoke(() => { // must provide this wrap since nothing else here is thread controlled to serial thread; necessary to proper error handling.
                var oldState = this._primarySession.SessionState;
                this._primarySession.Run();
                if(oldState == InviteSessionState.Establishing_Inbound) {
                    // the event that would notify the above if (i.e. this._primarySession.SessionStateChanged) never gets raised for inbound calls
                    this.State = CallState.LocalNotAnswered;
                    // The reported old state is always None, whatever State held before Run was
                    // called.
                    this._stateChangedEvent.Raise(this, new StateChangeEventArgs<CallState>(CallState.None, this.State, "SIPInviteSessionState is Establishing_Inbound, Method: SipCall.Run()"));
                }
            });
        }
        









        #region TEMPORARY
        public void RaiseException(String message) {
        }
        #endregion TEMPORARY
    }
}
