/*
 * Runs one SIP INVITE session as a state machine. Each InviteSessionState maps to a nested state
 * object, and _changeSessionState leaves the old one, enters the new one, raises
 * SessionStateChanged and, on Terminated, releases media and ends the dialog. Public calls (Run,
 * RefreshTarget, Accept, CancelOrBye) and packets arriving through OnProcessPacket are passed to
 * the current state. That state creates INVITE, CANCEL or BYE transactions and follows their
 * StateChanged events. The states share fields on the dialog: the requested stream mode, the
 * digest header, the last outbound INVITE transaction and the stored inbound INVITE request and
 * transport. The outbound constructor waits in Unestablished for Run, while the inbound
 * constructor moves straight to Establishing_Inbound.
 */
using System.Linq;
using BuildingBlocksForThreadedDesigns.Extensions;
using BuildingBlocksForThreadedDesigns.General;
using static Logging.LogServices;
using SipStack.Core.TransactionOperations.Fixtures_InviteRelated;
using SipStack.PacketModels;
using global::SipStack.Core.Transactions;
using HeartBeat;
using RtpStack;
using SIPSorcery.SIP;
using SipStack.Transport;
using System;
using System.Collections.Generic;

namespace SipStack.Core.Dialogs
{
    /// <summary>
    /// The dialog passes itself as the IInviteTransactionContext to the INVITE, CANCEL, BYE and
    /// non-INVITE transactions it creates. Through that context, transactions set the audio and
    /// video streams and report when media starts.
    /// </summary>
    public class InviteSession_Dialog : Dialog, IInviteTransactionContext
    {


        #region Nested classes


        /// <summary>
        /// Default behaviour that each concrete state overrides where needed. A packet is logged
        /// and dropped, and RefreshTarget, Accept and CancelOrBye throw. The Terminated state uses
        /// this class directly, so after termination every public operation throws and every packet
        /// is only logged.
        /// </summary>
        internal class InviteSession_StateBase : StateBase<InviteSession_Dialog, InviteSessionState>
        {
            public virtual void ProcessPacket(ISipPacket p, ISipTransport t)
            {
                // No response is sent back, so the packet is silently consumed apart from the
                // warning.
                Log.EnqueueWarningMessage("State {0} received ProcessPacket which is not supported. Packet: {1}", this.Tag, p.PacketModel.ToString());
            }

            public virtual void RefreshTarget(MediaStreamMode mode)
            {
                throw new InvalidOperationException("Operation is not supported by this state.");
            }

            public virtual void Accept()
            {
                throw new InvalidOperationException("Operation is not supported by this state.");
            }

            public virtual void CancelOrBye()
            {
                throw new InvalidOperationException("Operation is not supported by this state.");
            }

            public virtual string GetDebugMessage()
            {
                return string.Empty;
            }

            /// <summary>
            /// The transition runs synchronously inside the caller. Code placed after ChangeState
            /// in a handler therefore runs after the new state's OnStateEnter and after
            /// SessionStateChanged has been raised.
            /// </summary>
            public void ChangeState(InviteSessionState new_state, string reason)
            {
                this.Context._changeSessionState(new_state, reason);
            }

            public InviteSession_StateBase(InviteSession_Dialog ctx, InviteSessionState tag)
                : base(ctx, tag)
            {
            }
        }

        /// <summary>
        /// Starting state for both constructors. Accept is not overridden here, so it throws.
        /// </summary>
        internal class Unestablished : InviteSession_StateBase
        {
            /// <summary>
            /// Nothing has been sent yet, so no CANCEL or BYE is needed, and the session goes
            /// straight to Terminated, which also terminates the dialog.
            /// </summary>
            public override void CancelOrBye()
            {
                this.ChangeState(InviteSessionState.Terminated, "Cancelled");
            }
            /// <summary>
            /// The mode must be stored before the transition, because Establishing_Outbound's enter
            /// hook reads _requestedAudioStreamMode to build the INVITE.
            /// </summary>
            public override void RefreshTarget(MediaStreamMode mode)
            {
                this.Context._requestedAudioStreamMode = mode;
                this.ChangeState(InviteSessionState.Establishing_Outbound, "Sending initial INVITE");
            }

            public Unestablished(InviteSession_Dialog ctx)
                : base(ctx, InviteSessionState.Unestablished)
            {
            }
        }

        /// <summary>
        /// Sends the initial INVITE as a UAC. After an authentication challenge it retries at most
        /// once with digest credentials, then leads to Established_Idle, CancelOrByePending or
        /// Terminated.
        /// </summary>
        internal class Establishing_Outbound : InviteSession_StateBase
        {
            /// <summary>
            /// Replaced by a fresh transaction on the authenticated retry. ProcessPacket only ever
            /// feeds the current one.
            /// </summary>
            private Invite_UacTransaction _invite;
            /// <summary>
            /// Set by the first CancelOrBye. The state object is created once per dialog, and
            /// nothing in this class resets the flag.
            /// </summary>
            private bool _isCancelPending;

            /// <summary>
            /// This method may cause a call to this.ChangeState().
            /// </summary>
            private void _initiateTransaction()
            {
                // On the first attempt _authHdr is null. After a challenge it carries the header
                // built by _setAuthenticationHeader.
                this._invite = new Invite_UacTransaction(this.Context, this.Context._authHdr);
                this._invite.StreamDirection = this.Context._requestedAudioStreamMode;
                // OnStateLeave removes this subscription, and a retry removes it from the old
                // transaction before replacing it.
                this._invite.StateChanged += _handleTransactionProgress;

                this.Context.DialogContext.TransactionContainer.AddTransaction(this._invite);

                this._invite.Start();
            }
            /// <summary>
            /// Builds a digest header for method INVITE, using a copy of RemoteTarget as the digest
            /// URI. With a null digest, _authHdr becomes null, and the caller treats that as a
            /// failed challenge.
            /// </summary>
            private void _setAuthenticationHeader(SIPAuthorisationDigest digest)
            {
                SIPAuthenticationHeader authHdr = null;
                
                if (digest != null)
                {
                    SIPURI uri = this.Context.RemoteTarget.CopyOf();
                    authHdr = UacTransaction.GenerateAuthenticationHeader(digest, this.Context._authUsername, this.Context._password, uri.ToString(), "INVITE");

                }
                
                this.Context._authHdr = authHdr;
            }

