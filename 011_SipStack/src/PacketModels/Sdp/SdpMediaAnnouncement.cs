/*
 * Models one SDP media section both ways. ParseMediaFormats fills the format list from an m=
 * line's payload numbers. AddFormatAttribute later attaches an rtpmap value to a format already in
 * that list. ToString writes the section back in a fixed order: the m= line, then c= when set,
 * then one rtpmap line for each format that has a value, then the direction attribute when set.
 */
namespace SipStack.PacketModels.Sdp
{
    #region using

    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using global::SipStack.Core.TransactionOperations.Fixtures_InviteRelated;
    using RtpStack;

    #endregion

    /// <summary>
    /// One media description: the "m=" line with its own "c=", rtpmap and direction attributes
    /// (RFC 4566 5.14).
    /// </summary>
    public class SdpMediaAnnouncement
    {
        public const string DEFAULT_TRANSPORT = "RTP/AVP";

        public MediaType Media { get; set; }
        public int Port { get; set; }
        public string Transport { get; set; }
        public SdpConnectionInformation Connection { get; set; }
        public MediaStreamMode? Directionality { get; set; }
        public List<SdpMediaFormat> MediaFormats { get; private set; }

        public SdpMediaAnnouncement()
        {
            // Defaults are Audio over RTP/AVP with no formats; Port stays 0 unless the int
            // constructor sets it.
            Media = MediaType.Audio;
            Transport = DEFAULT_TRANSPORT;
            MediaFormats = new List<SdpMediaFormat>();
        }

        public SdpMediaAnnouncement(int port) : this()
        {
            Port = port;
        }

        /// <summary>
        /// Reads the space-separated payload numbers of an "m=" line; non-numeric ones are skipped.
        /// </summary>
        public void ParseMediaFormats(string formats)
        {
            foreach (var f in formats.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int id;
                if (int.TryParse(f, out id))
                {
                    MediaFormats.Add(new SdpMediaFormat(id));
                }
            }
        }

        public void AddFormatAttribute(int format_id, string attribute)
        {
            // Only the first format with this id is changed, and an id not in the list is ignored,
            // so formats must be parsed before their rtpmap values are added.
            var format = MediaFormats.FirstOrDefault(f => f.FormatId == format_id);
            if (format != null)
            {
                format.FormatAttribute = attribute;
            }
        }

        public override string ToString()
        {
            var sb = new StringBuilder();
            // For example, Audio on port 5004 with formats 0 and 8 gives "m=audio 5004 RTP/AVP 0
            // 8".
            sb.AppendFormat("m={0} {1} {2} {3}{4}", Media.ToString().ToLowerInvariant(), Port, Transport,
                string.Join(" ", MediaFormats.Select(f => f.FormatId.ToString()).ToArray()), Sdp.CRLF);
            if (Connection != null)
            {
                sb.Append(Connection.ToString());
            }
            foreach (var f in MediaFormats.Where(f => !string.IsNullOrEmpty(f.FormatAttribute)))
            {
                sb.AppendFormat("a=rtpmap:{0} {1}{2}", f.FormatId, f.FormatAttribute, Sdp.CRLF);
            }
            if (Directionality != null)
            {
                // The value is written with the enum's own ToString, so its member names become
                // the attribute text.
                sb.AppendFormat("a={0}{1}", Directionality, Sdp.CRLF);
            }
            return sb.ToString();
        }
    }
}
