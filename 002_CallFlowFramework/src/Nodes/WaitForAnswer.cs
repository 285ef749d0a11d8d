/*
 * Waits for a named call to be answered. OnInvoke first marks the node as invoked, then reads the
 * call's current state: InCall succeeds at once, Ringing and unlisted states keep waiting, and
 * Created, LocalNotAnswered, Hold and Hungup fail. A missing call also fails. Later state events
 * count only after invocation. InCall then succeeds, Ringing keeps waiting, and any other state
 * fails with the event's reason.
 */
using System;
using DomainModel;

namespace CallFlowFramework.Nodes
{
    public class WaitForAnswer : CallOwnerNode
    {
        protected override void OnCallStateChanged(string call_name, ICall call, CallState new_state, string reason)
        {
            // Events before OnInvoke are dropped, for example an InCall raised before this node
            // runs. OnInvoke makes up for this by reading call.State directly.
            if (_alreadyInvoked)
            {
                if (CallName == call_name)
                {
                    switch (new_state)
                    {   
                        case CallState.InCall:
                            SignalInvocatinSucceeded();                         
                            break;

                        case CallState.Ringing: //now let's wait for answer again.                            
                            break;

                        default:
                            SignalInvocatinFailed(string.Format("Operation failed for call '{0}'. Reason: {1}", CallName, reason), ErrorSource.CurrentCallFlowNode);
                            break;
                    }
                }
            }
        }
        protected override void OnInvoke(ICall call)
        {
            // Set before any checks, so events raised from this point on are handled, even on the
            // null-call path.
            _alreadyInvoked = true;
            if (call != null)
            {
                switch (call.State)
                {
                    // Still ringing: the node waits for the InCall event.
                    case CallState.Ringing:
                        break;

                    case CallState.InCall:
                        SignalInvocatinSucceeded();
                        break;

                    // From these states an answer is not expected, so the node fails now instead
                    // of running into the timeout.
                    case CallState.Created:
                    case CallState.LocalNotAnswered:
                    case CallState.Hold:
                    case CallState.Hungup:
                        SignalInvocatinFailed(string.Format("Call '{0}' is in the '{1}' state which does not support the operation.", CallName, call.State), ErrorSource.CurrentCallFlowNode);
                        break;

                    // Unlisted states neither succeed nor fail. The node waits for an event or the
                    // timeout.
                    default:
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
            get { return string.Format("Wait for Answer '{0}'", CallName); }
        }
        /// <summary>
        /// False until OnInvoke runs; OnCallStateChanged ignores everything while it is false.
        /// </summary>
        private bool _alreadyInvoked = false;
        //no need to check Validity. Is a base classess job.
        public WaitForAnswer(string call_name, CallFlowContext ctx, TimeSpan timeout)
            : base(call_name, ctx, timeout)
        {
        }
    }
}