            /// <summary>
            /// The pending-cancel check comes before the switch. Once CancelOrBye has been
            /// requested, the next state change of any kind moves to CancelOrByePending. This
            /// includes the case where the request arrived while the transaction was still NotSet.
            /// </summary>
            private void _handleTransactionProgress(object sender, StateChangeEventArgs<UacTransactionState> e)
            {
                if (this._isCancelPending)
                {
                    this.ChangeState(InviteSessionState.CancelOrByePending, "Cancelling");
                    return;
                }

                switch (e.NewState)
                {
                    case UacTransactionState.CompletedSuccessfully:
                        // Mode takes the transaction's StreamDirection, and the setter raises
                        // ModeChanged only if it differs.
                        this.Context.Mode = this._invite.StreamDirection;
                        // ChangeState runs first, so OnStateLeave has stored the transaction in
                        // _lastInviteUac before the dialog is marked Confirmed.
                        this.ChangeState(InviteSessionState.Established_Idle, e.Reason);
                        this.Context.ChangeDialogState(DialogState.Confirmed, e.Reason);
                        break;
                    // Only one authenticated retry is made. For example, a first 401 finds
                    // _authHdr null, builds the header and sends a new INVITE. A second challenge
                    // then finds _authHdr set and terminates.
                    case UacTransactionState.CompletedUnsuccessfully_AuthenticationChallenged:
                        if (this.Context._authHdr == null)
                        {
                            this.Context.RemoteTag = null; // If the request being authenticated is an INVITE request, then the To tag needs to be removed before request for the user agent's response is resent.
                            this._setAuthenticationHeader(this._invite.AuthChallengeDigest);
                            if (this.Context._authHdr != null)
                            {
                                // The old transaction is detached first, so its later events
                                // cannot reach this handler once _invite points at the new one.
                                this._invite.StateChanged -= this._handleTransactionProgress;
                                this._initiateTransaction();
                            }
                            else
                            {
                                this.ChangeState(InviteSessionState.Terminated, e.Reason);
                            }
                        }
                        else
                        {
                            this.ChangeState(InviteSessionState.Terminated, e.Reason);
                        }
                        break;
                    case UacTransactionState.Proceeding:
                        // A provisional response only makes the dialog Early, and the session
                        // stays in this state.
                        this.Context.ChangeDialogState(DialogState.Early, e.Reason);
                        break;
                    case UacTransactionState.CompletedUnsuccessfully_Other:
                        // If there is no final response, or a 2xx, the far end may hold a
                        // session or early dialog, so it is torn down through CANCEL or BYE. A
                        // final 4xx-6xx ends the INVITE and any early dialog with it. A final 3xx
                        // matches neither branch, and the state stays as it is.
                        if (this._invite.FinalResponse == null || this._invite.FinalResponse.StatusCode < 300)
                        {
                            this.ChangeState(InviteSessionState.CancelOrByePending, e.Reason);
                        }
                        else if (this._invite.FinalResponse != null && this._invite.FinalResponse.StatusCode >= 400)
                        {
                            this.ChangeState(InviteSessionState.Terminated, e.Reason);
                        }
                        break;
                    case UacTransactionState.Terminated:
                        this.ChangeState(InviteSessionState.Terminated, e.Reason);
                        break;
                }
            }

            public override void ProcessPacket(ISipPacket p, ISipTransport t)
            {
                // After a retry, only the newest INVITE transaction receives packets.
                this._invite.ProcessPacket(p, t);
            }

            /// <summary>
            /// Entering the state starts the INVITE immediately, using the mode stored by
            /// RefreshTarget.
            /// </summary>
            public override void OnStateEnter(InviteSessionState old_state)
            {
                this._initiateTransaction();
            }
            /// <summary>
            /// A first call sets the flag. If the transaction has already left NotSet, the state
            /// moves now to CancelOrByePending, which tears down _lastInviteUac (stored by
            /// OnStateLeave before the enter hook runs). If it is still NotSet, the flag waits for
            /// the next StateChanged. A second call throws.
            /// </summary>
            public override void CancelOrBye()
            {
                if (this._isCancelPending == false)
                {
                    this._isCancelPending = true;
                    if (this._invite.State != UacTransactionState.NotSet)
                    {
                        this.ChangeState(InviteSessionState.CancelOrByePending, "Cancelling INVITE");
                    }
                }
                else
                {
                    throw new InvalidOperationException("CANCEL pending");
                }
            }
            public override string GetDebugMessage()
            { 
                return this._invite.State.ToString(); 
            }

            /// <summary>
            /// Leave always runs before the next state's enter hook, so CancelOrByePending sees
            /// this transaction as _lastInviteUac.
            /// </summary>
            public override void OnStateLeave(InviteSessionState new_state)
            {
                this._invite.StateChanged -= this._handleTransactionProgress;
                this.Context._lastInviteUac = this._invite;
            }

            public Establishing_Outbound(InviteSession_Dialog ctx)
                : base(ctx, InviteSessionState.Establishing_Outbound)
            {
            }
        }

        /// <summary>
        /// Answers an initial INVITE received from the peer as a UAS. Accept completes the session,
        /// and local or remote cancellation ends it.
        /// </summary>
        internal class Establishing_Inbound : InviteSession_StateBase
        {
            private Invite_UasTransaction _invite;
            private bool _isCancelPending;

