/*
 * Creates an Unhold node in the telephony domain for the named call, passing the context's remote
 * reference and timeout.
 */
using System;
using CallFlowFramework.Nodes;
using CallFlowFramework;

namespace CallFlowFramework.CrossDomainExecution
{
    public class UnholdProxy : CallFlowNodeProxyBase
    {
        public UnholdProxy(string call_name, CallFlowContextProxy ctx, TimeSpan timeout)
        {
            CreateNodeInTelephonyDomain(typeof(Unhold), new object[] {call_name, ctx.RemoteRef, timeout});
        }
    }
}
