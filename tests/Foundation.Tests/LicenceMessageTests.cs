/*
 * Builds licence request and response messages, turns each into a packet with a random GUID key,
 * and rebuilds it from that packet and key. The test then checks that the context id, both flags
 * and the error text come back unchanged.
 */
using System;
using ValmeLin.Messages;
using Xunit;

public class LicenceMessageTests
{
    [Fact]
    public void RequestAndResponsePacketsRoundTrip()
    {
        Guid key = Guid.NewGuid();
        Guid context = Guid.NewGuid();

        byte[] requestPacket = new BRIVEVIOLicenceRequestMessage(context, true, false).GetPacket(key);
        var request = new BRIVEVIOLicenceRequestMessage(requestPacket, key);
        Assert.Equal(context, request.ContextId);
        Assert.True(request.IsVugen);
        Assert.False(request.IsRemoved);

        byte[] responsePacket = new BRIVEVIOLicenceResponseMessage(context, false, "No licence available").GetPacket(key);
        var response = new BRIVEVIOLicenceResponseMessage(responsePacket, key);
        Assert.Equal(context, response.ContextId);
        Assert.False(response.AllowContext);
        Assert.Equal("No licence available", response.ErrorMessage);
    }
}
