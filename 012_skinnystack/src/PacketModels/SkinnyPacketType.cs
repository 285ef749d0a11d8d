/*
 * Integer message IDs for each Skinny packet model, written as a mix of decimal and hex literals;
 * members are not in numeric order, so neighbours in the list are not neighbours in value.
 */
namespace skinny_stack.PacketModels
{
    public enum SkinnyPacketType : int
    {
        RegisterMessage = 1,
        IPPortMessage = 2,
        /// <summary>
        /// 0x0081 is 129.
        /// </summary>
        RegisterAckMessage = 0x0081,
        CapabilitiesRequest = 155,
        CapabilitiesResponse = 16,
        VersionRequest = 15,
        VersionResponse = 152,
        ButtonTemplateRequest = 14,
        ButtonTemplateMessage = 151,
        TimeDateRequest = 13,
        DefineTimeDate = 148,
        /// <summary>
        /// Zero is also default(SkinnyPacketType), so an unset type field reads as
        /// KeepAliveMessage.
        /// </summary>
        KeepAliveMessage = 0,
        /// <summary>
        /// 0x0100 is 256.
        /// </summary>
        KeepAliveAckMessage = 0x0100,
        AlarmMessage = 32,
        OffHookMessage = 6,
        DisplayTextMessage = 153,
        SetLampMessage = 134,
        /// <summary>
        /// 0x0111 is 273, between SelectSoftKeysMessage (272) and DisplayPromptStatus (274).
        /// </summary>
        CallStateMessage=0x0111,
        DisplayPromptStatus=274,
        SelectSoftKeysMessage=272,
        ActivateCallPlaneMessage=0x0116,
        StartToneMessage=130,
        KeyPadButtonMessage=3,
        StopToneMessage=131,
        /// <summary>
        /// 0x008F is 143.
        /// </summary>
        CallInfoMessage=0x008F,
        /// <summary>
        /// 0x0105 is 261, one below CloseReceiveChannel (262).
        /// </summary>
        OpenReceiveChannel=0x0105,
        /// <summary>
        /// 0x008A is 138, one below StopMediaTransmission (139).
        /// </summary>
        StartMediaTransmission=0x008A,
        OpenReceiveChannelAck=0x0022,
        OnHookMessage=7,
        ClearPromptStatusMessage=275,
        CloseReceiveChannel=262,
        StopMediaTransmission=139,
        /// <summary>
        /// 0xFFFF is 65535, far above every other ID here, the largest of which is 340.
        /// </summary>
        UnknownMessage=0xFFFF,
        SoftKeyEventMessage=38,
        UnregisterMessage=39,
        RegisterRejectMessage=157,
        ForwardStatReqMessage=9,
        LineStatReqMessage=11,
        LineStatMessage=146,
        SoftKeyTemplateReqMessage=40,
        SoftKeyTemplateResMessage=264,
        SoftKeySetReqMessage=37,
        SoftKeySetResMessage=265,
        RegisterAvailableLinesMessage=45,
        SetRingerMessage=133,
        ConfigStatReqMessage=12,
        AccessoryStatusMessage=73,
        SetSpeakerModeMessage=136,
        ClearDisplay=154,
        DialedNumberMessage=285,
        StartMediaTransmissionAck=340,
        DynCallInfoMessage=330
    };
}
