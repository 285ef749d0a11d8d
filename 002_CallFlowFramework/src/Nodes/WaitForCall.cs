/*
 * Waits for an inbound call and keeps it in the context under a given name. OnInvoke only fails
 * when that name already holds a call; otherwise nothing happens until OnInboundCall.
 * OnInboundCall configures the call with the record preamble, adds it under the name and runs it.
 * OnCompletion sets _node_completed, after which further inbound calls are not taken. The node
 * succeeds when the call reaches LocalNotAnswered, or Ringing under Skinny telephony; any other
 * state for the name fails it.
 */
using System;
using CallFlowFramework.TelephonyConfigurations;
using DomainModel;

namespace CallFlowFramework.Nodes
{
    public class WaitForCall : CallFlowNode
    {
        protected override void OnInboundCall(ICall call)
        {            
            // Once the node has completed, later inbound calls are not configured, added or run.
            if (!_node_completed)
            {                
                // Configure and add before Run, so the call is set up and can be found by name
                // before it starts raising events.
                Context.ConfigureCall(call, _wholeCallRecordFileNamePreambula);
                Context.AddCall(_callName, call);
                call.Run();
            }
        }
        protected override void OnCallStateChanged(string call_name, ICall call, CallState new_state, string reason)
        {
            if (call_name == _callName)
            {                                                    
                // LocalNotAnswered is accepted for every telephony type; Ringing is accepted too,
                // but only when the type is Skinny.
                if (new_state == CallState.LocalNotAnswered || 
                    (Context.TelephonyConfiguration.TelephonyType == TelephonyType.Skinny && new_state == CallState.Ringing))
                {
                    SignalInvocatinSucceeded();
                }
                else
                {
                    SignalInvocatinFailed(string.Format("Operation failed for call '{0}'. Reason: {1}", _callName, reason), ErrorSource.CurrentCallFlowNode);
                }
            }
        }
        protected override void OnInvoke(ICall call)
        {
            // A null call means nothing is stored under the name yet. The node then waits for
            // OnInboundCall without signalling.
            if (call != null)
            {
                //short call already exist.
                SignalInvocatinFailed(string.Format("Call '{0}' already exists.", _callName), ErrorSource.CurrentCallFlowNode);
            }                        
        }
        protected override void OnCompletion()
        {
            // Sets the guard read by OnInboundCall.
            _node_completed = true;
        }
        public override string ReadableNodeDescription
        {
            get { return string.Format("Wait for Call '{0}'", _callName); }
        }
        private string _callName;
        /// <summary>
        /// Starts false; set only by OnCompletion.
        /// </summary>
        bool _node_completed = false;
        private string _wholeCallRecordFileNamePreambula;
        /// <summary>
        /// The call name must be non-empty. The preamble may be null and is passed unchanged to
        /// ConfigureCall.
        /// </summary>
        public WaitForCall(string call_name, CallFlowContext ctx, TimeSpan timeout, string whole_call_record_file_name_preambula = null) : base(ctx, timeout)
        {
            Validate.ArgumentNotNullOrEmpty(call_name);
            
            _callName = call_name;
            _wholeCallRecordFileNamePreambula = whole_call_record_file_name_preambula;
        }
    }
}
