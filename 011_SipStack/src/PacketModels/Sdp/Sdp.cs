/*
 * Models an SDP session description. The parser makes a single pass over CRLF-separated lines and
 * fills session fields, media announcements and attributes. ToString writes them back in a fixed
 * order. Direction and rtpmap attribute lines attach to the most recent m= line, or to the session
 * when no m= line has been seen yet. Lines the parser does not recognise are dropped, except
 * rtpmap lines it cannot parse, which are kept in ExtraAttributes and written out again.
 */
namespace SipStack.PacketModels.Sdp
{
    #region using

    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Text;
    using System.Security.Cryptography;
    using global::SipStack.Core.TransactionOperations.Fixtures_InviteRelated;
    using RtpStack;

    #endregion

    public class Sdp
    {
        public const string CRLF = "\r\n";
        public const string SDP_MIME_CONTENTTYPE = "application/sdp";
        /// <summary>
        /// ToString always writes this value on the v= line. The parsed Version field is not used
        /// when writing.
        /// </summary>
        public const decimal SDP_PROTOCOL_VERSION = 0m;
        public const string ICE_UFRAG_ATTRIBUTE_PREFIX = "ice-ufrag";
        public const string ICE_PWD_ATTRIBUTE_PREFIX = "ice-pwd";

        /// <summary>
        /// A public field rather than a property, because the parser fills it through
        /// decimal.TryParse's out parameter.
        /// </summary>
        public decimal Version;
        public MediaStreamMode? Directionality { get; set; }
        public string Username { get; set; }
        public string SessionId { get; set; }
        public int AnnouncementVersion { get; set; }
        public string NetworkType { get; set; }
        public string AddressType { get; set; }
        public string Address { get; set; }

        /// <summary>
        /// Joins the six values the parser reads from an o= line, separated by spaces. With the
        /// constructor defaults and a null Address this gives "- - 0 IN IP4 " with a trailing
        /// space.
        /// </summary>
        public string Owner
        {
            get
            {
                return string.Format("{0} {1} {2} {3} {4} {5}",
                    Username,
                    SessionId,
                    AnnouncementVersion,
                    NetworkType,
                    AddressType,
                    Address);
            }
        }

        public string SessionName { get; set; }
        
        public string Timing { get; set; }
        
        public string SessionInformation { get; set; }
        
        public string Uri { get; set; }
        
        public List<string> OriginatorEmailAddresses { get; private set; }
        
        public List<string> OriginatorPhoneNumbers { get; private set; }

        public string IceUfrag { get; set; }
        public string IcePwd { get; set; }

        public SdpConnectionInformation Connection { get; set; }
        
        public List<SdpMediaAnnouncement> Media { get; private set; }

        public List<string> ExtraAttributes { get; private set; }

        #region Parser

