/*
 * Base for SIP transactions. Start takes an AsyncInvokerSequence of operations from the subclass,
 * subscribes to it and invokes it. Each executed invoker updates CurrentWorkflowOperation, which
 * receives the exponential timer's ticks and, in subclasses, incoming packets. When the sequence
 * terminates, or TerminateDueToError aborts it, the timer is stopped, the handlers are detached
 * and a subclass hook runs. Subclasses end the transaction's life through RaiseReleased, and
 * ObtainTransport fetches a transport from the dialog's transport manager and raises
 * TransportObtained when it arrives.
 */
using BuildingBlocksForThreadedDesigns.Extensions;
using BuildingBlocksForThreadedDesigns.General;
using HeartBeat;
using SipStack.PacketModels;
using SipStack.Core.Transactions;
using SipStack.Transport;
using SipStack.Workflow;
using SIPSorcery.SIP;
using System;
using System.Net;

namespace SipStack.Core
{
    public abstract class Transaction
    {
        public event EventHandler Released;
        public event EventHandler TransportObtained;
        public bool ShouldBeCollected { get; private set; }

        protected TransactionOperation CurrentWorkflowOperation { get; private set; }

        ITransactionContext      _context;
        AsyncInvokerSequence     _workflowSequence;

        ExponentialTimer _exponentialTimer;
        /// <summary>
        /// ShouldBeCollected is set before Released is raised, so handlers already see the
        /// transaction as collectable.
        /// </summary>
        protected void RaiseReleased()
        {
            
            ShouldBeCollected = true;

            Released.Raise(this);
        }

        protected abstract void OnWorkflowTerminated(string reason);
        protected abstract void OnCancel();

        protected AsyncInvokerSequence WorkflowSequence { get { return _workflowSequence; } }

        void _unsubscribeFromWorkflow()
        {
            _workflowSequence.InvocationTerminated -= _handleWorkflowTerminated;
            _workflowSequence.InvokerExecuted       -= _handleWorkflowProgress;
        }
        void _handleWorkflowProgress(object sender, RefEventArgs<AsyncInvoker> e)
        {
            // The as cast yields null for an invokable that is not a TransactionOperation, and
            // timer ticks are then dropped during that step.
            CurrentWorkflowOperation = e.Reference.Invokable as TransactionOperation;
        }
        void _handleExponentialTimeout()
        {
            if(CurrentWorkflowOperation != null)
            {
                CurrentWorkflowOperation.HandleExponentialTimeout();
            }
        }

        /// <summary>
        /// The timer is stopped before the subclass hook runs, so no later tick reaches an
        /// operation of a finished workflow.
        /// </summary>
        void _handleWorkflowTerminated(object sender, AsyncInvocationResultEventArgs e)
        {
            StopExponentialTimer();
            _unsubscribeFromWorkflow();
            OnWorkflowTerminated(e.Reason);
        }

        /// <summary>
        /// Handlers are detached before HandleAbort, so any termination event the abort raises does
        /// not also reach _handleWorkflowTerminated. The null check covers calls made before Start
        /// has built the sequence.
        /// </summary>
        public void TerminateDueToError(string error_msg)
        {
            StopExponentialTimer();

            if(_workflowSequence != null)
            {
                _workflowSequence.InvokerExecuted       -= _handleWorkflowProgress;
                _workflowSequence.InvocationTerminated  -= _handleWorkflowTerminated;

                _workflowSequence.HandleAbort();
            }

            
            OnTerminateDueToError(error_msg);
        }
        public abstract void OnTerminateDueToError(string error_msg);

        public void StartExponentialTimer(int t1_ms = 500, int cap_ms  = 0)
        {
            _exponentialTimer.Start(t1_ms, cap_ms);
        }
        public void StopExponentialTimer()
        {
            _exponentialTimer.Stop();
        }

        public string     Branch        { get; protected set; }
        /// <summary>
        /// This is an unchecked cast of the constructor's context, and a mismatched T throws
        /// InvalidCastException.
        /// </summary>
        public T Context<T>() where T:ITransactionContext
        {
            return (T)_context;
        }
        /// <summary>
        /// Chains to the other constructor, then replaces the generated branch with the given one.
        /// </summary>
        public Transaction(ITransactionContext tran_ctx, string branch):this(tran_ctx)
        {
            Branch = branch;
        }
        public Transaction(ITransactionContext tran_ctx)
        {
            _context = tran_ctx;
            // tran_ctx.DialogContext must be non-null here because its Timer drives the
            // exponential timer.
            _exponentialTimer = new ExponentialTimer(_handleExponentialTimeout,tran_ctx.DialogContext.Timer);
            Branch = SIPSorcery.SIP.CallProperties.CreateBranchId();
        }
        public virtual void Start()
        {
            _workflowSequence      = CreateWorkflowSequence();
            _workflowSequence.InvokerExecuted       += _handleWorkflowProgress;
            _workflowSequence.InvocationTerminated  += _handleWorkflowTerminated;
            _workflowSequence.Invoke();
        }
        abstract protected AsyncInvokerSequence CreateWorkflowSequence();

        /// <summary>
        /// The timer is stopped first, then the subclass decides whether the workflow can still be
        /// cancelled.
        /// </summary>
        public void Cancel()
        {
            StopExponentialTimer();
            OnCancel();
        }

        public virtual void Abort()
        {
            
        }
        public abstract int TerminationTimeoutMs { get; }
          

        public virtual bool ProcessPacket(ISipPacket packet, ISipTransport transport)
        {
            return false;
        }

        public ISipTransport Transport { get; protected set; }

        /// <summary>
        /// The result arrives asynchronously: Transport is set and TransportObtained is raised
        /// inside the completion callback. Callers must wait for the event and not read Transport
        /// right after this returns.
        /// </summary>
        public void ObtainTransport(IPEndPoint remote_ep, SipTransportType transport_type)
        {
            Action<ISipTransport,object>
            completed = (st, o)=>
            {
                this.Transport = st;
                this.TransportObtained.Raise(this);
            };

            _context.DialogContext.TransportManager.GetOrCreateTransport(remote_ep, transport_type, completed, null);
        }
    }
}
