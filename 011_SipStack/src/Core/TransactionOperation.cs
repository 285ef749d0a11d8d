/*
 * Abstract base for one step of a SIP transaction, run as an asynchronous invocation. It keeps the
 * owning transaction, hands it out through the typed Context<T> cast, and reports that the step
 * has ended through the InvocationTerminated event. Subclasses supply Invoke and Timeout and may
 * override the packet, exponential-timeout, abort and cancel hooks; by default these do nothing,
 * and the packet hook reports nothing handled. HandleTimeout goes only to OnTerminalTimeout, so a
 * timeout ends the step only if an override raises termination.
 */
using System;

using BuildingBlocksForThreadedDesigns.Extensions;
using SIPSorcery.SIP;
using SipStack.Workflow;
using SipStack.PacketModels;

namespace SipStack.Core
{
    public abstract class TransactionOperation : IAsyncInvokable
    {
        private Transaction _context;


        #region IAsyncInvokable Members

        public abstract void Invoke();

        public abstract TimeSpan Timeout { get; }
    
        protected void RaiseInvocationTerminated(bool is_terminal = false, string reason = "")
        {
            InvocationTerminated.Raise( this, new AsyncInvocationResultEventArgs( is_terminal, reason ) );
        }

        protected virtual void OnTerminalTimeout() { }

        public bool DisregardTimeout { get; set; }

        public virtual void HandleExponentialTimeout()
        {
        }
    
        /// <summary>
        /// Returns null when the stored transaction is not a T, because of the 'as' cast.
        /// </summary>
        public T Context<T>() where T : Transaction
        {
            return _context as T;
        }
    
        public virtual string Name
        {
            get
            {
                // Expects a UacTransaction context; the operations in this document that run on
                // other transaction types override Name.
                UacTransaction tx = this.Context<UacTransaction>();
                ITransactionContext tx_ctx = tx.Context<ITransactionContext>();
                return string.Format( "{0} {1}", GetType().Name, tx_ctx.RemoteTarget );
            }
        }

        public void HandleTimeout()
        {
            OnTerminalTimeout();
        }

        public virtual bool HandleSipPacket( ISipPacket packet ) {
            return false;
        }

        public event EventHandler<AsyncInvocationResultEventArgs> InvocationTerminated;


        #endregion

        /// <summary>
        /// By default a cancel ends the step as non-terminal with reason "Cancelled". Steps that
        /// hold event subscriptions override this to detach first.
        /// </summary>
        public virtual void Cancel()
        {
            RaiseInvocationTerminated( false, "Cancelled" );
        }

        public virtual void HandleAbort()
        {
        }

        public TransactionOperation( Transaction ctx )
        {
            _context = ctx;
        }
    }
}
