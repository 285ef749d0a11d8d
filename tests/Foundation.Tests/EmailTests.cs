/*
 * Tests SendSms.SendSMS end to end. It runs in a separate AppDomain whose configuration file holds
 * the SMTP settings, and it mails a local aiosmtpd server started through python3, whose printed
 * output shows what arrived. It also checks that EmailSettings hands back a non-ASCII password
 * exactly as it was set.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Email;
using Email.Model;
using Xunit;

public class EmailTests
{
    /// <summary>
    /// Listening on port 0 lets the system choose a free port, which is read back and then released
    /// for the server to take.
    /// </summary>
    static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Tries to connect every 100 ms until a connection succeeds or the timeout passes; a refused
    /// connection raises SocketException and is retried.
    /// </summary>
    static bool WaitForPort(int port, TimeSpan timeout)
    {
        var until = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < until)
        {
            try
            {
                using (var client = new TcpClient())
                {
                    client.Connect(IPAddress.Loopback, port);
                    return true;
                }
            }
            catch (SocketException)
            {
                Thread.Sleep(100);
            }
        }
        return false;
    }

    // SendSMS in a domain whose .config holds the SMS settings, as a host program's does.
    static bool SendSmsWithSettings(int port, string number, string text)
    {
        // A GUID file name keeps each call's configuration file apart from the others.
        string config = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".config");
        File.WriteAllText(config, "<configuration><appSettings>" +
            "<add key='SmsSmtpHost' value='127.0.0.1'/><add key='SmsSmtpPort' value='" + port + "'/>" +
            "<add key='SmsSmtpEnableSsl' value='false'/><add key='SmsSmtpUser' value='tester'/>" +
            "<add key='SmsSmtpPassword' value='secret'/><add key='SmsFromEmail' value='tester@example.test'/>" +
            "</appSettings></configuration>");
        // ApplicationBase is the test directory, so the new domain loads the same assemblies;
        // ConfigurationFile points its appSettings at the file just written.
        var domain = AppDomain.CreateDomain("sms host", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config });
        try
        {
            // DoCallBack takes a method with no arguments, so the number and text travel through
            // domain data, and the result comes back the same way under the key "sent".
            domain.SetData("number", number);
            domain.SetData("text", text);
            domain.DoCallBack(SendSmsFromDomainData);
            return (bool)domain.GetData("sent");
        }
        finally
        {
            // Unloading the domain and deleting the file run even when the send throws.
            AppDomain.Unload(domain);
            File.Delete(config);
        }
    }

    static void SendSmsFromDomainData()
    {
        AppDomain domain = AppDomain.CurrentDomain;
        domain.SetData("sent", SendSms.SendSMS((string)domain.GetData("number"), (string)domain.GetData("text")));
    }

    [Fact]
    public void SendSmsMailsTheTextToTheNumbersGatewayThroughTheConfiguredServer()
    {
        // The port is free and nothing listens on it yet, so the first send must return false
        // rather than throw.
        int port = FreePort();
        // Nothing listens on the port yet.
        Assert.False(SendSmsWithSettings(port, " 0412 345 678", "Call flow finished"));

        var output = new StringBuilder();
        var received = new ManualResetEventSlim();
        // The -u option makes python3 write its output unbuffered, so each line reaches the
        // handlers as soon as the server prints it.
        var psi = new ProcessStartInfo("/usr/bin/python3", "-u -m aiosmtpd -n -l 127.0.0.1:" + port)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        using (var server = Process.Start(psi))
        {
            // Both output streams feed one builder under a lock, because their events can arrive
            // on different threads; the event is set once the message text appears.
            DataReceivedEventHandler collect = (s, e) =>
            {
                if (e.Data == null) return;
                lock (output)
                {
                    output.AppendLine(e.Data);
                    if (output.ToString().Contains("Call flow finished"))
                        received.Set();
                }
            };
            server.OutputDataReceived += collect;
            server.ErrorDataReceived += collect;
            server.BeginOutputReadLine();
            server.BeginErrorReadLine();
            try
            {
                Assert.True(WaitForPort(port, TimeSpan.FromSeconds(20)), "aiosmtpd did not start");

                // The spaces in the number are removed before it is used in the recipient address,
                // as the To line below shows.
                Assert.True(SendSmsWithSettings(port, " 0412 345 678", "Call flow finished"));
                Assert.True(received.Wait(TimeSpan.FromSeconds(20)));
                string log = output.ToString();
                Assert.Contains("To: 0412345678@email.smsglobal.com", log);
                Assert.Contains("From: tester@example.test", log);
            }
            finally
            {
                // The server is stopped even if an assertion fails.
                server.Kill();
                server.WaitForExit(5000);
            }
        }
    }

    [Fact]
    public void NonAsciiSmtpPasswordSurvivesItsProtectedStorage()
    {
        Assert.Equal("pässwörd€", new EmailSettings { Password = "pässwörd€" }.Password);
    }
}
