// Stands in for SIPSorcery.SIP's SIPAuthorisationDigest and SIPAuthenticationHeader: HTTP digest
// authentication for SIP (RFC 2617 / RFC 3261 22.4), MD5 with or without qop=auth.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace SIPSorcery.SIP
{
    public enum SIPAuthorisationHeadersEnum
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
        public SIPAuthorisationHeadersEnum AuthorisationType { get; private set; }
        public string Realm { get; set; }
        public string Nonce { get; set; }
        public string Opaque { get; set; }
        public string Algorithm { get; set; }
        public string Qop { get; set; }
        public string Username { get; private set; }
        public string URI { get; private set; }
        public string RequestType { get; private set; }
        public string Cnonce { get; private set; }
        public int NonceCount { get; private set; }
        public string Response { get; set; }

        private string _password;

        public SIPAuthorisationHeadersEnum AuthorisationResponseType
        {
            get
            {
                return AuthorisationType == SIPAuthorisationHeadersEnum.ProxyAuthenticate || AuthorisationType == SIPAuthorisationHeadersEnum.ProxyAuthorization
                    ? SIPAuthorisationHeadersEnum.ProxyAuthorization
                    : SIPAuthorisationHeadersEnum.Authorize;
            }
        }

        public SIPAuthorisationDigest(SIPAuthorisationHeadersEnum authorisation_type)
        {
            AuthorisationType = authorisation_type;
        }

        /// <summary>
        /// Parses "Digest realm="x", nonce="y", qop="auth", ...".
        /// </summary>
        public static SIPAuthorisationDigest ParseChallenge(string value, SIPAuthorisationHeadersEnum authorisation_type)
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
                    case "username": digest.Username = v; break;
                    case "uri": digest.URI = v; break;
                    case "response": digest.Response = v; break;
                    case "cnonce": digest.Cnonce = v; break;
                    case "nc": digest.NonceCount = Convert.ToInt32(v, 16); break;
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
            if (Response != null)
            {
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
            }
            else
            {
                items.Add(string.Format("realm=\"{0}\"", Realm));
                items.Add(string.Format("nonce=\"{0}\"", Nonce));
                if (!string.IsNullOrEmpty(Qop)) items.Add(string.Format("qop=\"{0}\"", Qop));
                if (!string.IsNullOrEmpty(Algorithm)) items.Add("algorithm=" + Algorithm);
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
        /// The whole header line without CRLF, named after what the digest holds: credentials go
        /// out as (Proxy-)Authorization, a bare challenge as WWW-/Proxy-Authenticate.
        /// </summary>
        public override string ToString()
        {
            SIPAuthorisationHeadersEnum kind = SIPDigest.Response != null ? SIPDigest.AuthorisationResponseType : SIPDigest.AuthorisationType;
            string name;
            switch (kind)
            {
                case SIPAuthorisationHeadersEnum.WWWAuthenticate: name = "WWW-Authenticate"; break;
                case SIPAuthorisationHeadersEnum.ProxyAuthenticate: name = "Proxy-Authenticate"; break;
                case SIPAuthorisationHeadersEnum.ProxyAuthorization: name = "Proxy-Authorization"; break;
                default: name = "Authorization"; break;
            }
            return name + ": " + SIPDigest;
        }
    }
}