            private void _handleInviteProgress(object sender, StateChangeEventArgs<UasTransactionState_Invite> e)
            {
                switch (e.NewState)
                {
                    case UasTransactionState_Invite.Confirmed_Success:
                        // If a local cancel was requested but the 2xx was still confirmed, the
                        // session already exists, so it is ended with a BYE instead of moving to
                        // Established_Idle.
                        if (this._isCancelPending == false)
                        {
                            this.Context.Mode = this._invite.StreamDirection;
                            this.ChangeState(InviteSessionState.Established_Idle, e.Reason);
                        }
                        else
                        {
                            this.ChangeState(InviteSessionState.ByePending, "Cancelled Locally");
                        }
                        break;

                    // Both kinds of cancellation end the session without a BYE, because no session
                    // was established.
                    case UasTransactionState_Invite.Confirmed_CancelledByRemoteParty:
                        this.ChangeState(InviteSessionState.Terminated, "Cancelled By Remote Party");
                        break;

                    case UasTransactionState_Invite.Confirmed_CancelledLocally:
                        this.ChangeState(InviteSessionState.Terminated, "Cancelled Locally");
                        break;
                    
                    case UasTransactionState_Invite.Confirmed_Error:
                        // Only a session that was accepted (2xx) needs a BYE; a rejected INVITE
                        // left no dialog behind.
                        this.ChangeState(this._invite.FinalResponse.StatusCode < 300 ? InviteSessionState.ByePending : InviteSessionState.Terminated, e.Reason);
                        break;

                    // A missing ACK or a plain termination ends the session.
                    case UasTransactionState_Invite.Confirmed_NoAck:
                    case UasTransactionState_Invite.Terminated:
                        this.ChangeState(InviteSessionState.Terminated, e.Reason);
                        break;
                }
            }

            public override void ProcessPacket(ISipPacket p, ISipTransport t)
            {
                this._invite.ProcessPacket(p, t);
            }

            public override void OnStateEnter(InviteSessionState old_state)
            {
                // The dialog becomes Early before the UAS transaction starts, so any responses it
                // sends go out in an early dialog.
                this.Context.ChangeDialogState(DialogState.Early, "Inbound INVITE processing");

                // The transaction is built from the request and transport stored by the inbound
                // constructor, using the branch of the top Via as its key.
                this._invite = new Invite_UasTransaction(this.Context.IsTargetRefresh, this.Context._inboundSipTransport, this.Context._inboundInviteRequest, this.Context, this.Context._inboundInviteRequest.Header.Vias.TopViaHeader.Branch);
                this._invite.StateChanged += _handleInviteProgress;
                // The answer direction is the current Mode, which the inbound constructor sets to
                // sendrecv.
                this._invite.StreamDirection = this.Context.Mode;
                this.Context.DialogContext.TransactionContainer.AddTransaction(_invite);
                this._invite.Start();
            }
            /// <summary>
            /// This runs for a local hangup and also when the peer sends BYE or CANCEL before the
            /// session is established. The transaction is cancelled only while it is still
            /// Proceeding. Otherwise the flag turns a later Confirmed_Success into ByePending. A
            /// second call throws.
            /// </summary>
            public override void CancelOrBye()
            {
                if (this._isCancelPending == false)
                {
                    this._isCancelPending = true;

                    if (this._invite.State == UasTransactionState_Invite.Proceeding)
                    {
                        this._invite.Cancel();
                    }
                }
                else
                {
                    throw new InvalidOperationException("CANCEL pending");
                }
            }

            public override string GetDebugMessage()
            {
                return this._invite.State.ToString();
            }
            /// <summary>
            /// Asks the UAS transaction to complete the session, and the state changes that follow
            /// arrive in _handleInviteProgress.
            /// </summary>
            public override void Accept()
            {
                this._invite.CompleteSession();
            }
            public override void OnStateLeave(InviteSessionState new_state)
            {
                this._invite.StateChanged -= this._handleInviteProgress;

                // The dialog is confirmed only when the session is established. Other exits leave
                // it Early until the move to Terminated sets it Terminated.
                if (new_state == InviteSessionState.Established_Idle)
                {
                    this.Context.ChangeDialogState(DialogState.Confirmed, "Session Established");
                }
            }
            public Establishing_Inbound(InviteSession_Dialog ctx)
                : base(ctx, InviteSessionState.Establishing_Inbound)
            {
            }
        }

        /// <summary>
        /// No transaction is open. Responses, and any request not handled in OnProcessPacket, fall
        /// to the base ProcessPacket and are logged. Accept throws.
        /// </summary>
        internal class Established_Idle : InviteSession_StateBase
        {

            public override void RefreshTarget(MediaStreamMode mode)
            {
                // Stored for TargetRefreshPending_Outbound, whose enter hook reads it when sending
                // the re-INVITE.
                this.Context._requestedAudioStreamMode = mode;
                this.ChangeState(InviteSessionState.TargetRefreshPending_Outbound, "Target Refresh");
            }
            public override void CancelOrBye()
            {
                // A local hangup of an established session always uses BYE.
                this.ChangeState(InviteSessionState.ByePending, "Cancelled");
            }

            public Established_Idle(InviteSession_Dialog context)
                : base(context, InviteSessionState.Established_Idle)
            {
            }
        }

        /// <summary>
        /// Tears down the INVITE held in _lastInviteUac with a CANCEL, a BYE, or a CANCEL followed
        /// by a BYE when a 2xx still arrives. It is entered only from the two outbound INVITE
        /// states, so _lastInviteUac has been set by their OnStateLeave.
        /// </summary>
        internal class CancelOrByePending : InviteSession_StateBase
        {
            private Cancel_UacTransaction _cancel;
            private Bye_UacTransaction _bye;

            /// <summary>
            /// Armed when the CANCEL finishes while the INVITE is still Proceeding, and withdrawn
            /// on leave or when a 2xx arrives. The timer object is created once in the constructor
            /// and reused.
            /// </summary>
            private RelayTimeoutable _64_times_T1_timer;

            /// <summary>
            /// Runs when 64*T1 passes with no final response to the cancelled INVITE. The handler
            /// is detached before Abort, so the abort does not start a second transition.
            /// </summary>
            private void _abortInviteAndTerminate()
            { 
                this.Context._lastInviteUac.StateChanged -= this._handleInviteProgress;
                this.Context._lastInviteUac.Abort();
                this.ChangeState(InviteSessionState.Terminated, "Request Terminated due to timeout");
            }

