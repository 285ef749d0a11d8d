/*
 * Direction of a call relative to the local user agent.
 */
namespace SipStack.TelephonyModel
{
    public enum CallDirection
    {
        Inbound,
        Outbound
    }
}
