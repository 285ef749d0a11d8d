/*
 * Creates a Register node in the telephony domain from the remote context and timeout alone,
 * checking ctx before it is dereferenced.
 */
using System;
using CallFlowFramework.Nodes;
using CallFlowFramework;

namespace CallFlowFramework.CrossDomainExecution
{
    public class RegisterProxy : CallFlowNodeProxyBase
    {
        public RegisterProxy(CallFlowContextProxy ctx, TimeSpan timeout)
        {
            Validate.ArgumentNotNull(ctx);

            CreateNodeInTelephonyDomain(typeof(Register), new object[] { ctx.RemoteRef, timeout});
        }
    }
}