            private void _handleCancelProgress(object sender, StateChangeEventArgs<UacTransactionState> e)
            {
                switch (e.NewState)
                {
                    case UacTransactionState.Terminated:

                        // If the INVITE is still waiting for a final response when the CANCEL
                        // transaction ends, it is aborted so it no longer runs, and the session
                        // ends.
                        if (this.Context._lastInviteUac.State == UacTransactionState.Proceeding)
                        {
                            this.Context._lastInviteUac.StateChanged -= this._handleInviteProgress; // Unsubscribe because state transition to Terminated will cause an unneccessary state transition
                            this.Context._lastInviteUac.Abort();
                        }

                        this.ChangeState(InviteSessionState.Terminated, e.Reason);

                        break;

                    default:
                        
                        // Any other CANCEL state change while the INVITE is Proceeding gives the
                        // INVITE 64*T1 to send its final response. For example, with T1_ms = 500
                        // the wait is 64 * 500 = 32000 ms.
                        if (this.Context._lastInviteUac.State == UacTransactionState.Proceeding)
                        {
                            this.Context.DialogContext.Timer.Schedule(TimeSpan.FromMilliseconds(64 * this._cancel.Transport.T1_ms), this._64_times_T1_timer);
                        }
                        else // Callers of this method expect that if the Invite_UacTransaction is already terminated, then this state transitions are simulated to terminated.
                        {
                            this.ChangeState(InviteSessionState.Terminated, e.Reason);
                        }
                        break;
                }
            }
            private void _handleByeProgress(object sender, StateChangeEventArgs<UacTransactionState> e)
            {
                // Any BYE outcome past NotSet and Proceeding, successful or not, ends the session.
                if (e.NewState != UacTransactionState.Proceeding && e.NewState != UacTransactionState.NotSet)
                {
                    if (this.Context._lastInviteUac.State == UacTransactionState.Proceeding)
                    {
                        this.Context._lastInviteUac.StateChanged -= this._handleInviteProgress; // Unsubscribe because state transition to Terminated will cause an unneccessary state transition
                        this.Context._lastInviteUac.Abort();
                    }

                    this.ChangeState(InviteSessionState.Terminated, e.Reason);
                }
            }
            /// <summary>
            /// Watches the INVITE being cancelled. If a 2xx wins the race against the CANCEL, the
            /// CANCEL handler and the timer are dropped and a BYE ends the session that now exists.
            /// Any other final state ends the session directly.
            /// </summary>
            private void _handleInviteProgress(object sender, StateChangeEventArgs<UacTransactionState> e)
            {
                if (e.NewState == UacTransactionState.CompletedSuccessfully)
                {
                    if (this._cancel != null)
                    {
                        this._cancel.StateChanged -= this._handleCancelProgress;
                        this.Context.DialogContext.Timer.Unschedule(this._64_times_T1_timer, false);
                    }


                    this._bye = new Bye_UacTransaction(this.Context, this.Context._authHdr);
                    this._bye.StateChanged += _handleByeProgress;

                    this.Context.DialogContext.TransactionContainer.AddTransaction(this._bye);

                    this._bye.Start();


                }
                else if (e.NewState != UacTransactionState.Proceeding)
                {
                    this.ChangeState(InviteSessionState.Terminated, e.Reason);
                }

            }

            /// <summary>
            /// The same packet is passed to every transaction this state knows about, and each
            /// transaction decides whether the packet is its own.
            /// </summary>
            public override void ProcessPacket(ISipPacket p, ISipTransport t)
            {
                if (this._cancel != null)
                {
                    this._cancel.ProcessPacket(p, t);
                }
                if (this._bye != null)
                {
                    this._bye.ProcessPacket(p, t);
                }
                if (this.Context._lastInviteUac != null)
                {
                    this.Context._lastInviteUac.ProcessPacket(p, t);
                }
            }



            /// <summary>
            /// This method may cause a call to this.ChangeState();
            /// </summary>
            public override void OnStateEnter(InviteSessionState old_state)
            {
                // The teardown depends on the last INVITE. While it is Proceeding, a CANCEL is
                // sent. If it has already terminated, the session ends at once. Otherwise a CANCEL
                // is sent only if a provisional response arrived and no final one, and a BYE is
                // sent if not.
                switch (this.Context._lastInviteUac.State)
                {
                    case UacTransactionState.Proceeding:
                        // The CANCEL reuses the INVITE's request, destination and transport and is
                        // linked to it through CancelTransaction. Unlike the BYE, it is not added
                        // to the transaction container here, so packets reach it through
                        // ProcessPacket above.
                        this._cancel = new Cancel_UacTransaction(this.Context._lastInviteUac.InviteRequest, this.Context._lastInviteUac.DestinationEndpoint, this.Context._lastInviteUac.Transport, this.Context, this.Context._authHdr);
                        this.Context._lastInviteUac.CancelTransaction = this._cancel;
                        // The state also subscribes to the INVITE itself, so a 2xx arriving after
                        // the CANCEL still leads to a BYE.
                        this.Context._lastInviteUac.StateChanged += this._handleInviteProgress;
                        this._cancel.StateChanged += this._handleCancelProgress;
                        this._cancel.Start();
                        break;

                    case UacTransactionState.Terminated:
                        this.ChangeState(InviteSessionState.Terminated, "Transaction Terminated");
                        break;

                    default:
                        // For example, after CompletedUnsuccessfully_Other with a 180 recorded and
                        // no final response, a CANCEL is sent. With a final 200 recorded, a BYE is
                        // sent.
                        if (this.Context._lastInviteUac.ProvisionalResponse != null && this.Context._lastInviteUac.FinalResponse == null)
                        {
                            this._cancel = new Cancel_UacTransaction(this.Context._lastInviteUac.InviteRequest, this.Context._lastInviteUac.DestinationEndpoint, this.Context._lastInviteUac.Transport, this.Context, this.Context._authHdr);
                            this.Context._lastInviteUac.CancelTransaction = this._cancel;
                            this.Context._lastInviteUac.StateChanged += this._handleInviteProgress;
                            this._cancel.StateChanged += this._handleCancelProgress;
                            this._cancel.Start();

                        }
                        else
                        {
                            this._bye = new Bye_UacTransaction(this.Context, this.Context._authHdr);
                            this._bye.StateChanged += _handleByeProgress;

                            this.Context.DialogContext.TransactionContainer.AddTransaction(this._bye);

                            this._bye.Start();
                        }
                        break;

                }


            }

