// Stands in for SIPSorcery.SIP's SIPParameters, SIPEndPoint, SIPURI, SIPRoute and SIPRouteSet:
// parsing and writing of SIP URIs (RFC 3261 19.1) and route sets, with the members SipStack calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;

namespace SIPSorcery.SIP
{
    /// <summary>
    /// ";name=value" parameters; a value of null is written as a bare flag (";rport").
    /// </summary>
    public class SIPParameters
    {
        private readonly List<KeyValuePair<string, string>> _items = new List<KeyValuePair<string, string>>();

        private int _indexOf(string name)
        {
            return _items.FindIndex(kvp => string.Equals(kvp.Key, name, StringComparison.OrdinalIgnoreCase));
        }

        public bool Has(string name)
        {
            return _indexOf(name) >= 0;
        }

        /// <summary>
        /// Null when absent; an empty string for a flag parameter.
        /// </summary>
        public string Get(string name)
        {
            int i = _indexOf(name);
            return i < 0 ? null : (_items[i].Value ?? string.Empty);
        }

        public void Set(string name, string value)
        {
            int i = _indexOf(name);
            var kvp = new KeyValuePair<string, string>(name, value);
            if (i < 0) _items.Add(kvp); else _items[i] = kvp;
        }

        internal void Remove(string name)
        {
            int i = _indexOf(name);
            if (i >= 0) _items.RemoveAt(i);
        }

        public void RemoveAll()
        {
            _items.Clear();
        }

        internal SIPParameters CopyOf()
        {
            var copy = new SIPParameters();
            copy._items.AddRange(_items);
            return copy;
        }

        /// <summary>
        /// Parses "a=1;b;c=x" (no leading ';').
        /// </summary>
        internal static SIPParameters Parse(string text)
        {
            var result = new SIPParameters();
            if (!string.IsNullOrEmpty(text))
            {
                foreach (string part in SIPParse.SplitOutsideQuotes(text, ';'))
                {
                    string p = part.Trim();
                    if (p.Length == 0) continue;
                    int eq = p.IndexOf('=');
                    if (eq < 0) result.Set(p, null);
                    else result.Set(p.Substring(0, eq).Trim(), p.Substring(eq + 1).Trim());
                }
            }
            return result;
        }

        public override string ToString()
        {
            var sb = new StringBuilder();
            foreach (var kvp in _items)
            {
                sb.Append(';').Append(kvp.Key);
                if (kvp.Value != null) sb.Append('=').Append(kvp.Value);
            }
            return sb.ToString();
        }
    }

    public class SIPEndPoint
    {
        public SIPProtocolsEnum Protocol { get; private set; }
        public IPAddress Address { get; private set; }
        public int Port { get; private set; }

        public SIPEndPoint(SIPProtocolsEnum protocol, IPEndPoint end_point)
        {
            Protocol = protocol;
            Address = end_point.Address;
            Port = end_point.Port;
        }

        public SIPEndPoint(IPEndPoint end_point) : this(SIPProtocolsEnum.udp, end_point)
        {
        }

        public override string ToString()
        {
            return string.Format("{0}:{1}:{2}", Protocol, Address, Port);
        }
    }

    /// <summary>
    /// scheme:user@host[:port];params?headers. Host keeps the port, as in "10.0.0.1:5070".
    /// </summary>
    public class SIPURI
    {
        /// <summary>
        /// The scheme is private in this stub and can only be set by the constructors, ParseSIPURI
        /// and CopyOf; in SIPSorcery the scheme is a public member that callers can read and set.
        /// </summary>
        private SIPSchemesEnum Scheme { get; set; }
        public string User { get; set; }
        public string Host { get; set; }
        public SIPParameters Parameters { get; private set; }
        private string Headers { get; set; }

        public SIPProtocolsEnum Protocol
        {
            get
            {
                string transport = Parameters.Get("transport");
                if (string.Equals(transport, "tcp", StringComparison.OrdinalIgnoreCase)) return SIPProtocolsEnum.tcp;
                if (string.Equals(transport, "tls", StringComparison.OrdinalIgnoreCase) || Scheme == SIPSchemesEnum.sips) return SIPProtocolsEnum.tls;
                return SIPProtocolsEnum.udp;
            }
        }

        private SIPURI()
        {
            Parameters = new SIPParameters();
        }

