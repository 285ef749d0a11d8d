using System;

namespace CallFlowFramework
{
    //The settings serialized on the call start
    //You must create a inheriting class with necessary params in it and pass the class to a call node constructor
   
    /// <summary>
    /// The serialized structure for call settings state
    /// </summary>
    [Serializable]
    public class CallFlowSettings
    {
        /// <summary>
        /// Call context reference
        /// </summary>
        public CallFlowContext Ctx { get; private set; } 
        /// <summary>
        /// Call timeout
        /// </summary>
        public TimeSpan Timeout { get; private set; }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="timeout"></param>
        public CallFlowSettings(CallFlowContext ctx, TimeSpan timeout)
        {
            // Both values are fixed at construction; the private setters leave derived settings
            // classes only the constructor chain to supply them.
            Ctx = ctx;
            Timeout = timeout;
        }
    }
}

namespace CallFlowFramework.Nodes.Settings
{
    /// <summary>
    /// The serialized structure for call owner node settings state
    /// </summary>
    [Serializable]
    public class CallOwnerNodeSettings : CallFlowSettings
    {
        /// <summary>
        /// Name of execution call flow
        /// </summary>
        public string CallName { get; private set; }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="call_name"></param>
        /// <param name="ctx"></param>
        /// <param name="timeout"></param>
        public CallOwnerNodeSettings(string call_name, CallFlowContext ctx, TimeSpan timeout)
            : base(ctx, timeout)
        {
            // call_name is stored unchecked, so null or empty names pass through.
            CallName = call_name;    
        }
    }
}