            /// <summary>
            /// Every subscription is removed and the timer is unscheduled even if it was never
            /// armed, so no handler or timeout from this teardown outlives the state.
            /// </summary>
            public override void OnStateLeave(InviteSessionState new_state)
            {
                if (this._cancel != null)
                {
                    this._cancel.StateChanged -= this._handleCancelProgress;
                }
                if (this._bye != null)
                {
                    this._bye.StateChanged -= this._handleByeProgress;
                }
                this.Context._lastInviteUac.StateChanged -= this._handleInviteProgress;
                this.Context.DialogContext.Timer.Unschedule(this._64_times_T1_timer, false);
            }
            /// <summary>
            /// Repeated requests, whether local or triggered by a remote BYE or CANCEL, are ignored
            /// while a teardown is already running.
            /// </summary>
            public override void CancelOrBye()
            {

            }

            public CancelOrByePending(InviteSession_Dialog ctx)
                : base(ctx, InviteSessionState.CancelOrByePending)
            {
                // The callback is bound once. Later Schedule calls reuse this object.
                this._64_times_T1_timer = new RelayTimeoutable(this._abortInviteAndTerminate, null, true);
            }
        }

        /// <summary>
        /// Ends a session with a single BYE. Any BYE outcome past NotSet and Proceeding moves to
        /// Terminated.
        /// </summary>
        internal class ByePending : InviteSession_StateBase
        {
            private Bye_UacTransaction _bye;

            private void _handleByeProgress(object sender, StateChangeEventArgs<UacTransactionState> e)
            {
                if (e.NewState != UacTransactionState.Proceeding && e.NewState != UacTransactionState.NotSet)
                {
                    this.ChangeState(InviteSessionState.Terminated, e.Reason);
                }
            }
            public override void ProcessPacket(ISipPacket p, ISipTransport t)
            {
                this._bye.ProcessPacket(p, t);
            }

            public override void OnStateEnter(InviteSessionState old_state)
            {
                // The dialog's digest header, if one was obtained, is reused for the BYE.
                this._bye = new Bye_UacTransaction(this.Context, this.Context._authHdr);
                this._bye.StateChanged += _handleByeProgress;

                this.Context.DialogContext.TransactionContainer.AddTransaction(this._bye);

                this._bye.Start();
            }

            public override void OnStateLeave(InviteSessionState new_state)
            {
                this._bye.StateChanged -= this._handleByeProgress;
            }
            /// <summary>
            /// Ignored, since the BYE is already under way.
            /// </summary>
            public override void CancelOrBye()
            {

            }

            public ByePending(InviteSession_Dialog ctx)
                : base(ctx, InviteSessionState.ByePending)
            {
            }
        }

        /// <summary>
        /// Handles a re-INVITE from the peer. OnProcessPacket enters this state only from
        /// Established_Idle, after storing the request and transport.
        /// </summary>
        internal class TargetRefreshPending_Inbound : InviteSession_StateBase
        {
            private Invite_UasTransaction _invite;
            private bool _isCancelPending;

            private void _handleInviteProgress(object sender, StateChangeEventArgs<UasTransactionState_Invite> e)
            {
                switch (e.NewState)
                {
                    case UasTransactionState_Invite.Confirmed_Success:
                        // The answered direction becomes the session's mode, so a hold by the peer
                        // is reported.
                        if (this._invite.OfferAnswerNegotiationResult != null)
                        {
                            this.Context.Mode = this._invite.OfferAnswerNegotiationResult.AudioStreamMode;
                        }
                        // A hangup requested during the re-INVITE takes effect only here. The 2xx
                        // has completed the exchange, so the session is ended with a BYE.
                        if (this._isCancelPending == false)
                        {
                            this.ChangeState(InviteSessionState.Established_Idle, "Target Refresh Succeeded");
                        }
                        else
                        {
                            this.ChangeState(InviteSessionState.ByePending, "Cancelled Locally");
                        }
                        break;


                    // A failed or unacknowledged re-INVITE ends the whole session, not just the
                    // refresh.
                    case UasTransactionState_Invite.Confirmed_NoAck:
                    case UasTransactionState_Invite.Confirmed_Error:
                    case UasTransactionState_Invite.Terminated:

                        this.ChangeState(InviteSessionState.Terminated, e.Reason);

                        break;
                }
            }

            public override void ProcessPacket(ISipPacket p, ISipTransport t)
            {
                this._invite.ProcessPacket(p, t);
            }

            public override void OnStateEnter(InviteSessionState old_state)
            {
                // The re-INVITE works as a target refresh. The first Contact, if present, becomes
                // the new remote target, and otherwise the old target stays.
                if (this.Context._inboundInviteRequest.Header.Contact != null && this.Context._inboundInviteRequest.Header.Contact.Count > 0)
                {
                    this.Context.RemoteTarget = this.Context._inboundInviteRequest.Header.Contact.First().ContactURI;
                }

                // true marks the transaction as a target refresh, whatever IsTargetRefresh holds.
                this._invite = new Invite_UasTransaction(true, this.Context._inboundSipTransport, this.Context._inboundInviteRequest, this.Context, this.Context._inboundInviteRequest.Header.Vias.TopViaHeader.Branch);
                // The answer follows the direction this side last asked for itself; Mode may be
                // the peer's hold, which must not stick to the next answer.
                this._invite.StreamDirection = this.Context._requestedAudioStreamMode;
                this._invite.StateChanged += _handleInviteProgress;

                this.Context.DialogContext.TransactionContainer.AddTransaction(_invite);

                this._invite.Start();
            }

