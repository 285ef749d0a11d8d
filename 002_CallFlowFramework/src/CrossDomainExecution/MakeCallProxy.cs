using System;
using CallFlowFramework.Nodes;
using CallFlowFramework;

namespace CallFlowFramework.CrossDomainExecution
{
    public class MakeCallProxy : CallFlowNodeProxyBase
    {
        public MakeCallProxy(string remote_no, string call_name, CallFlowContextProxy ctx, TimeSpan timeout, bool wait_for_media_start = true, string whole_call_record_file_name_preambula = null)
        {
            // Argument order must match MakeCall's constructor, and both optional arguments are
            // always passed because reflection cannot fill in optional arguments.
            CreateNodeInTelephonyDomain(typeof(MakeCall), new object[] {remote_no, call_name, ctx.RemoteRef, timeout, wait_for_media_start, whole_call_record_file_name_preambula});
        }

    }
}
