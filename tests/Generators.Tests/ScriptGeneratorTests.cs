/*
 * Builds one graph covering every step and talk type and wraps each C# generator's output in the
 * same class shape the editor writes. It compiles that output with CodeDom against
 * CallFlowFramework.dll and everything it references. The LoadRunner and Visual Studio outputs of
 * the same graph are compared line by line, and the Java generator's output is matched against
 * expected lines of exact text.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml.Linq;
using CallFlowFramework;
using CallFlowFramework.Factories;
using CodeGenerators;
using CodeGenerators.LoadRunner;
using Microsoft.CSharp;
using Xunit;

namespace Generators.Tests
{
    /// <summary>
    /// The scripts 004 writes for a graph holding all twelve step types and every talk type: the
    /// C# ones compile against CallFlowFramework.dll once wrapped as 005 wraps them, the LoadRunner
    /// ones differ only in the host calls, and the Java one has its line per step.
    /// </summary>
    public class ScriptGeneratorTests
    {
        /// <summary>
        /// The graph path is only written into the generated context constructor, with each
        /// backslash doubled in the script text.
        /// </summary>
        const string GraphPath = @"C:\Users\me\Project\CallFlowGraphs\Flow1.brivevio";

        static CallFlowGraph BuildGraph()
        {
            var graph = new CallFlowGraph();
            // Register's 10-second timeout is the only non-default timeout; the Java line for it
            // shows 10, while the other steps show 15.
            graph.Add(new RegisterFactory { Timeout = TimeSpan.FromSeconds(10) });
            // Paths with backslashes check that the generators escape them in string literals.
            graph.Add(new MakeCallFactory { Extension = "100", CallName = "out", WholeCallRecordFileNamePrefix = @"C:\rec\whole" });
            graph.Add(new WaitForAnswerFactory { CallName = "out" });
            graph.Add(new WaitForCallFactory { CallName = "in", WholeCallRecordFileNamePrefix = @"C:\rec\in" });
            graph.Add(new AnswerFactory { CallName = "in" });
            // Every talk type, then a second WaitForPrompts step.
            foreach (TalkType talk_type in Enum.GetValues(typeof(TalkType)).Cast<TalkType>().Concat(new[] { TalkType.WaitForPrompts }))
            {
                // Built from an XML image, as a loaded graph is, so no speech engine is asked for
                // its voices.
                var talk = new TalkFactory(new XElement("CallFlowNodeFactory", new XAttribute("CallName", "out"),
                    new XAttribute("TimeoutSec", 15), new XAttribute("TalkType", talk_type)));
                // A quote, a backslash, CR, LF and a tab in one string check how each is escaped
                // in the generated literal.
                talk.TextToSpeechText = "Say \"hi\" \\ bye\r\n\tthen more";
                talk.TextToSpeechVoiceName = "voice";
                talk.FileNameToRecord = @"C:\rec\talk.wav";
                talk.FileNameToSend = @"C:\snd\send.wav";
                talk.PatternFileName = @"C:\pat\p.wav";
                // Every talk step gets every field, so each talk type's generator finds the ones
                // it reads.
                talk.PatternFileNames = new List<string> { @"C:\pat\a.wav", @"C:\pat\b.wav" };
                talk.DTMFSequence = "123";
                graph.Add(talk);
            }
            graph.Add(new HoldFactory { CallName = "out" });
            graph.Add(new UnholdFactory { CallName = "out" });
            // With no arguments, WaitDuration keeps its default timeout.
            graph.Add(new WaitDurationFactory());
            graph.Add(new SmsFactory { RemoteNo = "555", Message = "hello" });
            graph.Add(new HangupFactory { CallName = "out" });
            graph.Add(new WaitForHangupFactory { CallName = "in" });
            return graph;
        }

        /// <summary>
        /// The class WpfEditorPane._generateCode writes around the generated lines.
        /// </summary>
        static string Wrap(ICallFlowScriptGenerator generator)
        {
            // AppendLine writes one tab per level, as the four tabs expected at level 4 in the
            // LoadRunner test show.
            var code = new StringBuilder();
            generator.GenerateImports(0, code);
            generator.AppendLine(0, "using System;", code);
            generator.AppendLine(0, "namespace Project.Script", code);
            generator.AppendLine(0, "{", code);
            generator.AppendLine(1, "public class Flow1", code);
            generator.AppendLine(1, "{", code);
            generator.AppendLine(2, "public static void Execute()", code);
            generator.AppendLine(2, "{", code);
            generator.AppendLine(3, "try", code);
            generator.AppendLine(3, "{", code);
            // The context is declared before the inner try, so the finally block can tear it down
            // even when a step throws.
            generator.GenerateContextDeclaration(4, GraphPath, code);
            generator.AppendLine(4, "try", code);
            generator.AppendLine(4, "{", code);
            // Declarations come before invocations, so every step object exists before the first
            // one runs.
            generator.GenerateActionDeclarations(5, code);
            generator.GenerateActionInvocations(5, code);
            generator.AppendLine(4, "}", code);
            generator.AppendLine(4, "finally", code);
            generator.AppendLine(4, "{", code);
            generator.GenerateContextTearDown(5, code);
            generator.AppendLine(4, "}", code);
            generator.AppendLine(3, "}", code);
            // An exception anywhere in the flow is printed rather than passed on.
            generator.AppendLine(3, "catch( Exception error )", code);
            generator.AppendLine(3, "{", code);
            generator.AppendLine(4, "Console.WriteLine( error.ToString() );", code);
            generator.AppendLine(3, "}", code);
            generator.AppendLine(2, "}", code);
            generator.AppendLine(1, "}", code);
            generator.AppendLine(0, "}", code);
            return code.ToString();
        }

        /// <summary>
        /// CallFlowFramework.dll and the assemblies it references, as a script project references
        /// them.
        /// </summary>
        static IEnumerable<string> ReferencesOf(Assembly root)
        {
            // Entries are keyed by simple name, case-insensitively, so each assembly is visited
            // once; each value is the path handed to the compiler.
            var seen = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var pending = new Queue<Assembly>(new[] { root });
            // A breadth-first walk over referenced assemblies, starting from CallFlowFramework.
            while (pending.Count > 0)
            {
                var assembly = pending.Dequeue();
                if (seen.ContainsKey(assembly.GetName().Name))
                    continue;
                seen.Add(assembly.GetName().Name, assembly.Location);
                foreach (var name in assembly.GetReferencedAssemblies())
                {
                    if (seen.ContainsKey(name.Name))
                        continue;
                    // References that cannot be found are skipped rather than failing the test.
                    try { pending.Enqueue(Assembly.Load(name)); }
                    catch (FileNotFoundException) { }
                }
            }
            // mscorlib is left out because the C# compiler references it by default.
            return seen.Where(p => p.Key != "mscorlib").Select(p => p.Value);
        }

        static void AssertCompiles(string source)
        {
            // The assembly is written to a uniquely named temp file, which is deleted afterwards.
            var parameters = new CompilerParameters { GenerateInMemory = false, OutputAssembly = Path.Combine(Path.GetTempPath(), "gen_" + Guid.NewGuid().ToString("N") + ".dll") };
            parameters.ReferencedAssemblies.AddRange(ReferencesOf(typeof(CallFlowGraph).Assembly).ToArray());
            try
            {
                using (var provider = new CSharpCodeProvider())
                {
                    var results = provider.CompileAssemblyFromSource(parameters, source);
                    // Only errors count, so warnings in generated code are allowed; the assertion
                    // message carries the source so a failure shows what was compiled.
                    var errors = results.Errors.Cast<CompilerError>().Where(e => !e.IsWarning).Select(e => e.ToString()).ToList();
                    Assert.True(errors.Count == 0, string.Join("\n", errors) + "\n" + source);
                }
            }
            finally
            {
                File.Delete(parameters.OutputAssembly);
            }
        }

        [Fact]
        public void VisualStudioScript_CompilesAgainstCallFlowFramework()
        {
            AssertCompiles(Wrap(new VisualStudio_CSharpScriptGenerator(BuildGraph())));
        }

        [Fact]
        public void ProxyScript_CompilesAgainstCallFlowFramework()
        {
            string source = Wrap(new VisualStudioTest_CSharpProxyScriptGenerator(BuildGraph()));
            // The proxy generator writes timeouts as TimeSpan values: 15 from the TimeoutSec
            // attribute and a 5-second sound duration, with the record path's backslashes doubled.
            Assert.Contains("TalkProxy.CreateWaitForSound( \"out\", context, TimeSpan.FromSeconds( 15 ), \"C:\\\\rec\\\\talk.wav\", TimeSpan.FromSeconds( 5 ) );", source);
            AssertCompiles(source);
        }

        /// <summary>
        /// Without the lines that call the host (lr.* in LoadRunner, the console in Visual Studio)
        /// both scripts are the same text.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void LoadRunnerScript_DiffersOnlyInHostCalls(bool proxy)
        {
            var graph = BuildGraph();
            var load_runner = Wrap(proxy ? (ICallFlowScriptGenerator)new LoadRunner_CSharpProxyScriptGenerator(graph) : new LoadRunner_CSharpScriptGenerator(graph));
            var visual_studio = Wrap(proxy ? (ICallFlowScriptGenerator)new VisualStudioTest_CSharpProxyScriptGenerator(graph) : new VisualStudio_CSharpScriptGenerator(graph));

            // The generators end lines with CRLF, so splitting on it gives one entry per script
            // line.
            var lr_lines = load_runner.Split(new[] { "\r\n" }, StringSplitOptions.None);
            var vs_lines = visual_studio.Split(new[] { "\r\n" }, StringSplitOptions.None);
            // Proxy scripts declare a CallFlowContextProxy, and plain ones a CallFlowContext.
            var context = proxy ? "CallFlowContextProxy" : "CallFlowContext";

            // The LoadRunner context takes the master host name from lr, and the Visual Studio one
            // takes null; these lines are then excluded from the comparison.
            Assert.Contains(string.Format("\t\t\t\t{0} context = new {0}( \"{1}\", lr.get_master_host_name() );", context, GraphPath.Replace(@"\", @"\\")), lr_lines);
            Assert.Contains(string.Format("\t\t\t\t{0} context = new {0}( \"{1}\", null );", context, GraphPath.Replace(@"\", @"\\")), vs_lines);
            // Dropping the Visual Studio console lines and the LoadRunner lines that use lr leaves
            // two identical sequences, order included. The wrapper's own Console.WriteLine prints
            // error, not e, so it stays in both.
            Assert.Equal(vs_lines.Where(l => !l.Contains("Console.WriteLine( e.ToString() )") && !l.Contains("context = new ")),
                         lr_lines.Where(l => !l.Contains("lr.")));
        }

        /// <summary>
        /// One declaration and one Invoke line per step, each in Java.
        /// </summary>
        [Fact]
        public void JavaScript_HasOneLinePerStep()
        {
            // Everything is generated at level 0, so the lines carry no indentation and can be
            // matched exactly.
            var generator = new Simple_JavaScriptGenerator(BuildGraph());
            var code = new StringBuilder();
            generator.GenerateContextDeclaration(0, GraphPath, code);
            generator.GenerateLoggingCode(0, code);
            generator.GenerateActionDeclarations(0, code);
            generator.GenerateActionInvocations(0, code);
            generator.GenerateContextTearDown(0, code);
            var lines = code.ToString().Split(new[] { "\r\n" }, StringSplitOptions.None);

            // Talk variables are numbered by position among the talk steps, so the enum's n-th
            // value becomes talk_n; the extra WaitForPrompts step added after all of them is
            // expected as talk_17.
            var talk = new Func<TalkType, string>(t => "talk_" + (Array.IndexOf(Enum.GetValues(typeof(TalkType)), t) + 1));
            var expected = new[]
            {
                "CallFlowContext context = new CallFlowContext( \"C:\\\\Users\\\\me\\\\Project\\\\CallFlowGraphs\\\\Flow1.brivevio\", null );",
                "context.SubscribeToMetricAvailableEvent((key, value, node_name) -> System.out.printf(\"%s : %f\", key, value));",
                "Register register_1 = new Register( context, 10 );",
                "MakeCall make_call_1 = new MakeCall( \"100\", \"out\", context, 15, true, \"C:\\\\rec\\\\whole\" );",
                "WaitForAnswer wait_for_answer_1 = new WaitForAnswer( \"out\", context, 15 );",
                "WaitForCall wait_for_call_1 = new WaitForCall( \"in\", context, 15, \"C:\\\\rec\\\\in\" );",
                "Answer answer_1 = new Answer( \"in\", context, 15 );",
                "Talk " + talk(TalkType.TextToSpeech) + " = Talk.CreateTextToSpeech( \"out\", context, 15, \"Say \\\"hi\\\" \\\\ bye\\r\\n\\tthen more\", \"voice\", 0, 100 );",
                "Talk talk_17 = Talk.CreateWaitForPrompts( \"out\", context, 15, \"C:\\\\rec\\\\talk.wav\", java.util.Arrays.asList( \"C:\\\\pat\\\\a.wav\", \"C:\\\\pat\\\\b.wav\" ), 75 );",
                "WaitForPromptsInvokeResult talk_17_result = ( WaitForPromptsInvokeResult )talk_17.Invoke();",
                "Talk " + talk(TalkType.WaitForSound) + " = Talk.CreateWaitForSound( \"out\", context, 15, \"C:\\\\rec\\\\talk.wav\", 5 );",
                "Talk " + talk(TalkType.DTMFSender) + " = Talk.CreateDTMFSender( \"out\", context, 15, false, \"123\", 250, 50 );",
                "Talk " + talk(TalkType.AudioPlayer) + " = null; // not implemented yet",
                "Hold hold_1 = new Hold( \"out\", context, 15 );",
                "Unhold unhold_1 = new Unhold( \"out\", context, 15 );",
                "WaitDuration wait_duration_1 = new WaitDuration( context, 15 );",
                "Sms sms_1 = new Sms( \"555\", \"hello\", context, 15 );",
                "Hangup hang_up_1 = new Hangup( \"out\", context, 15 );",
                "WaitForHangup wait_for_hangup_1 = new WaitForHangup( \"in\", context, 15 );",
                "sms_1.Invoke();",
                "context.Close();",
            };
            // Each expected line must appear somewhere, in any order.
            foreach (var line in expected)
            {
                Assert.Contains(line, lines);
            }
            // There must be as many Invoke lines as steps.
            Assert.Equal(generator.Graph.Count(), lines.Count(l => l.EndsWith(".Invoke();")));
            // Each step has exactly one Invoke line, either plain or with a cast prefix ending in
            // " )", as in the WaitForPrompts result line.
            Assert.All(generator.Graph, f => Assert.Single(lines, l => l == generator.GetVariableName(f) + ".Invoke();" || l.EndsWith(" )" + generator.GetVariableName(f) + ".Invoke();")));
        }
    }
}
