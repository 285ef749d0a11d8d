/*
 * Creates an Sms node in the telephony domain, passing the remote number, message, the context's
 * RemoteRef and timeout.
 */
using System;
using CallFlowFramework.Nodes;

namespace CallFlowFramework.CrossDomainExecution
{
    public class SmsProxy : CallFlowNodeProxyBase
    {
        public SmsProxy(string remote_no, string message, CallFlowContextProxy ctx, TimeSpan timeout)
        {
            CreateNodeInTelephonyDomain(typeof(Sms), new object[] { remote_no, message, ctx.RemoteRef, timeout });
        }
    }
}
