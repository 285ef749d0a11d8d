using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Xml.Linq;
using CallFlowFramework;
using CallFlowFramework.CrossDomainExecution;
using LicensingServer;
using Xunit;

namespace CallFlow.Tests
{
    /// <summary>
    /// Every context asks the licensing server first; the stand-in refuses, so every context ends in
    /// a licensing CallFlowError. The process-wide telephony manager keeps its licence connection,
    /// so the cases that need a fresh one run in order in one test, in another domain or process.
    /// </summary>
    public class LicensingTests : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port, and the tests read the bound one from Port
        /// after Start.
        /// </summary>
        LicenceRefusingServer _server = new LicenceRefusingServer(0);
        /// <summary>
        /// xUnit creates a new instance for each test, so each test writes its graph files into a
        /// directory of its own.
        /// </summary>
        string _dir = Path.Combine(Path.GetTempPath(), "callflow-tests-" + Guid.NewGuid().ToString("N"));

        public LicensingTests()
        {
            Directory.CreateDirectory(_dir);
            _server.Start();
        }

        public void Dispose()
        {
            _server.Stop();
            // The delete can fail while a file is still held open, for example by the child
            // process. Leftover temp files do not fail the test.
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }

        /// <summary>
        /// Binds a loopback port and releases it, so nothing listens there when the context
        /// connects. Another process could still take the port in between.
        /// </summary>
        static int _freePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        string _sipGraph(int licensing_port)
        {
            var graph = new CallFlowGraph
            {
                LineId = "1001", AuthUsername = "1001", Password = "pw", Domain = "127.0.0.1", Proxy = "127.0.0.1",
                LicensingServerIP = "127.0.0.1", LicensingServerPort = licensing_port,
            };
            graph.Add(new CallFlowFramework.Factories.RegisterFactory());
            // The port is part of the file name, so two graphs saved in one test do not overwrite
            // each other.
            string file_name = Path.Combine(_dir, "graph" + licensing_port + ".brivevio");
            graph.Serialize().Save(file_name);
            return file_name;
        }

        /// <summary>
        /// The proxy's error can arrive wrapped in other exceptions, so this walks the inner
        /// exceptions. It returns null if none is a CallFlowError.
        /// </summary>
        static CallFlowError _innermostCallFlowError(Exception e)
        {
            while (e != null && !(e is CallFlowError))
                e = e.InnerException;
            return (CallFlowError)e;
        }

        [Fact]
        public void Context_ends_in_licensing_error_without_server_and_on_refusal()
        {
            // Both cases share one test so they run in order against the same process-wide licence
            // connection.
            int closed_port = _freePort();
            var unavailable = Assert.Throws<CallFlowError>(() => new CallFlowContext(_sipGraph(closed_port), null));
            Assert.Equal(ErrorSource.Licensing, unavailable.ErrorSource);
            Assert.Contains("not available at 127.0.0.1:" + closed_port, unavailable.Message);

            var refused = Assert.Throws<CallFlowError>(() => new CallFlowContext(_sipGraph(_server.Port), null));
            Assert.Equal(ErrorSource.Licensing, refused.ErrorSource);
            Assert.Contains(LicenceRefusingServer.RefusalMessage, refused.Message);
        }

        [Fact]
        public void Context_proxy_in_telephony_domain_ends_in_licensing_error()
        {
            Exception e = Record.Exception(() => new CallFlowContextProxy(_sipGraph(_server.Port), null));

            CallFlowError error = _innermostCallFlowError(e);
            Assert.NotNull(error);
            Assert.Equal(ErrorSource.Licensing, error.ErrorSource);
            Assert.Contains(LicenceRefusingServer.RefusalMessage, error.Message);
        }

        // In a domain of its own: a refused context sets up the domain's SIP telephony, which is
        // then asked for a call the way CreateCall asks it, behind the licence check.
        static void _makeCallBehindARefusedContext()
        {
            AppDomain domain = AppDomain.CurrentDomain;
            Assert.Throws<CallFlowError>(() => new CallFlowContext((string)domain.GetData("graph"), null));
            // The blank target goes through the telephony layer on a task with a ten-second wait.
            // A hang is then reported as "still waiting" instead of blocking the test run.
            var made = Task.Run(() => Record.Exception(() => StaticTelephonyManager.MakeCall(new SipStack.SipLineConfiguration("1001", "1001", "pw"), "   ")));
            // The outcome is passed back as a string, so nothing but a string has to cross the
            // domain boundary.
            domain.SetData("error", made.Wait(10000) ? (made.Result == null ? "no error" : made.Result.GetType().Name + ": " + made.Result.Message) : "still waiting");
        }

        [Fact]
        public void Call_that_the_telephony_layer_cannot_make_ends_with_an_error()
        {
            // A new domain has its own static telephony manager, while the copied setup lets it
            // load the same assemblies.
            AppDomain domain = AppDomain.CreateDomain("make call", null, AppDomain.CurrentDomain.SetupInformation);
            domain.SetData("graph", _sipGraph(_server.Port));
            domain.DoCallBack(_makeCallBehindARefusedContext);
            Assert.StartsWith("CallFlowError: Could not make the call to '   ': target_number", (string)domain.GetData("error"));
        }

        [Fact]
        public async Task RunGraph_prints_the_refusal_and_exits_non_zero()
        {
            string graph_file_name = Path.Combine(_dir, "sample.brivevio");
            XElement sample = XElement.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample.brivevio"));
            sample.SetAttributeValue("LicensingServerPort", _server.Port);
            sample.Save(graph_file_name);

            var start = new ProcessStartInfo("mono", string.Format("\"{0}\" \"{1}\"",
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RunGraph.exe"), graph_file_name))
            {
                UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = _dir,
            };
            using (Process run = Process.Start(start))
            {
                // Reading the output before waiting keeps the child from blocking on a full pipe
                // while this side waits for it to exit.
                var output_read = run.StandardOutput.ReadToEndAsync();
                bool exited = run.WaitForExit(60000);
                // Killing the process on timeout keeps a hung RunGraph from outliving the test.
                // Its output stream then closes, so the read below completes.
                if (!exited)
                    run.Kill();

                Assert.True(exited, "RunGraph did not exit after the refusal");
                string output = await output_read;
                Assert.Equal(1, run.ExitCode);
                Assert.Contains("CallFlowError (Licensing)", output);
                Assert.Contains(LicenceRefusingServer.RefusalMessage, output);
            }
        }
    }
}
