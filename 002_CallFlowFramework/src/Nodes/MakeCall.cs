/*
 * Places an outbound call to a remote number and keeps it in the context under a given name.
 * OnInvoke fails when that name already holds a call. Otherwise it creates the call through the
 * context, adds it under the name and runs it. Success comes from Ringing or InCall, or, when
 * wait_for_media_start is true (the default), only from OnMediaStarted. _signalInvokationSended
 * makes sure the node signals at most once across OnInvoke and both handlers.
 */
using System;
using DomainModel;

namespace CallFlowFramework.Nodes
{
    public class MakeCall : CallFlowNode
    {
        protected override void OnMediaStarted(string call_name, ICall call)
        {
            if (call_name == _callName)
            {
                // With _waitForMediaStart false, success may already have come from Ringing or
                // InCall. The flag then stops a second signal.
                if (!_signalInvokationSended)
                {
                    _signalInvokationSended = true;
                    SignalInvocatinSucceeded();
                }
            }
        }
        protected override void OnCallStateChanged(string call_name, ICall call, CallState new_state, string reason)
        {            
            if (call_name == _callName)
            {
                switch (new_state)
                {
                    // Ringing is accepted as well as InCall, so an unanswered but ringing call
                    // succeeds when media start is not awaited.
                    case CallState.Ringing:
                    case CallState.InCall:
                        if (!_waitForMediaStart && !_signalInvokationSended)
                        {
                            _signalInvokationSended = true;
                            SignalInvocatinSucceeded();                            
                        }
                        break;
                    // Any other state before a signal has been sent, for example a hangup before
                    // ringing, fails the node. After a signal, such states are ignored.
                    default:
                        if (!_signalInvokationSended)
                        {
                            _signalInvokationSended = true;
                            SignalInvocatinFailed(string.Format("Operation failed. Reason: '{0}'", reason), ErrorSource.CurrentCallFlowNode);                    
                        }
                        break;
                }
            }
        }
        protected override void OnInvoke(ICall call)
        {
            if (call != null)
            {
                //short call already exist.
                _signalInvokationSended = true;
                SignalInvocatinFailed(string.Format("Call '{0}' already existing in the current context.", _callName), ErrorSource.CurrentCallFlowNode);
            }
            else
            {
                // The preamble is passed unchanged and is null when the constructor's default was
                // used.
                call = Context.CreateCall(_remoteNo, _wholeCallRecordFileNamePreambula);
                // A null call means CreateCall has already failed this node through the context.
                if (call != null)
                {
                    // Added under the name before Run, because both handlers match incoming events
                    // by this name.
                    Context.AddCall(_callName, call);
                    call.Run();
                }
            }
        }
        public override string ReadableNodeDescription
        {
            get { return string.Format("Make Call to '{0}' ('{1}')", _remoteNo, _callName); }
        }
        private string _remoteNo;        
        private string _callName;
        /// <summary>
        /// Set just before the one success or failure signal. Later media or state events for this
        /// call then do nothing.
        /// </summary>
        private bool _signalInvokationSended = false;        
        /// <summary>
        /// When true, success waits for OnMediaStarted and Ringing or InCall alone do not complete
        /// the node. When false, either state completes it.
        /// </summary>
        private bool _waitForMediaStart;
        private string _wholeCallRecordFileNamePreambula;
        public MakeCall(string remote_no, string call_name, CallFlowContext ctx, TimeSpan timeout, bool wait_for_media_start = true, string whole_call_record_file_name_preambula = null)
            : base(ctx, timeout)
        {
            // Both must be non-empty. The call name is the key the call is stored under and the
            // value events are matched against.
            Validate.ArgumentNotNullOrEmpty(remote_no);
            Validate.ArgumentNotNullOrEmpty(call_name);
            
            _remoteNo = remote_no;
            _callName = call_name;
            _waitForMediaStart = wait_for_media_start;
            _wholeCallRecordFileNamePreambula = whole_call_record_file_name_preambula;
        }
    }
}
