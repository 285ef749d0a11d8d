using System;
using System.Linq;
using System.Xml.Linq;
using CallFlowFramework;
using CallFlowFramework.Factories;
using CallFlowFramework.TelephonyConfigurations;
using CallFlowFramework.ViewModel;
using CallFlowFramework.ViewModel.TelephonySettings;
using Xunit;

// The editors behind the text boxes of the designer, and the telephony settings areas.
public class EditorViewModelTests
{
    [Fact]
    public void IntEditorCommitsOnlyValidTextAndRollsBack()
    {
        var graph = new CallFlowGraphViewModel(new CallFlowGraph(), "");
        // The new answer step is the first node and opens with a 15-second timeout.
        graph.AnswerCommand.Execute(null);
        var answer = (AnswerFactoryViewModel)graph.NodeFactoryViewModels[0];
        var editor = answer.TimeoutEditorViewModel;
        Assert.Equal(15, editor.Value);

        editor.BeginEditing();
        Assert.True(editor.IsEditing);
        editor.ValueUi = "abc";
        // Invalid text keeps the editor open and changes neither Value nor the factory's timeout.
        editor.CommitEditing();
        Assert.True(editor.IsInvalid);
        Assert.True(editor.IsEditing);
        Assert.Equal("Enter a valid positive integer.", editor.Warning);
        Assert.Equal(15, editor.Value);
        Assert.Equal(TimeSpan.FromSeconds(15), answer.Factory.Timeout);

        editor.ValueUi = "41";
        // Increase works from the text being edited (41), not from the committed Value (15).
        editor.IncreaseCommand.Execute(null);
        Assert.Equal("42", editor.ValueUi);
        editor.CommitEditing();
        Assert.False(editor.IsInvalid);
        Assert.False(editor.IsEditing);
        Assert.Equal(string.Empty, editor.Warning);
        Assert.Equal(42, editor.Value);
        Assert.Equal(TimeSpan.FromSeconds(42), answer.Factory.Timeout);

        // Escape while editing goes back to the text the edit began with.
        editor.BeginEditing();
        editor.ValueUi = "-1";
        editor.RollbackEditing();
        Assert.Equal("42", editor.ValueUi);
        Assert.Equal(42, editor.Value);
        Assert.False(editor.IsEditing);

        // A zero timeout from the file opens the editor invalid, and the step fails validation.
        var zero = new AnswerFactoryViewModel(new AnswerFactory { CallName = "Call 1", Timeout = TimeSpan.Zero }, graph);
        Assert.True(zero.TimeoutEditorViewModel.IsInvalid);
        Assert.True(zero.TimeoutEditorViewModel.IsEditing);
        var errors = new System.Collections.Generic.List<string>();
        Assert.False(zero.Validate(errors));
        // The message contains a double space between the node name and the text.
        Assert.Equal(new[] { "Answer Node :  Timeout must be a positive integer value" }, errors);
    }

    [Fact]
    public void StringEditorWritesValidTextToTheFactoryAndWarnsOnInvalid()
    {
        var graph = new CallFlowGraphViewModel(new CallFlowGraph(), "");
        graph.MakeCallCommand.Execute(null);
        var makeCall = (MakeCallFactoryViewModel)graph.NodeFactoryViewModels[0];
        var factory = (MakeCallFactory)makeCall.Factory;
        var editor = makeCall.CallNameEditorViewModel;
        int modified = 0;
        graph.Modified += (s, e) => modified++;

        editor.ValueUi = "Call 1";
        Assert.Equal("Call 1", editor.Value);
        Assert.Equal("Call 1", factory.CallName);
        Assert.True(modified > 0);

        // Invalid text is not written through, so the factory keeps the last valid name.
        editor.ValueUi = "Call \"1\"";
        Assert.True(editor.IsInvalid);
        Assert.Equal("Invalid symbols", editor.Warning);
        Assert.Equal("Call 1", factory.CallName);
        // 51 characters is one over the 50-character limit.
        editor.ValueUi = new string('x', 51);
        Assert.Equal("No more then 50 characters.", editor.Warning);
        var errors = new System.Collections.Generic.List<string>();
        // Validation follows the editor's invalid state, even though the factory still holds a
        // valid name.
        Assert.False(makeCall.Validate(errors));
        Assert.Contains("Dial Action Node :  Call Name is empty or invalid", errors);

        editor.ValueUi = "Call 2";
        editor.CommitEditing();
        Assert.False(editor.IsInvalid);
        Assert.Equal(string.Empty, editor.Warning);
        Assert.Equal("Call 2", factory.CallName);

        // Value set from code shows the text without writing back to the factory.
        editor.Value = "Call 3";
        Assert.Equal("Call 3", editor.ValueUi);
        Assert.Equal("Call 2", factory.CallName);

        // An invalid name from the file opens the editor invalid.
        var loaded = new MakeCallFactoryViewModel(new MakeCallFactory { CallName = "a\\b" }, graph);
        Assert.True(loaded.CallNameEditorViewModel.IsInvalid);
        Assert.Equal("a\\b", loaded.CallNameEditorViewModel.ValueUi);
    }

