// Stands in for SIPSorcery.SIP's SIPRequest, SIPResponse and SIPTransport.GetResponse: SIP message
// parsing and writing (RFC 3261 7), with the members SipStack calls.
using System;
using System.Text;

namespace SIPSorcery.SIP
{
    internal static class SIPMessage
    {
        /// <summary>
        /// Splits wire text into the start line, the header lines and the body (cut to
        /// Content-Length when that is shorter).
        /// </summary>
        public static void Split(string text, out string start_line, out SIPHeader header, out string body)
        {
            int end = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            int sep = 4;
            if (end < 0)
            {
                end = text.IndexOf("\n\n", StringComparison.Ordinal);
                sep = 2;
            }
            string head = end < 0 ? text : text.Substring(0, end);
            body = end < 0 ? string.Empty : text.Substring(end + sep);

            string[] lines = head.Replace("\r\n", "\n").Split('\n');
            start_line = lines[0].Trim();
            var header_lines = new string[lines.Length - 1];
            Array.Copy(lines, 1, header_lines, 0, header_lines.Length);
            header = SIPHeader.ParseSIPHeaders(header_lines);

            byte[] body_bytes = Encoding.UTF8.GetBytes(body);
            if (header.ContentLength < 0)
                header.ContentLength = body_bytes.Length;
            else if (header.ContentLength < body_bytes.Length)
                body = Encoding.UTF8.GetString(body_bytes, 0, header.ContentLength);
            if (body.Length == 0) body = null;
        }

        public static string Join(string start_line, SIPHeader header, string body, bool is_request)
        {
            int length = body == null ? 0 : Encoding.UTF8.GetByteCount(body);
            return start_line + "\r\n" + header.ToString(is_request, length) + "\r\n" + (body ?? string.Empty);
        }
    }

    public class SIPRequest
    {
        public SIPMethodsEnum Method { get; set; }
        public SIPURI URI { get; set; }
        public SIPHeader Header { get; set; }
        public string Body { get; set; }
        /// <summary>
        /// The local end point the request is sent from; not written to the wire.
        /// </summary>
        public SIPEndPoint LocalSIPEndPoint { get; set; }

        public SIPRequest(SIPMethodsEnum method, SIPURI uri)
        {
            Method = method;
            URI = uri;
        }

        public static SIPRequest ParseSIPRequest(string text)
        {
            string start_line, body;
            SIPHeader header;
            SIPMessage.Split(text, out start_line, out header, out body);

            string[] parts = start_line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 3 || !parts[2].StartsWith("SIP/", StringComparison.OrdinalIgnoreCase))
                throw new FormatException("Invalid request line: " + start_line);
            SIPMethodsEnum method;
            if (!Enum.TryParse(parts[0], false, out method)) method = SIPMethodsEnum.UNKNOWN;

            var request = new SIPRequest(method, SIPURI.ParseSIPURI(parts[1]));
            request.Header = header;
            request.Body = body;
            return request;
        }

        public override string ToString()
        {
            return SIPMessage.Join(string.Format("{0} {1} SIP/2.0", Method, URI), Header, Body, true);
        }
    }

    public class SIPResponse
    {
        public int StatusCode { get; private set; }
        public SIPResponseStatusCodesEnum Status { get { return (SIPResponseStatusCodesEnum)StatusCode; } }
        public string ReasonPhrase { get; private set; }
        public SIPHeader Header { get; set; }
        public string Body { get; set; }

        internal SIPResponse(SIPResponseStatusCodesEnum status, string reason_phrase)
        {
            StatusCode = (int)status;
            ReasonPhrase = reason_phrase;
        }

        public static SIPResponse ParseSIPResponse(string text)
        {
            string start_line, body;
            SIPHeader header;
            SIPMessage.Split(text, out start_line, out header, out body);

            // "SIP/2.0 200 OK": the reason phrase may hold spaces or be empty.
            string[] parts = start_line.Split(new[] { ' ' }, 3);
            int code;
            if (parts.Length < 2 || !parts[0].StartsWith("SIP/", StringComparison.OrdinalIgnoreCase) || !int.TryParse(parts[1], out code))
                throw new FormatException("Invalid status line: " + start_line);

            var response = new SIPResponse((SIPResponseStatusCodesEnum)code, parts.Length > 2 ? parts[2] : string.Empty);
            response.Header = header;
            response.Body = body;
            return response;
        }

        public override string ToString()
        {
            return SIPMessage.Join(string.Format("SIP/2.0 {0} {1}", StatusCode, ReasonPhrase), Header, Body, false);
        }
    }

    public static class SIPTransport
    {
        /// <summary>
        /// A response to request (RFC 3261 8.2.6): Via, From, To, Call-ID and CSeq are copied, as is
        /// Record-Route so dialog-forming responses keep the proxies in the path. To is a copy, so
        /// setting the response's To tag leaves the request alone.
        /// </summary>
        public static SIPResponse GetResponse(SIPRequest request, SIPResponseStatusCodesEnum status, string reason_phrase)
        {
            var response = new SIPResponse(status, reason_phrase);
            var rh = request.Header;
            var header = new SIPHeader(null, rh.From, rh.To.CopyOf(), rh.CSeq, rh.CallId);
            header.CSeqMethod = rh.CSeqMethod;
            header.Vias.Via.AddRange(rh.Vias.Via);
            header.RecordRoutes = rh.RecordRoutes;
            response.Header = header;
            return response;
        }
    }
}
