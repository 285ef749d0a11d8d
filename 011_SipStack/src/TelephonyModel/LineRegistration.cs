/*
 * Wraps a registration pseudo-dialog as an ILineRegistration. The dialog's StateChanged events are
 * passed on with this object as sender. Register and Unregister are queued on the dialog's
 * dispatcher and return before they run. State, ExpiresIn and LineId read the dialog directly on
 * the caller's thread.
 */
using System;

using BuildingBlocksForThreadedDesigns.General;
using BuildingBlocksForThreadedDesigns.Extensions;

using SipStack.Core;
using SipStack.Core.Dialogs;

using DomainModel;

namespace SipStack.TelephonyModel {
    public class LineRegistration : ILineRegistration {
        private Registration_PseudoDialog _registration;
        private Object _eventLock;

        private EventHandler<StateChangeEventArgs<RegistrationState>> _stateChangedEvent;

        internal LineRegistration(Registration_PseudoDialog sip_registration) {
            this._eventLock = new Object();
            this._registration = sip_registration;

            this._registration.StateChanged += this._handleRegistrationProgress;
        }

        /// <summary>
        /// Forwards the dialog's event arguments unchanged; only the sender is replaced with this
        /// wrapper.
        /// </summary>
        private void _handleRegistrationProgress(Object sender, StateChangeEventArgs<RegistrationState> e) {
            this._stateChangedEvent.Raise(this, e);
        }

        public void Register() {
            this._registration.DialogContext.UaCoreDispatcher.BeginInvoke(() => {
                this._registration.Register();
            });
        }


        /// <summary>
        /// Maps to the dialog's Remove and is queued like Register, so its result only shows
        /// through StateChanged.
        /// </summary>
        public void Unregister() {
            this._registration.DialogContext.UaCoreDispatcher.BeginInvoke(() => {
                this._registration.Remove();
            });
        }


        public RegistrationState State {
            get {
                return this._registration.State;
            }
        }



        public event EventHandler<StateChangeEventArgs<RegistrationState>> StateChanged {
            add {
                lock(this._eventLock)
                    this._stateChangedEvent += value;
            }
            remove {
                lock(this._eventLock)
                    this._stateChangedEvent -= value;
            }
        }


        /// <summary>
        /// Converts the dialog's count of seconds into a TimeSpan; for example, 3600 gives one
        /// hour.
        /// </summary>
        public TimeSpan ExpiresIn {
            get {
                return TimeSpan.FromSeconds(this._registration.ExpiresInSec);
            }
        }


        /// <summary>
        /// The user part of the local URI, read through the ITransactionContext view of the dialog.
        /// </summary>
        public string LineId {
            get {
                return ((ITransactionContext)this._registration).LocalUri.User;
            }
        }
    }
}
