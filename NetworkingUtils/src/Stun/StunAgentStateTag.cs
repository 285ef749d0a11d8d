namespace NetworkingUtils.Stun
{
    /// <summary>
    /// RtpStack and SipStack name the same three states differently; the aliases share a value.
    /// </summary>
    public enum StunAgentStateTag
    {
        /// <summary>
        /// No STUN binding: the local endpoint is the inbound one.
        /// </summary>
        NotSet = 0,
        Uninitialized = NotSet,

        /// <summary>
        /// A binding request is out and no answer has come yet.
        /// </summary>
        PendingToSet = 1,

        /// <summary>
        /// The server answered; ReflexiveIpEndpoint holds the public endpoint.
        /// </summary>
        Set = 2,
        StunBindingComplete = Set,
    }
}
