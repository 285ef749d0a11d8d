/*
 * Tests for CallFlowGraphViewModel. A graph loaded into it yields one step view model per factory,
 * in graph order, and a settings pane chosen by the telephony type. Palette and step commands add,
 * select, reorder and remove steps while raising Modified. Validate collects messages in a fixed
 * order and marks the steps that fail. A graph taken back out with GetGraph, serialized to XML and
 * reloaded gives the same XML. Each test builds its own view model, so the tests share no state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using CallFlowFramework;
using CallFlowFramework.Factories;
using CallFlowFramework.TelephonyConfigurations;
using CallFlowFramework.ViewModel;
using CallFlowFramework.ViewModel.TelephonySettings;
using Xunit;

// The designer's view models run without WPF: they are built from a graph, edited through their
// commands and editors, validated, and turned back into a graph.
public class GraphViewModelTests
{
    /// <summary>
    /// A SIP graph of eleven steps: an outgoing call named Call 1 that is dialled, held, released
    /// and hung up, then an incoming Call 2 that is answered and waited on. The licensing port
    /// 12345 differs from the editor's default, so a test can tell a loaded value from a default
    /// one.
    /// </summary>
    static CallFlowGraph SampleGraph()
    {
        var graph = new CallFlowGraph();
        graph.TelephonyType = TelephonyType.SIP;
        graph.LineId = "1001";
        graph.AuthUsername = "alice";
        graph.Password = "secret";
        graph.Domain = "127.0.0.1";
        graph.Proxy = "127.0.0.1:5060";
        graph.LicensingServerIP = "127.0.0.1";
        graph.LicensingServerPort = 12345;
        graph.Add(new RegisterFactory());
        graph.Add(new MakeCallFactory { CallName = "Call 1", Extension = "2002", Timeout = TimeSpan.FromSeconds(20) });
        graph.Add(new WaitForAnswerFactory { CallName = "Call 1" });
        graph.Add(new HoldFactory { CallName = "Call 1" });
        graph.Add(new UnholdFactory { CallName = "Call 1" });
        graph.Add(new WaitDurationFactory { Timeout = TimeSpan.FromSeconds(3) });
        graph.Add(new SmsFactory { RemoteNo = "2002", Message = "hello" });
        graph.Add(new HangupFactory { CallName = "Call 1" });
        graph.Add(new WaitForCallFactory { CallName = "Call 2" });
        graph.Add(new AnswerFactory { CallName = "Call 2" });
        graph.Add(new WaitForHangupFactory { CallName = "Call 2" });
        return graph;
    }

    [Fact]
    public void BuiltFromAGraphShowsItsStepsAndSettings()
    {
        var vm = new CallFlowGraphViewModel(SampleGraph(), "");

        // The view model types follow the factory order one for one, so index 1 below is the
        // MakeCall step.
        Assert.Equal(
            new[] { typeof(RegisterFactoryViewModel), typeof(MakeCallFactoryViewModel), typeof(WaitForAnswerFactoryViewModel),
                    typeof(HoldFactoryViewModel), typeof(UnHoldFactoryViewModel), typeof(WaitDurationFactoryViewModel),
                    typeof(SmsFactoryViewModel), typeof(HangupFactoryViewModel), typeof(WaitForCallFactoryViewModel),
                    typeof(AnswerFactoryViewModel), typeof(WaitForHangupFactoryViewModel) },
            vm.NodeFactoryViewModels.Select(n => n.GetType()).ToArray());
        var makeCall = (MakeCallFactoryViewModel)vm.NodeFactoryViewModels[1];
        Assert.Equal("Call 1", makeCall.CallNameEditorViewModel.Value);
        Assert.Equal("2002", makeCall.ExtensionEditorViewModel.Value);
        // The 20-second TimeSpan appears in the editor as the whole number 20.
        Assert.Equal(20, makeCall.TimeoutEditorViewModel.Value);

        // Index 0 selects the SIP pane. The other tests show that 1 gives the Skinny pane, 2 the
        // SIP provisioning pane, and 3 throws.
        Assert.Equal(0, vm.SelectedSettingIndex);
        var sip = Assert.IsType<SipSettingsViewModel>(vm.ActiveSettingsArea);
        Assert.Equal("1001", sip.LineId);
        Assert.Equal("alice", sip.UserName);
        Assert.Equal("secret", sip.Password);

        // The licensing-port editor shows the port the file holds, not the default 11010.
        Assert.Equal(12345, vm.LicensingServerPort);
        Assert.Equal(12345, vm.LicensingServerPortViewModel.Value);
        // ValueUi is the text form of the same port, and GetGraph writes the port back unchanged.
        Assert.Equal("12345", vm.LicensingServerPortViewModel.ValueUi);
        Assert.Equal(12345, vm.GetGraph().LicensingServerPort);
    }

    [Fact]
    public void EachPaletteEntryButTalkAddsItsStep()
    {
        // Starting from an empty graph makes the resulting step list exactly the palette's
        // entries, in palette order.
        var vm = new CallFlowGraphViewModel(new CallFlowGraph(), "");
        int modified = 0;
        vm.Modified += (s, e) => modified++;

        // The Talk entry is left out of this test.
        var entries = vm.Constructors.Where(c => c.NodeType != NodeType.Talk).ToList();
        foreach (var entry in entries)
            entry.CreateNewFactoryViewModelCommand.Execute(null);

        // Descriptions come out in palette order, which differs from SampleGraph's order; for
        // example, Answer is second here.
        Assert.Equal(
            new[] { "Register", "Answer", "Dial Action", "SMS", "Hang up", "Hold Action", "Unhold Action",
                    "Wait Action", "Wait for Call", "Answered Event", "Wait for Hang up" },
            vm.NodeFactoryViewModels.Select(n => n.Description).ToArray());
        // Modified fires once for each added step.
        Assert.Equal(entries.Count, modified);
        Assert.False(vm.IsEmpty);
        Assert.All(vm.NodeFactoryViewModels, n => Assert.Same(vm, n.Owner));
    }

    [Fact]
    public void StepsAreSelectedMovedAndRemoved()
    {
        var vm = new CallFlowGraphViewModel(new CallFlowGraph(), "");
        // The three commands append in call order, giving register, makeCall and hangup at indices
        // 0 to 2.
        vm.RegisterCommand.Execute(null);
        vm.MakeCallCommand.Execute(null);
        vm.HangupCommand.Execute(null);
        var register = vm.NodeFactoryViewModels[0];
        var makeCall = vm.NodeFactoryViewModels[1];
        var hangup = vm.NodeFactoryViewModels[2];

        Assert.False(vm.IsNodeFactoryViewModelSelected);
        makeCall.Select.Execute(null);
        Assert.Same(makeCall, vm.SelectedNodeFactoryViewModel);
        // Selecting a second step clears the first, so exactly one step is selected at a time.
        hangup.Select.Execute(null);
        Assert.Same(hangup, vm.SelectedNodeFactoryViewModel);
        Assert.Single(vm.NodeFactoryViewModels, n => n.IsSelected);

        // MoveUp swaps a step with the one above it: makeCall moves from index 1 to index 0.
        makeCall.MoveUp.Execute(null);
        Assert.Equal(new[] { makeCall, register, hangup }, vm.NodeFactoryViewModels.ToArray());
        // Moving the top step up or the bottom step down leaves the order as it is.
        makeCall.MoveUp.Execute(null);
        hangup.MoveDown.Execute(null);
        Assert.Equal(new[] { makeCall, register, hangup }, vm.NodeFactoryViewModels.ToArray());
        // register at index 1 swaps with hangup at index 2.
        register.MoveDown.Execute(null);
        Assert.Equal(new[] { makeCall, hangup, register }, vm.NodeFactoryViewModels.ToArray());

        // Removing the selected step also clears the selection.
        hangup.Remove.Execute(null);
        Assert.Equal(new[] { makeCall, register }, vm.NodeFactoryViewModels.ToArray());
        Assert.False(vm.IsNodeFactoryViewModelSelected);

        // A removed step no longer reaches the graph: neither its edits nor its selection.
        int modified = 0;
        // The handler is subscribed after the removal, so the count holds only the edits made
        // below.
        vm.Modified += (s, e) => modified++;
        ((HangupFactoryViewModel)hangup).CallNameEditorViewModel.ValueUi = "Call 9";
        hangup.Select.Execute(null);
        Assert.Equal(0, modified);
        Assert.False(vm.IsNodeFactoryViewModelSelected);
        ((MakeCallFactoryViewModel)makeCall).CallNameEditorViewModel.ValueUi = "Call 9";
        // A text editor's ValueUi change reaches the graph at once, with no CommitEditing call.
        Assert.True(modified > 0);

        // GetGraph follows the final order and leaves out the removed HangupFactory.
        Assert.Equal(new[] { typeof(MakeCallFactory), typeof(RegisterFactory) }, vm.GetGraph().Select(f => f.GetType()).ToArray());
    }

    [Fact]
    public void ValidateReportsEverySipAndStepError()
    {
        List<string> errors;
        // A graph with no steps validates even with blank SIP settings; the next graph shows those
        // same blanks are reported once steps exist.
        var empty = new CallFlowGraphViewModel(new CallFlowGraph(), "");
        Assert.True(empty.Validate(out errors));
        Assert.Empty(errors);

        var graph = new CallFlowGraph();
        graph.LicensingServerIP = "not an address";
        graph.Add(new RegisterFactory());
        // The empty call name and extension fail the MakeCall checks, and the timeout is set to 0
        // below.
        graph.Add(new MakeCallFactory { CallName = "", Extension = "" });
        var vm = new CallFlowGraphViewModel(graph, "");
        var makeCall = (MakeCallFactoryViewModel)vm.NodeFactoryViewModels[1];
        // Numeric editors are committed with CommitEditing after their text is set; here this
        // gives a zero timeout.
        makeCall.TimeoutEditorViewModel.ValueUi = "0";
        makeCall.TimeoutEditorViewModel.CommitEditing();

        Assert.False(vm.Validate(out errors));
        // Messages come in a fixed order: the licensing address first, then the active settings
        // pane, then each step's errors prefixed by its description and " Node :  ".
        Assert.Equal(new[]
        {
            "BRIVEVIO Licensing Server IP address is invalid",
            "Domain is empty",
            "Line ID is empty",
            "User Name is empty",
            "Dial Action Node :  Call Name is empty or invalid",
            "Dial Action Node :  Timeout must be a positive integer value",
            "Dial Action Node :  Extension is empty or invalid",
        }, errors);
        // Validate marks only the steps with errors: Register has none, while MakeCall has three.
        Assert.False(vm.NodeFactoryViewModels[0].IsInvalid);
        Assert.True(makeCall.IsInvalid);

        // Mended, the same view model validates and clears the step's mark.
        vm.LicensingServerIP = "127.0.0.1";
        // The SIP pane is active even though the graph never set TelephonyType.
        var sip = (SipSettingsViewModel)vm.ActiveSettingsArea;
        sip.Domain = "127.0.0.1";
        sip.LineId = "1001";
        sip.UserName = "alice";
        makeCall.CallNameEditorViewModel.ValueUi = "Call 1";
        makeCall.ExtensionEditorViewModel.ValueUi = "2002";
        makeCall.TimeoutEditorViewModel.ValueUi = "30";
        makeCall.TimeoutEditorViewModel.CommitEditing();
        // The joined messages are passed so that a failure shows which check still fails.
        Assert.True(vm.Validate(out errors), string.Join("; ", errors));
        // Validating again clears IsInvalid on the step.
        Assert.False(makeCall.IsInvalid);
    }

    [Fact]
    public void ValidateChecksTheSkinnyAndProvisioningSettings()
    {
        List<string> errors;
        var graph = new CallFlowGraph();
        // The empty UccmAddress yields both the empty-address message and the invalid-address
        // message below.
        graph.TelephonyType = TelephonyType.Skinny;
        graph.UccmAddress = "";
        // WaitDuration comes before Register here, which triggers the registration-order message
        // for Skinny graphs.
        graph.Add(new WaitDurationFactory());
        graph.Add(new RegisterFactory());
        var vm = new CallFlowGraphViewModel(graph, "");
        var skinny = Assert.IsType<SkinnySettingsViewModel>(vm.ActiveSettingsArea);
        // 70000 is above the largest port, 65535. The editor warns as soon as the value is
        // committed, and Validate also reports the port.
        skinny.PortEditorViewModel.ValueUi = "70000";
        skinny.PortEditorViewModel.CommitEditing();
        Assert.Equal("Port number must less than 65536.", skinny.PortEditorViewModel.Warning);

        Assert.False(vm.Validate(out errors));
        Assert.Equal(new[]
        {
            "Device Id is empty",
            "UCCM Address is empty",
            "UCCM IP Address is invalid",
            "UCCM Port is invalid",
            "Registration must be the first step for Cisco scenarios",
        }, errors);

        // Switching to the provisioning pane drops all the Skinny messages, the registration-order
        // one included, so only the selected pane's rules are checked.
        vm.SelectedSettingIndex = 2;
        Assert.IsType<SipProvisioningSettingsViewModel>(vm.ActiveSettingsArea);
        var provisioning = (SipProvisioningSettingsViewModel)vm.ActiveSettingsArea;
        provisioning.ProvisioningId = "not a guid";
        Assert.False(vm.Validate(out errors));
        Assert.Equal(new[] { "Provisioning Id is empty or invalid", "LineId is empty" }, errors);
        // Assert.Throws requires exactly System.Exception, not a subtype.
        Assert.Throws<Exception>(() => vm.SelectedSettingIndex = 3);
    }

    [Fact]
    public void GraphSavedAndLoadedGivesAnEqualViewModel()
    {
        // Indices follow SampleGraph: 1 is MakeCall, 5 is WaitDuration and 6 is Sms.
        var first = new CallFlowGraphViewModel(SampleGraph(), "");
        // Edits made through the editors and settings are part of what is saved.
        ((SmsFactoryViewModel)first.NodeFactoryViewModels[6]).MessageEditorViewModel.ValueUi = "edited";
        ((WaitDurationFactoryViewModel)first.NodeFactoryViewModels[5]).DurationEditorViewModel.ValueUi = "7";
        ((WaitDurationFactoryViewModel)first.NodeFactoryViewModels[5]).DurationEditorViewModel.CommitEditing();
        ((MakeCallFactoryViewModel)first.NodeFactoryViewModels[1]).CallParametersViewModel.WholeCallRecordFileNamePrefix = "rec";
        // Switching to index 1 makes the graph Skinny, and the Skinny fields are then filled so
        // that all of them must survive the save.
        first.SelectedSettingIndex = 1;
        var skinny = (SkinnySettingsViewModel)first.ActiveSettingsArea;
        skinny.DeviceId = "SEP000000000001";
        skinny.DeviceTypeName = "Cisco 7940";
        skinny.UccmAddress = "127.0.0.1";
        skinny.PortEditorViewModel.ValueUi = "2001";
        skinny.PortEditorViewModel.CommitEditing();

        // The edited graph is serialized to text, then parsed and deserialized into a fresh view
        // model, as saving and reopening a file does.
        string saved = first.GetGraph().Serialize().ToString();
        var second = new CallFlowGraphViewModel(CallFlowGraph.Deserialize(XElement.Parse(saved)), "");

        // Serializing the reloaded graph gives the same text, so nothing is lost or reordered.
        Assert.Equal(saved, second.GetGraph().Serialize().ToString());
        Assert.Equal(first.NodeFactoryViewModels.Select(n => n.Description), second.NodeFactoryViewModels.Select(n => n.Description));
        Assert.Equal(first.NodeFactoryViewModels.Select(n => n.TimeoutSec), second.NodeFactoryViewModels.Select(n => n.TimeoutSec));
        Assert.Equal("edited", ((SmsFactoryViewModel)second.NodeFactoryViewModels[6]).MessageEditorViewModel.Value);
        Assert.Equal(7, ((WaitDurationFactoryViewModel)second.NodeFactoryViewModels[5]).DurationEditorViewModel.Value);
        // The prefix set through the property is read back through its editor.
        Assert.Equal("rec", ((MakeCallFactoryViewModel)second.NodeFactoryViewModels[1]).CallParametersViewModel.WholeCallRecordFileNamePrefixEditor.Value);
        Assert.Equal(1, second.SelectedSettingIndex);
        var loaded = (SkinnySettingsViewModel)second.ActiveSettingsArea;
        Assert.Equal("SEP000000000001", loaded.DeviceId);
        Assert.Equal("Cisco 7940", loaded.DeviceTypeName);
        Assert.Equal(2001, loaded.PortEditorViewModel.Value);
        // The licensing port from SampleGraph was never edited, and it still survives the save.
        Assert.Equal(12345, second.LicensingServerPortViewModel.Value);
    }
}