        /// <summary>
        /// Splits only on CRLF. Text separated by bare LF stays in one piece, so only its first
        /// line's prefix is examined.
        /// </summary>
        public static Sdp ParseSdpDescription(string sdp_string)
        {
            var sdp = new Sdp();
            var table = Regex.Split(sdp_string, CRLF);

            foreach (string l in table)
            {
                if (l.Trim().StartsWith("v="))
                {
                    // If parsing fails, Version stays 0.
                    decimal.TryParse(l.Substring(2), out sdp.Version);
                }
                else if (l.Trim().StartsWith("o="))
                {
                    // Splits on single spaces. Fewer than six fields throws and fields after the
                    // sixth are ignored.
                    var fields = l.Substring(2).Split(new []{' '});
                    if (fields.Length < 6)
                    {
                        throw new Exception($"'{l}' is not a valid Owner SDP field.");
                    }
                    sdp.Username = fields[0];
                    sdp.SessionId = fields[1];

                    int announcement_version = 0;
                    // A non-numeric version field gives AnnouncementVersion 0.
                    int.TryParse(fields[2], out announcement_version);
                    sdp.AnnouncementVersion = announcement_version;

                    sdp.NetworkType = fields[3];
                    sdp.AddressType = fields[4];
                    sdp.Address = fields[5];
                }
                else if (l.Trim().StartsWith("s="))
                {
                    sdp.SessionName = l.Substring(2);
                }
                else if (l.Trim().StartsWith("c="))
                {
                    // Every c= line, at session or media level, overwrites the single Connection,
                    // so the last one wins.
                    sdp.Connection = SdpConnectionInformation.ParseConnectionInformation(l);
                }
                else if (l.Trim().StartsWith("t="))
                {
                    sdp.Timing = l.Substring(2);
                }
                else if (l.Trim().StartsWith("m="))
                {
                    // "${type} ${port} ${transport} ${formats}".
                    var result = Regex.Match(l.Substring(2).Trim(), @"(?<type>\w+)\s+(?<port>\d+)\s+(?<transport>\S+)\s+(?<formats>.*)$");
                    // An m= line that does not match is skipped without error. For "audio 49170
                    // RTP/AVP 0 8" the groups are audio, 49170, RTP/AVP and "0 8".
                    if (result.Success)
                    {
                        var m = new SdpMediaAnnouncement();

                        MediaType type = MediaType.Audio;
                        // The type name is parsed ignoring case, so "audio" matches Audio.
                        Enum.TryParse(result.Result("${type}"), true, out type);
                        m.Media = type;

                        int port = 0;
                        // The regex guarantees digits, but a value too large for int fails
                        // TryParse and leaves the port at 0.
                        int.TryParse(result.Result("${port}"), out port);
                        m.Port = port;
                        m.Transport = result.Result("${transport}");
                        m.ParseMediaFormats(result.Result("${formats}"));

                        sdp.Media.Add(m);
                    }
                }
                else if (l.Trim().StartsWith("a=" + ICE_UFRAG_ATTRIBUTE_PREFIX))
                {
                    // The value is everything after the first colon, so "a=ice-ufrag:abc" gives
                    // "abc".
                    sdp.IceUfrag = l.Substring(l.IndexOf(':') + 1);
                }
                else if (l.Trim().StartsWith("a=" + ICE_PWD_ATTRIBUTE_PREFIX))
                {
                    sdp.IcePwd = l.Substring(l.IndexOf(':') + 1);
                }
                else if (l.Trim().ToLower().StartsWith("a=" + "recvonly"))
                {
                    // Direction lines are matched ignoring case. They set the last media
                    // announcement's direction, or the session's when no m= line precedes them.
                    if (sdp.Media.Count > 0)
                    {
                        sdp.Media[sdp.Media.Count - 1].Directionality = MediaStreamMode.recvonly;
                    }
                    else
                    {
                        sdp.Directionality = MediaStreamMode.recvonly;
                    }
                }
                else if (l.Trim().ToLower().StartsWith("a=" + "sendonly"))
                {
                    if (sdp.Media.Count > 0)
                    {
                        sdp.Media[sdp.Media.Count - 1].Directionality = MediaStreamMode.sendonly;
                    }
                    else
                    {
                        sdp.Directionality = MediaStreamMode.sendonly;
                    }
                }
                else if (l.Trim().ToLower().StartsWith("a=" + "sendrecv"))
                {
                    if (sdp.Media.Count > 0)
                    {
                        sdp.Media[sdp.Media.Count - 1].Directionality = MediaStreamMode.sendrecv;
                    }
                    else
                    {
                        sdp.Directionality = MediaStreamMode.sendrecv;
                    }
                }
                else if (l.Trim().ToLower().StartsWith("a=" + "inactive"))
                {
                    if (sdp.Media.Count > 0)
                    {
                        sdp.Media[sdp.Media.Count - 1].Directionality = MediaStreamMode.inactive;
                    }
                    else
                    {
                        sdp.Directionality = MediaStreamMode.inactive;
                    }
                }
                else if (l.Trim().StartsWith("a=" + "rtpmap:"))
                {
                    // "a=rtpmap:${id} ${attribute}"
                    var rtpmap = Regex.Match(l.Trim(), @"a=rtpmap:(?<id>\d+)\s+(?<attribute>.*)$");
                    // An rtpmap line that does not match the pattern is kept in ExtraAttributes.
                    if (rtpmap.Success)
                    {
                        int id = 0;
                        if (int.TryParse(rtpmap.Result("${id}"), out id))
                        {
                            // An rtpmap line with a valid id that appears before any m= line is
                            // dropped.
                            if (sdp.Media.Count > 0)
                            {
                                sdp.Media[sdp.Media.Count - 1].AddFormatAttribute(id, rtpmap.Result("${attribute}"));
                            }
                        }
                        else
                        {
                            // An id too large for int is kept in ExtraAttributes.
                            sdp.ExtraAttributes.Add(l);
                        }
                    }
                    else
                    {
                        sdp.ExtraAttributes.Add(l);
                    }
                }
            }
            return sdp;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Address is left null by default; the other origin fields start as "-", "IN" and "IP4",
        /// and Timing starts as "0 0".
        /// </summary>
        public Sdp()
        {
            Username = "-";
            SessionId = "-";
            NetworkType = "IN";
            AddressType = "IP4";

            SessionName = "-";
            Timing = "0 0";
            OriginatorEmailAddresses = new List<string>();
            OriginatorPhoneNumbers = new List<string>();

            Media = new List<SdpMediaAnnouncement>();
            ExtraAttributes = new List<string>();
        }

        public Sdp(string address) : this()
        {
            Address = address;
        }

        #endregion

        #region Operations

        /// <summary>
        /// Fields are written in a fixed order no matter how the input was ordered. Version is
        /// always SDP_PROTOCOL_VERSION.
        /// </summary>
        public override string ToString()
        {
            var sb = new StringBuilder();

            // Version.
            sb.AppendFormat("v={0}{1}", SDP_PROTOCOL_VERSION, CRLF);

            // Origin.
            sb.AppendFormat("o={0}{1}", Owner, CRLF);
            // Subject.
            sb.AppendFormat("s={0}{1}", SessionName, CRLF);
            // Connection Information.
            if (Connection != null)
            {
                // The connection text is appended as is, with no CRLF added here.
                sb.Append(Connection.ToString());
            }
            // Timing.
            sb.AppendFormat("t={0}{1}", Timing, CRLF);

            // ICE credentials are written only at session level, and only when non-empty.
            if (!string.IsNullOrEmpty(IceUfrag))
            {
                sb.AppendFormat("a={0}:{1}{2}", ICE_UFRAG_ATTRIBUTE_PREFIX, IceUfrag, CRLF);
            }

            if (!string.IsNullOrEmpty(IcePwd))
            {
                sb.AppendFormat("a={0}:{1}{2}", ICE_PWD_ATTRIBUTE_PREFIX, IcePwd, CRLF);
            }

            if (!string.IsNullOrEmpty(SessionInformation))
            {
                sb.AppendFormat("i={0}{1}", SessionInformation, CRLF);
            }

            if (!string.IsNullOrEmpty(Uri))
            {
                sb.AppendFormat("u={0}{1}", Uri, CRLF);
            }

            foreach (string email_address in OriginatorEmailAddresses.Where(s => !string.IsNullOrEmpty(s)))
            {
                sb.AppendFormat("e={0}{1}", email_address, CRLF);
            }

            foreach (string phone_number in OriginatorPhoneNumbers.Where(s => !string.IsNullOrEmpty(s)))
            {
                sb.AppendFormat("p={0}{1}", phone_number, CRLF);
            }

            // Directionality.
            if (Directionality != null)
            {
                // Writes the enum name, so sendrecv becomes "a=sendrecv".
                sb.AppendFormat("a={0}{1}", Directionality, CRLF);
            }

            // Announcement.
            foreach (var m in Media.Where(m => m != null))
            {
                // Each announcement's text is appended as is; null entries are skipped.
                sb.Append(m.ToString());
            }

            // Extra lines come after all media sections. On a later parse they follow the last m=
            // line, wherever they stood in the original input.
            foreach (var a in ExtraAttributes.Where(e => !string.IsNullOrEmpty(e)))
            {
                sb.AppendFormat("{0}{1}", a, CRLF);
            }

            return sb.ToString();
        }

        #endregion
    }
}
