/*
 * Base for non-INVITE client transactions. Their termination timeout is the transport's T4 value,
 * so Transport must be set before TerminationTimeoutMs is read.
 */
using static Logging.LogServices;
using SIPSorcery.SIP;

namespace SipStack.Core
{
    public abstract class UacTransaction_NonInvite:UacTransaction
    {
        public override int TerminationTimeoutMs
        {
            get { return Transport.T4_ms; }
        }
        public UacTransaction_NonInvite(
            ITransactionContext                 ctx,
            SIPAuthenticationHeader             auth_header = null):base(ctx,auth_header)
        {


        }      
    }
}
