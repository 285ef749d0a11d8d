using System;
using System.Collections.Generic;
using CallFlowFramework;
using ProvisioningServer;
using Xunit;

namespace CallFlow.Tests
{
    public class ProvisioningTests : IDisposable
    {
        /// <summary>
        /// Three provisionings: one whose window covers now, one that starts later, and one that
        /// has already ended.
        /// </summary>
        Guid _running = Guid.NewGuid(), _notStarted = Guid.NewGuid(), _expired = Guid.NewGuid();
        ProvisioningHttpServer _server;

        public ProvisioningTests()
        {
            var lines = new List<LineCredentials>
            {
                new LineCredentials { LineId = "1001", AuthorizationName = "auth1001", Password = "pw1001", Domain = "127.0.0.1", Proxy = "127.0.0.1" },
                new LineCredentials { LineId = "1002", AuthorizationName = "auth1002", Password = "pw1002", Domain = "127.0.0.1", Proxy = "127.0.0.1" },
            };
            // The windows are taken from UtcNow with one-hour margins, so the status of each
            // provisioning holds for the whole test.
            _server = new ProvisioningHttpServer(0, new[]
            {
                new Provisioning { ProvisioningId = _running, Start = DateTime.UtcNow.AddHours(-1), End = DateTime.UtcNow.AddHours(1), Lines = lines },
                new Provisioning { ProvisioningId = _notStarted, Start = DateTime.UtcNow.AddHours(1), End = DateTime.UtcNow.AddHours(2), Lines = lines },
                new Provisioning { ProvisioningId = _expired, Start = DateTime.UtcNow.AddHours(-2), End = DateTime.UtcNow.AddHours(-1), Lines = lines },
            });
            _server.Start();
        }

        public void Dispose()
        {
            _server.Stop();
        }

        SipProvisioningProxyService _service()
        {
            // The service is pointed at the port the server actually bound, since it was started
            // on port 0.
            return new SipProvisioningProxyService { Url = "http://127.0.0.1:" + _server.Port };
        }

        [Fact]
        public void GetLineCredentials_returns_the_line()
        {
            LineCredentialsMessage line = _service().GetLineCredentials(_running, "1002");

            Assert.Equal("1002", line.LineId);
            Assert.Equal("auth1002", line.AuthorizationName);
            Assert.Equal("pw1002", line.Password);
            Assert.Equal("127.0.0.1", line.Domain);
        }

        [Fact]
        public void GetLineCredentials_error_statuses_give_the_service_messages()
        {
            Assert.Equal("Error getting line credentials from the server: provisioning is not started yet",
                Assert.Throws<Exception>(() => _service().GetLineCredentials(_notStarted, "1001")).Message);
            Assert.Equal("Error getting line credentials from the server: provisioning has expired",
                Assert.Throws<Exception>(() => _service().GetLineCredentials(_expired, "1001")).Message);
            // An id the server does not know gives the HTTP status text, not a provisioning
            // message.
            Assert.Equal("Error getting line credentials from the server: server response = NotFound",
                Assert.Throws<Exception>(() => _service().GetLineCredentials(Guid.NewGuid(), "1001")).Message);
        }
    }
}
