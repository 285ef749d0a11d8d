/*
 * Transport protocol kinds a SIP transport reports through EndpointType.
 */
namespace SipStack.Transport
{
    public enum SipTransportType
    {
        UDP = 0x1,
        TCP = 0x2,
        TLS = 0x3
    }
}
