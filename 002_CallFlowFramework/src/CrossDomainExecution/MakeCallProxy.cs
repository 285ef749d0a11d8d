using System;
using CallFlowFramework.Nodes;
using CallFlowFramework;

using DomainModel.Entities;

namespace CallFlowFramework.CrossDomainExecution
{
    public class MakeCallProxy : CallFlowNodeProxyBase
    {
        public MakeCallProxy(string remote_no, string call_name, CallFlowContextProxy ctx, TimeSpan timeout, bool wait_for_media_start = true)
        {
            // Argument order must match MakeCall's constructor, and wait_for_media_start is always
            // passed because reflection cannot fill in optional arguments.
            CreateNodeInTelephonyDomain(typeof(MakeCall), new object[] {remote_no, call_name, ctx.RemoteRef, timeout, wait_for_media_start});
        }

    }
}