            /// <summary>
            /// Only records the request, and nothing is sent now. It matters only if the re-INVITE
            /// succeeds, because every other outcome already terminates.
            /// </summary>
            public override void CancelOrBye()
            {
                if (this._isCancelPending == false)
                {
                    this._isCancelPending = true;
                }
                else
                {
                    throw new InvalidOperationException("CANCEL pending");
                }
            }

            public override void OnStateLeave(InviteSessionState new_state)
            {
                this._invite.StateChanged -= this._handleInviteProgress;
            }

            public TargetRefreshPending_Inbound(InviteSession_Dialog ctx)
                : base(ctx, InviteSessionState.TargetRefreshPending_Inbound)
            {
            }
        }
        /// <summary>
        /// Sends a re-INVITE for an established session with the mode stored by RefreshTarget.
        /// Unlike the initial INVITE, it makes no authenticated retry.
        /// </summary>
        internal class TargetRefreshPending_Outbound : InviteSession_StateBase
        {
            private Invite_UacTransaction _invite;
            private bool _isCancelPending;


            private void _initiateTransaction()
            {
                this._invite = new Invite_UacTransaction(this.Context, this.Context._authHdr);
                this._invite.StreamDirection = this.Context._requestedAudioStreamMode;
                this._invite.StateChanged += _handleTransactionProgress;

                this.Context.DialogContext.TransactionContainer.AddTransaction(this._invite);

                this._invite.Start();
            }

            private void _handleTransactionProgress(object sender, StateChangeEventArgs<UacTransactionState> e)
            {
                switch (e.NewState)
                {
                    case UacTransactionState.CompletedSuccessfully:
                        // Mode is updated even when a hangup is pending, because the re-INVITE has
                        // completed either way.
                        this.Context.Mode = this._invite.StreamDirection;
                        if (this._isCancelPending == false)
                        {
                            this.ChangeState(InviteSessionState.Established_Idle, e.Reason);
                        }
                        else
                        {
                            // CancelOrByePending then picks CANCEL or BYE from the stored
                            // transaction's state and responses.
                            this.ChangeState(InviteSessionState.CancelOrByePending, "CANCEL");
                        }
                        break;

                    case UacTransactionState.CompletedUnsuccessfully_AuthenticationChallenged:
                        // A challenge on a re-INVITE is not retried and ends the session.
                        this.ChangeState(InviteSessionState.Terminated, e.Reason);

                        break;
                        
                    case UacTransactionState.CompletedUnsuccessfully_Other:
                    case UacTransactionState.Terminated:

                        this.ChangeState(InviteSessionState.Terminated, e.Reason);

                        break;
                }
            }

            public override void ProcessPacket(ISipPacket p, ISipTransport t)
            {
                this._invite.ProcessPacket(p, t);
            }

            public override void OnStateEnter(InviteSessionState old_state)
            {
                this._initiateTransaction();
            }

            /// <summary>
            /// Only records the request, and it takes effect if the re-INVITE completes
            /// successfully.
            /// </summary>
            public override void CancelOrBye()
            {
                if (this._isCancelPending == false)
                {
                    this._isCancelPending = true;
                }
                else
                {
                    throw new InvalidOperationException("CANCEL pending");
                }
            }

            public override void OnStateLeave(InviteSessionState new_state)
            {
                this._invite.StateChanged -= this._handleTransactionProgress;
                // From now on CancelOrByePending works on this re-INVITE, not the initial INVITE.
                this.Context._lastInviteUac = this._invite;
            }

            public TargetRefreshPending_Outbound(InviteSession_Dialog ctx)
                : base(ctx, InviteSessionState.TargetRefreshPending_Outbound)
            {
            }
        }
        #endregion

        /// <summary>
        /// The direction this side asks for. It is used for outbound INVITEs and as the answer to
        /// inbound re-INVITEs. RefreshTarget and the inbound constructor set it.
        /// </summary>
        private MediaStreamMode _requestedAudioStreamMode;

        /// <summary>
        /// Backing field for Mode, which holds the direction last agreed by a transaction.
        /// </summary>
        private MediaStreamMode _currentAudioStreamMode;
        
        /// <summary>
        /// Set by transactions through IInviteTransactionContext. Both are stopped, disposed and
        /// cleared when the session reaches Terminated.
        /// </summary>
        private IMediaStream _audioStream;
        private IMediaStream _videoStream;
        
        private string _authUsername, _password;
        /// <summary>
        /// Built after the first challenge and never cleared here. Later INVITE, CANCEL and BYE
        /// transactions of this dialog carry it.
        /// </summary>
        private SIPAuthenticationHeader _authHdr;

        /// <summary>
        /// Holds one instance per state, built once. State fields such as the pending-cancel flags
        /// therefore persist if a state is entered again.
        /// </summary>
        private Dictionary<InviteSessionState, InviteSession_StateBase> _stateContainer;
        private InviteSession_StateBase _currentState;

        /// <summary>
        /// The last outbound INVITE transaction. It is written by the OnStateLeave of
        /// Establishing_Outbound and TargetRefreshPending_Outbound and read by CancelOrByePending.
        /// </summary>
        private Invite_UacTransaction _lastInviteUac;

        /// <summary>
        /// The most recent inbound INVITE and its transport. They are set by the inbound
        /// constructor or a re-INVITE and read by the inbound states' enter hooks.
        /// </summary>
        private SIPRequest _inboundInviteRequest;
        private ISipTransport _inboundSipTransport;

