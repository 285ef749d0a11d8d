/*
 * Holds the per-dialog state that in-dialog requests are built from: GenerateCSeq hands out
 * sequence numbers, and BuildRequestRoutingInformation pairs the remote target with the live route
 * set. State changes go through ChangeDialogState, which raises DialogStateChanged first and then,
 * on reaching Terminated, the base class's Terminated event. Setting RemoteTarget raises
 * RemoteTargetUpdated on every set, with no check that the value changed.
 */
using System;
using BuildingBlocksForThreadedDesigns.Extensions;
using BuildingBlocksForThreadedDesigns.General;
using SIPSorcery.SIP;

namespace SipStack.Core.Dialogs
{
    /// <summary>
    /// A dialog's own values (RFC 3261 12): URIs, remote target, route set and local CSeq. The route
    /// set starts as a copy of the context's pre-existing routes; reaching Terminated ends the
    /// pseudo-dialog too.
    /// </summary>
    public abstract class Dialog : PseudoDialog, ITransactionContext
    {
        private int _cseq;
        private SIPURI _remoteTarget;

        public IDialogContext DialogContext { get; private set; }

        public SIPURI LocalUri { get; set; }
        public SIPURI RemoteUri { get; set; }

        public SIPURI RemoteTarget
        {
            get { return this._remoteTarget; }
            set
            {
                this._remoteTarget = value;
                this.RemoteTargetUpdated.Raise(this);
            }
        }

        public event EventHandler RemoteTargetUpdated;

        public SIPRouteSet RouteSet { get; set; }

        public string LocalDisplayName { get; set; }

        public DialogState DialogState { get; private set; }

        public event EventHandler<StateChangeEventArgs<DialogState>> DialogStateChanged;

        public int GenerateCSeq()
        {
            // Post-increment from the constructor's 1: the first call returns 1, the next 2, and
            // so on.
            return this._cseq++;
        }

        public RequestRouteInformation BuildRequestRoutingInformation()
        {
            // RemoteTarget must be set before this is called, since it is dereferenced here.
            return new RequestRouteInformation(this.RemoteTarget.CopyOf(), this.RouteSet);
        }

        public void ChangeDialogState(DialogState new_state, string reason)
        {
            DialogState old_state = this.DialogState;
            // A repeated state is a no-op, so neither event fires twice for the same state.
            if (old_state != new_state)
            {
                this.DialogState = new_state;
                this.DialogStateChanged.Raise(this, new StateChangeEventArgs<DialogState>(old_state, new_state, reason));

                if (new_state == DialogState.Terminated)
                {
                    this.RaiseTerminated();
                }
            }
        }

        protected Dialog(IDialogContext ctx)
        {
            this.DialogContext = ctx;
            this.DialogState = DialogState.Unestablished;
            this._cseq = 1;

            this.RouteSet = new SIPRouteSet();
            // AddBottomRoute appends, so the context's order is kept and its first route stays on
            // top.
            for (int i = 0; i < ctx.RouteSet.Length; i++)
                this.RouteSet.AddBottomRoute(ctx.RouteSet.GetAt(i));
        }
    }
}
