using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using CallFlowFramework;
using CallFlowFramework.Factories;
using CallFlowFramework.ViewModel;
using Xunit;

// The Talk step's editor, loaded from a file (no recording devices or dialogs involved).
public class TalkViewModelTests
{
    [Fact]
    public void TalkLoadedFromAGraphShowsItsSettingsAndReportsItsOwnErrors()
    {
        var graph = new CallFlowGraphViewModel(new CallFlowGraph(), "");
        var factory = new TalkFactory(new XElement("CallFlowNodeFactory",
            new XAttribute("CallName", "Call 1"),
            new XAttribute("TalkType", "WaitForPrompt"),
            new XAttribute("PatternFileName", "prompt.wav"),
            new XAttribute("FileNameToRecord", "rec")));
        var talk = new TalkFactoryViewModel(factory, graph);

        Assert.Equal("Talk - Wait for Prompt", talk.Description);
        var prompt = Assert.IsType<TalkFactoryViewModel.WaitForPromptViewModel>(talk.SelectedTalkTypeViewModel);
        // A file whose length is not known yet shows no length, not one made of TimeSpan.MinValue.
        Assert.Equal("prompt.wav - 00:00:00", prompt.PatternFileCaption);
        var errors = new List<string>();
        Assert.True(talk.Validate(errors), string.Join("; ", errors));

        // Wait for Sound names its own setting in its message.
        talk.SelectedTalkTypeViewModel = talk.TalkTypeViewModels.OfType<TalkFactoryViewModel.WaitForSoundViewModel>().Single();
        Assert.Equal(TalkType.WaitForSound, factory.TalkType);
        var sound = (TalkFactoryViewModel.WaitForSoundViewModel)talk.SelectedTalkTypeViewModel;
        sound.SoundDurationEditorViewModel.ValueUi = "0";
        talk.Commit();
        Assert.False(talk.Validate(errors));
        Assert.Equal(new[] { "Talk - Wait for Sound Node :  Sound Duration must be a valid positive integer" }, errors);
    }
}