        private void _createStates()
        {
            this._stateContainer = new Dictionary<InviteSessionState, InviteSession_StateBase>();

            this._stateContainer.Add(InviteSessionState.Unestablished, new Unestablished(this));
            this._stateContainer.Add(InviteSessionState.Establishing_Outbound, new Establishing_Outbound(this));
            this._stateContainer.Add(InviteSessionState.Establishing_Inbound, new Establishing_Inbound(this));
            this._stateContainer.Add(InviteSessionState.Established_Idle, new Established_Idle(this));
            this._stateContainer.Add(InviteSessionState.CancelOrByePending, new CancelOrByePending(this));
            this._stateContainer.Add(InviteSessionState.ByePending, new ByePending(this));
            this._stateContainer.Add(InviteSessionState.TargetRefreshPending_Outbound, new TargetRefreshPending_Outbound(this));
            this._stateContainer.Add(InviteSessionState.TargetRefreshPending_Inbound, new TargetRefreshPending_Inbound(this));

            // Terminated has no behaviour of its own, so the base class serves as its state
            // object.
            this._stateContainer.Add(InviteSessionState.Terminated, new InviteSession_StateBase(this, InviteSessionState.Terminated));

        }

        /// <summary>
        /// The stream is passed by ref so the dialog's field itself is cleared. Receiver and
        /// transmitter are stopped before Dispose, and a null stream is skipped.
        /// </summary>
        private void _stopAndDisposeStream(ref IMediaStream stream)
        {
            if (stream != null)
            {
                stream.Receiver.Stop();
                stream.Transmitter.Stop();
                stream.Dispose();
                stream = null;
            }
        }

        /// <summary>
        /// This method may cause a call to state exit methods, a call to state enter methods and dispatching of the ChangedState event.
        /// </summary>
        private void _changeSessionState(InviteSessionState new_state, string reason)
        {
            // A request for the current state is ignored, with no hooks and no event. For example,
            // a second move to Terminated does not dispose streams again.
            if (new_state != this._currentState.Tag)
            {
                // The old tag is read before the swap, because SessionState follows _currentState.
                InviteSessionState old = this.SessionState;

                this._currentState.OnStateLeave(new_state);
                this._currentState = this._stateContainer[new_state];
                // An enter hook may change state again, as CancelOrByePending does when the INVITE
                // has already terminated. That nested transition then raises its own event first,
                // and the outer event below is raised afterwards.
                this._currentState.OnStateEnter(old);

                this.SessionStateChanged.Raise(this, new StateChangeEventArgs<InviteSessionState>(old, new_state, reason));

                // Streams are released and the dialog is terminated only after listeners have seen
                // the move to Terminated.
                if (new_state == InviteSessionState.Terminated)
                {
                    ((IInviteTransactionContext)this).StopAndDisposeAllStreams();
                    this.ChangeDialogState(DialogState.Terminated, reason);
                }
            }
        }


        /// <summary>
        /// May cause a transition of SessionState.
        /// </summary>
        protected override void OnProcessPacket(ISipPacket packet, ISipTransport transport)
        {
            // Requests are dispatched by method. All responses go to the current state's
            // transactions.
            if (packet.PacketType == SipPacketType.Request)
            {
                SIPRequest req = packet.PacketModel as SIPRequest;
                string branch = req.Header.Vias.TopViaHeader.Branch;
                switch (req.Method)
                {
                    case SIPMethodsEnum.INVITE:
                        // A re-INVITE is accepted only while idle. In any other state it is
                        // refused statelessly with 491, using the stored RemoteTag.
                        if (this.SessionState != InviteSessionState.Established_Idle)
                        {
                            this.DialogContext.StatelessUas.Reply_491_Request_Pending(req, transport, this.RemoteTag);
                        }
                        else
                        {
                            // The flag and the stored request are set before the transition,
                            // because TargetRefreshPending_Inbound reads the request in its enter hook.
                            this.IsTargetRefresh = true;

                            this._inboundInviteRequest = req;
                            this._inboundSipTransport = transport;

                            this._changeSessionState(InviteSessionState.TargetRefreshPending_Inbound, "Inbound Invite Processing");

                        }

                        break;

                    case SIPMethodsEnum.OPTIONS:

                        // OPTIONS is answered through its own non-INVITE UAS transaction, and the
                        // session state does not change.
                        UasTransaction_NonInvite new_transaction = new UasTransaction_NonInvite(transport, req, this, branch);
                        this.DialogContext.TransactionContainer.AddTransaction(new_transaction);
                        new_transaction.Start();
                        break;

                    case SIPMethodsEnum.BYE:

                        // The BYE is answered through its own transaction before the session is
                        // torn down.
                        UasTransaction_NonInvite bye_transaction = new UasTransaction_NonInvite(transport, req, this, req.Header.Vias.TopViaHeader.Branch);
                        this.DialogContext.TransactionContainer.AddTransaction(bye_transaction);
                        bye_transaction.Start();
                        
                        // Outside Established_Idle, the BYE is treated as a local cancel request.
                        // Unestablished terminates, the establishing states cancel or flag, and
                        // the teardown states ignore it. The base class, used by Terminated,
                        // throws, as does a state whose cancel is already pending.
                        if (this.SessionState != InviteSessionState.Established_Idle)
                        {
                            this._currentState.CancelOrBye();
                        }
                        else
                        {
                            this._changeSessionState(InviteSessionState.Terminated, "BYE");
                        }
                        break;

                    // Handled the same way as BYE. A CANCEL that arrives while idle ends the
                    // session directly.
                    case SIPMethodsEnum.CANCEL:
                        UasTransaction_NonInvite cancel_transaction = new UasTransaction_NonInvite(transport, req, this, req.Header.Vias.TopViaHeader.Branch);
                        this.DialogContext.TransactionContainer.AddTransaction(cancel_transaction);
                        cancel_transaction.Start();
                        
                        if (this.SessionState != InviteSessionState.Established_Idle)
                        {
                            this._currentState.CancelOrBye();
                        }
                        else
                        {
                            this._changeSessionState(InviteSessionState.Terminated, "CANCEL");
                        }
                        break;

                    default:

                        // Any other method, ACK included, goes to the current state, which passes
                        // it to its transaction or logs it.
                        this._currentState.ProcessPacket(packet, transport);

                        break;
                }
            }
            else
            {
                this._currentState.ProcessPacket(packet, transport);
            }
        }

