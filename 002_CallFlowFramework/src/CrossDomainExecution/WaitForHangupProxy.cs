/*
 * Creates a WaitForHangup node in the telephony domain for the named call, with the context's
 * remote reference and timeout.
 */
using System;
using CallFlowFramework.Nodes;
using CallFlowFramework;

namespace CallFlowFramework.CrossDomainExecution
{
    public class WaitForHangupProxy : CallFlowNodeProxyBase
    {
        public WaitForHangupProxy(string call_name, CallFlowContextProxy ctx, TimeSpan timeout)
        {
            CreateNodeInTelephonyDomain(typeof(WaitForHangup), new object[] { call_name, ctx.RemoteRef, timeout });
        }
    }
}
