/*
 * Maps non-INVITE client responses onto transaction states. A provisional response sets
 * Proceeding, 2xx sets CompletedSuccessfully, and 4xx other than 401/407 and all 5xx/6xx set
 * CompletedUnsuccessfully_Other; each final handler also ends the step with the code and status as
 * reason. 3xx and authentication challenges keep the base behaviour.
 */
using System;

using SIPSorcery.SIP;

namespace SipStack.Core
{
    public abstract class UacTransactionOperation_NonInvite : UacTransactionOperation
    {
        protected override void Handle1xxResponse( SIPResponse response )
        {
            Context<UacTransaction_NonInvite>().SetState( UacTransactionState.Proceeding, response.Status.ToString() );
        }

        protected override void Handle2xxResponse( SIPResponse response )
        {
            Context<UacTransaction_NonInvite>().SetState( UacTransactionState.CompletedSuccessfully, response.Status.ToString() );
            RaiseInvocationTerminated( false, string.Format( "{0} {1}", response.StatusCode, response.Status ) );
        }

        protected override void Handle4xxResponse_not401or407( SIPResponse response )
        {
            Context<UacTransaction_NonInvite>().SetState( UacTransactionState.CompletedUnsuccessfully_Other, response.Status.ToString() );
            RaiseInvocationTerminated( false, string.Format( "{0} {1}", response.StatusCode, response.Status ) );
        }

        protected override void Handle5xx6xxResponse( SIPResponse response )
        {
            Context<UacTransaction_NonInvite>().SetState( UacTransactionState.CompletedUnsuccessfully_Other, response.Status.ToString() );
            RaiseInvocationTerminated( false, string.Format( "{0} {1}", response.StatusCode, response.Status ) );
        }

        public override TimeSpan Timeout
        {
            // 64*T1, e.g. 32 s for T1 = 500 ms, the RFC 3261 Timer F span for non-INVITE client
            // transactions.
            get { return TimeSpan.FromMilliseconds( 64.0 * Context<UacTransaction>().Transport.T1_ms ); }
        }

        public UacTransactionOperation_NonInvite( UacTransaction_NonInvite ctx )
            : base( ctx )
        {
        }
    }
}
