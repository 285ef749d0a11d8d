using System;
using System.Net;
using System.Text;
using Logging;


namespace SipStack.PacketModels
{
    public static class SipPacketFactory
    {
        /// <summary>
        /// If the result is null, an error occured. See the logs for the details
        /// </summary>
        /// <param name="buffer"></param>
        /// <returns>null - if error created, otherwise - ISipPacket instance</returns>
        public static ISipPacket Create(byte[] buffer, IPEndPoint received_from)
        {
            ISipPacket result = null;
            try
            {

                string sbuffer = Encoding.ASCII.GetString(buffer);

                if (sbuffer.StartsWith("SIP/2.0")) //Response
                {
                    var packet = SIPSorcery.SIP.SIPResponse.ParseSIPResponse(sbuffer); 
                    result = new SipPacket(packet, received_from);
                }
                else //Request
                {
                    var packet = SIPSorcery.SIP.SIPRequest.ParseSIPRequest(sbuffer);
                    result = new SipPacket(packet, received_from);
                }

            }
            catch (Exception e)
            {
                LogServices.Log.EnqueueErrorMessage(e.ToString());
            }
            return result;
        }
    }
}
