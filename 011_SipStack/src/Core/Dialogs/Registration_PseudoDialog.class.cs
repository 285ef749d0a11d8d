/*
 * Keeps a SIP REGISTER binding alive as a pseudo-dialog and reports its RegistrationState through
 * StateChanged. Register starts an add-binding UAC transaction with the current expires value, and
 * its handler moves the state to Active, to Failed, or retries once with digest credentials when
 * challenged. After each success a relay timeout calls Register again, so the binding is refreshed
 * in a loop until Remove is called. Remove stops the refresh and, depending on the state, either
 * sends an expires-0 transaction or cancels pending ones and raises Terminated. The class is also
 * the transactions' context, handing out CSeq numbers and the Request-URI and route set.
 */
using System;
using System.Linq;
using SipStack.PacketModels;
using SipStack.Core;
using SipStack.Transport;
using HeartBeat;
using BuildingBlocksForThreadedDesigns.Extensions;
using static Logging.LogServices;
using DomainModel;
using SipStack.Core.Transactions;
using SIPSorcery.SIP;
using BuildingBlocksForThreadedDesigns.General;

namespace SipStack.Core.Dialogs
{
    public class Registration_PseudoDialog : PseudoDialog, ITransactionContext
    {
        #region Fields

        /// <summary>
        /// The current add-binding transaction; it is replaced on every Register and on an auth
        /// retry, so handlers read this field rather than the sender.
        /// </summary>
        private Registration_UacTransaction _addBindingTran;
        private Registration_UacTransaction _remBindingTran;
        /// <summary>
        /// Set only when an add-binding succeeds; ExpiresInSec counts down from it.
        /// </summary>
        private DateTime _activationTimestamp;
        private string _authUsername, _password;
        /// <summary>
        /// Starts at 1 in the constructor; GenerateCSeq hands out 1, 2, 3 and so on across all
        /// REGISTER transactions of this object.
        /// </summary>
        private int _cseq;
        private SIPURI
            _remoteTarget, 
            _localUri, 
            _remoteUri;
        /// <summary>
        /// Shared by the add and remove flows: it is cleared when Register or an active Remove
        /// starts, and set on the first challenge so that a second challenge ends in Failed instead
        /// of another retry.
        /// </summary>
        private bool _failedAuthentication;

        private RelayTimeoutable _reRegisterTimeoutable;
        
        #endregion

        #region Properties

        public SIPRouteSet RouteSet { get; set; }

        public int RemoteCSeq { get; set; }

        #region ITransactionContext implementation

        SIPURI ITransactionContext.RemoteTarget
        {
            get { return _remoteTarget; }
            set
            {
                _remoteTarget = value;
                // We also set the local and remote URIs -- bc they are the same for REGISTER.
                _remoteUri = value;
                _localUri = value;
            }
        }

        /// <summary>
        /// Only the RemoteTarget setter may change the URIs; these setters throw so the three URIs
        /// stay equal.
        /// </summary>
        SIPURI ITransactionContext.RemoteUri
        {
            get { return _remoteUri; }
            set
            {
                throw new NotSupportedException("Should not be set during registration!");
            }
        }

        SIPURI ITransactionContext.LocalUri
        {
            get { return this._localUri; }
            set
            {
                throw new NotSupportedException("Should not be set during registration!");
            }
        }

        #endregion

        public string LocalDisplayName { get; set; }

        public int ExpiresSec { get; set; }
        /// <summary>
        /// Seconds left on the binding, counted from the last success. For example, with ExpiresSec
        /// 3600 and 100.4 s elapsed this gives Floor(3499.6) = 3499. It is only meaningful after a
        /// successful registration.
        /// </summary>
        public int ExpiresInSec { get { return (int)Math.Floor(ExpiresSec - ((DateTime.Now - _activationTimestamp).TotalSeconds)); } }

        public event EventHandler<StateChangeEventArgs<RegistrationState>> StateChanged;

        public RegistrationState State { get; private set; }

        #endregion

        #region Methods

        private void _scheduleReRegister()
        {
            // Called right after the timestamp is reset, so ExpiresInSec is close to ExpiresSec. A
            // grant of 3600 gives a refresh after 30 s, and a grant of 20 gives one after 20 s.
            var reg_timeout = System.Math.Min(ExpiresInSec, 30); // we do not assume that the registrar/server
            // supports the expiring of REGISTER bindings, so we do not set reg-timeout more than 30 secs.
            DialogContext.Timer.Schedule(TimeSpan.FromSeconds(reg_timeout), _reRegisterTimeoutable);
        }
        /// <summary>
        /// Cancels a pending refresh so that an explicit Register or Remove does not race with a
        /// timed one.
        /// </summary>
        private void _unscheduleReRegister() { DialogContext.Timer.Unschedule(_reRegisterTimeoutable, false); }

