/*
 * Asks the context's registration to register and waits for the outcome. OnInvoke refuses when the
 * registration is already NotRegistered or Registered; from any other state it calls Register().
 * OnRegistrationStateChanged then succeeds on Registered and fails on any state other than
 * NotRegistered. A NotRegistered event leaves the node waiting for a later Registered event or the
 * timeout.
 */
using System;
using DomainModel;

namespace CallFlowFramework.Nodes
{    
    public class Register : CallFlowNode
    {
        protected override void OnRegistrationStateChanged(RegistrationState new_state, string reason)
        {
            switch (new_state)
            {
                case RegistrationState.Registered:
                    SignalInvocatinSucceeded();
                    break;

                // NotRegistered is passed over without a signal, so the node keeps waiting rather
                // than failing.
                case RegistrationState.NotRegistered: //automatic re-registration
                    break;

                default:
                    SignalInvocatinFailed(string.Format("Operation failed. Reason: '{0}'", reason), ErrorSource.CurrentCallFlowNode);                    
                    break;
            }
        }
        protected override void OnInvoke(ICall call)
        {
            switch (Context.Registration.State)
            {
                // Register() is called only from states other than these two. In these the node
                // fails at once and reports the current state.
                case RegistrationState.NotRegistered:
                case RegistrationState.Registered:
                    SignalInvocatinFailed(string.Format("Current registration state is '{0}' which does not support Register Action.", Context.Registration.State), ErrorSource.CurrentCallFlowNode);
                    break;

                default:
                    Context.Registration.Register();
                    break;
            }
        }
        public override string ReadableNodeDescription
        {
            get { return "Register"; }
        }

        public Register(CallFlowContext ctx, TimeSpan timeout)
            : base(ctx, timeout)
        {
        }
    }    
}
