using System;
using CallFlowFramework.Nodes;
using CallFlowFramework;

namespace CallFlowFramework.CrossDomainExecution
{
    public class WaitForCallProxy : CallFlowNodeProxyBase
    {
        public WaitForCallProxy(string call_name, CallFlowContextProxy ctx, TimeSpan timeout, string whole_call_record_file_name_preambula = null)
        {
            // Argument order must match the WaitForCall constructor used through reflection; the
            // optional recording prefix is passed because reflection cannot fill it in.
            CreateNodeInTelephonyDomain(typeof(WaitForCall), new object[] { call_name, ctx.RemoteRef, timeout, whole_call_record_file_name_preambula });
        }
    }
}
