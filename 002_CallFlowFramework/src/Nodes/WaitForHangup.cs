/*
 * Waits for a named call to reach Hungup. If the call is already hung up when the node is invoked,
 * it succeeds at once; otherwise it succeeds on the Hungup state event. Other states are ignored,
 * and only a missing call fails the node.
 */
using System;
using DomainModel;

namespace CallFlowFramework.Nodes
{
    public class WaitForHangup : CallOwnerNode
    {
        protected override void OnCallStateChanged(string call_name, ICall call, CallState new_state, string reason)
        {
            // States other than Hungup do not fail the node; it keeps waiting until the timeout.
            if (CallName == call_name && new_state == CallState.Hungup)
            {
                SignalInvocatinSucceeded();
            }
        }
        protected override void OnInvoke(ICall call)
        {
            if (call != null)
            {
                // Covers a call that hung up before this node ran. Any other state leaves the node
                // waiting for the event.
                switch (call.State)
                {   
                    case CallState.Hungup:
                        SignalInvocatinSucceeded();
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
            get { return string.Format("Wait for Hang up '{0}'", CallName); }
        }
        //no need to check Validity. Is a base classess job.
        public WaitForHangup(string call_name, CallFlowContext ctx, TimeSpan timeout)
            : base(call_name, ctx, timeout)
        {
        }
    }
}
