/*
 * Holds an ordered list of call-flow node factories together with the line, registration, STUN,
 * device, provisioning and licensing settings for a call, and converts the whole graph to and from
 * an XElement. Serialize writes the settings as attributes on a root element and then appends each
 * factory's own serialized element in list order. Deserialize checks the root name, parses each
 * attribute with a fallback, and rebuilds each child element by resolving its ClrType attribute
 * through reflection and calling that type's XElement constructor. The constructor's defaults and
 * Deserialize's fallbacks are not all the same, so a graph built in code and one read from sparse
 * XML can differ. A static table maps display strings to device type values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace CallFlowFramework
{
    /// <summary>
    /// CallFlowGraph is a simple class used by the CallFlowController.  It
    /// represents an ordered list of nodes that should be runned during the 
    /// progress of a call.  It is initialized by a parser class - preferably
    /// from a stylized XML file.
    /// </summary>
    public class CallFlowGraph : List<CallFlowNodeFactory>
    {
        #region PROPERTIES
        /// <summary>
        /// Backing fields for the plain get/set properties below; none of the setters validate or
        /// normalize, so any value, including null strings or negative ports, is stored as given.
        /// </summary>
        private TelephonyConfigurations.TelephonyType telephonyType;
        private string lineId;
        private string authUsername;
        private string domain;
        private string proxy;
        private string password;
        private string stunHost;
        private bool useStun;
        private string deviceId;
        private TelephonyConfigurations.SkinnyDeviceType deviceType;
        private string uccmAddress;
        /// <summary>
        /// The constructor sets this to 2000, but Deserialize sets it to 0 when the UccmPort
        /// attribute is missing or unparsable.
        /// </summary>
        private int uccmPort;
        private Guid provisioningId;
        private string provisioningLineId;
        /// <summary>
        /// Persisted under the attribute name "LicensingServerAddress", not "LicensingServerIP";
        /// Serialize and Deserialize must keep using that same name for a round trip to work.
        /// </summary>
        private string licensingServerIP;
        private int licensingServerPort;

        /// <summary>
        /// Serialize writes this enum by member name, and Deserialize parses it back with case
        /// ignored.
        /// </summary>
        public TelephonyConfigurations.TelephonyType TelephonyType
        {
            get { return telephonyType; }
            set { telephonyType = value; }
        }
        public string LineId
        {
            get { return lineId; }
            set { lineId = value; }
        }
        public string AuthUsername 
        {
            get { return authUsername; }
            set { authUsername = value; }
        }
        public string Domain 
        {
            get { return domain; }
            set { domain = value; }
        }
        public string Proxy
        {
            get { return proxy; }
            set { proxy = value; }
        }
        public string Password
        {
            get { return password; }
            set { password = value; }
        }
        public string StunHost
        {
            get { return stunHost; }
            set { stunHost = value;}
        }
        public bool UseStun
        {
            get { return useStun; }
            set { useStun = value; }
        }
        public string DeviceId 
        {
            get { return deviceId; }
            set { deviceId = value; }
        }
        /// <summary>
        /// Written by enum member name (for example "Cisco_7960"), not by the display strings in
        /// SkinnyDeviceTypeNames.
        /// </summary>
        public TelephonyConfigurations.SkinnyDeviceType DeviceType 
        {
            get { return deviceType; }
            set { deviceType = value; }
        }
        public string UccmAddress 
        {
            get { return uccmAddress; }
            set { uccmAddress = value; }
        }
        /// <summary>
        /// No range check is applied, so values outside the valid port range pass through
        /// serialization unchanged.
        /// </summary>
        public int UccmPort 
        {
            get { return uccmPort; }
            set { uccmPort = value; }
        }
        public Guid ProvisioningId
        {
            get { return provisioningId; }
            set { provisioningId = value; }
        }
        public string ProvisioningLineId
        {
            get { return provisioningLineId; }
            set { provisioningLineId = value; }
        }
        public string LicensingServerIP
        {
            get { return licensingServerIP; }
            set { licensingServerIP = value; }
        }
        public int LicensingServerPort
        {
            get { return licensingServerPort; }
            set { licensingServerPort = value; }
        }
        #endregion

        #region METHODS
        /// <summary>
        /// Build and return a valid XML image representing this object for
        /// persistence.
        /// </summary>
        /// <returns>A Valid XML image representing this Call flow graph and
        ///          all of its nodes and properties.</returns>
        public XElement Serialize()
        {
            //Build the root image of the XML Tree.
            XElement root = new XElement("CallFlowGraph",
            new XAttribute("TelephonyType", TelephonyType),
            LineId == null ? null : new XAttribute("LineId", LineId),
            AuthUsername == null ? null : new XAttribute("AuthUsername", AuthUsername),
            Password == null ? null : new XAttribute("Password", Password),
            Proxy == null ? null : new XAttribute("Proxy", Proxy),
            Domain == null ? null : new XAttribute("Domain", Domain),
            StunHost == null ? null : new XAttribute("StunHost", StunHost),
            new XAttribute("UseStun", UseStun),
            DeviceId == null ? null : new XAttribute("DeviceId", DeviceId),
            new XAttribute("DeviceType", DeviceType),
            UccmAddress == null ? null : new XAttribute("UccmAddress", UccmAddress),
            new XAttribute("UccmPort", UccmPort),
            new XAttribute("ProvisioningId", ProvisioningId),
            ProvisioningLineId == null ? null : new XAttribute("ProvisioningLineId", ProvisioningLineId),
            LicensingServerIP == null ? null : new XAttribute("LicensingServerAddress", LicensingServerIP),
            new XAttribute("LicensingServerPort", LicensingServerPort));

            //Iterate over the "this" and append our children.
            foreach (CallFlowNodeFactory factory in this)
                root.Add(factory.Serialize());

            // Attributes are written from the current property values. A null string property is
            // left out of the output (XElement skips null content), and Deserialize then reads it back as
            // String.Empty or its default. Enums are written by name, and Deserialize parses them
            // back case-insensitively.
            return root;
        }

        /// <summary>
        /// Deserializes a valid digital image of an XML object representing
        ///  this class.
        /// </summary>
        /// <param name="image">An image of a valid CallFlowGraph XML 
        /// definition</param>
        /// <returns>A new instance of CallFlowGraph as defined by the 
        /// XML Image.</returns>
        public static CallFlowGraph Deserialize(XElement image)
        {
            //If we are not a valid XML call flow graph.
            if (image.Name.ToString().ToLower() != "CallFlowGraph".ToLower())
                throw new InvalidOperationException("The provided XML image " +
                            "is not a valid Call Flow Graph!");
            //Get all our attributes.
            XAttribute tType = image.Attribute("TelephonyType");
            // Attribute lookups match names exactly and case-sensitively, unlike the root-name
            // check above; an attribute written as "lineid" is not found and LineId falls back to
            // String.Empty.
            XAttribute lineId = image.Attribute("LineId");
            XAttribute authUser = image.Attribute("AuthUsername");
            XAttribute password = image.Attribute("Password");
            XAttribute proxy = image.Attribute("Proxy");
            XAttribute domain = image.Attribute("Domain");
            XAttribute stunHost = image.Attribute("StunHost");
            XAttribute useStun = image.Attribute("UseStun");
            XAttribute ccPort = image.Attribute("UccmPort");
            XAttribute ccAddress = image.Attribute("UccmAddress");
            XAttribute deviceId = image.Attribute("DeviceId");
            XAttribute devType = image.Attribute("DeviceType");
            XAttribute provId = image.Attribute("ProvisioningId");
            XAttribute provLine = image.Attribute("ProvisioningLineId");
            XAttribute licAddress = image.Attribute("LicensingServerAddress");
            XAttribute licPort = image.Attribute("LicensingServerPort");

            //Represent our 'easy' attrs.
            TelephonyConfigurations.TelephonyType telType =
                 TelephonyConfigurations.TelephonyType.SIP;
            // The SIP default survives only when the attribute is absent. If the attribute is
            // present but unparsable, TryParse sets telType to the enum's zero value, which need
            // not be SIP. Numeric strings such as "1" also parse, even to values with no named
            // member.
            if(tType != null)
                Enum.TryParse<TelephonyConfigurations.TelephonyType>(
                                tType.Value, true, out telType);

            bool stun = false;
            // An unparsable value such as "yes" leaves stun false, since bool.TryParse writes
            // false on failure; only "true" or "false" in any case are accepted.
            if(useStun != null)
                bool.TryParse(useStun.Value, out stun);

            // Defaults to 0 rather than the constructor's 2000, so a document without UccmPort
            // yields a graph whose UccmPort is 0.
            int port = 0;
            if(ccPort != null)
                int.TryParse(ccPort.Value, out port);

            TelephonyConfigurations.SkinnyDeviceType type =
                TelephonyConfigurations.SkinnyDeviceType.Cisco_7960;
            // As with the telephony type, Cisco_7960 is kept only when the attribute is missing; a
            // present but unrecognized name such as "Cisco7960" sets type to the enum's zero
            // value.
            if(devType != null)
                Enum.TryParse<TelephonyConfigurations.SkinnyDeviceType>(
                                   devType.Value, true, out type);

            Guid pId = Guid.Empty;
            // A missing or malformed ProvisioningId leaves pId as Guid.Empty, because
            // Guid.TryParse writes Guid.Empty on failure.
            if (provId != null)
                Guid.TryParse(provId.Value, out pId);

            int licPortInt = 11010;
            // A missing attribute keeps 11010, but a present, unparsable one such as "abc" makes
            // int.TryParse write 0, so the port becomes 0, not 11010.
            if (licPort != null)
                int.TryParse(licPort.Value, out licPortInt);

            //Construct our graph and populate its attributes.
            CallFlowGraph retVal = new CallFlowGraph();
            // Each assignment below replaces the value the constructor just set, so only the
            // fallbacks chosen here decide the result for attributes the XML lacks.
            retVal.TelephonyType = telType;
            // A property that was null when serialized had no attribute written, so it comes back
            // here as String.Empty instead of null.
            retVal.LineId = lineId != null ? lineId.Value : String.Empty;
            retVal.AuthUsername = authUser != null ? 
                                  authUser.Value : String.Empty;
            retVal.Password = password != null ? password.Value : String.Empty;
            retVal.Proxy = proxy != null ? proxy.Value : String.Empty;
            retVal.Domain = domain != null ? domain.Value : String.Empty;
            retVal.StunHost = stunHost != null ? stunHost.Value : String.Empty;
            retVal.UccmAddress = ccAddress != null ? 
                                 ccAddress.Value : String.Empty;
            retVal.DeviceId = deviceId != null ? deviceId.Value : String.Empty;
            retVal.DeviceType = type;
            retVal.ProvisioningId = pId;
            retVal.ProvisioningLineId = provLine != null ? 
                                        provLine.Value : String.Empty;
            retVal.UseStun = stun;
            retVal.UccmPort = port;
            retVal.LicensingServerIP = licAddress != null ? 
                                licAddress.Value : "127.0.0.1";
            retVal.LicensingServerPort = licPortInt;
            //Construct our nodes from the XML definition.
            string clrType;
            // Reused across loop iterations to hold the reflected type and constructor for the
            // current child element.
            Type realRep;
            System.Reflection.ConstructorInfo ci;
            CallFlowNodeFactory factory;
            // Every child element is treated as a node definition regardless of its element name,
            // so any child of the root must carry a ClrType attribute.
            foreach (var node in image.Elements())
            {
                // Reading .Value on a missing ClrType attribute throws NullReferenceException,
                // which stops the whole deserialization; no partial graph is returned.
                clrType = node.Attribute("ClrType").Value;
                // Type.GetType returns null for a name it cannot resolve; a name that is not
                // assembly-qualified is looked up only in the calling assembly and the core
                // library. A null result makes the next line throw.
                realRep = Type.GetType(clrType);
                // Finds a public instance constructor taking exactly one XElement; if the node
                // type has none, ci is null and the Invoke call throws.
                ci = realRep.GetConstructor(new[] { typeof(XElement) });
                // The node's own element is passed to its constructor, so each node type parses
                // its own attributes. An exception thrown inside that constructor arrives wrapped
                // in TargetInvocationException, and a type not derived from CallFlowNodeFactory
                // fails the cast with InvalidCastException.
                factory = (CallFlowNodeFactory)ci.Invoke(new object[] { node });
                // Factories are added in document order, which is the order Serialize wrote them,
                // so the run order of the graph is kept across a round trip.
                retVal.Add(factory);
            }
            return retVal;
        }
        #endregion

        #region CONSTRUCTOR
        /// <summary>
        /// Sets the defaults for a graph built in code; Deserialize ignores these and applies its
        /// own fallbacks for absent attributes.
        /// </summary>
        public CallFlowGraph() : base()
        {
            // TelephonyType defaults to SIP, so a new graph uses SIP until a caller changes it.
            TelephonyType = TelephonyConfigurations.TelephonyType.SIP;
            LineId = String.Empty;
            AuthUsername = String.Empty;
            Password = String.Empty;
            Proxy = String.Empty;
            Domain = String.Empty;
            StunHost = String.Empty;
            // Differs from Deserialize's String.Empty fallback for a missing UccmAddress.
            UccmAddress = "0.0.0.0";
            DeviceId = String.Empty;
            // Matches the fallback Deserialize uses when DeviceType is absent.
            DeviceType = TelephonyConfigurations.SkinnyDeviceType.Cisco_7960;
            UseStun = false;
            // Differs from Deserialize, which gives 0 when UccmPort is absent or unparsable.
            UccmPort = 2000;
            ProvisioningId = Guid.Empty;
            ProvisioningLineId = String.Empty;
            LicensingServerIP = "127.0.0.1";
            LicensingServerPort = 11010;
        }
        #endregion

        #region TABLES
        /// <summary>
        /// Maps display strings, some with spaces or parentheses, to device type values; lookups
        /// use the default case-sensitive string comparer, so "cisco 7960" finds nothing while
        /// "Cisco 7960" returns Cisco_7960. These keys are not the strings Serialize writes, which
        /// are enum member names. The field is public, static and writable, so the same table is
        /// shared by every graph and can be changed by any caller.
        /// </summary>
        public static Dictionary<string, TelephonyConfigurations.SkinnyDeviceType> SkinnyDeviceTypeNames = new Dictionary<string, TelephonyConfigurations.SkinnyDeviceType>()
        {
            { "30SPplus", TelephonyConfigurations.SkinnyDeviceType._30SPplus },
            { "12SPplus", TelephonyConfigurations.SkinnyDeviceType._12SPplus },
            { "12SP", TelephonyConfigurations.SkinnyDeviceType._12SP },
            { "12", TelephonyConfigurations.SkinnyDeviceType._12 },
            { "30VIP", TelephonyConfigurations.SkinnyDeviceType._30VIP },
            { "Cisco 7910", TelephonyConfigurations.SkinnyDeviceType.Cisco_7910 },
            { "Cisco 7960", TelephonyConfigurations.SkinnyDeviceType.Cisco_7960 },
            { "Cisco 7940", TelephonyConfigurations.SkinnyDeviceType.Cisco_7940 },
            { "Cisco 7935", TelephonyConfigurations.SkinnyDeviceType.Cisco_7935 },
            { "VGC", TelephonyConfigurations.SkinnyDeviceType.VGC },
            { "ATA", TelephonyConfigurations.SkinnyDeviceType.ATA },
            { "Virtual30SPplus", TelephonyConfigurations.SkinnyDeviceType.Virtual30SPplus },
            { "PhoneApplication", TelephonyConfigurations.SkinnyDeviceType.PhoneApplication },
            { "AnalogAccess", TelephonyConfigurations.SkinnyDeviceType.AnalogAccess },
            { "DigitalAccessPRI", TelephonyConfigurations.SkinnyDeviceType.DigitalAccessPRI },
            { "DigitalAccessT1", TelephonyConfigurations.SkinnyDeviceType.DigitalAccessT1 },
            { "DigitalAccessTitan2", TelephonyConfigurations.SkinnyDeviceType.DigitalAccessTitan2 },
            { "DigitalAccessLennon", TelephonyConfigurations.SkinnyDeviceType.DigitalAccessLennon },
            { "AnalogAccessElvis", TelephonyConfigurations.SkinnyDeviceType.AnalogAccessElvis },
            { "ConferenceBridge", TelephonyConfigurations.SkinnyDeviceType.ConferenceBridge },
            { "ConferenceBridgeYoko", TelephonyConfigurations.SkinnyDeviceType.ConferenceBridgeYoko },
            { "ConferenceBridgeDixieLand", TelephonyConfigurations.SkinnyDeviceType.ConferenceBridgeDixieLand },
            { "ConferenceBridgeSummit", TelephonyConfigurations.SkinnyDeviceType.ConferenceBridgeSummit },
            { "H225", TelephonyConfigurations.SkinnyDeviceType.H225 },
            { "H323Phone", TelephonyConfigurations.SkinnyDeviceType.H323Phone },
            { "H323Trunk", TelephonyConfigurations.SkinnyDeviceType.H323Trunk },
            { "MusicOnHold", TelephonyConfigurations.SkinnyDeviceType.MusicOnHold },
            { "Pilot", TelephonyConfigurations.SkinnyDeviceType.Pilot },
            { "TapiPort", TelephonyConfigurations.SkinnyDeviceType.TapiPort },
            { "TapiRoutePoint", TelephonyConfigurations.SkinnyDeviceType.TapiRoutePoint },
            { "VoiceInBox", TelephonyConfigurations.SkinnyDeviceType.VoiceInBox },
            { "VoiceInboxAdmin", TelephonyConfigurations.SkinnyDeviceType.VoiceInboxAdmin },
            { "LineAnnunciator", TelephonyConfigurations.SkinnyDeviceType.LineAnnunciator },
            { "SoftwareMtpDixieLand", TelephonyConfigurations.SkinnyDeviceType.SoftwareMtpDixieLand },
            { "CiscoMediaServer", TelephonyConfigurations.SkinnyDeviceType.CiscoMediaServer },
            { "ConferenceBridgeFlint", TelephonyConfigurations.SkinnyDeviceType.ConferenceBridgeFlint },
            { "RouteList", TelephonyConfigurations.SkinnyDeviceType.RouteList },
            { "LoadSimulator", TelephonyConfigurations.SkinnyDeviceType.LoadSimulator },
            { "MediaTerminationPoint", TelephonyConfigurations.SkinnyDeviceType.MediaTerminationPoint },
            { "MediaTerminationPointYoko", TelephonyConfigurations.SkinnyDeviceType.MediaTerminationPointYoko },
            { "MediaTerminationPointDixieLand", TelephonyConfigurations.SkinnyDeviceType.MediaTerminationPointDixieLand },
            { "MediaTerminationPointSummit", TelephonyConfigurations.SkinnyDeviceType.MediaTerminationPointSummit },
            { "Cisco 7941", TelephonyConfigurations.SkinnyDeviceType.Cisco_7941 },
            { "Cisco 7971", TelephonyConfigurations.SkinnyDeviceType.Cisco_7971 },
            { "MGCPStation", TelephonyConfigurations.SkinnyDeviceType.MGCPStation },
            { "MGCPTrunk", TelephonyConfigurations.SkinnyDeviceType.MGCPTrunk },
            { "RASProxy", TelephonyConfigurations.SkinnyDeviceType.RASProxy },
            { "Cisco 7914", TelephonyConfigurations.SkinnyDeviceType.Cisco_7914 },
            { "Trunk", TelephonyConfigurations.SkinnyDeviceType.Trunk },
            { "Annunciator", TelephonyConfigurations.SkinnyDeviceType.Annunciator },
            { "MonitorBridge", TelephonyConfigurations.SkinnyDeviceType.MonitorBridge },
            { "Recorder", TelephonyConfigurations.SkinnyDeviceType.Recorder },
            { "MonitorBridgeYoko", TelephonyConfigurations.SkinnyDeviceType.MonitorBridgeYoko },
            { "SipTrunk", TelephonyConfigurations.SkinnyDeviceType.SipTrunk },
            { "Cisco 7915 (12BUTTONS)", TelephonyConfigurations.SkinnyDeviceType.Cisco_7915_12BUTTONS },
            { "Cisco 7915", TelephonyConfigurations.SkinnyDeviceType.Cisco_7915 },
            { "Cisco 7916 (12BUTTONS)", TelephonyConfigurations.SkinnyDeviceType.Cisco_7916_12BUTTONS },
            { "Cisco 7916", TelephonyConfigurations.SkinnyDeviceType.Cisco_7916 },
            { "UnknownMGCPGateway", TelephonyConfigurations.SkinnyDeviceType.UnknownMGCPGateway },
            { "NotDefined", TelephonyConfigurations.SkinnyDeviceType.NotDefined },
            { "Nokia E-Series", TelephonyConfigurations.SkinnyDeviceType.Nokia_E_Series },
            { "Cisco 7985", TelephonyConfigurations.SkinnyDeviceType.Cisco_7985 },
            { "Cisco 7911", TelephonyConfigurations.SkinnyDeviceType.Cisco_7911 },
            { "Cisco 7961GE", TelephonyConfigurations.SkinnyDeviceType.Cisco_7961GE },
            { "Cisco 7941GE", TelephonyConfigurations.SkinnyDeviceType.Cisco_7941GE },
            { "Cisco 7931", TelephonyConfigurations.SkinnyDeviceType.Cisco_7931 },
            { "Cisco 7921", TelephonyConfigurations.SkinnyDeviceType.Cisco_7921 },
            { "Cisco 7906", TelephonyConfigurations.SkinnyDeviceType.Cisco_7906 },
            { "Nokia Mobile", TelephonyConfigurations.SkinnyDeviceType.Nokia_Mobile },
            { "Cisco 7962", TelephonyConfigurations.SkinnyDeviceType.Cisco_7962 },
            { "Cisco 7937", TelephonyConfigurations.SkinnyDeviceType.Cisco_7937 },
            { "Cisco 7942", TelephonyConfigurations.SkinnyDeviceType.Cisco_7942 },
            { "Cisco 7945", TelephonyConfigurations.SkinnyDeviceType.Cisco_7945 },
            { "Cisco 7965", TelephonyConfigurations.SkinnyDeviceType.Cisco_7965 },
            { "Cisco 7975", TelephonyConfigurations.SkinnyDeviceType.Cisco_7975 },
            { "Cisco 7925", TelephonyConfigurations.SkinnyDeviceType.Cisco_7925 },
            { "Cisco 6921", TelephonyConfigurations.SkinnyDeviceType.Cisco_6921},
            { "Cisco 6941", TelephonyConfigurations.SkinnyDeviceType.Cisco_6941},
            { "Cisco 6961", TelephonyConfigurations.SkinnyDeviceType.Cisco_6961},
            { "Cisco 8961", TelephonyConfigurations.SkinnyDeviceType.Cisco_8961},
            { "Cisco 6901", TelephonyConfigurations.SkinnyDeviceType.Cisco_6901},
            { "Cisco 6911", TelephonyConfigurations.SkinnyDeviceType.Cisco_6911},
            { "Cisco 6945", TelephonyConfigurations.SkinnyDeviceType.Cisco_6945},
            { "Cisco 8945", TelephonyConfigurations.SkinnyDeviceType.Cisco_8945},
            { "Cisco 8941", TelephonyConfigurations.SkinnyDeviceType.Cisco_8941},
            { "Cisco 7905", TelephonyConfigurations.SkinnyDeviceType.Cisco_7905 },
            { "Cisco 7920", TelephonyConfigurations.SkinnyDeviceType.Cisco_7920 },
            { "Cisco 7970", TelephonyConfigurations.SkinnyDeviceType.Cisco_7970 },
            { "Cisco 7912", TelephonyConfigurations.SkinnyDeviceType.Cisco_7912 },
            { "Cisco 7902", TelephonyConfigurations.SkinnyDeviceType.Cisco_7902 },
            { "Cisco IP Communicator", TelephonyConfigurations.SkinnyDeviceType.Cisco_IP_Communicator },
            { "Cisco 7961", TelephonyConfigurations.SkinnyDeviceType.Cisco_7961 },
            { "Cisco 7936", TelephonyConfigurations.SkinnyDeviceType.Cisco_7936 },
            { "Cisco Gateway AN", TelephonyConfigurations.SkinnyDeviceType.Cisco_Gateway_AN },
            { "Cisco Gateway BRI", TelephonyConfigurations.SkinnyDeviceType.Cisco_Gateway_BRI },
            { "Linksys SPA521S", TelephonyConfigurations.SkinnyDeviceType.Linksys_SPA521S },
            { "Linksys SPA525G", TelephonyConfigurations.SkinnyDeviceType.Linksys_SPA525G },
            { "Linksys SPA525G2", TelephonyConfigurations.SkinnyDeviceType.Linksys_SPA525G2 }
        };
        #endregion
    }
}
