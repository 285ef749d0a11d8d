using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using CallFlowFramework;
using CallFlowFramework.Factories;
using CallFlowFramework.TelephonyConfigurations;
using Xunit;

namespace CallFlow.Tests
{
    public class CallFlowGraphTests
    {
        /// <summary>
        /// Builds a graph with one factory of each of the twelve step types and with every setting
        /// moved off its default. A round trip that drops or misreads any attribute then shows up
        /// as a property mismatch.
        /// </summary>
        static CallFlowGraph _graphWithEveryStep()
        {
            var graph = new CallFlowGraph
            {
                TelephonyType = TelephonyType.Skinny, LineId = "1001", AuthUsername = "user1001", Password = "pw",
                Proxy = "127.0.0.1", Domain = "example.test", StunHost = "127.0.0.1", UseStun = true,
                DeviceId = "SEP0011223344", DeviceType = SkinnyDeviceType.Cisco_7941, UccmAddress = "127.0.0.1",
                UccmPort = 2001, ProvisioningId = Guid.NewGuid(), ProvisioningLineId = "L7",
                LicensingServerIP = "127.0.0.1", LicensingServerPort = 12345,
            };
            graph.Add(new RegisterFactory { Timeout = TimeSpan.FromSeconds(3) });
            graph.Add(new MakeCallFactory { CallName = "out", Extension = "2002", WholeCallRecordFileNamePrefix = "rec_out", Timeout = TimeSpan.FromSeconds(4.5) });
            graph.Add(new WaitForCallFactory { CallName = "in", WholeCallRecordFileNamePrefix = "rec_in", Timeout = TimeSpan.FromSeconds(20) });
            graph.Add(new AnswerFactory { CallName = "in", Timeout = TimeSpan.FromSeconds(2) });
            graph.Add(new TalkFactory
            {
                CallName = "out", TalkType = TalkType.WaitForPrompts, DTMFSequence = "12#", DTMFPause = TimeSpan.FromMilliseconds(70),
                DTMFSymbolDuration = TimeSpan.FromMilliseconds(120), OutOfBandDTMF = true, TextToSpeechText = "hello",
                TextToSpeechVoiceName = "en", TextToSpeechRate = 3, TextToSpeechVolume = 80, FileNameToSend = "send.wav",
                LoopPlayback = false, FileNameToRecord = "rec.wav", PatternFileName = "p.wav",
                PatternFileNames = new[] { "a.wav", "b.wav" }.ToList(), SilenceDuration = TimeSpan.FromSeconds(7),
                FidelityThreshold = 60, SkipDTMF = true, SkipSilence = true, Timeout = TimeSpan.FromSeconds(30),
            });
            graph.Add(new HoldFactory { CallName = "out" });
            graph.Add(new UnholdFactory { CallName = "out" });
            graph.Add(new WaitForAnswerFactory { CallName = "out" });
            graph.Add(new WaitDurationFactory { Timeout = TimeSpan.FromSeconds(1.25) });
            graph.Add(new HangupFactory { CallName = "out" });
            graph.Add(new WaitForHangupFactory { CallName = "in" });
            graph.Add(new SmsFactory { RemoteNo = "3003", Message = "hi there" });
            return graph;
        }

        /// <summary>
        /// Compares every public, readable, non-indexed instance property. Indexers are skipped
        /// because reading them needs arguments. Capacity reflects how a collection grew, not what
        /// it holds, and Count is asserted separately by the caller.
        /// </summary>
        static void _assertSameProperties(object expected, object actual)
        {
            Assert.Equal(expected.GetType(), actual.GetType());
            foreach (PropertyInfo p in expected.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.GetIndexParameters().Length == 0 && p.Name != "Capacity" && p.Name != "Count"))
            {
                object e = p.GetValue(expected), a = p.GetValue(actual);
                // Lists such as PatternFileNames are compared item by item, because Equals on two
                // list instances compares references. Strings are enumerable too, but they already
                // compare by value.
                if (e is IEnumerable && !(e is string))
                    Assert.Equal(((IEnumerable)e).Cast<object>(), ((IEnumerable)a).Cast<object>());
                else
                    Assert.True(Equals(e, a), string.Format("{0}.{1}: expected '{2}', got '{3}'", expected.GetType().Name, p.Name, e, a));
            }
        }

        [Fact]
        public void Graph_with_every_step_type_loads_back_equal()
        {
            CallFlowGraph graph = _graphWithEveryStep();
            // Guards the fixture itself: if a step type is dropped from it, the round trip below
            // would no longer cover every type.
            Assert.Equal(12, graph.Select(f => f.GetType()).Distinct().Count());

            // Saving to text and parsing it back means the loaded graph shares no XElement with
            // the saved one.
            CallFlowGraph loaded = CallFlowGraph.Deserialize(XElement.Parse(graph.Serialize().ToString()));

            _assertSameProperties(graph, loaded);
            Assert.Equal(graph.Count, loaded.Count);
            for (int i = 0; i < graph.Count; i++)
                _assertSameProperties(graph[i], loaded[i]);
        }

        [Fact]
        public void Graph_with_unset_texts_saves_and_loads_them_as_empty()
        {
            // Null texts come back as empty strings, so loaded settings are never null.
            var graph = new CallFlowGraph { LineId = null, StunHost = null, Password = null };

            CallFlowGraph loaded = CallFlowGraph.Deserialize(graph.Serialize());

            Assert.Equal("", loaded.LineId);
            Assert.Equal("", loaded.StunHost);
            Assert.Equal("", loaded.Password);
        }

        [Fact]
        public void Talk_step_without_talk_type_loads_as_DTMF_sender()
        {
            // The element carries only the type and a call name. Without a TalkType attribute, the
            // step must default to DTMF sending.
            var element = new XElement("CallFlowNodeFactory",
                new XAttribute("ClrType", typeof(TalkFactory).FullName), new XAttribute("CallName", "c"));

            Assert.Equal(TalkType.DTMFSender, new TalkFactory(element).TalkType);
        }
    }
}
