using System;
using CallFlowFramework.Nodes;
using CallFlowFramework;

using DomainModel.Entities;

namespace CallFlowFramework.CrossDomainExecution
{
    public class WaitForCallProxy : CallFlowNodeProxyBase
    {
        public WaitForCallProxy(string call_name, CallFlowContextProxy ctx, TimeSpan timeout)
        {
            // Argument order must match the WaitForCall constructor used through reflection.
            CreateNodeInTelephonyDomain(typeof(WaitForCall), new object[] { call_name, ctx.RemoteRef, timeout });
        }
    }
}
