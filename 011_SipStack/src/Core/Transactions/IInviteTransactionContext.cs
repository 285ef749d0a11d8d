using System;
using RtpStack;

namespace SipStack.Core.Transactions
{
    /// <summary>
    /// The context of an INVITE transaction, either inbound or outbound
    /// </summary>
    public interface IInviteTransactionContext : ITransactionContext
    {
        IMediaStream AudioStream { get; set; }
        IMediaStream VideoStream { get; set; }
        void StopAndDisposeAllStreams();
        event EventHandler MediaUpdated;
        event EventHandler MediaStarted;
        void RaiseMediaStarted();
    }
}
