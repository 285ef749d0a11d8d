/*
 * Cuts one Skinny packet from the front of a ByteBuffer and returns it as a typed packet object,
 * or null when a whole packet has not arrived yet. It reads the length and protocol words, then
 * chooses a parser class by packet ID. A complete packet leaves ReadPos at the start of the next
 * packet. An incomplete one leaves ReadPos where it was, so the call can be repeated once more
 * bytes are written.
 */
using skinny_stack.Transport;

namespace skinny_stack.PacketModels
{
  public class SkinnyPacketFactory
  {
    static public ISkinnyPacket ExtractPacket(ByteBuffer data)
    {
      ISkinnyPacket result = null;
      var unparsed = data.WritePos - data.ReadPos;
      if(unparsed >= 12) // 12 - max header size
      {
        var packet_data_size = SkinnyPacketBase.ReadInt32(data);
        // The length must cover at least the ID word and fit in the bytes after the length and
        // protocol words. For example, with 32 unread bytes a length of 24 passes, since 8 + 24 =
        // 32, while a length of 25 waits for more data.
        if((packet_data_size >= 4) && (packet_data_size <= unparsed - 8)) // 4 - packet id, 8 - length + protocol
        {
          // The protocol version is read and ignored. message_end is measured from just after it,
          // because the length counts the ID word plus the body.
          SkinnyPacketBase.ReadInt32(data);
          var message_end = data.ReadPos + packet_data_size;
          var packet_id = SkinnyPacketBase.ReadInt32(data);
          // IDs not defined in SkinnyPacketType are replaced by 0xFFFF before the switch; the
          // default branch keeps the original packet_id in SkinnyPacket_Unknown.
          var packet_type = (SkinnyPacketType)(System.Enum.IsDefined(typeof(SkinnyPacketType), packet_id) ?
            packet_id : 0xFFFF);
          try
          {
          switch(packet_type)
          {
            case SkinnyPacketType.RegisterAckMessage:
              result = new SkinnyPacket_RegisterAck(data, message_end);
              break;
            case SkinnyPacketType.RegisterRejectMessage:
              result = new SkinnyPacket_RegisterReject(data, message_end);
              break;
            case SkinnyPacketType.KeepAliveAckMessage:
              result = new SkinnyPacket_KeepAliveAck(data, message_end);
              break;
            case SkinnyPacketType.CapabilitiesRequest:
              result = new SkinnyPacket_CapabilitiesRequest(data, message_end);
              break;
            case SkinnyPacketType.OpenReceiveChannel:
              result = new SkinnyPacket_OpenReceiveChannel(data, message_end);
              break;
            case SkinnyPacketType.CloseReceiveChannel:
              result = new SkinnyPacket_CloseReceiveChannel(data, message_end);
              break;
            case SkinnyPacketType.StartMediaTransmission:
              result = new SkinnyPacket_StartMediaTransmission(data, message_end);
              break;
            case SkinnyPacketType.StopMediaTransmission:
              result = new SkinnyPacket_StopMediaTransmission(data, message_end);
              break;
            case SkinnyPacketType.KeyPadButtonMessage:
              result = new SkinnyPacket_KeypadButton(data, message_end);
              break;
            case SkinnyPacketType.LineStatMessage:
              result = new SkinnyPacket_LineStat(data, message_end);
              break;
            case SkinnyPacketType.CallStateMessage:
              result = new SkinnyPacket_CallState(data, message_end);
              break;
            case SkinnyPacketType.DialedNumberMessage:
              result = new SkinnyPacket_DialedNumberMessage(data, message_end);
              break;
            case SkinnyPacketType.DynCallInfoMessage:
              result = new SkinnyPacket_DynCallInfoMessage(data, message_end);
              break;
            default:
              result = new SkinnyPacket_Unknown(packet_id);
              break;
          }
          }
          finally
          {
          // The read position always jumps to the message end, also when a parser throws, so a
          // parser that reads too little or too much cannot shift the next packet.
          data.ReadPos = message_end;
          }
        }
        else
        {
          // Only the length word is given back, so the same header is read again on the next call.
          SkinnyPacketBase.RevertInt32(data);
        }
      }
      return result;
    }
  }
}
