// Stands in for SIPSorcery.SIP's SIPAuthorisationDigest and SIPAuthenticationHeader: HTTP digest
// authentication for SIP (RFC 2617 / RFC 3261 22.4), MD5 with or without qop=auth.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace SIPSorcery.SIP
{
    internal enum SIPAuthorisationHeadersEnum
    {
        WWWAuthenticate,
        ProxyAuthenticate,
        Authorize,
        ProxyAuthorization
    }

    /// <summary>
    /// A challenge read from a 401 (WWW-Authenticate) or 407 (Proxy-Authenticate); once
    /// SetCredentials has run, Digest is the response and the header is written as Authorization or
    /// Proxy-Authorization to match the challenge.
    /// </summary>
    public class SIPAuthorisationDigest
    {
        private SIPAuthorisationHeadersEnum AuthorisationType { get; set; }
        private string Realm { get; set; }
        private string Nonce { get; set; }
        private string Opaque { get; set; }
        private string Algorithm { get; set; }
        private string Qop { get; set; }
        private string Username { get; set; }
        private string URI { get; set; }
        private string RequestType { get; set; }
        private string Cnonce { get; set; }
        private int NonceCount { get; set; }
        public string Response { get; set; }

        private string _password;

        internal SIPAuthorisationHeadersEnum AuthorisationResponseType
        {
            get
            {
                return AuthorisationType == SIPAuthorisationHeadersEnum.ProxyAuthenticate
                    ? SIPAuthorisationHeadersEnum.ProxyAuthorization
                    : SIPAuthorisationHeadersEnum.Authorize;
            }
        }

        private SIPAuthorisationDigest(SIPAuthorisationHeadersEnum authorisation_type)
        {
            AuthorisationType = authorisation_type;
        }

        /// <summary>
        /// Parses "Digest realm="x", nonce="y", qop="auth", ...".
        /// </summary>
        internal static SIPAuthorisationDigest ParseChallenge(string value, SIPAuthorisationHeadersEnum authorisation_type)
        {
            var digest = new SIPAuthorisationDigest(authorisation_type);
            string text = value.Trim();
            if (text.StartsWith("Digest", StringComparison.OrdinalIgnoreCase)) text = text.Substring(6);
            foreach (string part in SIPParse.SplitOutsideQuotes(text, ','))
            {
                int eq = part.IndexOf('=');
                if (eq < 0) continue;
                string name = part.Substring(0, eq).Trim().ToLowerInvariant();
                string v = part.Substring(eq + 1).Trim().Trim('"');
                switch (name)
                {
                    case "realm": digest.Realm = v; break;
                    case "nonce": digest.Nonce = v; break;
                    case "opaque": digest.Opaque = v; break;
                    case "algorithm": digest.Algorithm = v; break;
                    case "qop": digest.Qop = v; break;
                }
            }
            return digest;
        }

        /// <summary>
        /// Sets who answers the challenge for which request; a new cnonce and the next nonce count
        /// are taken when the challenge asks for qop=auth.
        /// </summary>
        public void SetCredentials(string username, string password, string uri, string request_type)
        {
            Username = username;
            _password = password;
            URI = uri;
            RequestType = request_type;
            if (_qopAuth)
            {
                Cnonce = CallProperties.CreateNewTag() + CallProperties.CreateNewTag();
                NonceCount++;
            }
        }

        private bool _qopAuth
        {
            get
            {
                if (string.IsNullOrEmpty(Qop)) return false;
                foreach (string q in Qop.Split(','))
                    if (q.Trim().Equals("auth", StringComparison.OrdinalIgnoreCase)) return true;
                return false;
            }
        }

        private static string _md5(string text)
        {
            using (var md5 = MD5.Create())
            {
                byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(text));
                var sb = new StringBuilder();
                foreach (byte b in hash) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// The MD5 digest response: MD5(HA1:nonce:HA2), or MD5(HA1:nonce:nc:cnonce:auth:HA2) with
        /// qop=auth.
        /// </summary>
        public string Digest
        {
            get
            {
                string ha1 = _md5(Username + ":" + Realm + ":" + _password);
                string ha2 = _md5(RequestType + ":" + URI);
                if (_qopAuth)
                    return _md5(string.Format("{0}:{1}:{2:x8}:{3}:auth:{4}", ha1, Nonce, NonceCount, Cnonce, ha2));
                return _md5(ha1 + ":" + Nonce + ":" + ha2);
            }
        }

        public override string ToString()
        {
            var items = new List<string>();
            items.Add(string.Format("username=\"{0}\"", Username));
            items.Add(string.Format("realm=\"{0}\"", Realm));
            items.Add(string.Format("nonce=\"{0}\"", Nonce));
            items.Add(string.Format("uri=\"{0}\"", URI));
            items.Add(string.Format("response=\"{0}\"", Response));
            if (!string.IsNullOrEmpty(Algorithm)) items.Add("algorithm=" + Algorithm);
            if (_qopAuth)
            {
                items.Add(string.Format("cnonce=\"{0}\"", Cnonce));
                items.Add("qop=auth");
                items.Add(string.Format("nc={0:x8}", NonceCount));
            }
            if (!string.IsNullOrEmpty(Opaque)) items.Add(string.Format("opaque=\"{0}\"", Opaque));
            return "Digest " + string.Join(",", items.ToArray());
        }
    }

    public class SIPAuthenticationHeader
    {
        public SIPAuthorisationDigest SIPDigest { get; private set; }

        public SIPAuthenticationHeader(SIPAuthorisationDigest digest)
        {
            SIPDigest = digest;
        }

        /// <summary>
        /// The whole header line without CRLF: Authorization answers a 401, Proxy-Authorization a
        /// 407.
        /// </summary>
        public override string ToString()
        {
            string name = SIPDigest.AuthorisationResponseType == SIPAuthorisationHeadersEnum.ProxyAuthorization ? "Proxy-Authorization" : "Authorization";
            return name + ": " + SIPDigest;
        }
    }
}
