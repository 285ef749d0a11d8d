/*
 * Hangs up a named call and reports success only after the call's state actually changes to
 * Hungup. OnInvoke receives the call, or null when there is none. It fails at once when the call
 * is missing or in a state that cannot be hung up; otherwise it asks the call to hang up and
 * returns. OnCallStateChanged then completes the node. Any other state change is ignored, so the
 * node keeps waiting.
 */
using System;
using DomainModel;

namespace CallFlowFramework.Nodes
{
    public class Hangup : CallOwnerNode
    {
        protected override void OnCallStateChanged(string call_name, ICall call, CallState new_state, string reason)
        {
            // Events for other calls in the same context are skipped; only the call held under
            // CallName counts.
            if (call_name == CallName)
            {
                if (new_state == CallState.Hungup)
                {
                    SignalInvocatinSucceeded();
                }
            }
        }
        protected override void OnInvoke(ICall call)
        {
            if (call != null)
            {
                switch (call.State)
                {                    
                    // A call still in Created or already Hungup cannot be hung up, so the node
                    // fails at once instead of waiting for an event that would not come.
                    case CallState.Created:                        
                    case CallState.Hungup:
                        SignalInvocatinFailed(string.Format("Call '{0}' is in the '{1}' state which does not support the operation.", CallName, call.State), ErrorSource.CurrentCallFlowNode);                        
                        break;

                    default:
                        // Nothing is signalled here; completion comes from the Hungup event
                        // handled in OnCallStateChanged.
                        call.Hangup();
                        break;
                }
            }
            else
            {
                SignalInvocatinFailed(string.Format("Could not find call '{0}'.", CallName), ErrorSource.CurrentCallFlowNode);
            }
        }
        public override string ReadableNodeDescription
        {
            get { return string.Format("Hang up on call '{0}'", CallName); }
        }        
        //no need to check Validity. Is a base classess job.
        public Hangup(string call_name, CallFlowContext ctx, TimeSpan timeout)
            : base(call_name, ctx, timeout)
        {
        }
    }
}
