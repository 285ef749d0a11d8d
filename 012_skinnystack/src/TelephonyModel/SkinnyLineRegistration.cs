/*
 * Controls one Skinny client's registration from outside the core thread. Register and Unregister
 * are queued with BeginInvoke on the client's dispatcher, and State reads the client's state
 * directly. The client's state change events are raised again with this object as sender.
 */
using System;
using BuildingBlocksForThreadedDesigns.Extensions;
using BuildingBlocksForThreadedDesigns.General;
using skinny_stack.Core;
using DomainModel;

namespace skinny_stack.TelephonyModel
{
    /* This object is an interface for controlling the registration state of skinny phones */
    public class SkinnyLineRegistration : ILineRegistration
    {
        private SkinnyClient _phone;
        
        #region Constructor
        internal SkinnyLineRegistration(SkinnyClient phone)
        {
            _eventLock = new Object();
            _phone = phone;
            _phone.RegStateChanged += _handleRegistrationProgress;
        }
        #endregion 
        
        #region Public Methods
        public void Register()
        {
            // BeginInvoke lets Register return before the client has acted, so State may still
            // show the old value right after the call; StateChanged reports the change when it
            // happens.
            _phone.ClientContext.UaCoreDispatcher.BeginInvoke(new Action(() => _phone.Register()));
        }

        public void Unregister()
        {
            _phone.ClientContext.UaCoreDispatcher.BeginInvoke(new Action(() => _phone.Unregister()));
        }

        public RegistrationState State
        {
            get { return _phone.RegState; }
        }
        #endregion

        #region Subscribe to get notified of the registration state changed
        public event EventHandler<StateChangeEventArgs<RegistrationState>> StateChanged
        {
            add
            {
                lock (_eventLock)
                {
                    _stateChangedEvent += value;
                }
            }
            remove
            {
                lock (_eventLock)
                {
                    _stateChangedEvent -= value;
                }
            }
        }

        void _handleRegistrationProgress(object sender, StateChangeEventArgs<RegistrationState> e)
        {
            _stateChangedEvent.Raise(this, e);
        }

        private object _eventLock;
        private EventHandler<StateChangeEventArgs<RegistrationState>> _stateChangedEvent;

        #endregion

        /// <summary>
        /// LineId is the client's directory number, not the device id used to create the client.
        /// </summary>
        public string LineId { get { return _phone.DirectoryNumber; } }

    }
}
