using System;
using DomainModel;
using CallFlowFramework.Nodes.Settings;

namespace CallFlowFramework.Nodes
{
    /// <summary>
    /// Such Node is assoicated with a call
    /// </summary>
    public abstract class CallOwnerNode : CallFlowNode
    {
        /// <summary>
        /// Key used to find this node's call in the context; it is never null or empty when set by
        /// the first constructor.
        /// </summary>
        public string CallName { get; private set; }       

        /// <summary>
        /// Safely access to a Call associated with this Node
        /// </summary>
        /// <returns>The Call associated with this Node (null if there is no such call yet)</returns>
        protected override ICall GetCurrentCallSafe()
        {
            // May return null when the context has no call of this name yet, and OnInvoke receives
            // that null.
            return Context.GetCall(CallName);
        }

        public CallOwnerNode(String call_name, CallFlowContext ctx, TimeSpan timeout)
            : base(ctx, timeout)
        {
            Validate.ArgumentNotNullOrEmpty(call_name);

            CallName = call_name;
        }

        public CallOwnerNode(CallOwnerNodeSettings settings) : base(settings)
        {
            Validate.ArgumentNotNull(settings);
            // Unlike the other constructor, the name from settings is not checked for empty here.
            CallName = settings.CallName;
        }
    }
}
