/*
 * Stores the text, voice name, rate, volume and stop flag along with the dispatcher, and passes
 * them unchanged to a new TextToSpeechSource on each CreateSource call. Nothing is synthesized
 * until that source's SetStartCondition runs.
 */
using BuildingBlocksForThreadedDesigns;

namespace RtpStack.Audio.MediaSource
{
    public class TextToSpeechSourceSpecification : IMediaSourceSpecification
    {
        private IDispatcher _dispatcher;
        private string _text;
        private string _voiceName;
        private int _rate;
        private int _volume;
        private bool _stopOnTextEnd;

        public IMediaSource CreateSource()
        {
            return new TextToSpeechSource(_dispatcher, _text, _voiceName, _rate, _volume, _stopOnTextEnd);
        }
        
        public TextToSpeechSourceSpecification(IDispatcher dispatcher, string text, string voice_name, int rate, int volume, bool stop_on_text_end = true) 
        {
            _dispatcher = dispatcher;
            _text = text;
            _voiceName = voice_name;
            _rate = rate;
            _volume = volume;
            _stopOnTextEnd = stop_on_text_end;
        }
    }
}
