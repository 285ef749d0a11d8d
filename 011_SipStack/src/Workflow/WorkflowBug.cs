/*
 * Thrown when an invoker is driven in an unexpected workflow state.
 */
using System;

namespace SipStack.Workflow
{
    class WorkflowBug : Exception
    {
        public WorkflowBug(string message)
            : base(message)
        {
        }
    }
}
