// Stands in for SIPSorcery.SIP's header classes (SIPViaHeader, SIPViaSet, SIPContactHeader,
// SIPFromHeader, SIPToHeader, SIPHeader): parsing and writing of RFC 3261 headers, with the members
// SipStack calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SIPSorcery.SIP
{
    /// <summary>
    /// name-addr / addr-spec with header parameters: "Name" &lt;uri&gt;;tag=x or uri;tag=x.
    /// </summary>
    internal class SIPNameAddr
    {
        public string Name;
        public SIPURI URI;
        public SIPParameters Parameters;

        public static SIPNameAddr Parse(string value)
        {
            var result = new SIPNameAddr();
            string text = value.Trim();
            int lt = text.IndexOf('<');
            string paramText;
            if (lt >= 0)
            {
                int gt = text.IndexOf('>', lt);
                string name = text.Substring(0, lt).Trim();
                if (name.Length >= 2 && name.StartsWith("\"") && name.EndsWith("\"")) name = name.Substring(1, name.Length - 2);
                result.Name = name.Length > 0 ? name : null;
                result.URI = SIPURI.ParseSIPURI(text.Substring(lt + 1, gt - lt - 1));
                paramText = text.Substring(gt + 1);
            }
            else
            {
                // Without brackets every ';' parameter belongs to the header, not the URI.
                int semi = text.IndexOf(';');
                result.URI = SIPURI.ParseSIPURI(semi < 0 ? text : text.Substring(0, semi));
                paramText = semi < 0 ? string.Empty : text.Substring(semi);
            }
            result.Parameters = SIPParameters.Parse(paramText.Trim().TrimStart(';'));
            return result;
        }

        public static string Format(string name, SIPURI uri, SIPParameters parameters)
        {
            var sb = new StringBuilder();
            if (!string.IsNullOrEmpty(name)) sb.Append('"').Append(name).Append("\" ");
            sb.Append('<').Append(uri).Append('>');
            sb.Append(parameters.ToString());
            return sb.ToString();
        }
    }

    public class SIPViaHeader
    {
        public string Host { get; set; }
        public int Port { get; set; }
        public SIPProtocolsEnum Transport { get; set; }
        public SIPParameters ViaParameters { get; private set; }

        public string Branch
        {
            get { return ViaParameters.Get("branch"); }
            set { ViaParameters.Set("branch", value); }
        }

        private SIPViaHeader()
        {
            ViaParameters = new SIPParameters();
        }

        public SIPViaHeader(SIPEndPoint local_end_point, string branch) : this()
        {
            Host = local_end_point.Address.ToString();
            Port = local_end_point.Port;
            Transport = local_end_point.Protocol;
            Branch = branch;
        }

        /// <summary>
        /// "SIP/2.0/UDP host[:port];params"; Port is 0 when the value names none.
        /// </summary>
        internal static SIPViaHeader Parse(string value)
        {
            var via = new SIPViaHeader();
            string text = value.Trim();
            int space = text.IndexOfAny(new[] { ' ', '\t' });
            if (space < 0) throw new FormatException("Invalid Via: " + value);
            string protocol = text.Substring(0, space);
            string transport = protocol.Substring(protocol.LastIndexOf('/') + 1).ToLowerInvariant();
            via.Transport = transport == "tcp" ? SIPProtocolsEnum.tcp : transport == "tls" ? SIPProtocolsEnum.tls : SIPProtocolsEnum.udp;
            string rest = text.Substring(space + 1).Trim();
            int semi = rest.IndexOf(';');
            string sentBy = (semi < 0 ? rest : rest.Substring(0, semi)).Trim();
            string host;
            int port;
            SIPParse.SplitHostPort(sentBy, out host, out port);
            via.Host = host;
            via.Port = port;
            via.ViaParameters = SIPParameters.Parse(semi < 0 ? string.Empty : rest.Substring(semi + 1));
            return via;
        }

        public override string ToString()
        {
            string host = Host.Contains(":") ? "[" + Host + "]" : Host;
            return string.Format("SIP/2.0/{0} {1}{2}{3}", Transport.ToString().ToUpperInvariant(), host,
                Port > 0 ? ":" + Port : string.Empty, ViaParameters);
        }
    }

    /// <summary>
    /// The Via headers, top first.
    /// </summary>
    public class SIPViaSet
    {
        public List<SIPViaHeader> Via { get; private set; }

        public int Length { get { return Via.Count; } }

        public SIPViaHeader TopViaHeader { get { return Via.Count > 0 ? Via[0] : null; } }

        public void PushViaHeader(SIPViaHeader via)
        {
            Via.Insert(0, via);
        }

        public SIPViaSet()
        {
            Via = new List<SIPViaHeader>();
        }
    }

    public class SIPContactHeader
    {
        private string ContactName { get; set; }
        public SIPURI ContactURI { get; set; }
        public SIPParameters ContactParameters { get; private set; }

        public SIPContactHeader(string contact_name, SIPURI contact_uri)
        {
            ContactName = contact_name;
            ContactURI = contact_uri;
            ContactParameters = new SIPParameters();
        }

        /// <summary>
        /// A Contact value may list several contacts separated by commas; "*" gives none.
        /// </summary>
        internal static List<SIPContactHeader> ParseContactHeader(string value)
        {
            var result = new List<SIPContactHeader>();
            foreach (string part in SIPParse.SplitOutsideQuotes(value, ','))
            {
                if (part.Trim().Length == 0 || part.Trim() == "*") continue;
                var na = SIPNameAddr.Parse(part);
                var contact = new SIPContactHeader(na.Name, na.URI);
                contact.ContactParameters = na.Parameters;
                result.Add(contact);
            }
            return result;
        }

        public override string ToString()
        {
            return SIPNameAddr.Format(ContactName, ContactURI, ContactParameters);
        }
    }

    public class SIPFromHeader
    {
        private string FromName { get; set; }
        public SIPURI FromURI { get; set; }
        private SIPParameters FromParameters { get; set; }

        public string FromTag
        {
            get { return FromParameters.Get("tag"); }
            set { if (string.IsNullOrEmpty(value)) FromParameters.Remove("tag"); else FromParameters.Set("tag", value); }
        }

        public SIPFromHeader(string from_name, SIPURI from_uri, string from_tag)
        {
            FromName = from_name;
            FromURI = from_uri;
            FromParameters = new SIPParameters();
            FromTag = from_tag;
        }

        internal static SIPFromHeader ParseFromHeader(string value)
        {
            var na = SIPNameAddr.Parse(value);
            var from = new SIPFromHeader(na.Name, na.URI, null);
            from.FromParameters = na.Parameters;
            return from;
        }

        public override string ToString()
        {
            return SIPNameAddr.Format(FromName, FromURI, FromParameters);
        }
    }

    public class SIPToHeader
    {
        private string ToName { get; set; }
        private SIPURI ToURI { get; set; }
        private SIPParameters ToParameters { get; set; }

        public string ToTag
        {
            get { return ToParameters.Get("tag"); }
            set { if (string.IsNullOrEmpty(value)) ToParameters.Remove("tag"); else ToParameters.Set("tag", value); }
        }

        public SIPToHeader(string to_name, SIPURI to_uri, string to_tag)
        {
            ToName = to_name;
            ToURI = to_uri;
            ToParameters = new SIPParameters();
            ToTag = to_tag;
        }

        internal static SIPToHeader ParseToHeader(string value)
        {
            var na = SIPNameAddr.Parse(value);
            var to = new SIPToHeader(na.Name, na.URI, null);
            to.ToParameters = na.Parameters;
            return to;
        }

        internal SIPToHeader CopyOf()
        {
            var copy = new SIPToHeader(ToName, ToURI, null);
            copy.ToParameters = ToParameters.CopyOf();
            return copy;
        }

        public override string ToString()
        {
            return SIPNameAddr.Format(ToName, ToURI, ToParameters);
        }
    }

    /// <summary>
    /// The headers of a request or response. Writing adds Max-Forwards (requests) and
    /// Content-Length; headers SipStack never reads are not kept.
    /// </summary>
    public class SIPHeader
    {
        private const int DEFAULT_MAX_FORWARDS = 70;

        public SIPViaSet Vias { get; set; }
        public SIPFromHeader From { get; set; }
        public SIPToHeader To { get; set; }
        public string CallId { get; set; }
        public int CSeq { get; set; }
        public SIPMethodsEnum CSeqMethod { get; set; }
        public List<SIPContactHeader> Contact { get; set; }
        public SIPRouteSet Routes { get; set; }
        public SIPRouteSet RecordRoutes { get; set; }
        /// <summary>
        /// -1 when absent.
        /// </summary>
        public int Expires { get; set; }
        public string ContentType { get; set; }
        public int ContentLength { get; set; }
        public string ContentDisposition { get; set; }
        public string Allow { get; set; }
        public string UserAgent { get; set; }
        /// <summary>
        /// Read from WWW-Authenticate / Proxy-Authenticate; written as Authorization /
        /// Proxy-Authorization.
        /// </summary>
        public SIPAuthenticationHeader AuthenticationHeader { get; set; }

        private SIPHeader()
        {
            Vias = new SIPViaSet();
            Contact = new List<SIPContactHeader>();
            Routes = new SIPRouteSet();
            RecordRoutes = new SIPRouteSet();
            Expires = -1;
        }

        public SIPHeader(SIPContactHeader contact, SIPFromHeader from, SIPToHeader to, int cseq, string call_id) : this()
        {
            if (contact != null) Contact.Add(contact);
            From = from;
            To = to;
            CSeq = cseq;
            CallId = call_id;
        }

        private static readonly Dictionary<string, string> _compactNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "v", "via" }, { "f", "from" }, { "t", "to" }, { "i", "call-id" }, { "m", "contact" },
            { "l", "content-length" }, { "c", "content-type" }
        };

        /// <summary>
        /// Parses the header lines after the start line; folded lines are joined first.
        /// </summary>
        internal static SIPHeader ParseSIPHeaders(string[] lines)
        {
            var unfolded = new List<string>();
            foreach (string line in lines)
            {
                if (line.Length == 0) continue;
                if ((line[0] == ' ' || line[0] == '\t') && unfolded.Count > 0)
                    unfolded[unfolded.Count - 1] += " " + line.Trim();
                else
                    unfolded.Add(line);
            }

            var header = new SIPHeader();
            header.ContentLength = -1;
            foreach (string line in unfolded)
            {
                int colon = line.IndexOf(':');
                if (colon <= 0) continue;
                string name = line.Substring(0, colon).Trim();
                string value = line.Substring(colon + 1).Trim();
                string full;
                if (_compactNames.TryGetValue(name, out full)) name = full;

                switch (name.ToLowerInvariant())
                {
                    case "via":
                        foreach (string v in SIPParse.SplitOutsideQuotes(value, ','))
                            if (v.Trim().Length > 0) header.Vias.Via.Add(SIPViaHeader.Parse(v));
                        break;
                    case "from":
                        header.From = SIPFromHeader.ParseFromHeader(value);
                        break;
                    case "to":
                        header.To = SIPToHeader.ParseToHeader(value);
                        break;
                    case "call-id":
                        header.CallId = value;
                        break;
                    case "cseq":
                        {
                            string[] parts = value.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                            header.CSeq = int.Parse(parts[0]);
                            SIPMethodsEnum method;
                            header.CSeqMethod = parts.Length > 1 && Enum.TryParse(parts[1], false, out method) ? method : SIPMethodsEnum.UNKNOWN;
                        }
                        break;
                    case "contact":
                        header.Contact.AddRange(SIPContactHeader.ParseContactHeader(value));
                        break;
                    case "route":
                        SIPRouteSet.ParseSIPRouteSet(value, header.Routes);
                        break;
                    case "record-route":
                        SIPRouteSet.ParseSIPRouteSet(value, header.RecordRoutes);
                        break;
                    case "expires":
                        {
                            int expires;
                            if (int.TryParse(value, out expires)) header.Expires = expires;
                        }
                        break;
                    case "content-type":
                        header.ContentType = value;
                        break;
                    case "content-length":
                        {
                            int length;
                            if (int.TryParse(value, out length)) header.ContentLength = length;
                        }
                        break;
                    case "content-disposition":
                        header.ContentDisposition = value;
                        break;
                    case "allow":
                        header.Allow = value;
                        break;
                    case "user-agent":
                        header.UserAgent = value;
                        break;
                    case "www-authenticate":
                        header.AuthenticationHeader = new SIPAuthenticationHeader(
                            SIPAuthorisationDigest.ParseChallenge(value, SIPAuthorisationHeadersEnum.WWWAuthenticate));
                        break;
                    case "proxy-authenticate":
                        header.AuthenticationHeader = new SIPAuthenticationHeader(
                            SIPAuthorisationDigest.ParseChallenge(value, SIPAuthorisationHeadersEnum.ProxyAuthenticate));
                        break;
                }
            }
            return header;
        }

        /// <summary>
        /// The header block, each line ending in CRLF, without the blank line.
        /// </summary>
        internal string ToString(bool is_request, int body_length)
        {
            var sb = new StringBuilder();
            foreach (var via in Vias.Via) sb.Append("Via: ").Append(via).Append("\r\n");
            if (Routes != null && Routes.Length > 0) sb.Append("Route: ").Append(Routes).Append("\r\n");
            if (RecordRoutes != null && RecordRoutes.Length > 0) sb.Append("Record-Route: ").Append(RecordRoutes).Append("\r\n");
            if (From != null) sb.Append("From: ").Append(From).Append("\r\n");
            if (To != null) sb.Append("To: ").Append(To).Append("\r\n");
            if (CallId != null) sb.Append("Call-ID: ").Append(CallId).Append("\r\n");
            sb.Append("CSeq: ").Append(CSeq).Append(' ').Append(CSeqMethod).Append("\r\n");
            if (is_request) sb.Append("Max-Forwards: ").Append(DEFAULT_MAX_FORWARDS).Append("\r\n");
            if (Contact != null && Contact.Count > 0)
                sb.Append("Contact: ").Append(string.Join(",", Contact.Select(c => c.ToString()).ToArray())).Append("\r\n");
            if (Expires >= 0) sb.Append("Expires: ").Append(Expires).Append("\r\n");
            if (AuthenticationHeader != null) sb.Append(AuthenticationHeader.ToString()).Append("\r\n");
            if (!string.IsNullOrEmpty(Allow)) sb.Append("Allow: ").Append(Allow).Append("\r\n");
            if (!string.IsNullOrEmpty(UserAgent)) sb.Append("User-Agent: ").Append(UserAgent).Append("\r\n");
            if (!string.IsNullOrEmpty(ContentDisposition)) sb.Append("Content-Disposition: ").Append(ContentDisposition).Append("\r\n");
            if (!string.IsNullOrEmpty(ContentType)) sb.Append("Content-Type: ").Append(ContentType).Append("\r\n");
            sb.Append("Content-Length: ").Append(body_length).Append("\r\n");
            return sb.ToString();
        }
    }
}