        /// <summary>
        /// Whether a stream existed is checked before disposal, so MediaUpdated is raised only when
        /// something was actually released.
        /// </summary>
        void IInviteTransactionContext.StopAndDisposeAllStreams()
        {
            var had_active_stream = this._audioStream != null || this._videoStream != null;
            this._stopAndDisposeStream(ref this._audioStream);
            this._stopAndDisposeStream(ref this._videoStream);

            if (had_active_stream)
                this.MediaUpdated.Raise(this);
        }

        /// <summary>
        /// The setters raise MediaUpdated only when the stored reference changes.
        /// </summary>
        IMediaStream IInviteTransactionContext.AudioStream
        {
            get
            {
                return this._audioStream;
            }
            set
            {
                if (this._audioStream != value)
                {
                    this._audioStream = value;
                    this.MediaUpdated.Raise(this);
                }
            }
        }
        IMediaStream IInviteTransactionContext.VideoStream
        {
            get
            {
                return this._videoStream;
            }
            set
            {
                if (this._videoStream != value)
                {
                    this._videoStream = value;
                    this.MediaUpdated.Raise(this);
                }
            }
        }

        void IInviteTransactionContext.RaiseMediaStarted()
        {
            this.MediaStarted.Raise(this);
        }


        public event EventHandler MediaUpdated;
        public event EventHandler MediaStarted;

        /// <summary>
        /// Set to true when a re-INVITE is received, and not reset anywhere in this class.
        /// Establishing_Inbound passes it to its UAS transaction.
        /// </summary>
        public bool IsTargetRefresh { get; set; }


        /// <summary>
        /// This and the two methods below forward to the current state. They throw
        /// InvalidOperationException in states that do not override the operation.
        /// </summary>
        public void RefreshTarget(MediaStreamMode mode)
        {
            this._currentState.RefreshTarget(mode);
        }

        public void CancelOrBye()
        {
            this._currentState.CancelOrBye();
        }

        public void Accept()
        {
            this._currentState.Accept();
        }

        /// <summary>
        /// The private setter lets only this class change the mode, and ModeChanged is raised only
        /// when the value actually changes.
        /// </summary>
        public MediaStreamMode Mode
        {
            get
            {
                return this._currentAudioStreamMode;
            }
            private set
            {
                if (this._currentAudioStreamMode != value)
                {
                    this._currentAudioStreamMode = value;
                    this.ModeChanged.Raise(this);
                }
            }
        }

        public event EventHandler ModeChanged;

        public InviteSessionState SessionState { get { return this._currentState.Tag; } }
        
        public event EventHandler<StateChangeEventArgs<InviteSessionState>> SessionStateChanged;

        /// <summary>
        /// Starts an outbound call with sendrecv. It does nothing once the dialog has left
        /// Unestablished, including for inbound dialogs, whose constructor has already moved on.
        /// </summary>
        public void Run()
        {
            if (this.SessionState == InviteSessionState.Unestablished)
            {
                this._currentState.RefreshTarget(MediaStreamMode.sendrecv);
            }
        }

        public string GetDebugMessage()
        {
            return this._currentState.GetDebugMessage();
        }


        /// <summary>
        /// Outbound dialog. RemoteTarget starts as the remote identity, and the session waits in
        /// Unestablished until Run or RefreshTarget.
        /// </summary>
        public InviteSession_Dialog(string auth_user_name, string password, SIPURI local_identity, SIPURI remote_identity, IDialogContext ctx)
            : base(ctx)
        {
            this._createStates();

            this.LocalUri = local_identity;
            this.RemoteUri = remote_identity;
            this.RemoteTarget = remote_identity;

            this._authUsername = auth_user_name;
            this._password = password;

            // The states must exist before _currentState is set, because every transition reads
            // the container.
            this._currentState = this._stateContainer[InviteSessionState.Unestablished];
            this.Mode = MediaStreamMode.sendrecv;
        }
        /// <summary>
        /// Inbound dialog built from a received INVITE. It creates a new local tag, takes the
        /// remote tag and Call-ID from the packet, and uses the request URI without parameters as
        /// the local URI. The remote target is the first Contact or, failing that, the From URI,
        /// and the route set comes from Record-Route.
        /// </summary>
        public InviteSession_Dialog(ISipPacket invite_packet, ISipTransport transport, string auth_user_name, string password, IDialogContext ctx)
            : base(ctx)
        {
            this._createStates();

            DialogId id = invite_packet.GetDialogId();
            this.LocalTag = CallProperties.CreateNewTag();
            this.RemoteTag = id.RemoteTag;
            this.CallId = id.CallId;

            SIPRequest req = invite_packet.PacketModel as SIPRequest;

            this.LocalUri = req.URI.CopyOf();
            this.RemoteUri = req.Header.From.FromURI;
            if (this.LocalUri.Parameters != null)
            {
                this.LocalUri.Parameters.RemoveAll();
            }

            if (req.Header.Contact != null && req.Header.Contact.Count > 0)
            {
                var uri = req.Header.Contact[0].ContactURI;
                this.RemoteTarget = uri;
            }
            else
            {
                this.RemoteTarget = this.RemoteUri;
            }

            if (req.Header.RecordRoutes != null)
            {
                this.RouteSet = req.Header.RecordRoutes;
            }

            this._authUsername = auth_user_name;
            this._password = password;

            // Stored before the transition, because Establishing_Inbound's enter hook builds its
            // UAS transaction from them.
            this._inboundInviteRequest = req;
            this._inboundSipTransport = transport;

            this.Mode = MediaStreamMode.sendrecv;
            this._requestedAudioStreamMode = MediaStreamMode.sendrecv;

            // _currentState must be set before the transition, since _changeSessionState calls
            // OnStateLeave on it. The transition raises SessionStateChanged and starts the UAS
            // transaction inside the constructor, before any caller can subscribe.
            this._currentState = this._stateContainer[InviteSessionState.Unestablished];
            this._changeSessionState(InviteSessionState.Establishing_Inbound, "");

        }
    }
}
