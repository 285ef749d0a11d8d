using System;
namespace CallFlowFramework
{
    /// <summary>
    /// The data structure for line credentials transmission between master and slave (in distributed design)
    /// </summary>
    [Serializable]
    public class LineCredentialsMessage
    {
        /// <summary>
        /// Line ID
        /// </summary>
        public string LineId { get; set; }
        /// <summary>
        /// Login name
        /// </summary>
        public string AuthorizationName { get; set; }
        /// <summary>
        /// Password
        /// </summary>
        public string Password { get; set; }
        /// <summary>
        /// SIP domain
        /// </summary>
        public string Domain { get; set; }
        /// <summary>
        /// SIP proxy
        /// </summary>
        public string Proxy { get; set; }
    }
}
