/*
 * Holds two call-owner nodes that move a named call between InCall and Hold: Hold parks an active
 * call and Unhold resumes it. Each OnInvoke checks the call's current state and sends the request
 * only from the single state it accepts. From any other state, or when the call is null, it fails
 * at once. The result arrives later through OnCallStateChanged. Reaching the target state signals
 * success, and any other state reported for the same call signals failure with the event's reason
 * text.
 */
using System;
using DomainModel;

namespace CallFlowFramework.Nodes
{
    /// <summary>
    /// Succeeds on the Hold state event, not when call.Hold() returns.
    /// </summary>
    public class Hold : CallOwnerNode
    {
        protected override void OnCallStateChanged(string call_name, ICall call, CallState new_state, string reason)
        {
            if (call_name == CallName)
            {
                // Once invoked, any other state reported for this call, for example Hungup, fails
                // the node with the reason from the event.
                if (new_state == CallState.Hold)
                {
                    SignalInvocatinSucceeded();
                }
                else
                {
                    SignalInvocatinFailed(string.Format("Operation failed for call '{0}'. Reason: {1}", CallName, reason), ErrorSource.CurrentCallFlowNode);
                }
            }
        }
        protected override void OnInvoke(ICall call)
        {
            if (call != null)
            {
                switch (call.State)
                {
                    // Only an InCall call can be held. Ringing, Hold, Hungup and the rest fail
                    // immediately and name the current state in the message.
                    case CallState.InCall:
                        call.Hold();
                        break;

                    default:
                        SignalInvocatinFailed(string.Format("Call '{0}' is in the '{1}' state which does not support the operation.", CallName, call.State), ErrorSource.CurrentCallFlowNode);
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
            get { return string.Format("Hold '{0}'", CallName); }
        }                
        //no need to check Validity. Is a base classess job.
        public Hold(string call_name, CallFlowContext ctx, TimeSpan timeout)
            : base(call_name, ctx, timeout)
        {
        }
    }
    /// <summary>
    /// Mirror of Hold: resumes a held call and succeeds when the call is reported back in InCall.
    /// </summary>
    public class Unhold : CallOwnerNode
    {
        protected override void OnCallStateChanged(string call_name, ICall call, CallState new_state, string reason)
        {
            if (call_name == CallName)
            {
                // Returning to InCall is the only success. Any other state reported for this call
                // fails the node.
                if (new_state == CallState.InCall)
                {
                    SignalInvocatinSucceeded();
                }
                else
                {
                    SignalInvocatinFailed(string.Format("Operation failed for call '{0}'. Reason: {1}", CallName, reason), ErrorSource.CurrentCallFlowNode);
                }
            }
        }
        protected override void OnInvoke(ICall call)
        {
            if (call != null)
            {
                switch (call.State)
                {                    
                    // Only a call currently in Hold can be resumed. Every other state fails
                    // without calling Unhold.
                    case CallState.Hold:
                        call.Unhold();
                        break;

                    default:
                        SignalInvocatinFailed(string.Format("Call '{0}' is in the '{1}' state which does not support the operation.", CallName, call.State), ErrorSource.CurrentCallFlowNode);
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
            get { return string.Format("Unhold '{0}'", CallName); }
        }
        //no need to check Validity. Is a base classess job.
        public Unhold(string call_name, CallFlowContext ctx, TimeSpan timeout)
            : base(call_name, ctx, timeout)
        {
        }
    }
}
