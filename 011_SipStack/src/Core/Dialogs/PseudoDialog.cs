using System;
using BuildingBlocksForThreadedDesigns.Extensions;
using SipStack.PacketModels;
using SipStack.Transport;
using SIPSorcery.SIP;

namespace SipStack.Core.Dialogs
{
    /// <summary>
    /// Base of everything the stack keys by Call-ID: it owns the Call-ID and the two tags, hands
    /// packets to the subclass and reports when it is done. A new one gets a fresh Call-ID and local
    /// tag; an inbound dialog overwrites them from the request.
    /// </summary>
    public abstract class PseudoDialog
    {
        public string CallId { get; protected set; }
        public string LocalTag { get; set; }
        public string RemoteTag { get; set; }

        public event EventHandler Terminated;

        protected abstract void OnProcessPacket(ISipPacket packet, ISipTransport transport);

        public void ProcessPacket(ISipPacket packet, ISipTransport transport)
        {
            this.OnProcessPacket(packet, transport);
        }

        protected void RaiseTerminated()
        {
            this.Terminated.Raise(this);
        }

        protected PseudoDialog()
        {
            this.CallId = CallProperties.CreateNewCallId();
            this.LocalTag = CallProperties.CreateNewTag();
        }
    }
}
