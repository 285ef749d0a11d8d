/*
 * Holds the network type, address type and address of an SDP "c=" line; ParseConnectionInformation
 * builds one from the line's text, and ToString writes it back with Sdp.CRLF at the end.
 */
namespace SipStack.PacketModels.Sdp
{
    #region using

    using System;

    #endregion

    /// <summary>
    /// An SDP "c=" line: network type, address type and connection address (RFC 4566 5.7).
    /// </summary>
    public class SdpConnectionInformation
    {
        public string ConnectionNetworkType { get; set; }
        public string ConnectionAddressType { get; set; }
        public string ConnectionAddress { get; set; }

        public SdpConnectionInformation(string connection_address, string network_type, string address_type)
        {
            ConnectionAddress = connection_address;
            ConnectionNetworkType = network_type;
            ConnectionAddressType = address_type;
        }

        /// <summary>
        /// Parses a whole "c=IN IP4 10.0.0.1" line; a multicast "/ttl" suffix is dropped.
        /// </summary>
        public static SdpConnectionInformation ParseConnectionInformation(string connection_line)
        {
            var fields = connection_line.Trim().Substring(2).Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (fields.Length < 3)
            {
                throw new Exception($"'{connection_line}' is not a valid Connection SDP field.");
            }
            return new SdpConnectionInformation(fields[2].Split('/')[0], fields[0], fields[1]);
        }

        public override string ToString()
        {
            // A TTL dropped while parsing is not written back.
            return string.Format("c={0} {1} {2}{3}", ConnectionNetworkType, ConnectionAddressType, ConnectionAddress, Sdp.CRLF);
        }
    }
}
