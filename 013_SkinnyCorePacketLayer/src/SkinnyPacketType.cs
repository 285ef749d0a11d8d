/*
 * Declares the contract shared by the message classes and the table of 32-bit message ids found in
 * the first word of each frame. SkinnyPacketFactory casts a received id to this enum only when
 * Enum.IsDefined finds it, and each message class reports its own member through PacketType.
 */
namespace SkinnyCore.PacketLayer
{
    /// <summary>
    /// Declared without an access modifier, so it is internal to the assembly; Image is the raw
    /// message bytes, starting with the id word.
    /// </summary>
    interface ISkinnyPacket
    {
        SkinnyPacketType PacketType { get; }
        string Summary { get; }
        byte[] Image { get; }
    }

    /// <summary>
    /// Members are not sorted by value. Adding a member makes its id recognized, but the factory
    /// still builds an UnknownMessage for it until its switch gets a matching case.
    /// </summary>
    public enum SkinnyPacketType
    {
        RegisterMessage             = 0x0001,
        IPPortMessage               = 0x0002,
        RegisterAckMessage          = 0x0081,
        CapabilitiesRequest         = 0x009B,
        CapabilitiesResponse        = 0x0010,
        VersionRequest              = 0x000F,
        VersionResponse             = 0x0098,
        ButtonTemplateRequest       = 0x000E,
        ButtonTemplateMessage       = 0x0097,
        TimeDateRequest             = 0x000D,
        DefineTimeDate              = 0x0094,
        /// <summary>
        /// This member has the value zero, so it is also default(SkinnyPacketType), the value of
        /// any unassigned field of this type.
        /// </summary>
        KeepAliveMessage            = 0x0000,
        KeepAliveAckMessage         = 0x0100,
        AlarmMessage                = 0x0020,
        OffHookMessage              = 0x0006,
        DisplayTextMessage          = 0x0099,
        SetLampMessage              = 0x0086,
        CallStateMessage            = 0x0111,
        DisplayPromptStatus         = 0x0112,
        SelectSoftKeysMessage       = 0x0110,
        ActivateCallPlaneMessage    = 0x0116,
        StartToneMessage            = 0x0082,
        KeyPadButtonMessage         = 0x0003,
        StopToneMessage             = 0x0083,
        CallInfoMessage             = 0x008F,
        OpenReceiveChannel          = 0x0105,
        StartMediaTransmission      = 0x008A,
        OpenReceiveChannelAck       = 0x0022,
        OnHookMessage               = 0x0007,
        ClearPromptStatusMessage    = 0x0113,
        CloseReceiveChannel         = 0x0106,
        StopMediaTransmission       = 0x008B,
        /// <summary>
        /// This is the label for ids the factory cannot map; an id of 0xffff arriving on the wire
        /// also falls through to the factory's default branch.
        /// </summary>
        UnknownMessage              = 0xffff,
        SoftKeyEventMessage         = 0x0026,
        UnregisterMessage           = 0x0027,
        RegisterRejectMessage       = 0x009D,
        ForwardStatReqMessage       = 0x0009,
        LineStatReqMessage          = 0x000B,
        LineStatMessage             = 0x0092,
        SoftKeyTemplateReqMessage   = 0x0028,
        SoftKeyTemplateResMessage   = 0x0108,
        SoftKeySetReqMessage        = 0x0025,
        SoftKeySetResMessage        = 0x0109,
        RegisterAvailableLinesMessage = 0x002D,
        SetRingerMessage            = 0x0085,
        ConfigStatReqMessage        = 0x000C,
        AccessoryStatusMessage      = 0x0049,
        SetSpeakerModeMessage       = 0x0088,
        ClearDisplay                = 0x009A,
        DialedNumberMessage         = 0x011D,
        StartMediaTransmissionAck   = 0x0154
    }
}
