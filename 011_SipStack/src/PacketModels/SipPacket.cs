/*
 * Wraps a parsed SIPSorcery request or response together with the endpoint it arrived from, or a
 * null endpoint when the packet was built locally. The constructors record the model, its kind and
 * its header. GetDialogId uses the received-from endpoint and the kind to decide which of the From
 * and To tags is local. Serialize turns the model back into UTF-8 bytes, and GetTopViasBranch
 * reads the topmost Via branch.
 */
using System;
using SipStack.Core;
using BuildingBlocksForThreadedDesigns.Extensions;
using System.Security.AccessControl;
using System.Net;
using System.Text;
using SipStack.PacketModels;


namespace SipStack.PacketModels
{
    public class SipPacket : ISipPacket
    {
        /// <summary>
        /// Cached from the model in each constructor, so tag, call id and Via lookups need no cast.
        /// </summary>
        SIPSorcery.SIP.SIPHeader _header;
        
        /// <summary>
        /// Returns the DialogId of the current packet. 
        /// IMPORTANT: This method should be called only on dialog-related packets
        /// </summary>
        /// <returns>DialogId.</returns>
        public DialogId GetDialogId()
        {
            DialogId result = new DialogId();
            result.CallId = _header.CallId;

            // A null ReceivedFrom marks a packet built here for sending: for an outgoing request
            // our tag is From, and for an outgoing response it is To. Received packets swap these
            // roles.
            if (this.ReceivedFrom == null)
            {
                if (this.PacketType == SipPacketType.Request)
                {
                    result.LocalTag = _header.From.FromTag;
                    result.RemoteTag = _header.To.ToTag;
                }
                else
                {
                    result.LocalTag = _header.To.ToTag;
                    result.RemoteTag = _header.From.FromTag;
                }
            }
            else
            {
                if (this.PacketType == SipPacketType.Request)
                {
                    result.RemoteTag = _header.From.FromTag;
                    result.LocalTag = _header.To.ToTag;
                }
                else
                {
                    result.RemoteTag = _header.To.ToTag;
                    result.LocalTag = _header.From.FromTag;
                }
            }
            return result;
        }

        /// <summary>
        /// String representation of the packet
        /// </summary>
        /// <returns></returns>
        public byte[] Serialize()
        {
            string str = string.Empty;
            // The model is cast back to the concrete type chosen at construction, so PacketType
            // and PacketModel must agree; both are set only by the constructors.
            if (PacketType == SipPacketType.Request)
                str = (PacketModel as SIPSorcery.SIP.SIPRequest).ToString();
            else
                str = (PacketModel as SIPSorcery.SIP.SIPResponse).ToString();
                
            return Encoding.UTF8.GetBytes(str);
        }

        public IPEndPoint ReceivedFrom { get; private set; }

        public object PacketModel { get; private set; }

        public SipPacketType PacketType { get; private set; }

        /// <summary>
        ///  Returns branch of the Topmost via header or 'empty string'
        /// </summary>
        /// <returns></returns>
        public string GetTopViasBranch()
        {
            string branch = string.Empty;

            // With no Via headers the branch stays empty rather than failing on a missing top
            // header.
            if
            (
                _header.Vias.Length > 0
            )
                branch = _header.Vias.TopViaHeader.Branch;
            
            return branch;

        }
        
        public SipPacket(SIPSorcery.SIP.SIPRequest packet_model, IPEndPoint received_from)
        {
            this.PacketModel = packet_model;
            this.PacketType = SipPacketType.Request;
            this.ReceivedFrom = received_from;
            _header = packet_model.Header;
        }
        public SipPacket(SIPSorcery.SIP.SIPResponse packet_model, IPEndPoint received_from)
        {
            this.PacketModel = packet_model;
            this.PacketType = SipPacketType.Response;
            this.ReceivedFrom = received_from;
            _header = packet_model.Header;
        }
    }
}
