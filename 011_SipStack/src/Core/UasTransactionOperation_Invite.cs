/*
 * Base for INVITE server transaction steps; it routes incoming requests by method. INVITE, ACK and
 * CANCEL go to overridable hooks, which do nothing by default, and are reported as handled. Any
 * other request, and every response, is left unhandled.
 */
using SIPSorcery.SIP;

namespace SipStack.Core
{
    public abstract class UasTransactionOperation_Invite : TransactionOperation
    {
        protected virtual void HandleInvite( SIPRequest invite )
        {
        }

        protected virtual void HandleAck( SIPRequest ack )
        {
        }

        protected virtual void HandleCancel( SIPRequest cancel )
        {
        }


        public override bool HandleSipPacket( PacketModels.ISipPacket packet )
        {
            bool handled = false;
            if ( packet.PacketType == PacketModels.SipPacketType.Request ) {
                SIPRequest request = packet.PacketModel as SIPRequest;
                if ( request.Method == SIPMethodsEnum.INVITE ) {
                    handled = true;
                    HandleInvite( request );
                } else if ( request.Method == SIPMethodsEnum.ACK ) {
                    handled = true;
                    HandleAck( request );
                } else if ( request.Method == SIPMethodsEnum.CANCEL ) {
                    handled = true;
                    HandleCancel( request );
                }
            }
            return handled;
        }

        public virtual void CompleteSession()
        {
        }


        public UasTransactionOperation_Invite( UasTransaction ctx ) : base( ctx ) {
        }
    }
}