        /// <summary>
        /// host is "host[:port]"; params_and_headers, when given, is ";p=v...?h=v".
        /// </summary>
        public SIPURI(string user, string host, string params_and_headers) : this()
        {
            Scheme = SIPSchemesEnum.sip;
            User = user;
            Host = host;
            if (!string.IsNullOrEmpty(params_and_headers))
                _parseParamsAndHeaders(params_and_headers.TrimStart(';'));
        }

        public SIPURI(SIPSchemesEnum scheme, SIPEndPoint end_point) : this()
        {
            Scheme = scheme;
            Host = end_point.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6
                ? string.Format("[{0}]:{1}", end_point.Address, end_point.Port)
                : string.Format("{0}:{1}", end_point.Address, end_point.Port);
            if (end_point.Protocol != SIPProtocolsEnum.udp && !(scheme == SIPSchemesEnum.sips && end_point.Protocol == SIPProtocolsEnum.tls))
                Parameters.Set("transport", end_point.Protocol.ToString());
        }

        private void _parseParamsAndHeaders(string text)
        {
            int q = text.IndexOf('?');
            if (q >= 0)
            {
                Headers = text.Substring(q + 1);
                text = text.Substring(0, q);
            }
            Parameters = SIPParameters.Parse(text);
        }

        /// <summary>
        /// This stub makes ParseSIPURI internal and throws FormatException when the text has no
        /// colon or the scheme is not sip or sips; in SIPSorcery ParseSIPURI is public and reports
        /// malformed URIs with its own SIPValidationException.
        /// </summary>
        internal static SIPURI ParseSIPURI(string text)
        {
            text = text.Trim();
            int colon = text.IndexOf(':');
            if (colon < 0) throw new FormatException("Not a SIP URI: " + text);
            var uri = new SIPURI();
            string scheme = text.Substring(0, colon).ToLowerInvariant();
            if (scheme == "sip") uri.Scheme = SIPSchemesEnum.sip;
            else if (scheme == "sips") uri.Scheme = SIPSchemesEnum.sips;
            else throw new FormatException("Not a SIP URI: " + text);

            string rest = text.Substring(colon + 1);
            int at = rest.LastIndexOf('@');
            if (at >= 0)
            {
                uri.User = rest.Substring(0, at);
                rest = rest.Substring(at + 1);
            }
            int semi = rest.IndexOf(';');
            int quest = rest.IndexOf('?');
            int cut = semi < 0 ? quest : (quest < 0 ? semi : Math.Min(semi, quest));
            if (cut >= 0)
            {
                uri.Host = rest.Substring(0, cut);
                uri._parseParamsAndHeaders(rest.Substring(cut).TrimStart(';'));
            }
            else
            {
                uri.Host = rest;
            }
            return uri;
        }

        public SIPURI CopyOf()
        {
            var copy = new SIPURI();
            copy.Scheme = Scheme;
            copy.User = User;
            copy.Host = Host;
            copy.Parameters = Parameters.CopyOf();
            copy.Headers = Headers;
            return copy;
        }

