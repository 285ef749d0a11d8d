/*
 * Creates a Hold node in the telephony domain for the named call, with the context's remote
 * reference and the given timeout.
 */
using System;
using CallFlowFramework.Nodes;
using CallFlowFramework;

namespace CallFlowFramework.CrossDomainExecution
{
    public class HoldProxy : CallFlowNodeProxyBase
    {
        public HoldProxy(string call_name, CallFlowContextProxy ctx, TimeSpan timeout)
        {
            CreateNodeInTelephonyDomain(typeof(Hold), new object[] { call_name, ctx.RemoteRef, timeout });            
        }
    }
}
