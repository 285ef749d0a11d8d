/*
 * Creates a Hangup node in the telephony domain for the named call, passing the context's remote
 * reference and timeout.
 */
using System;
using CallFlowFramework.Nodes;
using CallFlowFramework;

namespace CallFlowFramework.CrossDomainExecution
{
    public class HangupProxy : CallFlowNodeProxyBase
    {
        public HangupProxy(string call_name, CallFlowContextProxy ctx, TimeSpan timeout)
        {
            CreateNodeInTelephonyDomain(typeof(Hangup), new object[] { call_name, ctx.RemoteRef, timeout });
        }
    }
}