        /// <summary>
        /// Null unless the host is an IP literal; a missing port is the protocol's default.
        /// </summary>
        public SIPEndPoint ToSIPEndPoint()
        {
            string host;
            int port;
            if (!SIPParse.SplitHostPort(Host, out host, out port)) return null;
            IPAddress address;
            if (!IPAddress.TryParse(host, out address)) return null;
            if (port <= 0) port = Protocol == SIPProtocolsEnum.tls ? 5061 : 5060;
            return new SIPEndPoint(Protocol, new IPEndPoint(address, port));
        }

        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.Append(Scheme).Append(':');
            if (!string.IsNullOrEmpty(User)) sb.Append(User).Append('@');
            sb.Append(Host);
            sb.Append(Parameters.ToString());
            if (!string.IsNullOrEmpty(Headers)) sb.Append('?').Append(Headers);
            return sb.ToString();
        }
    }

    /// <summary>
    /// One Route/Record-Route value. A loose router carries the "lr" URI parameter.
    /// </summary>
    public class SIPRoute
    {
        public SIPURI URI { get; private set; }

        public string Host { get { return URI.Host; } }

        public bool IsStrictRouter
        {
            get { return !URI.Parameters.Has("lr"); }
            set
            {
                if (value) URI.Parameters.Remove("lr");
                else if (!URI.Parameters.Has("lr")) URI.Parameters.Set("lr", null);
            }
        }

        /// <summary>
        /// Accepts "sip:host;lr" or "&lt;sip:host;lr&gt;", optionally with a display name.
        /// </summary>
        public SIPRoute(string route)
        {
            string text = route.Trim();
            int lt = text.IndexOf('<');
            int gt = text.LastIndexOf('>');
            if (lt >= 0 && gt > lt) text = text.Substring(lt + 1, gt - lt - 1);
            URI = SIPURI.ParseSIPURI(text);
        }

        public SIPEndPoint ToSIPEndPoint()
        {
            return URI.ToSIPEndPoint();
        }

        public override string ToString()
        {
            return "<" + URI + ">";
        }
    }

    /// <summary>
    /// Ordered Route set; index 0 is the top route.
    /// </summary>
    public class SIPRouteSet
    {
        private readonly List<SIPRoute> _routes = new List<SIPRoute>();

        public int Length { get { return _routes.Count; } }

        public SIPRoute TopRoute { get { return _routes.Count > 0 ? _routes[0] : null; } }

        public SIPRoute GetAt(int index)
        {
            return _routes[index];
        }

        public void PushRoute(SIPRoute route)
        {
            _routes.Insert(0, route);
        }

        public void AddBottomRoute(SIPRoute route)
        {
            _routes.Add(route);
        }

        public void RemoveBottomRoute()
        {
            if (_routes.Count > 0) _routes.RemoveAt(_routes.Count - 1);
        }

        /// <summary>
        /// The routes in reverse order, or null when there are none.
        /// </summary>
        public SIPRouteSet Reversed()
        {
            if (_routes.Count == 0) return null;
            var result = new SIPRouteSet();
            for (int i = _routes.Count - 1; i >= 0; i--) result.AddBottomRoute(_routes[i]);
            return result;
        }

        /// <summary>
        /// This stub's parser is internal and appends to a caller-supplied set, which it also
        /// returns; in SIPSorcery ParseSIPRouteSet is public, takes only the header value and
        /// builds a new set.
        /// </summary>
        internal static SIPRouteSet ParseSIPRouteSet(string value, SIPRouteSet into)
        {
            foreach (string part in SIPParse.SplitOutsideQuotes(value, ','))
            {
                if (part.Trim().Length > 0) into.AddBottomRoute(new SIPRoute(part));
            }
            return into;
        }

        public override string ToString()
        {
            return string.Join(",", _routes.Select(r => r.ToString()).ToArray());
        }
    }

    /// <summary>
    /// Small helpers for splitting header values.
    /// </summary>
    internal static class SIPParse
    {
        /// <summary>
        /// Splits on separator outside double quotes and angle brackets.
        /// </summary>
        public static List<string> SplitOutsideQuotes(string text, char separator)
        {
            var parts = new List<string>();
            bool quoted = false;
            int angle = 0, start = 0;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '"' && (i == 0 || text[i - 1] != '\\')) quoted = !quoted;
                else if (!quoted && c == '<') angle++;
                else if (!quoted && c == '>' && angle > 0) angle--;
                else if (!quoted && angle == 0 && c == separator)
                {
                    parts.Add(text.Substring(start, i - start));
                    start = i + 1;
                }
            }
            parts.Add(text.Substring(start));
            return parts;
        }

        /// <summary>
        /// "host", "host:port", "[v6]" or "[v6]:port"; port is 0 when absent.
        /// </summary>
        public static bool SplitHostPort(string host_port, out string host, out int port)
        {
            host = host_port;
            port = 0;
            if (string.IsNullOrEmpty(host_port)) return false;
            if (host_port.StartsWith("["))
            {
                int close = host_port.IndexOf(']');
                if (close < 0) return false;
                host = host_port.Substring(1, close - 1);
                string after = host_port.Substring(close + 1);
                return after.Length == 0 || (after.StartsWith(":") && int.TryParse(after.Substring(1), out port));
            }
            int colon = host_port.LastIndexOf(':');
            if (colon >= 0 && host_port.IndexOf(':') == colon)
            {
                host = host_port.Substring(0, colon);
                return int.TryParse(host_port.Substring(colon + 1), out port);
            }
            return true;
        }
    }
}