        /// <summary>
        /// Detaches both handlers at once, so stale events from a finished or abandoned transaction
        /// cannot change the state.
        /// </summary>
        private void _unsubscribe()
        {
            if (_remBindingTran != null) _remBindingTran.StateChanged -= _handleRemBindingTran;
            if (_addBindingTran != null) _addBindingTran.StateChanged -= _handleAddBindingTran;
        }

        /// <summary>
        /// Create transaction.
        /// </summary>
        private Registration_UacTransaction _createTransaction(int expires, SIPAuthorisationDigest digest)
        {
            SIPAuthenticationHeader auth_header = null;

            // On a first attempt digest is null and no Authorization header is built. On a retry
            // the challenge digest from the previous transaction is used.
            if (digest != null)
            {
                // The digest URI is the remote target with its user part removed, the same form
                // BuildRequestRoutingInformation uses for the Request-URI.
                var sip_uri = this._remoteTarget.CopyOf();
                sip_uri.User = null;
                auth_header = UacTransaction.GenerateAuthenticationHeader(digest, _authUsername, _password,
                                                                              sip_uri.ToString(),
                                                                              "REGISTER");
            }

            Registration_UacTransaction bind_tran = new Registration_UacTransaction(
                ctx: this,
                expires_sec: expires,
                auth_hdr: auth_header);
            
            // The transaction is added to the container before the caller subscribes and starts
            // it.
            this.DialogContext.TransactionContainer.AddTransaction(bind_tran);
            
            return bind_tran;
        }

        private void _handleAddBindingTran(object sender, StateChangeEventArgs<UacTransactionState> e)
        {
            // Once a transaction leaves Created/Proceeding, both handlers are detached. An auth
            // retry below subscribes its new transaction again.
            if (e.NewState != UacTransactionState.Proceeding && e.NewState != UacTransactionState.Created)
                _unsubscribe();

            switch (e.NewState)
            {
                case UacTransactionState.CompletedSuccessfully:
                    // Uses the expires value the transaction ended with, which later sets the
                    // refresh delay and ExpiresInSec.
                    this.ExpiresSec = this._addBindingTran.ExpiresSec;
                    
                    _activationTimestamp = DateTime.Now;
                    // On a refresh the state goes Registering then Active again, so listeners see
                    // both events on every cycle.
                    _changeState(RegistrationState.Active, string.Empty);

                    _scheduleReRegister();

                    break;

                case UacTransactionState.CompletedUnsuccessfully_Other:
                case UacTransactionState.Terminated:
                    _changeState(RegistrationState.Failed, e.Reason);
                    break;

                case UacTransactionState.CompletedUnsuccessfully_AuthenticationChallenged:

                    // If we made a request and the server challenges us and we have not previously failed authentication during this DIALOG, we retry
                    // the request using the challenge info within the digest.
                    if (_failedAuthentication == false)
                    {
                        _failedAuthentication = true;

                        // The field is overwritten with the retry, so OnProcessPacket stops
                        // feeding the challenged transaction.
                        this._addBindingTran = this._createTransaction(this.ExpiresSec, this._addBindingTran.AuthChallengeDigest);
                        this._addBindingTran.StateChanged += this._handleAddBindingTran;
                        this._addBindingTran.Start();
                    }
                    else
                        _changeState(RegistrationState.Failed, e.Reason);

                    break;
            }
        }

        private void _handleRemBindingTran(object sender, StateChangeEventArgs<UacTransactionState> e)
        {
            // Same detaching rule as the add-binding handler.
            if (e.NewState != UacTransactionState.Proceeding && e.NewState != UacTransactionState.Created) _unsubscribe();

            switch (e.NewState)
            {
                case UacTransactionState.CompletedSuccessfully:
                    _changeState(RegistrationState.Removed, String.Empty);

                    // Terminated is raised only after the state has reached Removed.
                    RaiseTerminated();
                    break;

                case UacTransactionState.CompletedUnsuccessfully_Other:
                case UacTransactionState.Terminated:
                    _changeState(RegistrationState.Failed, e.Reason);
                    break;

                case UacTransactionState.CompletedUnsuccessfully_AuthenticationChallenged:
                    // As when adding a binding, a challenged removal is retried once, with expires
                    // 0 and the digest; a second challenge fails it.
                    if (_failedAuthentication == false)
                    {
                        _failedAuthentication = true;

                        // The retry keeps expires 0 so it still removes the binding, now with the
                        // challenge digest.
                        _remBindingTran = _createTransaction(0, _remBindingTran.AuthChallengeDigest);
                        _remBindingTran.StateChanged += this._handleRemBindingTran;
                        _remBindingTran.Start();
                    }
                    else
                        _changeState(RegistrationState.Failed, e.Reason);
                break;
            }
        }

