/*
 * Ends a completed transaction after the linger time its transport needs. On a reliable transport,
 * termination is queued on the dialog's UA-core dispatcher right away; otherwise a timer ends the
 * step after TerminationTimeoutMs. The step has no timeout of its own and Cancel does nothing;
 * HandleAbort removes the scheduled timer entry.
 */
using System;

using HeartBeat;
using SipStack.PacketModels;
using SIPSorcery.SIP;
using BuildingBlocksForThreadedDesigns.Extensions;

namespace SipStack.Core.TransactionOperations
{
    public class TerminateTransaction_TransactionOperation : TransactionOperation
    {
        /// <summary>
        /// Created once in the constructor, so HandleAbort unschedules the same object that Invoke
        /// scheduled.
        /// </summary>
        private RelayTimeoutable _terminate;

        public override string Name
        {
            get
            {
                return String.Format( "Completed '{0}' clearing", Context<Transaction>().GetType().Name );
            }
        }

        public override void Invoke()
        {
            Transaction tx = Context<Transaction>();

            if ( tx.Transport.IsReliable ) {
                // Termination is handed to the dispatcher with BeginInvoke instead of being raised
                // inside Invoke.
                tx.Context<ITransactionContext>().DialogContext.UaCoreDispatcher.BeginInvoke(
                    () => RaiseInvocationTerminated( false, "Normal clearing" ) );
            } else {
                tx.Context<ITransactionContext>().DialogContext.Timer.Schedule(
                    TimeSpan.FromMilliseconds( tx.TerminationTimeoutMs ),
                    _terminate );
            }
        }

        public override TimeSpan Timeout
        {
            // TimeSpan.MaxValue: the scheduled clearing ends the step, not a timeout.
            get { return TimeSpan.MaxValue; }
        }

        public override void Cancel()
        {
        }

        public override void HandleAbort()
        {
            Context<Transaction>().Context<ITransactionContext>().DialogContext.Timer.Unschedule( _terminate, false );
        }

        public TerminateTransaction_TransactionOperation( Transaction ctx )
            : base( ctx )
        {
            _terminate = new RelayTimeoutable( () => RaiseInvocationTerminated( false, "Normal clearing" ), null, true );
        }
    }
}
