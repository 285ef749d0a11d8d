// Runs a .brivevio call-flow graph the way a generated script does: new CallFlowContext(graph, null),
// console logging, then each step's factory.Create(ctx).Invoke() in order, and Close().
//   mono RunGraph.exe [graph.brivevio]      (default: sample.brivevio beside the program)
// Exit code 0 when every step succeeded, 1 on a CallFlowError (e.g. the licence refusal).
using System;
using System.IO;
using System.Xml.Linq;
using CallFlowFramework;

namespace RunGraph
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            // The telephony layer is process-wide and is kept for later contexts (a context refused
            // by the licensing server leaves it running), so the host ends the process itself.
            Environment.Exit(_run(args));
        }

        static int _run(string[] args)
        {
            string graph_file_name = Path.GetFullPath(args.Length > 0 ? args[0]
                : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample.brivevio"));

            CallFlowGraph graph = CallFlowGraph.Deserialize(XElement.Load(graph_file_name));
            CallFlowContext ctx = null;
            try
            {
                ctx = new CallFlowContext(graph_file_name, null);
                ctx.LogDataAvailable += (s, e) => { Console.WriteLine("log    [{0}] {1}", e.NodeName, e); };
                ctx.MetricAvailable += (s, e) => { Console.WriteLine("metric [{0}] {1}", e.NodeName, e); };

                foreach (CallFlowNodeFactory factory in graph)
                {
                    factory.Create(ctx).Invoke();
                }
                return 0;
            }
            catch (CallFlowError e)
            {
                Console.WriteLine("CallFlowError ({0}): {1}", e.ErrorSource, e.Message);
                return 1;
            }
            finally
            {
                if (ctx != null)
                    ctx.Close();
            }
        }
    }
}
