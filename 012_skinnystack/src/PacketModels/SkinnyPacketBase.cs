/*
 * Base for Skinny packets. Static helpers read little-endian fields from a ByteBuffer for incoming
 * packets, and a write path frames outgoing ones. BuildPacket reserves a 12-byte header and has
 * the subclass write its fields through the Write and Zero helpers. It then goes back to fill in
 * the length, and on any failure restores WritePos so nothing partial stays in the buffer.
 * Incoming packets are parsed by the buffer constructor, which calls the subclass ParsePacket.
 */
using System;
using System.Net;
using System.Text;
using skinny_stack.Transport;

namespace skinny_stack.PacketModels
{
  public abstract class SkinnyPacketBase : ISkinnyPacket
  {
    protected abstract bool WritePacketFields(ByteBuffer dst);
    protected abstract void ParsePacket(ByteBuffer data, int message_end_offset);

    public SkinnyPacketBase() : base() {}
    /// <summary>
    /// ParsePacket is dispatched from the base constructor, so it runs before the subclass
    /// constructor body; values assigned in that body would overwrite what was parsed.
    /// </summary>
    public SkinnyPacketBase(ByteBuffer data, int message_end_offset)
    {
      ParsePacket(data, message_end_offset);
    }

    abstract public SkinnyPacketType PacketType {get;}
    abstract public int MaxContentSize {get;}
    abstract public string Summary {get;}

    /// <summary>
    /// On a big-endian host the four bytes are reversed in place before converting, so the buffer
    /// itself is changed. ReadPos advances by 4 and is not checked here; reading past the data lets
    /// BitConverter throw.
    /// </summary>
    static public int ReadInt32(ByteBuffer data)
    {
      if(!BitConverter.IsLittleEndian)
      {
        Array.Reverse(data.Data, data.ReadPos, 4);
      }
      var result = BitConverter.ToInt32(data.Data, data.ReadPos);
      data.ReadPos += 4;
      return result;
    }

    /// <summary>
    /// Reads the field unsigned and widens it to long, so bytes FF FF FF FF read as 4294967295 and
    /// not -1.
    /// </summary>
    static public long ReadUInt32AsLong(ByteBuffer data)
    {
      if(!BitConverter.IsLittleEndian)
      {
        Array.Reverse(data.Data, data.ReadPos, 4);
      }
      var result = BitConverter.ToUInt32(data.Data, data.ReadPos);
      data.ReadPos += 4;
      return result;
    }

    /// <summary>
    /// Undoes a ReadInt32: it steps ReadPos back 4 and, on a big-endian host, reverses the bytes
    /// again to restore their wire order.
    /// </summary>
    static public void RevertInt32(ByteBuffer data)
    {
      data.ReadPos -= 4;
      if(!BitConverter.IsLittleEndian)
      {
        Array.Reverse(data.Data, data.ReadPos, 4);
      }
    }

    /// <summary>
    /// IPAddress(long) takes the lowest byte as the first octet, so the wire bytes 192 168 1 10
    /// become 192.168.1.10.
    /// </summary>
    static public IPAddress ReadIPAddress(ByteBuffer data)
    {
      return new IPAddress(ReadUInt32AsLong(data));
    }

    /// <summary>
    /// Always consumes the whole fixed-size field, then trims trailing NUL padding. For example, a
    /// 16-byte field holding "AB12" and 12 zeros returns "AB12". An all-zero field returns an empty
    /// string; only a length of 0 returns null.
    /// </summary>
    protected string ReadString(ByteBuffer data, int max_zero_terminated_length)
    {
      var result = Encoding.ASCII.GetString(data.Data, data.ReadPos, max_zero_terminated_length);
      data.ReadPos += max_zero_terminated_length;
      return !string.IsNullOrEmpty(result) ? result.TrimEnd('\0') : null;
    }

    #region Packet writing support

    /// <summary>
    /// Holds -1 until BeginWritePacket runs; one packet object tracks only one write in progress.
    /// </summary>
    private int _packet_write_started_at = -1;

