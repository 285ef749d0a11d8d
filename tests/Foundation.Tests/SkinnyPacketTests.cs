/*
 * Checks the Skinny packet layer. Messages built from fields give an Image that parses back to the
 * same fields, and SkinnyPacketFactory rebuilds framed messages from a byte stream delivered in
 * arbitrary chunks. The factory raises PacketReceived once for each message it parses. Frame adds
 * the header the factory reads before each image.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using SkinnyCore.PacketLayer;
using Xunit;

public class SkinnyPacketTests
{
    // A packet on the wire: length of id and payload, reserved word 0, then the message image.
    static byte[] Frame(SkinnyPacketBase packet)
    {
        // For a 12-byte image the frame is 20 bytes: two 32-bit ints in host byte order from
        // BitConverter, then the image.
        return BitConverter.GetBytes(packet.Image.Length).Concat(BitConverter.GetBytes(0)).Concat(packet.Image).ToArray();
    }

    [Fact]
    public void FactoryParsesBuiltMessagesFromTheByteStream()
    {
        var sent = new SkinnyPacketBase[]
        {
            new RegisterMessage("SEP001122334455", 0, 1, IPAddress.Parse("127.0.0.1"), 8, 5, 0, 0, 0),
            new KeyPadButtonMessage(7, 1, 42),
            new CallStateMessage(CallStateMessage.CallStateType.Connected, 1, 42, 0, 1, new int[0]),
            new AlarmMessage(2, "Name=SEP001122334455", 3, 4),
        };
        var factory = new SkinnyPacketFactory();
        var received = new List<SkinnyPacketBase>();
        // Each parsed packet is appended in arrival order.
        factory.PacketReceived += received.Add;

        // A CallState frame too short to parse, after the first message, leaves the stream whole.
        byte[] bad = BitConverter.GetBytes(8).Concat(BitConverter.GetBytes(0)).Concat(BitConverter.GetBytes((int)SkinnyPacketType.CallStateMessage)).Concat(BitConverter.GetBytes(1)).ToArray();
        byte[] stream = Frame(sent[0]).Concat(bad).Concat(sent.Skip(1).SelectMany(Frame)).ToArray();
        // Delivered in pieces that cut through headers and bodies.
        for (int i = 0; i < stream.Length; i += 7)
            factory.AggregateBytes(stream.Skip(i).Take(7).ToArray());

        // Four packets for five frames: the short frame produced none.
        Assert.Equal(4, received.Count);
        var register = Assert.IsType<RegisterMessage>(received[0]);
        Assert.Equal("SEP001122334455", register.DeviceName);
        Assert.Equal(IPAddress.Parse("127.0.0.1"), register.IPAddress);
        Assert.Equal(8, register.DeviceType);
        var key = Assert.IsType<KeyPadButtonMessage>(received[1]);
        Assert.Equal(new[] { 7, 1, 42 }, new[] { key.KeyPadSymbol, key.LineInstance, key.CallIdentifier });
        var state = Assert.IsType<CallStateMessage>(received[2]);
        Assert.Equal(CallStateMessage.CallStateType.Connected, state.CallState);
        Assert.Equal(42, state.CallIdentifier);
        // Types the factory does not parse arrive as UnknownMessage carrying the message id.
        Assert.Equal((int)SkinnyPacketType.AlarmMessage, Assert.IsType<UnknownMessage>(received[3]).InnerPacketType);
    }

    [Fact]
    public void MessagesWithStringsAndSetsParseBackWhatWasBuilt()
    {
        var alarm = new AlarmMessage(2, "Name=SEP001122334455", 3, 4);
        // The constructor that takes an image parses it.
        var alarmBack = new AlarmMessage(alarm.Image);
        Assert.Equal("Name=SEP001122334455", alarmBack.DisplayMessage);
        Assert.Equal(new[] { 2, 3, 4 }, new[] { alarmBack.AlarmSeverity, alarmBack.AlarmParam1, alarmBack.AlarmParam2 });
        // A shorter display text round-trips too.
        Assert.Equal("Up", new AlarmMessage(new AlarmMessage(4, "Up", 0, 0).Image).DisplayMessage);

        var reject = new RegisterRejectMessage("Device not found", new[] { 5, 6 });
        var rejectBack = new RegisterRejectMessage(reject.Image);
        Assert.Equal("Device not found", rejectBack.DisplayMessage);
        Assert.Equal(new[] { 5, 6 }, rejectBack.UnknownPart);

        // Sixteen events valued 1 to 16 with infos of 300 + event. The second set is the first one
        // reversed, so a parse that lost the order would fail.
        var events = Enumerable.Range(1, 16).Select(i => (SoftKeySetResMessage.SoftKeyEvent)i).ToArray();
        var infos = events.Select(e => (SoftKeySetResMessage.SoftKeyInfo)(300 + (int)e)).ToArray();
        var sets = new[] { Tuple.Create(events, infos), Tuple.Create(events.Reverse().ToArray(), infos.Reverse().ToArray()) };
        var softKeys = new SoftKeySetResMessage(0, 2, 2, sets);
        var softKeysBack = new SoftKeySetResMessage(softKeys.Image);
        Assert.Equal(2, softKeysBack.SoftKeySets.Length);
        Assert.Equal(sets[1].Item1, softKeysBack.SoftKeySets[1].Item1);
        Assert.Equal(sets[1].Item2, softKeysBack.SoftKeySets[1].Item2);
        // A reply carrying part of the total holds the sets it counts.
        Assert.Equal(2, new SoftKeySetResMessage(new SoftKeySetResMessage(0, 2, 5, sets).Image).SoftKeySets.Length);

        var state = new CallStateMessage(CallStateMessage.CallStateType.Connected, 1, 42, 0, 1, new[] { 9 });
        // Trailing ints the message does not name come back in UnknownPart.
        Assert.Equal(new[] { 9 }, new CallStateMessage(state.Image).UnknownPart);

        // The first int of each image is the packet type id, which is why Frame puts the image
        // directly after the reserved word.
        foreach (SkinnyPacketBase packet in new SkinnyPacketBase[] { alarm, reject, softKeys })
            Assert.Equal((int)packet.PacketType, BitConverter.ToInt32(packet.Image, 0));
    }
}
