namespace CallFlowFramework.TelephonyConfigurations
{
	/// <summary>
	/// Implement this interface to add a new types of network-based telephones.
	/// </summary>
    public interface ITelephonyConfiguration
    {
        /// <summary>
        /// Get the type for this configuration
        /// </summary>
        TelephonyType TelephonyType { get; }
    }

	/// <summary>
	/// One of the SkinnyDevice types identifies what type of phone is being
	/// controlled by this bot.
	/// </summary>
	public enum SkinnyDeviceType
	{
		/// <summary>
		/// Values are explicit, so declaration order does not matter: _12SPplus (2) comes before
		/// _30SPplus (1). Names that would start with a digit carry a leading underscore. No two
		/// members share a value.
		/// </summary>
		_12SPplus = 0x2,
		_30SPplus = 0x1,
		_12SP     = 0x3,
		_12       = 0x4,
		_30VIP    = 0x5,
		/// <summary>
		/// Numbering has gaps, so a value cannot be derived from a member's position. Casting an
		/// unlisted int still gives a SkinnyDeviceType, which Enum.IsDefined rejects.
		/// </summary>
		Cisco_7910 = 6,
		Cisco_7960 = 7,
		Cisco_7940 = 8,
		Cisco_7935 = 9,
		VGC = 10,
		ATA = 12,
		Virtual30SPplus           = 20,
		PhoneApplication          = 21,
		AnalogAccess              = 30,
		DigitalAccessPRI          = 40,
		DigitalAccessT1           = 41,
		DigitalAccessTitan2       = 42,
		DigitalAccessLennon       = 43,
		AnalogAccessElvis         = 47,
		ConferenceBridge          = 50,
		ConferenceBridgeYoko      = 51,
		ConferenceBridgeDixieLand = 52,
		ConferenceBridgeSummit    = 53,
		H225                      = 60,
		H323Phone                 = 61,
		H323Trunk                 = 62,
		MusicOnHold               = 70,
		Pilot                     = 71,
		TapiPort                  = 72,
		TapiRoutePoint            = 73,
		VoiceInBox                = 80,
		VoiceInboxAdmin           = 81,
		LineAnnunciator           = 82,
		SoftwareMtpDixieLand      = 83,
		CiscoMediaServer          = 84,
		ConferenceBridgeFlint     = 85,
		RouteList                 = 90,
		LoadSimulator             = 100,
		MediaTerminationPoint     = 110,
		MediaTerminationPointYoko = 111,
		MediaTerminationPointDixieLand = 112,
		MediaTerminationPointSummit    = 113,
		Cisco_7941                = 115,
		Cisco_7971                = 119,
		MGCPStation               = 120,
		MGCPTrunk                 = 121,
		RASProxy                  = 122,
		Cisco_7914                = 124,
		Trunk                     = 125,
		Annunciator               = 126,
		MonitorBridge             = 127,
		Recorder                  = 128,
		MonitorBridgeYoko         = 129,
		SipTrunk                  = 131,
		Cisco_7915_12BUTTONS      = 227,
		Cisco_7915                = 228,
		Cisco_7916_12BUTTONS      = 229,
		Cisco_7916                = 230,
		UnknownMGCPGateway        = 254,
		NotDefined                = 255,
		/// <summary>
		/// Members above 255 require the underlying type to stay int, since 275 does not fit in a
		/// byte.
		/// </summary>
		Nokia_E_Series            = 275,
		Cisco_7985                = 302,
		Cisco_7911                = 307,
		Cisco_7961GE              = 308,
		Cisco_7941GE              = 309,
		Cisco_7931                = 348,
		Cisco_7921                = 365,
		Cisco_7906                = 369,
		Nokia_Mobile              = 376,
		Cisco_7962                = 404,
		Cisco_7937                = 431,
		Cisco_7942                = 434,
		Cisco_7945                = 435,
		Cisco_7965                = 436,
		Cisco_7975                = 437,
		Cisco_7925                = 484,
		Cisco_6921                = 495,
		Cisco_6941                = 496,
		Cisco_6961                = 497,
		Cisco_8961                = 540,
		Cisco_6901                = 547,
		Cisco_6911                = 548,
		Cisco_6945                = 564,
		Cisco_8945                = 585,
		Cisco_8941                = 586,


		///<summary>
		///Cisco 7905 SIP Phone
		///</summary>
		Cisco_7905= 20000,
	 
		///<summary>
		///Cisco 7920 SIP Phone
		///</summary>
		Cisco_7920= 30002,

		///<summary>
		///Cisco 7970 SIP Phone
		///</summary>
		Cisco_7970= 30006,

		///<summary>
		///Cisco 7912 SIP Phone
		///</summary>
		Cisco_7912= 30007,

		///<summary>
		///Cisco 7902 SIP Phone
		///</summary>
		Cisco_7902= 30008,

		///<summary>
		///Cisco IP Commnunicator Softphone
		///</summary>
		Cisco_IP_Communicator= 30016,

		///<summary>
		///Cisco 7961 SIP Phone
		///</summary>
		Cisco_7961= 30018,

		///<summary>
		///Cisco 7936 Conference Station
		///</summary>
		Cisco_7936= 30019,

		///<summary>
		///Cisco Gateway-AN
		///</summary>
		Cisco_Gateway_AN= 30027,

		///<summary>
		///Cisco Gateway-BRI
		///</summary>
		Cisco_Gateway_BRI= 30028,

		///<summary>
		///Linksys SPA-521S Residential Phone
		///</summary>
		Linksys_SPA521S= 80000,

		///<summary>
		///Linksys SPA-525G Residential Phone
		///</summary>
		Linksys_SPA525G= 80005,

		///<summary>
		///Linksys SPA-525G2 Residential Phone
		///</summary>
		Linksys_SPA525G2= 80009
	}

	/// <summary>
	/// The telephony protocols a configuration can use.
	/// </summary>
	public enum TelephonyType : int
	{
		/// <summary>
		/// Numbering starts at 1, so default(TelephonyType), which is 0, matches no member.
		/// </summary>
		SIP  = 0x1,
		Skinny = 0x2,
		SipProvisioning = 0x3
	}
}
