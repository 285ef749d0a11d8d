namespace CallFlowFramework
{
    /// <summary>
    /// A process-wide telephony helper service kept by StaticTelephonyManager.GetTelephonyService
    /// (e.g. SipProvisioningProxyService).
    /// </summary>
    internal interface ITelephonyService
    {
    }
}