    private const int cProtocolVersion = 0;
    protected const int cStationMaxDeviceNameSize = 16;
    protected const int cStationMaxDisplayTextSize = 32;
    protected const int cDeviceMaxCapabilities = 18;
    protected const int cStationMaxDirnumSize = 24;
    protected const int cStationMaxNameSize = 40;
    protected const int cStationMaxDisplayNameSize = 44;

    /// <summary>
    /// Checks before writing anything that the largest possible packet fits, then skips 4 bytes for
    /// the length and writes protocol version 0 and the packet type. For example, WritePos 100,
    /// MaxContentSize 20 and Size 131 fails because 100 + 20 + 12 = 132.
    /// </summary>
    protected bool BeginWritePacket(ByteBuffer dst, int max_content_size)
    {
      _packet_write_started_at = dst.WritePos;
      if(dst.WritePos + max_content_size + 12 /* 4 bytes len, 4 byts proto, 4 bytes id */ <= dst.Size)
      {
        dst.WritePos += 4;
        return Write(dst, cProtocolVersion) && Write(dst, (int)PacketType);
      }
      return false;
    }

    /// <summary>
    /// The length word counts the ID and the fields but not itself or the protocol word, hence the
    /// minus 8. For example, 12 header bytes plus 20 field bytes give 32, and 24 is written.
    /// </summary>
    protected bool EndWritePacket(ByteBuffer dst, bool packet_ok)
    {
      if(packet_ok)
      {
        var content_size = dst.WritePos - _packet_write_started_at;
        var saved_pos = dst.WritePos;
        dst.WritePos = _packet_write_started_at;
        Write(dst, content_size - 8);
        dst.WritePos = saved_pos;
      }
      else
      {
        dst.WritePos = _packet_write_started_at;
      }
      return packet_ok;
    }

    protected bool Zero(ByteBuffer dst, int count)
    {
      if((dst == null) || (count <= 0) || (dst.WritePos + count > dst.Size))
      {
        return false;
      }
      System.Array.Clear(dst.Data, dst.WritePos, count);
      dst.WritePos += count;
      return true;
    }

    protected bool Write(ByteBuffer dst, byte[] new_data, int offset, int count)
    {
      if((dst == null) ||
        (new_data == null) || (offset < 0) || (count < 1) ||
        (offset + count > new_data.Length) ||
        (dst.WritePos + count > dst.Size))
      {
        return false;
      }
      System.Array.Copy(new_data, offset, dst.Data, dst.WritePos, count);
      dst.WritePos += count;
      return true;
    }

    protected bool Write(ByteBuffer dst, int value)
    {
      var bytes = BitConverter.GetBytes(value);
      if(!BitConverter.IsLittleEndian)
      {
        Array.Reverse(bytes);
      }
      return Write(dst, bytes, 0, 4);
    }

    /// <summary>
    /// Writes a fixed-size, NUL-padded ASCII field of max_length bytes. A string that would fill
    /// the field is refused, so at least one terminating zero always remains.
    /// </summary>
    public bool Write(ByteBuffer dst, string str, int max_length)
    {
      var bytes = Encoding.ASCII.GetBytes(str);
      if(bytes.Length >= max_length)
      {
        return false;
      }
      // An empty string skips the byte write, since that Write refuses count < 1, and is written
      // as zeros only.
      return ((bytes.Length == 0) || Write(dst, bytes, 0, bytes.Length)) && Zero(dst, max_length - bytes.Length);
    }

    /// <summary>
    /// A null address is written as four zero bytes; otherwise the address bytes go out in network
    /// order.
    /// </summary>
    public bool Write(ByteBuffer dst, IPAddress ip)
    {
      if(ip == null)
      {
        return Write(dst, 0);
      }
      return Write(dst, ip.GetAddressBytes(), 0, 4);
    }

    public bool BuildPacket(ByteBuffer dst)
    {
      var packet_ok = BeginWritePacket(dst, MaxContentSize) && WritePacketFields(dst);
      return EndWritePacket(dst, packet_ok);
    }
    #endregion
  }
}