        /// <summary>
        /// Raises StateChanged only on a real change. Calling it with the current state does
        /// nothing.
        /// </summary>
        private void _changeState(RegistrationState new_state, string reason)
        {
            RegistrationState old_state = State;

            if (new_state != old_state)
            {
                State = new_state;
                StateChanged.Raise(this, new StateChangeEventArgs<RegistrationState>(old_state, new_state, reason));
            }
        }

        /// <summary>
        /// Every packet is offered to both the current add-binding and remove-binding transaction,
        /// when present.
        /// </summary>
        protected override void OnProcessPacket(ISipPacket packet, ISipTransport transport)
        {
            // Attempt to process the packet internally.
            if (_addBindingTran != null)
                _addBindingTran.ProcessPacket(packet, transport);

            if (_remBindingTran != null)
                _remBindingTran.ProcessPacket(packet, transport);
        }

        #region Dialog API

        /// <summary>
        /// Also run by the re-register timeout. The handler is attached before Start so that no
        /// early state change is missed.
        /// </summary>
        public void Register()
        {
            _unscheduleReRegister();
            _failedAuthentication = false;

            _changeState(RegistrationState.Registering, String.Empty);

            _addBindingTran = _createTransaction(this.ExpiresSec, null);
            _addBindingTran.StateChanged += this._handleAddBindingTran;
            _addBindingTran.Start();
        }

        /// <summary>
        /// In the Inactive, Unregistering or Removed states, only the refresh is cancelled and
        /// nothing else happens.
        /// </summary>
        public void Remove()
        {
            _unscheduleReRegister();
            
            switch (State)
            {
                case RegistrationState.Active:
                    // Removal of an active binding reports Unregistering until the expires-0
                    // transaction finishes.
                    _changeState(RegistrationState.Unregistering, String.Empty);
                    _failedAuthentication = false;
                    _remBindingTran = _createTransaction(0, null);
                    _remBindingTran.StateChanged += this._handleRemBindingTran;
                    _remBindingTran.Start();
                    break;

                case RegistrationState.Failed:
                    // A failed registration has no binding to remove, so no request is sent.
                    _unsubscribe();

                    _changeState(RegistrationState.Removed, String.Empty);
                    
                    RaiseTerminated();
                    break;

                case RegistrationState.Registering:
                    // Handlers are detached before Cancel so that the cancelled transactions
                    // cannot turn the state into Failed after it becomes Removed.
                    _unsubscribe();

                    if (_addBindingTran != null)
                        _addBindingTran.Cancel();
                    
                    if (_remBindingTran != null)
                        _remBindingTran.Cancel();

                    _changeState(RegistrationState.Removed, String.Empty);
                
                    RaiseTerminated();
                    break;
                
            }
        }
        #endregion

        #region ITransactionContext implementation

        public IDialogContext DialogContext { get; private set; }

        public int GenerateCSeq()
        {
            return _cseq ++;
        }

        public RequestRouteInformation BuildRequestRoutingInformation()
        {
            // The user part is dropped, so a target with user and host yields a Request-URI of
            // just the host.
            SIPURI rem_target = this._remoteTarget.CopyOf();
            rem_target.User = null;

            return new RequestRouteInformation(
                request_uri: rem_target, // Used to set the Request-URI.
                route_hdr: this.RouteSet);
        }

        #endregion

        #endregion

        #region Ctors

        public Registration_PseudoDialog(string auth_user_name, string password, SIPURI binding_aor, IDialogContext ctx)
        {
            this._authUsername = auth_user_name;
            this._password = password;

            ((ITransactionContext)this).RemoteTarget = binding_aor;
            
            // Default requested expiry of one hour until a successful transaction supplies the
            // granted value.
            this.ExpiresSec = 3600;
            this.DialogContext = ctx;
            this.State = RegistrationState.Inactive;
            
            this.RouteSet = new SIPRouteSet();
            // Copies the context's routes in index order into this object's own route set.
            for (int i = 0; i < ctx.RouteSet.Length; i++)
                this.RouteSet.PushRoute(ctx.RouteSet.GetAt(i));

            this._cseq = 1;
            // The relay timeout calls Register when the scheduled refresh fires.
            this._reRegisterTimeoutable = new RelayTimeoutable(this.Register, null, true);
        }

        #endregion
    }
}
