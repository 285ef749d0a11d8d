using System;

namespace CallFlowFramework.TelephonyConfigurations
{
    /// <summary>
    /// Represents sip telepohny configuration based on provisioning   
    /// </summary>
    public class SipProvisioningConfiguration : ITelephonyConfiguration
    {
        /// <summary>
        /// Gets telephony type
        /// </summary>
        public TelephonyType TelephonyType
        {
            get { return TelephonyType.SipProvisioning; }
        }
       
        /// <summary>
        /// Gets Provisioning Id
        /// </summary>
        public Guid ProvisioningId { get; private set; }

        /// <summary>
        /// Gets Line Id
        /// </summary>
        public string LineId { get; private set; }

        /// <summary>
        /// Gets or sets Sip Provisioning Server Url
        /// </summary>
        public string SipProvisioningServerUrl { get; private set; }

        
        /// <summary>
        /// Initializes sip telephony configuration based on provisioning   
        /// </summary>
        /// <param name="provisioning_id">Provisioning Guid Id</param>
        /// <param name="line_id">Line Id</param>
        /// <param name="sip_provisioning_server_url">Sip Provisioning Server Url</param>
        public SipProvisioningConfiguration(Guid provisioning_id, string line_id, string sip_provisioning_server_url = "http://services.provisioning.example:88/")
        {
            // Only identifiers are kept here; the credentials themselves are fetched later from
            // the provisioning server using this id and line id.
            ProvisioningId = provisioning_id;
            LineId = line_id;
            
            // The url may lack a trailing slash; the proxy service's Url setter appends one before
            // building request paths.
            SipProvisioningServerUrl = sip_provisioning_server_url;            
        }
    }
}
