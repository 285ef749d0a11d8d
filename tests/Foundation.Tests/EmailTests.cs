using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Email;
using Email.Model;
using Newtonsoft.Json;
using Xunit;

public class EmailTests
{
    static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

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

    [Fact]
    public void SendMailDeliversToLocalSmtpServer()
    {
        int port = FreePort();
        var output = new StringBuilder();
        var received = new ManualResetEventSlim();
        var psi = new ProcessStartInfo("/usr/bin/python3", "-u -m aiosmtpd -n -l 127.0.0.1:" + port)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        using (var server = Process.Start(psi))
        {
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
                var settings = new EmailSettings
                {
                    FromEmail = "tester@example.test",
                    Host = "127.0.0.1",
                    Port = port,
                    User = "tester",
                    Password = "secret",
                    EnableSsl = false,
                };

                Assert.True(SendEmail.SendMail(settings, "0412345678@email.smsglobal.com", "Info", "Call flow finished"));
                Assert.True(received.Wait(TimeSpan.FromSeconds(20)));
                string log = output.ToString();
                Assert.Contains("0412345678@email.smsglobal.com", log);
                Assert.Contains("Subject: Info", log);
            }
            finally
            {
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

    [Fact]
    public void SmsBuilderMakesRecipientAndBodyFromTheSmsRows()
    {
        // The rows SendSms.SendSMS stores, read back as settings are.
        var rows = new List<SMSSettingsRow>
        {
            new SMSSettingsRow { HeaderType = HeaderType.To.ToString(), Key = "{contact_number}@email.smsglobal.com", Value = "", ValueDelimiter = "", StringDelimiter = "" },
            new SMSSettingsRow { HeaderType = HeaderType.Body.ToString(), Key = "{message_text}", Value = "", ValueDelimiter = "", StringDelimiter = "" },
        };
        var builder = new EmailSMSBuilder(new SMSSettings { SerializedRows = JsonConvert.SerializeObject(rows) }.GetRows());

        Assert.Equal("0412345678@email.smsglobal.com", builder.GenerateStringFor(HeaderType.To, " 0412 345 678", "Hello"));
        Assert.Equal("Hello", builder.GenerateStringFor(HeaderType.Body, " 0412 345 678", "Hello"));
        Assert.Equal("", builder.GenerateStringFor(HeaderType.Subject, " 0412 345 678", "Hello"));
    }
}
