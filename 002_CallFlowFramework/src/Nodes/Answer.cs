/*
 * Answers a named call as a call-flow node. OnInvoke checks the call's state and calls Answer only
 * when it is Ringing or LocalNotAnswered, and fails for Connected, Disconnecting, Talking,
 * WaitingForConnection or Terminated. The result comes later through OnCallStateChanged, which
 * reports success once the call is Talking, keeps waiting while it is Ringing and fails on any
 * other state.
 */
namespace CallFlowFramework.Nodes
{
  using System;

  using DomainModel;

  public class Answer : CallOwnerNode
  {
    protected override void OnCallStateChanged(string call_name, ICall call, CallState new_state, string reason)
    {
      if (CallName == call_name)
      {
        switch (call.State)
        {
          case CallState.Talking:
            SignalInvocatinSucceeded();
            break;
          // Ringing is left without a signal, so the node keeps waiting.
          case CallState.Ringing:
            break;
          default:
            {
              SignalInvocatinFailed(string.Format("Operation failed for call '{0}'. Reason: {1}", CallName, reason), ErrorSource.CurrentCallFlowNode);
            }
            break;
        }
      }
    }

    /// <summary>
    /// Only a ringing call (LocalNotAnswered for an inbound SIP call) is answered here. Success
    /// arrives later through OnCallStateChanged.
    /// </summary>
    protected override void OnInvoke(ICall call)
    {
      if (call != null)
      {
        // A state not listed here signals neither success nor failure.
        switch (call.State)
        {
          case CallState.Connected:
          case CallState.Disconnecting:
          case CallState.Talking:
          case CallState.WaitingForConnection:
          case CallState.Terminated:   
              SignalInvocatinFailed(string.Format("Call '{0}' is in the '{1}' state which does not support the operation.", CallName, call.State), ErrorSource.CurrentCallFlowNode);
            break;
          case CallState.Ringing:
          case CallState.LocalNotAnswered:
            call.Answer();
            break;
        }
      }
      else
      {
        // A null call is reported as a failure that names the call.
        SignalInvocatinFailed(string.Format("Could not find call '{0}'.", CallName), ErrorSource.CurrentCallFlowNode);
      }
    }

    public override string ReadableNodeDescription
    {
      get
      {
        return string.Format("Answer '{0}'", CallName);
      }
    }

    public Answer(string call_name, CallFlowContext ctx, TimeSpan timeout)
      : base(call_name, ctx, timeout)
    { 
    }
  }
  
}
