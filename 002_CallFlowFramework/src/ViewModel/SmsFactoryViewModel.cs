/*
 * Backs an SMS node with three child editors, for a timeout, a target number and a message body.
 * Their Changed events write through to the SmsFactory and mark the node modified.
 * CreateDefaultFactory supplies an SmsFactory, the type that the Ext and Message casts require.
 * Validate reports target and body problems together and checks the timeout only when both have
 * passed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using CallFlowFramework.Factories;
using Microsoft.Win32;
using Logging;
using System.Threading;
using CallFlowFramework.Nodes;
using CallFlowFramework.Helpers;


namespace CallFlowFramework.ViewModel
{
    public class SmsFactoryViewModel : NodeFactoryViewModel
    {
        IntEditorViewModel _timeoutEditorViewModel;
        StringEditorViewModel _remoteNoEditorViewModel;
        StringEditorViewModel _messageEditorViewModel;

        #region Constructors

        public SmsFactoryViewModel(CallFlowGraphViewModel owner) : base(owner) { _initializeEditorViewModels(); }


        public SmsFactoryViewModel(CallFlowNodeFactory factory, CallFlowGraphViewModel owner)
            : base(factory, owner) { _initializeEditorViewModels(); }

        #endregion Constructors

        /// <summary>
        /// Reads TimeoutSec, Ext and Message as starting values, so it runs after base(...) has set
        /// Factory.
        /// </summary>
        void _initializeEditorViewModels()
        {
            _timeoutEditorViewModel = new TimeoutEditorViewModel(
                timeout_sec: TimeoutSec);
            _timeoutEditorViewModel.Changed += (s, e) => TimeoutSec = _timeoutEditorViewModel.Value;

            // Ext is stored as the factory's RemoteNo. Backslash, double quote or more than 25
            // characters is rejected. Empty text passes here and is caught by Validate.
            _remoteNoEditorViewModel = new StringEditorViewModel(
                maxLength: 10000,
                value: this.Ext,
                validate: value =>
                {
                    if (value.Contains("\\") || value.Contains("\""))
                        return "Invalid symbols";
                    if (value.Length > 25)
                        return "Too long";
                    return string.Empty;
                },
                placeholder: "<enter ext.>");
            _remoteNoEditorViewModel.Changed += (s, e) => this.Ext = _remoteNoEditorViewModel.Value;

            _messageEditorViewModel = new StringEditorViewModel(
                maxLength: 10000,
                value: this.Message,
                validate: value =>
                {
                    // Same symbol rule as the target, with a 500-character cap. A 501-character
                    // body returns 'Too long'.
                    if (value.Contains("\\") || value.Contains("\""))
                        return "Invalid symbols";
                    if (value.Length > 500)
                        return "Too long";
                    return string.Empty;
                },
                placeholder: "<enter message.>");
            _messageEditorViewModel.Changed += (s, e) => this.Message = _messageEditorViewModel.Value;
        }

        /// <summary>
        /// Must return an SmsFactory, because Ext and Message cast Factory to that type with 'as'
        /// and dereference the result.
        /// </summary>
        protected override CallFlowFramework.CallFlowNodeFactory CreateDefaultFactory()
        {
            return new CallFlowFramework.Factories.SmsFactory();
        }

        public StringEditorViewModel RemoteNoEditorViewModel { get { return _remoteNoEditorViewModel; } }
        public string Ext { get { return (Factory as SmsFactory).RemoteNo; } set { (Factory as SmsFactory).RemoteNo = value; RaiseModified(); } }
        public StringEditorViewModel MessageEditorViewModel { get { return _messageEditorViewModel; } }
        public string Message { get { return (Factory as SmsFactory).Message; } set { (Factory as SmsFactory).Message = value; RaiseModified(); } }
        public IntEditorViewModel TimeoutEditorViewModel { get { return _timeoutEditorViewModel; } }
        /// <summary>
        /// Error messages combine Description with the field, such as 'SMS Node :  SMS body is
        /// empty or invalid'.
        /// </summary>
        public override bool Validate(List<string> errors)
        {
            bool result = true;
            if (RemoteNoEditorViewModel.IsInvalid || string.IsNullOrWhiteSpace(Ext))
            {
                result = false;
                errors.Add(Description + " Node :  SMS Target is empty or invalid");
            }
            if (MessageEditorViewModel.IsInvalid || string.IsNullOrWhiteSpace(Message))
            {
                result = false;
                errors.Add(Description + " Node :  SMS body is empty or invalid");
            }
            // The timeout is checked only after target and body pass. An empty message with
            // timeout 0 yields just the body error, and the timeout error appears once the body is
            // fixed.
            if (result)
            {
                if (TimeoutEditorViewModel.IsInvalid || TimeoutSec <= 0)
                {
                    result = false;
                    errors.Add(Description + " Node :  Timeout must be a positive integer value");
                }
            }
            return result;
        }
        /// <summary>
        /// Prefixes every error message this node reports.
        /// </summary>
        public override string Description { get { return "SMS"; } }

    }
}
