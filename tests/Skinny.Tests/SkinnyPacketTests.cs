using System;
using skinny_stack.PacketModels;
using skinny_stack.Transport;
using Xunit;

// 012's packet classes: what one side writes the other side reads back.
public class SkinnyPacketTests
{
    static ByteBuffer Build(params ISkinnyPacket[] packets)
    {
        var buffer = new ByteBuffer(4096);
        foreach (var packet in packets)
        {
            Assert.True(packet.BuildPacket(buffer), packet.Summary);
        }
        return buffer;
    }

    // Skips the length, version and id, as the factory does, and gives the message end.
    static int Body(ByteBuffer buffer)
    {
        int end = 8 + SkinnyPacketBase.ReadInt32(buffer);
        buffer.ReadPos += 8;
        return end;
    }

    [Fact]
    public void FactoryReadsBackCallMessagesAndKeepsFramingWhenAParserThrows()
    {
        // A CallState cut to 8 bytes of body makes its parser throw; the packets after it must
        // still be found.
        var buffer = Build(new SkinnyPacket_CallState(SkinnyCallState.RingIn, 1, 7, SkinnyCallVisibility.DEFAULT, SkinnyCallPriority.NORMAL));
        buffer.Data[0] = 12;
        buffer.WritePos = 8 + 12;
        foreach (var packet in new ISkinnyPacket[]
            {
                new SkinnyPacket_DialedNumberMessage("100200", 1, 7),
                new SkinnyPacket_DynCallInfoMessage(1, 7, SkinnyPacket_DynCallInfoMessage.CallTypes.InBoundCall, "101", "102", "103", "104"),
                new SkinnyPacket_KeypadButton(SkinnyKeypadButton.Pound, 1, 7),
                new SkinnyPacket_DynCallInfoMessage(1, 8, SkinnyPacket_DynCallInfoMessage.CallTypes.InBoundCall, "101", "102", "", ""),
            })
        {
            Assert.True(packet.BuildPacket(buffer));
        }

        Assert.ThrowsAny<Exception>(() => SkinnyPacketFactory.ExtractPacket(buffer));
        var dialed = Assert.IsType<SkinnyPacket_DialedNumberMessage>(SkinnyPacketFactory.ExtractPacket(buffer));
        Assert.Equal("100200", dialed.CalledPartyNumber);
        Assert.Equal(7, dialed.CallID);
        var info = Assert.IsType<SkinnyPacket_DynCallInfoMessage>(SkinnyPacketFactory.ExtractPacket(buffer));
        Assert.Equal(new[] { "101", "102", "103", "104" },
            new[] { info.CallingPartyNumber, info.CalledPartyNumber, info.OriginalCalledPartyNumber, info.LastRedirectingPartyNumber });
        var key = Assert.IsType<SkinnyPacket_KeypadButton>(SkinnyPacketFactory.ExtractPacket(buffer));
        Assert.Equal('#', key.Button.ToChar());
        // Empty numbers are written as zeros and read back empty.
        Assert.Equal("", Assert.IsType<SkinnyPacket_DynCallInfoMessage>(SkinnyPacketFactory.ExtractPacket(buffer)).OriginalCalledPartyNumber);
        Assert.Null(SkinnyPacketFactory.ExtractPacket(buffer));
    }

    [Fact]
    public void IpPortReadsBackTheWrittenPort()
    {
        var buffer = Build(new SkinnyPacket_IPPort(5060));
        Assert.Equal(5060, new SkinnyPacket_IPPort(buffer, Body(buffer)).RtpMediaPort);
    }
}
