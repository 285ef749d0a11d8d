/*
 * Creates a WaitDuration node in the telephony domain from the remote context and a duration, with
 * no call name.
 */
using System;
using CallFlowFramework.Nodes;
using CallFlowFramework;

namespace CallFlowFramework.CrossDomainExecution
{
    public class WaitDurationProxy : CallFlowNodeProxyBase
    {
        public WaitDurationProxy(CallFlowContextProxy ctx, TimeSpan duration)
        {
            CreateNodeInTelephonyDomain(typeof(WaitDuration), new object[] { ctx.RemoteRef, duration });
        }
    }
}
