using System;

namespace CallFlowFramework.ViewModel
{
    /// <summary>
    /// Used to identify types of NodeViewModel
    /// </summary>
    public enum NodeType
    {       
        /// <summary>
        /// Implicit values 0 to 2 follow declaration order, so reordering renumbers them.
        /// </summary>
        Action,
        Event,
        Talk
    }
}