    [Fact]
    public void TelephonySettingsAreEditedAndWrittenToTheGraph()
    {
        var graph = new CallFlowGraph();
        graph.TelephonyType = TelephonyType.SipProvisioning;
        graph.DeviceType = SkinnyDeviceType.Cisco_7910;
        var vm = new CallFlowGraphViewModel(graph, "");
        int modified = 0;
        vm.Modified += (s, e) => modified++;
        Assert.IsType<SipProvisioningSettingsViewModel>(vm.ActiveSettingsArea);

        var id = Guid.NewGuid();
        var provisioning = (SipProvisioningSettingsViewModel)vm.ActiveSettingsArea;
        provisioning.ProvisioningId = id.ToString();
        provisioning.LineId = "7";
        // Index 0 is the SIP area and index 1 the Skinny area. Values typed into one area stay in
        // place while another is shown.
        vm.SelectedSettingIndex = 0;
        var sip = (SipSettingsViewModel)vm.ActiveSettingsArea;
        sip.LineId = "1001";
        sip.UserName = "alice";
        sip.Password = "secret";
        sip.Domain = "127.0.0.1";
        sip.Proxy = "127.0.0.1:5060";
        sip.Stun = "127.0.0.1";
        sip.UseStun = true;
        vm.SelectedSettingIndex = 1;
        var skinny = (SkinnySettingsViewModel)vm.ActiveSettingsArea;
        Assert.Equal("Cisco 7910", skinny.DeviceTypeName);
        Assert.Contains("Cisco 7960", skinny.DeviceTypeNames);
        skinny.DeviceId = "SEP1";
        skinny.UccmAddress = "127.0.0.1";
        skinny.PortEditorViewModel.ValueUi = "2443";
        skinny.PortEditorViewModel.CommitEditing();
        // Every edit and each of the two telephony type changes.
        Assert.Equal(15, modified);

        var saved = vm.GetGraph();
        Assert.Equal(TelephonyType.Skinny, saved.TelephonyType);
        Assert.Equal(id, saved.ProvisioningId);
        Assert.Equal("7", saved.ProvisioningLineId);
        Assert.Equal(new[] { "1001", "alice", "secret", "127.0.0.1", "127.0.0.1:5060", "127.0.0.1" },
            new[] { saved.LineId, saved.AuthUsername, saved.Password, saved.Domain, saved.Proxy, saved.StunHost });
        Assert.True(saved.UseStun);
        Assert.Equal("SEP1", saved.DeviceId);
        // The device type was never changed in the editor, so the value from the graph is kept.
        Assert.Equal(SkinnyDeviceType.Cisco_7910, saved.DeviceType);
        Assert.Equal("127.0.0.1", saved.UccmAddress);
        Assert.Equal(2443, saved.UccmPort);

        // An unknown device name falls back to the 7960, and an unparsable id is saved empty.
        skinny.DeviceTypeName = "no such phone";
        provisioning.ProvisioningId = "x";
        // The saved telephony type is the one for the area shown last, which here is Skinny.
        saved = vm.GetGraph();
        Assert.Equal(SkinnyDeviceType.Cisco_7960, saved.DeviceType);
        Assert.Equal(Guid.Empty, saved.ProvisioningId);
    }
}
