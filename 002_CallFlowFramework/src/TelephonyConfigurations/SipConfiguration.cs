using System.Linq;

namespace CallFlowFramework.TelephonyConfigurations
{
    /// <summary>
    /// Represents SIP telephony configuration
    /// </summary>
    public class SipConfiguration : ITelephonyConfiguration
    {
        /// <summary>
        /// Gets telephony type
        /// </summary>
        public TelephonyType TelephonyType
        {
            get { return TelephonyType.SIP; }
        }

        /// <summary>
        /// Gets or sets Line Id
        /// </summary>
        public string LineId { get; private set; }

        /// <summary>
        /// Gets or sets authentificiation username
        /// </summary>
        public string AuthUsername { get; private set; }

        /// <summary>
        /// Gets or sets Password
        /// </summary>
        public string Password { get; private set; }

        /// <summary>
        /// Gets Line sip domain
        /// </summary>
        public string Domain { get; private set; }

        /// <summary>
        /// Gets Line sip proxy
        /// </summary>
        public string Proxy { get; private set; }

        /// <summary>
        /// Gets or sets Stun host
        /// </summary>
        public string StunHost { get; set; }

        /// <summary>
        /// Gets or sets value that determines whether to use stun client or not for NAT traversal
        /// </summary>
        public bool UseStun { get; set; }


        /// <summary>
        /// Initializes SIP parameters
        /// </summary>
        /// <param name="line_id">Line Id (i.e. "1234").</param>
        /// <param name="auth_username">Auth username</param>
        /// <param name="password">Password for SIP authentification</param>
        /// <param name="domain">line sip domain</param>
        /// <param name="proxy">line sip proxy</param>
        /// <param name="stun_host">stun host name</param>
        /// <param name="use_stun">value that determines whether to use stun server not not</param>
        /// <remarks>
        /// Telephony init directions are taken from the first found sip user agent account. Domain = first account
        ///  domain, Proxy = first account proxy 
        /// </remarks>
        public SipConfiguration(
            string line_id, 
            string auth_username, 
            string password, 
            string domain, 
            string proxy, string stun_host = null, bool use_stun = false)
        {
            LineId = line_id;
            // A null, empty or whitespace-only auth username falls back to the line id, so
            // AuthUsername is never blank unless line_id is.
            if (string.IsNullOrWhiteSpace(auth_username))
            {
                // Many SIP accounts authenticate with the same name they register under, which is
                // why the line id is reused here.
                AuthUsername = line_id;
            }
            else
            {
                AuthUsername = auth_username;
            }

            // Password, domain and proxy are stored as given, with no validation; a null domain or
            // proxy reaches the SIP stack unchanged.
            Password = password;
            Domain = domain;
            Proxy = proxy;
            // Stun host and flag stay settable after construction, unlike the line fields; UseStun
            // defaults to false, so STUN is off unless asked for.
            StunHost = stun_host;
            UseStun = use_stun;
        }
    }
}
