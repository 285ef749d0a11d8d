/*
 * Result codes for media operations: Ok is 0, the Err values name specific failures in a
 * contiguous 0 to 12 range, and Unknown sits apart at 9999.
 */
namespace skinny_stack.PacketModels
{
    public enum SkinnyMediaStatus : int
    {
        Ok = 0,
        ErrUnknown = 1,
        ErrOutOfChannels = 2,
        ErrCodecTooComplex = 3,
        ErrInvalidPartyId = 4,
        ErrInvalidCallReference = 5,
        ErrInvalidCodec = 6,
        ErrInvalidPacketSize = 7,
        ErrOutOfSockets = 8,
        ErrEncoderOrDecoderFailed = 9,
        ErrInvalidDynPayloadType = 10,
        ErrRequestedIpAddrTypeUnavailable = 11,
        ErrDeviceOnHook=12,
        Unknown=9999
    }
}
