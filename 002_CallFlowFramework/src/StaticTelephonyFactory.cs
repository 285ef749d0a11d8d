/*
 * Builds an ITelephony from the context's telephony configuration and chooses the stack by its
 * TelephonyType. SIP and Skinny copy connection settings from their configuration objects.
 * SipProvisioning gets domain and proxy from the shared SipProvisioningProxyService, which looks
 * in shared memory or asks the provisioning server. Every branch applies the same RTP port range,
 * and only the two SIP branches receive the local port bounds.
 */
using System;
using CallFlowFramework.TelephonyConfigurations;
using DomainModel;
namespace CallFlowFramework
{
    /// <summary>
    /// Abstract factory for creating initialized telephony instances
    /// </summary>
    static internal class StaticTelephonyFactory
    {
        /// <summary>
        /// Creates initialized telphony object
        /// </summary>
        /// <param name="ctx">Telephony configuration</param>
        /// <param name="local_port_range_low_bound">Low bound of ports to use for local transport [if supported]. Pass 0 to use defaults from the underlying stack</param>
        /// <param name="local_port_range_high_bound">High bound of ports to use for local transport [if supported]. Passs 0 to use defaults from the underlying stack</param>        
        /// <returns>Initialized telphony object</returns>
        public static DomainModel.ITelephony CreateTelephony(CallFlowContext ctx, ushort local_port_range_low_bound, ushort local_port_range_high_bound, ushort rtp_port_range_low_bound, ushort rtp_port_range_high_bound, bool rtp_port_range_use_even_ports)
        {
            DomainModel.ITelephony tel = null;

            // A type with no case leaves tel null, and null is returned.
            switch (ctx.TelephonyConfiguration.TelephonyType)
            {
                case CallFlowFramework.TelephonyConfigurations.TelephonyType.SIP:
                    var sip_tel = new SipStack.SipTelephony(local_port_range_low_bound, local_port_range_high_bound);
                    // The as cast relies on the configuration class matching its TelephonyType;
                    // SipConfiguration reports SIP, so a mismatched object would give null here
                    // and the next line would dereference it.
                    var sip_cfg = ctx.TelephonyConfiguration as CallFlowFramework.TelephonyConfigurations.SipConfiguration;

                    sip_tel.Domain = sip_cfg.Domain;
                    sip_tel.Proxy = sip_cfg.Proxy;

                    sip_tel.StunServerHost = sip_cfg.StunHost;
                    sip_tel.UseStun = sip_cfg.UseStun;
                    sip_tel.SetRtpPortRange(rtp_port_range_low_bound, rtp_port_range_high_bound, rtp_port_range_use_even_ports);

                    tel = sip_tel;
                    break;

                case CallFlowFramework.TelephonyConfigurations.TelephonyType.Skinny:
                    var skinny_tel = new skinny_stack.SkinnyTelephony();
                    var skinny_cfg = ctx.TelephonyConfiguration as CallFlowFramework.TelephonyConfigurations.SkinnyConfiguration;

                    skinny_tel.UccmAddress = skinny_cfg.UccmAddress;
                    skinny_tel.UccmPort = skinny_cfg.UccmPort;
                    skinny_tel.SetRtpPortRange(rtp_port_range_low_bound, rtp_port_range_high_bound, rtp_port_range_use_even_ports);

                    tel = skinny_tel;
                    break;

                case CallFlowFramework.TelephonyConfigurations.TelephonyType.SipProvisioning:
                    var sip_prov_tel = new SipStack.SipTelephony(local_port_range_low_bound, local_port_range_high_bound);
                    var cfg = ctx.TelephonyConfiguration as SipProvisioningConfiguration;
                                        
                    try
                    {
                        // The service instance comes from StaticTelephonyManager and keeps its
                        // URL, so all provisioning lines in a script must use the same server URL
                        // or the Url setter throws.
                        var provider = StaticTelephonyManager.GetTelephonyService<SipProvisioningProxyService>();
                        provider.Url = cfg.SipProvisioningServerUrl;

                        var crd = provider.GetLineCredentials(cfg.ProvisioningId, cfg.LineId);

                        // init telephony
                        sip_prov_tel.Domain = crd.Domain;
                        sip_prov_tel.Proxy = crd.Proxy;
                    }
                    catch (Exception exc)
                    {
                        // Any failure, from a URL mismatch to missing credentials, is reported as
                        // a critical Licensing error; if this call returns, the stack is still
                        // configured and returned without a provisioned domain and proxy.
                        ctx.RaiseCriticalException(exc.Message, ErrorSource.Licensing);
                    }

                    // Provisioned lines never use STUN, since SipProvisioningConfiguration carries
                    // no STUN settings to copy.
                    sip_prov_tel.StunServerHost = null;
                    sip_prov_tel.UseStun = false;

                    sip_prov_tel.SetRtpPortRange(rtp_port_range_low_bound, rtp_port_range_high_bound, rtp_port_range_use_even_ports);

                    tel = sip_prov_tel;
                    break;
            }

            return tel;
        }

    }
}
