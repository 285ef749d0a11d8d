/*
 * Edits one talk node of a call-flow graph. The outer view model owns the call name and timeout
 * editors and a fixed list of fourteen talk-type view models. Those talk types read and write
 * their settings directly in the same Factories.TalkFactory, so values survive a change of the
 * selected type. Choosing a type stores its TalkType in the factory and changes Description, which
 * prefixes each validation message; Commit uses reflection to commit the selected type's string
 * and int editors, and Validate collects messages into the caller's list. Types that need audio
 * copy chosen WAV files into the script folder or open RecordFileViewModel, which records into or
 * loads a WaveBuffer shared by capture and playback and draws it through WaveformViewModel and
 * DrawableSample bars.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;
using CallFlowFramework.Dialogs;
using System.Timers;
using CallFlowFramework.ViewModel;
using CallFlowFramework.Infrastructure;
using CallFlowFramework.Media;
using BuildingBlocksForThreadedDesigns;
using BuildingBlocksForThreadedDesigns.General;
using BuildingBlocksForThreadedDesigns.Extensions;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using NAudio.Wave;
using System.Windows.Threading;
using CallFlowFramework.Controls;
using System.Speech.Synthesis;
using CallFlowFramework.Extensions;
using WaveBuffer = CallFlowFramework.Media.WaveBuffer;

namespace CallFlowFramework.ViewModel
{
    /// <summary>
    /// Holds the settings of one talk node. The call name and timeout are edited here; every other
    /// setting belongs to whichever TalkTypeViewModel is selected. The nested talk types read and
    /// write their values by casting Factory to Factories.TalkFactory, so the factory is the single
    /// store, and switching the selected type does not clear values the previous type wrote.
    /// </summary>
    public class TalkFactoryViewModel : NodeFactoryViewModel
    {
        #region private members

        /// <summary>
        /// Editor for the call name, built once in _initializeEditorViewModels from the factory's
        /// current CallName; each Changed event writes its Value back through the CallName
        /// property.
        /// </summary>
        private StringEditorViewModel _callNameEditorViewModel;
        /// <summary>
        /// Declared as IntEditorViewModel but holds a TimeoutEditorViewModel; its Changed event
        /// writes Value into TimeoutSec.
        /// </summary>
        private IntEditorViewModel _timeoutEditorViewModel;
        /// <summary>
        /// Filled once by _loadTalkTypes with one instance of each talk type; index 0, the voice
        /// sender, is the fallback selection.
        /// </summary>
        private readonly List<TalkTypeViewModel> _talkTypeViewModels = new List<TalkTypeViewModel>();
        /// <summary>
        /// Read-only view over _talkTypeViewModels handed out through TalkTypeViewModels, so
        /// callers can list the types but cannot add or remove them.
        /// </summary>
        private ReadOnlyCollection<TalkTypeViewModel> _readonlyTalkTypeViewModels;
        /// <summary>
        /// The active talk type. After construction it is never null, because _loadTalkTypes picks
        /// either the factory's type or the first entry.
        /// </summary>
        private TalkTypeViewModel _selectedTalkTypeViewModel = null;
        /// <summary>
        /// The sixteen accepted DTMF symbols: digits, star, hash and the letters A to D in upper
        /// case. _testDTMFSequence upper-cases each input character before looking it up, so
        /// lower-case a to d also pass.
        /// </summary>
        private static List<char> _dtmfDigits = new List<char> { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9', '*', '#', 'A', 'B', 'C', 'D' };

        #endregion private members

        #region constructors

        /// <summary>
        /// Builds the editors before the talk types. Both steps read stored values through Factory,
        /// so they can only run after the base constructor has finished.
        /// </summary>
        public TalkFactoryViewModel(CallFlowGraphViewModel owner)
            : base(owner)
        {
            _initializeEditorViewModels();
            _loadTalkTypes();
        }

        /// <summary>
        /// Runs the same two steps as the other constructor, for a factory passed in by the caller,
        /// so the editors and the selected type start from that factory's stored values.
        /// </summary>
        public TalkFactoryViewModel(CallFlowNodeFactory factory, CallFlowGraphViewModel owner)
            : base(factory, owner)
        {
            _initializeEditorViewModels();
            _loadTalkTypes();
        }

        #endregion constructors

        #region private methods

        /// <summary>
        /// Creates the fourteen talk-type view models and selects the one matching the TalkType
        /// stored in the factory. Each constructor below reads its own settings from the factory at
        /// this point, so the editors they create start with the stored values.
        /// </summary>
        private void _loadTalkTypes()
        {
            // A ReadOnlyCollection wraps the list rather than copying it, so creating it before
            // the Add calls still exposes all fourteen entries.
            _readonlyTalkTypeViewModels = new ReadOnlyCollection<TalkTypeViewModel>(_talkTypeViewModels);
            _talkTypeViewModels.Add(new VoiceSenderViewModel(this));
            _talkTypeViewModels.Add(new VoiceRecorderViewModel(this));
            _talkTypeViewModels.Add(new DTMFSenderViewModel(this));
            _talkTypeViewModels.Add(new DTMFDetectorViewModel(this));
            _talkTypeViewModels.Add(new TextToSpeechViewModel(this));
            _talkTypeViewModels.Add(new WaitForSilenceViewModel(this));
            _talkTypeViewModels.Add(new WaitForSoundViewModel(this));
            _talkTypeViewModels.Add(new WaitForPromptViewModel(this));
            _talkTypeViewModels.Add(new WaitForPrompt2ViewModel(this));
            _talkTypeViewModels.Add(new WaitForPromptsViewModel(this));
            _talkTypeViewModels.Add(new PesqMarkViewModel(this));
            _talkTypeViewModels.Add(new CrossPesqMarkViewModel(this));
            _talkTypeViewModels.Add(new EchoViewModel(this));
            _talkTypeViewModels.Add(new LatencyDetectorViewModel(this));

            // Matches on TalkType equality; if no entry has the factory's type, the first entry is
            // selected instead. The field is set directly rather than through
            // SelectedTalkTypeViewModel, so loading neither raises Modified nor rewrites the
            // factory's TalkType.
            var current = _talkTypeViewModels.FirstOrDefault(vm => vm.TalkType == ((Factories.TalkFactory)Factory).TalkType);
            if (current != null)
                _selectedTalkTypeViewModel = current;
            else
                _selectedTalkTypeViewModel = _talkTypeViewModels[0];

            // Description depends on the selected type, so bindings are told to re-read it once
            // the selection is in place.
            RaisePropertyChanged("Description");
        }

        /// <summary>
        /// Creates the call-name and timeout editors, seeded from the node's current values, and
        /// subscribes each one to write its Value back into the node when it reports Changed.
        /// </summary>
        private void _initializeEditorViewModels()
        {
            _callNameEditorViewModel = new StringEditorViewModel(
                                 1000,
                                 CallName,
                                 (value) =>
                                 {
                                     // Rejects a backslash or a double quote anywhere in the name
                                     // first, then names over 50 characters; an empty return means
                                     // the value is accepted. For example "Call 1" passes, while
                                     // any name holding a quote returns "Invalid symbols". An
                                     // empty name passes here and is caught by Validate.
                                     if (value.Contains("\\") || value.Contains("\""))
                                         return "Invalid symbols";
                                     if (value.Length > 50)
                                         return "No more then 50 characters.";
                                     return string.Empty;
                                 },
                                 "<e.g. Call 1>"
                                 );

            // Assigning through the CallName property rather than the factory makes the node raise
            // Modified on each accepted edit.
            _callNameEditorViewModel.Changed += (s, e) => CallName = _callNameEditorViewModel.Value;

            // The timeout passes through the base class's TimeoutSec property in both directions:
            // it is read to seed the editor and written back on Changed.
            _timeoutEditorViewModel = new TimeoutEditorViewModel(TimeoutSec);
            _timeoutEditorViewModel.Changed += (s, e) => TimeoutSec = _timeoutEditorViewModel.Value;
        }

        /// <summary>
        /// Returns false at the first character that is not one of the sixteen DTMF symbols after
        /// upper-casing, and true otherwise. For "12#a" the loop checks '1', '2', '#' and 'A' and
        /// returns true; for "12E" it stops at 'E' and returns false. An empty string returns true
        /// because the loop never runs, and the Validate methods report emptiness separately.
        /// </summary>
        private static bool _testDTMFSequence(string dtmf_sequence)
        {
            for (int i = 0; i < dtmf_sequence.Length; i++)
            {
                if (!_dtmfDigits.Contains(char.ToUpper(dtmf_sequence[i])))
                    return false;
            }

            return true;
        }

        #endregion private methods

        #region protected methods

        /// <summary>
        /// Supplies the default factory for this node type. It must be a Factories.TalkFactory,
        /// because every property in this file casts Factory to that type.
        /// </summary>
        protected override CallFlowNodeFactory CreateDefaultFactory()
        {
            return new Factories.TalkFactory();
        }

        #endregion protected methods

        #region public methods

        /// <summary>
        /// Pushes pending text from the selected type's editors into their values. Editors are
        /// found by reflection over the type's public properties, so a new editor is committed here
        /// only if it is exposed as a public property whose declared type is exactly
        /// StringEditorViewModel or IntEditorViewModel. The call-name and timeout editors of this
        /// class are not visited.
        /// </summary>
        public override void Commit()
        {
            if (_selectedTalkTypeViewModel != null)
            {
                // GetProperties with no arguments returns the public properties of the runtime
                // type, including inherited ones such as FilenameEditor from TalkTypeViewModel.
                PropertyInfo[] properties = _selectedTalkTypeViewModel.GetType().GetProperties();
                foreach (var property in properties)
                {
                    // Because declared types are compared by FullName, a property declared as a
                    // subclass or base type of the editor does not match, even when it holds an
                    // editor.
                    if (property.PropertyType.FullName == typeof(StringEditorViewModel).FullName)
                    {
                        // The getter can return null, as FilenameEditor does when
                        // InitializeFileNameEditor was never called, so the result of the as-cast
                        // is checked before committing.
                        var stringEditor = property.GetValue(_selectedTalkTypeViewModel, null) as StringEditorViewModel;
                        if (stringEditor != null)
                            stringEditor.CommitEditing();
                    }

                    if (property.PropertyType.FullName == typeof(IntEditorViewModel).FullName)
                    {
                        var intEditor = property.GetValue(_selectedTalkTypeViewModel, null) as IntEditorViewModel;
                        if (intEditor != null)
                            intEditor.CommitEditing();
                    }
                }
            }
        }

        /// <summary>
        /// Appends one message per problem to errors and returns false if any check fails. The
        /// checks do not stop at the first failure, so the caller gets the full list. Each message
        /// starts with Description, for example "Talk - Send DTMF Node :  ...".
        /// </summary>
        public override bool Validate(List<string> errors)
        {
            bool success = true;
            // Fails when the editor reports its text as invalid, or when the stored name is empty
            // or whitespace, which the editor's own validator lets through.
            if (CallNameEditorViewModel.IsInvalid || string.IsNullOrWhiteSpace(CallName))
            {
                success = false;
                errors.Add(Description + " Node :  Call Name is empty or invalid");
            }

            // A stored timeout of zero or less fails even when the editor holds no invalid text.
            if (this.TimeoutEditorViewModel.IsInvalid || TimeoutSec <= 0)
            {
                success = false;
                errors.Add(Description + " Node :  Timeout must be a positive integer value");
            }

            if (SelectedTalkTypeViewModel != null)
            {
                // The selected type adds its own messages; &= keeps a failure from either this
                // method or the type.
                success &= SelectedTalkTypeViewModel.Validate(errors);
            }

            return success;
        }

        #endregion public methods

        #region public properties

        public StringEditorViewModel CallNameEditorViewModel
        {
            get
            {
                return _callNameEditorViewModel;
            }
        }

        /// <summary>
        /// Reads and writes the factory's CallName. The setter raises Modified on every assignment,
        /// even when the value is unchanged.
        /// </summary>
        public string CallName
        {
            get
            {
                return ((Factories.TalkFactory)Factory).CallName;
            }
            set
            {
                ((Factories.TalkFactory)Factory).CallName = value;
                RaiseModified();
            }
        }

        public IntEditorViewModel TimeoutEditorViewModel
        {
            get
            {
                return _timeoutEditorViewModel;
            }
        }

        /// <summary>
        /// Joins a fixed prefix with the selected type's label, giving for example "Talk - Wait for
        /// Silence". It relies on _selectedTalkTypeViewModel being set, which both constructors
        /// ensure.
        /// </summary>
        public override string Description
        {
            get
            {
                return string.Format("Talk - {0}", _selectedTalkTypeViewModel.Description);
            }
        }

        public override string HelpMessage
        {
            get
            {
                return "Is post each that just leaf no. He connection interested so we an sympathize advantages. To said is it shed want do.";
            }
        }

        public ReadOnlyCollection<TalkTypeViewModel> TalkTypeViewModels
        {
            get
            {
                return _readonlyTalkTypeViewModels;
            }
        }

        /// <summary>
        /// Changing the selection marks the node modified and notifies the selection and
        /// Description bindings. It then stores the new type's TalkType in the factory, which is
        /// the value _loadTalkTypes matches against when a view model is built for this factory.
        /// </summary>
        public TalkTypeViewModel SelectedTalkTypeViewModel
        {
            get
            {
                return _selectedTalkTypeViewModel;
            }
            set
            {
                _selectedTalkTypeViewModel = value;
                RaiseModified();
                RaisePropertyChanged("SelectedTalkTypeViewModel");
                RaisePropertyChanged("Description");
                ((Factories.TalkFactory)Factory).TalkType = value.TalkType;
            }
        }

        #endregion public properties

        #region public class TalkTypeViewModel : ViewModelBase

        /// <summary>
        /// Base class for each talk type. It keeps the parent view model, the type tag and the
        /// label, and supplies the optional file-name editor, the WAV format check and the copy
        /// into the script folder. Subclasses store their settings in the parent's factory rather
        /// than in fields, so two types that use the same factory property see each other's values.
        /// </summary>
        public class TalkTypeViewModel : ViewModelBase
        {
            #region protected members

            /// <summary>
            /// The parent view model; subclasses reach Factory, Owner, Description and
            /// RaiseModified through it.
            /// </summary>
            protected readonly TalkFactoryViewModel TalkFactoryViewModel;

            #endregion protected members

            #region private members

            private readonly Factories.TalkType talkType;
            private readonly string description;
            /// <summary>
            /// Stays null unless a subclass calls InitializeFileNameEditor. Validate and Commit
            /// both treat null as a type that has no file-name setting.
            /// </summary>
            private StringEditorViewModel _fileNameEditor = null;
            
            #endregion private members

            #region constructor

            /// <summary>
            /// description becomes this type's label, which the parent's Description embeds and
            /// which therefore appears in every validation message.
            /// </summary>
            internal TalkTypeViewModel(
                TalkFactoryViewModel TalkFactoryViewModel,
                Factories.TalkType talkType, 
                string description)
            {
                this.TalkFactoryViewModel = TalkFactoryViewModel;
                this.talkType = talkType;
                this.description = description;
            }

            /// <summary>
            /// Builds the editor for FileName, which is the factory's FileNameToRecord, seeded with
            /// its current value. A subclass must call this from its constructor for the setting to
            /// exist and be validated.
            /// </summary>
            protected void InitializeFileNameEditor()
            {
                _fileNameEditor = new StringEditorViewModel(
                                 1000,
                                 this.FileName,
                                 (value) =>
                                 {
                                     // The symbol check runs before the length check, so a value
                                     // over 200 characters that also holds a colon reports the
                                     // symbol message. An empty value passes here and is caught by
                                     // Validate.
                                     if (!_validateFileName(value))
                                         return "Invalid symbols in file name.";
                                     if (value.Length > 200)
                                         return "No more then 200 characters.";
                                     return string.Empty;
                                 },
                                 ""
                                 );

                // Writes each accepted value through FileName, which raises Modified on the
                // parent.
                _fileNameEditor.Changed += (s, e) => this.FileName = _fileNameEditor.Value;
            }

            /// <summary>
            /// Returns false if the value contains any of the eight listed characters. For example
            /// "rec:1" fails on the colon, while "rec_1" passes.
            /// </summary>
            private bool _validateFileName(string value)
            {
                string[] invalidFilenameChars = new string[] { @"\", @":", @"*", @"?", @"""", @"<", @">", @"|" };
                foreach (var c in invalidFilenameChars)
                {
                    if (value.Contains(c))
                        return false;
                }

                return true;
            }
            #endregion constructor

            #region public properties
            public StringEditorViewModel FilenameEditor
            {
                get
                {
                    return _fileNameEditor;
                }
            }
            /// <summary>
            /// Shared by every type that calls InitializeFileNameEditor, since all of them read and
            /// write the same factory property.
            /// </summary>
            public string FileName
            {
                get
                {
                    return ((Factories.TalkFactory)TalkFactoryViewModel.Factory).FileNameToRecord;
                }
                set
                {
                    ((Factories.TalkFactory)TalkFactoryViewModel.Factory).FileNameToRecord = value;
                    TalkFactoryViewModel.RaiseModified();
                }
            }
            public Factories.TalkType TalkType { get { return talkType; } }
            /// <summary>
            /// Accepts only 8000 Hz, 16-bit, single-channel PCM. Any other format throws, and the
            /// browse handlers show that exception's message to the user.
            /// </summary>
            private void _testWaveFormat(WaveFormat wave_format)
            {
                if (wave_format.SampleRate != 8000 ||
                    wave_format.BitsPerSample != 16 ||
                    wave_format.Channels != 1 ||
                    wave_format.Encoding != WaveFormatEncoding.Pcm)
                    throw new Exception("Unsupported wav file format");
            }
            public string Description { get { return description; } }
            #endregion public properties



            #region public methods
            /// <summary>
            /// Base check that subclasses extend by calling base.Validate. It applies only when the
            /// file-name editor exists, and then fails if the editor is invalid or FileName is
            /// empty or whitespace. Types without the editor get true.
            /// </summary>
            public virtual bool Validate(List<string> errors)
            {
                bool success = true;
                if (FilenameEditor != null && (FilenameEditor.IsInvalid || string.IsNullOrWhiteSpace(this.FileName)))
                {
                    success = false;
                    errors.Add(TalkFactoryViewModel.Description + " Node :  File Name Prefix is empty or invalid");
                }

                return success;
            }
            #endregion public methods
            #region protected methods

            /// <summary>
            /// Checks that the file exists and has the accepted WAV format, and reads its length
            /// into record_len. It then copies the file into the script folder unless it is already
            /// there, and returns just the file name, so the factory stores a name relative to that
            /// folder. Failures are thrown to the caller, which shows the message.
            /// </summary>
            protected string CopyWavFileToScriptAndGetName(string full_file_name, out TimeSpan record_len)
            {
                if (!File.Exists(full_file_name))
                    throw new FileNotFoundException(string.Format("File {0} not found", full_file_name));
                record_len = TimeSpan.FromSeconds(0);
                // The using block disposes the reader before any copy or delete of the same file
                // is attempted.
                using (var reader = new WaveFileReader(full_file_name))
                {
                    _testWaveFormat(reader.WaveFormat);
                    record_len = reader.TotalTime;
                }
                var file_name = Path.GetFileName(full_file_name);
                // An empty ScriptPath falls back to the process's current directory.
                var script_path = TalkFactoryViewModel.Owner.ScriptPath != "" ? TalkFactoryViewModel.Owner.ScriptPath : Directory.GetCurrentDirectory();
                // Directories are compared as plain strings. When the chosen file already sits in
                // the script folder, nothing is copied. Example: "C:\a\hello.wav" with script path
                // "D:\s" is copied to "D:\s\hello.wav", and "hello.wav" is returned.
                if (Path.GetDirectoryName(full_file_name) != script_path)
                {
                    var new_file_name = Path.Combine(script_path, file_name);
                    // An existing file with the same name is replaced. FileAdded is not raised,
                    // because that name was already present in the folder.
                    if (File.Exists(new_file_name))
                    {
                        File.Delete(new_file_name);
                        File.Copy(full_file_name, new_file_name);
                    }
                    else
                    {
                        // Only a newly created file raises FileAdded on the owner graph; the
                        // folder is created first if it is missing.
                        if (!Directory.Exists(Path.GetDirectoryName(new_file_name)))
                            Directory.CreateDirectory(Path.GetDirectoryName(new_file_name));
                        File.Copy(full_file_name, new_file_name);
                        TalkFactoryViewModel.Owner.RaiseFileAdded(file_name);
                    }
                }
                return file_name;
            }

            #endregion protected methods
        }

        #endregion public class TalkTypeViewModel : ViewModelBase

        #region public class TextToSpeechViewModel : TalkTypeViewModel

        /// <summary>
        /// Settings for speech synthesis: text, voice name, rate and volume, all stored in the
        /// factory. Rate and volume are edited through int editors whose validators use the same
        /// ranges as Validate.
        /// </summary>
        public class TextToSpeechViewModel : TalkTypeViewModel
        {
            #region private members

            private readonly IntEditorViewModel rateEditorViewModel;
            private readonly IntEditorViewModel volumeEditorViewModel;

            #endregion private members

            #region constructor


            internal TextToSpeechViewModel(TalkFactoryViewModel TalkFactoryViewModel)
                : base(TalkFactoryViewModel, Factories.TalkType.TextToSpeech, "Text To Speech")
            {
                // Rate editor seeded from the stored Rate. The validator accepts integers from -10
                // to 10, the range that System.Speech uses for SpeechSynthesizer.Rate.
                rateEditorViewModel = new IntEditorViewModel(
                                                    9,
                                                    Rate,
                                                    (value) =>
                                                    {
                                                        int result;
                                                        if (!int.TryParse(value, out result) || result < -10 || result > 10)
                                                            return "Enter a valid integer value between -10 and 10. Default value is 0.";
                                                        return string.Empty;
                                                    }
                                                    );

                // Writes each accepted value through Rate, which raises Modified.
                rateEditorViewModel.Changed += (s, e) => { Rate = rateEditorViewModel.Value; };

                // Volume editor with the 0 to 100 range that SpeechSynthesizer.Volume uses.
                volumeEditorViewModel = new IntEditorViewModel(
                                                    9,
                                                    Volume,
                                                    (value) =>
                                                    {
                                                        int result;
                                                        if (!int.TryParse(value, out result) || result < 0 || result > 100)
                                                            return "Enter a valid integer value between 0 and 100.";
                                                        return string.Empty;
                                                    }
                                                    );
                volumeEditorViewModel.Changed += (s, e) => { Volume = volumeEditorViewModel.Value; };
            }

            #endregion constructor

            #region public properties

            /// <summary>
            /// The setter writes the text and raises Modified only when the text differs, so
            /// assigning the same text again leaves the node unmodified.
            /// </summary>
            public string Text
            {
                get
                {
                    return ((Factories.TalkFactory)TalkFactoryViewModel.Factory).TextToSpeechText;
                }
                set
                {
                    if (((Factories.TalkFactory)TalkFactoryViewModel.Factory).TextToSpeechText != value)
                    {
                        ((Factories.TalkFactory)TalkFactoryViewModel.Factory).TextToSpeechText = value;
                        TalkFactoryViewModel.RaiseModified();
                    }
                }
            }

            /// <summary>
            /// Builds a new SpeechSynthesizer on each read and returns the names of the voices
            /// installed on this machine, so each read reflects the current system.
            /// </summary>
            public List<string> InstalledVoices
            {
                get
                {
                    var synth = new SpeechSynthesizer();
                    var installed_voices = synth.GetInstalledVoices();
                    return installed_voices.Select(inst_voice => inst_voice.VoiceInfo.Name).ToList();
                }
            }

            /// <summary>
            /// Stored by name. Validate only checks that it is not empty, not that it appears in
            /// InstalledVoices.
            /// </summary>
            public string VoiceName
            {
                get
                {
                    return ((Factories.TalkFactory)TalkFactoryViewModel.Factory).TextToSpeechVoiceName;
                }
                set
                {
                    if (((Factories.TalkFactory)TalkFactoryViewModel.Factory).TextToSpeechVoiceName != value)
                    {
                        ((Factories.TalkFactory)TalkFactoryViewModel.Factory).TextToSpeechVoiceName = value;
                        TalkFactoryViewModel.RaiseModified();
                    }
                }
            }

            public IntEditorViewModel RateEditorViewModel
            {
                get
                {
                    return rateEditorViewModel;
                }
            }

            public int Rate
            {
                get
                {
                    return ((Factories.TalkFactory)TalkFactoryViewModel.Factory).TextToSpeechRate;
                }
                set
                {
                    ((Factories.TalkFactory)TalkFactoryViewModel.Factory).TextToSpeechRate = value;
                    TalkFactoryViewModel.RaiseModified();
                }
            }

            public IntEditorViewModel VolumeEditorViewModel
            {
                get
                {
                    return volumeEditorViewModel;
                }
            }

            public int Volume
            {
                get
                {
                    return ((Factories.TalkFactory)TalkFactoryViewModel.Factory).TextToSpeechVolume;
                }
                set
                {
                    ((Factories.TalkFactory)TalkFactoryViewModel.Factory).TextToSpeechVolume = value;
                    TalkFactoryViewModel.RaiseModified();
                }
            }
            #endregion public properties

            #region public methods

            /// <summary>
            /// Adds four checks to the base file-name check: text and voice must be non-empty, and
            /// rate and volume must be accepted by their editors and also lie in range in the
            /// factory. A stored value outside the range is therefore reported even if it never
            /// passed through the editor.
            /// </summary>
            public override bool Validate(List<string> errors)
            {
                bool success = base.Validate(errors);

                if (string.IsNullOrWhiteSpace(this.Text))
                {
                    success = false;
                    errors.Add(this.TalkFactoryViewModel.Description + " Node :  Text is empty");
                }

                if (string.IsNullOrWhiteSpace(this.VoiceName))
                {
                    success = false;
                    errors.Add(this.TalkFactoryViewModel.Description + " Node :  Voice name is empty");
                }

                if (rateEditorViewModel.IsInvalid || Rate < -10 || Rate > 10)
                {
                    success = false;
                    errors.Add(this.TalkFactoryViewModel.Description + " Node :  Rate must be an integer value between -10 and 10");
                }

                if (volumeEditorViewModel.IsInvalid || Volume < 0 || Volume > 100)
                {
                    success = false;
                    errors.Add(this.TalkFactoryViewModel.Description + " Node :  Volume must be an integer value between 0 and 100");
                }

                return success;
            }
            #endregion public methods
        }

        #endregion public class TextToSpeechViewModel : TalkTypeViewModel

        #region class LatencyDetectorViewModel : TalkTypeViewModel

        /// <summary>
        /// Adds no settings of its own and only tags the node with TalkType.RTTTest. It has no
        /// file-name editor, so the base Validate returns true.
        /// </summary>
        public class LatencyDetectorViewModel : TalkTypeViewModel
        {
            public LatencyDetectorViewModel(TalkFactoryViewModel TalkFactoryViewModel)
                : base(TalkFactoryViewModel, Factories.TalkType.RTTTest, "Latency Detector")
            {
            }
        }

        #endregion class LatencyDetectorViewModel : TalkTypeViewModel

        #region class EchoViewModel : TalkTypeViewModel

        /// <summary>
        /// Has no settings beyond the TalkType.Echo tag, so validation passes at the type level.
        /// </summary>
        public class EchoViewModel : TalkTypeViewModel
        {
            public EchoViewModel(TalkFactoryViewModel TalkFactoryViewModel)
                : base(TalkFactoryViewModel, Factories.TalkType.Echo, "Echo")
            {

            }
        }

        #endregion class EchoViewModel : TalkTypeViewModel

        #region public class CrossPesqMarkViewModel : TalkTypeViewModel

        /// <summary>
        /// Holds a reference WAV file name and a threshold for the Cross PESQ Mark type, plus the
        /// shared file-name setting. The pattern file is either chosen with BrowseCommand or made
        /// with RecordCommand, and both the name and the threshold live in the factory.
        /// </summary>
        public class CrossPesqMarkViewModel : TalkTypeViewModel
        {
            #region private data

            private readonly IDialogService _dialogService;
            #endregion private data

            #region constructor

            public CrossPesqMarkViewModel(
                    TalkFactoryViewModel TalkFactoryViewModel
                ) : base(TalkFactoryViewModel, Factories.TalkType.CrossPESQMark, "Cross PESQ Mark")
            {
                // Reuses the graph's dialog service to show the recorder window.
                _dialogService = TalkFactoryViewModel.Owner.DialogService;
                BrowseCommand = new RelayCommand(_browseExecute);
                RecordCommand = new RelayCommand(_recordExecute);
                // The name is cached in a field so that PatternFilename's setter can detect a
                // change. The length is not stored in the factory and stays zero until a file is
                // browsed or recorded in this session.
                _patternFilename = ((Factories.TalkFactory)TalkFactoryViewModel.Factory).PatternFileName;
                InitializeFileNameEditor();
            }

            #endregion constructor

            #region private members

            private string _patternFilename = string.Empty;
            private TimeSpan _patternFileLen = TimeSpan.Zero;

            /// <summary>
            /// Opens the recorder, preloaded with the current pattern file if it exists in the
            /// script folder. On Ok the length is stored before PatternFilename, so the caption
            /// notification that setter raises already sees the new length. If the name did not
            /// change, no notification is raised.
            /// </summary>
            private void _recordExecute()
            {
                var vm = new RecordFileViewModel(_dialogService, TalkFactoryViewModel.Owner);
                var factory = ((Factories.TalkFactory)TalkFactoryViewModel.Factory);
                // factory.PatternFileName is relative to the script folder, matching what
                // CopyWavFileToScriptAndGetName returns.
                var fn = Path.Combine(TalkFactoryViewModel.Owner.ScriptPath, factory.PatternFileName);
                if (File.Exists(fn))
                {
                    vm.LoadWavFile(fn);
                }

                // DialogResult is read after Show returns; any result other than Ok leaves the
                // stored pattern untouched.
                _dialogService.Show(vm);
                if (vm.DialogResult == RecordFileViewModelDialogResult.Ok)
                {
                    _patternFileLen = vm.FileLen;
                    PatternFilename = vm.Filename;
                }
            }

            /// <summary>
            /// Lets the user pick one WAV file, copies it into the script folder and stores the
            /// returned name. Format or IO errors are shown in a message box, and the stored name
            /// keeps its old value.
            /// </summary>
            private void _browseExecute()
            {
                var dialog = new OpenFileDialog();
                dialog.Filter = "Windows audio file (wav) (*.wav)|*.wav";
                var result = dialog.ShowDialog();
                if (result.HasValue && result.Value)
                {
                    try
                    {
                        // The out argument writes the length straight into _patternFileLen.
                        PatternFilename = CopyWavFileToScriptAndGetName(dialog.FileName, out _patternFileLen);
                    }
                    catch (Exception e)
                    {
                        MessageBox.Show(e.Message);
                    }
                }
            }
           
            #endregion private members



            #region public properties

            /// <summary>
            /// The factory's FidelityThreshold, which the PESQ and prompt types also read and
            /// write.
            /// </summary>
            public int Threshold
            {
                get
                {
                    return ((Factories.TalkFactory)TalkFactoryViewModel.Factory).FidelityThreshold;
                }
                set
                {
                    ((Factories.TalkFactory)TalkFactoryViewModel.Factory).FidelityThreshold = value;
                    TalkFactoryViewModel.RaiseModified();
                }
            }

            /// <summary>
            /// The setter is private, so only the browse and record handlers change the name. On a
            /// change it updates the factory, marks the node modified and refreshes the two
            /// bindings derived from the name.
            /// </summary>
            public string PatternFilename
            {
                get
                {
                    return _patternFilename;
                }
                private set
                {
                    if (_patternFilename != value)
                    {
                        ((Factories.TalkFactory)TalkFactoryViewModel.Factory).PatternFileName = value;
                        _patternFilename = value;
                        TalkFactoryViewModel.RaiseModified();
                        RaisePropertyChanged("IsPatternFilenameEmpty");
                        RaisePropertyChanged("PatternFileCaption");
                    }
                }
            }

            /// <summary>
            /// True when the name is empty or contains only whitespace.
            /// </summary>
            public bool IsPatternFilenameEmpty
            {
                get
                {
                    return _patternFilename.Trim() == string.Empty;
                }
            }

            /// <summary>
            /// Shows the name and the length as hours, minutes and seconds; for example, a
            /// 75-second file gives "beep.wav - 00:01:15".
            /// </summary>
            public string PatternFileCaption
            {
                get
                {
                    return string.Format("{0} - {1}", _patternFilename, _patternFileLen.ToString(@"hh\:mm\:ss"));
                }
            }

            public RelayCommand BrowseCommand { get; private set; }
            public RelayCommand RecordCommand { get; private set; }

            #endregion public properties
            /// <summary>
            /// On top of the base check, the threshold must be between 1 and 100 and a pattern file
            /// must be set.
            /// </summary>
            public override bool Validate(List<string> errors)
            {
                bool success = base.Validate(errors);
                if (Threshold < 1 || Threshold > 100)
                {
                    success = false;
                    errors.Add(TalkFactoryViewModel.Description + " Node :  Threshold must be an integer value between 1 and 100");
                }
                if (string.IsNullOrWhiteSpace(PatternFilename))
                {
                    success = false;
                    errors.Add(TalkFactoryViewModel.Description + " Node :  Pattern file name is empty");
                }

                return success;
            }
        }

        #endregion public class CrossPesqMarkViewModel : TalkTypeViewModel

        #region public class PesqMarkViewModel : TalkTypeViewModel

        /// <summary>
        /// Same pattern-file workflow as CrossPesqMarkViewModel, but tagged TalkType.PESQMark. Both
        /// types read and write the factory's PatternFileName and FidelityThreshold, so switching
        /// between them keeps the chosen file and threshold.
        /// </summary>
        public class PesqMarkViewModel : TalkTypeViewModel
        {
            #region private data

            private readonly IDialogService _dialogService;
            #endregion private data

            #region constructor

            public PesqMarkViewModel(
                    TalkFactoryViewModel TalkFactoryViewModel
                ) : base(TalkFactoryViewModel, Factories.TalkType.PESQMark, "PESQ Mark")
            {
                // Uses the graph's dialog service to show the recorder window.
                _dialogService = TalkFactoryViewModel.Owner.DialogService;
                BrowseCommand = new RelayCommand(_browseExecute);
                RecordCommand = new RelayCommand(_recordExecute);
                // Seeds the cached name from the factory. No length is known yet, so the caption
                // shows 00:00:00 until a file is chosen or recorded.
                _patternFilename = ((Factories.TalkFactory)TalkFactoryViewModel.Factory).PatternFileName;
                InitializeFileNameEditor();
            }

            #endregion constructor

            #region private members

            private string _patternFilename = string.Empty;
            private TimeSpan _patternFileLen = TimeSpan.Zero;

            /// <summary>
            /// Preloads the recorder with the stored pattern file from the script folder if
            /// present. On Ok the length is stored first and then the name, so the caption update
            /// sees both.
            /// </summary>
            private void _recordExecute()
            {
                var vm = new RecordFileViewModel(_dialogService, TalkFactoryViewModel.Owner);
                var factory = ((Factories.TalkFactory)TalkFactoryViewModel.Factory);
                var fn = Path.Combine(TalkFactoryViewModel.Owner.ScriptPath, factory.PatternFileName);
                if (File.Exists(fn))
                {
                    vm.LoadWavFile(fn);
                }
               
                _dialogService.Show(vm);
                if (vm.DialogResult == RecordFileViewModelDialogResult.Ok)
                {
                    _patternFileLen = vm.FileLen;
                    PatternFilename = vm.Filename;
                }
            }

            /// <summary>
            /// Single-file WAV picker. The file is checked and copied by
            /// CopyWavFileToScriptAndGetName, and any exception is reported in a message box.
            /// </summary>
            private void _browseExecute()
            {
                var dialog = new OpenFileDialog();
                dialog.Filter = "Windows audio file (wav) (*.wav)|*.wav";
                var result = dialog.ShowDialog();
                if (result.HasValue && result.Value)
                {
                    try
                    {
                        PatternFilename = CopyWavFileToScriptAndGetName(dialog.FileName, out _patternFileLen);
                    }
                    catch (Exception e)
                    {
                        MessageBox.Show(e.Message);
                    }
                }
            }
            #endregion private members



            #region public properties

            public int Threshold
            {
                get
                {
                    return ((Factories.TalkFactory)TalkFactoryViewModel.Factory).FidelityThreshold;
                }
                set
                {
                    ((Factories.TalkFactory)TalkFactoryViewModel.Factory).FidelityThreshold = value;
                    TalkFactoryViewModel.RaiseModified();
                }
            }

            /// <summary>
            /// A change goes to the factory first, then to the cache, then to the notifications.
            /// </summary>
            public string PatternFilename
            {
                get
                {
                    return _patternFilename;
                }
                private set
                {
                    if (_patternFilename != value)
                    {
                        ((Factories.TalkFactory)TalkFactoryViewModel.Factory).PatternFileName = value;
                        _patternFilename = value;
                        TalkFactoryViewModel.RaiseModified();
                        RaisePropertyChanged("IsPatternFilenameEmpty");
                        RaisePropertyChanged("PatternFileCaption");
                    }
                }
            }

            public bool IsPatternFilenameEmpty
            {
                get
                {
                    return _patternFilename.Trim() == string.Empty;
                }
            }

            public string PatternFileCaption
            {
                get
                {
                    return string.Format("{0} - {1}", _patternFilename, _patternFileLen.ToString(@"hh\:mm\:ss"));
                }
            }

            public RelayCommand BrowseCommand { get; private set; }
            public RelayCommand RecordCommand { get; private set; }

            #endregion public properties
            /// <summary>
            /// The threshold must be between 1 and 100 and a pattern file must be named;
            /// base.Validate adds the file-name check.
            /// </summary>
            public override bool Validate(List<string> errors)
            {
                bool success = base.Validate(errors);
                if (Threshold < 1 || Threshold > 100)
                {
                    success = false;
                    errors.Add(TalkFactoryViewModel.Description + " Node :  Threshold must be an integer value between 1 and 100");
                }
                if (string.IsNullOrWhiteSpace(PatternFilename))
                {
                    success = false;
                    errors.Add(TalkFactoryViewModel.Description + " Node :  Pattern file name is empty");
                }

                return success;
            }
        }

        #endregion PESQMarkViewModel

        #region DTMFDetectorViewModel

        /// <summary>
        /// Detects a DTMF sequence. It holds the expected sequence, the SkipDTMF and SkipSilence
        /// flags and the shared file-name setting. The sequence and both flags live in the factory,
        /// where DTMFSenderViewModel and VoiceRecorderViewModel read the same properties.
        /// </summary>
        public class DTMFDetectorViewModel : TalkTypeViewModel
        {
            #region Private Members

            private StringEditorViewModel _dtmfSequenceEditorViewModel;

            #endregion Private Members

            #region Constructor

            public DTMFDetectorViewModel(TalkFactoryViewModel TalkFactoryViewModel): base(TalkFactoryViewModel, Factories.TalkType.DTMFDetector, "DTMF Detector")
            {
                // Sequence editor: a value over 50 characters is reported before invalid symbols
                // are checked. An empty value is accepted here but rejected by Validate.
                _dtmfSequenceEditorViewModel = new StringEditorViewModel(
                                                 1000,
                                                 DTMFSequence,
                                                 (value) =>
                                                 {
                                                     if (value.Length > 50)
                                                         return "No more then 50 characters.";
                                                     if (!_testDTMFSequence(value))
                                                         return "DTMF Sequence contains invalid symbols";
                                                     return string.Empty;
                                                 },
                                                 ""
                                                 );

                // Accepted values go through DTMFSequence, which raises Modified only when the
                // value really changes.
                _dtmfSequenceEditorViewModel.Changed += (s, e) => DTMFSequence = _dtmfSequenceEditorViewModel.Value;
                this.InitializeFileNameEditor();
            }

            #endregion Constructor

            #region Public Properties

            public StringEditorViewModel DTMFSequenceEditorViewModel
            {
                get
                {
                    return _dtmfSequenceEditorViewModel;
                }
            }
            public string DTMFSequence
            {
                get
                {
                    return ((Factories.TalkFactory)TalkFactoryViewModel.Factory).DTMFSequence;
                }
                set
                {
                    if (((Factories.TalkFactory)TalkFactoryViewModel.Factory).DTMFSequence != value)
                    {
                        ((Factories.TalkFactory)TalkFactoryViewModel.Factory).DTMFSequence = value;
                        TalkFactoryViewModel.RaiseModified();
                    }
                }
            }

            /// <summary>
            /// Both flag setters raise Modified only when the value actually changes.
            /// </summary>
            public bool SkipDTMF
            {
                get
                {
                    return ((Factories.TalkFactory)TalkFactoryViewModel.Factory).SkipDTMF;
                }
                set
                {
                    if (((Factories.TalkFactory)TalkFactoryViewModel.Factory).SkipDTMF != value)
                    {
                        ((Factories.TalkFactory)TalkFactoryViewModel.Factory).SkipDTMF = value;
                        TalkFactoryViewModel.RaiseModified();
                    }
                }
            }

            public bool SkipSilence
            {
                get
                {
                    return ((Factories.TalkFactory)TalkFactoryViewModel.Factory).SkipSilence;
                }
                set
                {
                    if (((Factories.TalkFactory)TalkFactoryViewModel.Factory).SkipSilence != value)
                    {
                        ((Factories.TalkFactory)TalkFactoryViewModel.Factory).SkipSilence = value;
                        TalkFactoryViewModel.RaiseModified();
                    }
                }
            }
            #endregion Public Properties

            #region Public Methods

            /// <summary>
            /// Fails when the editor holds invalid text or the stored sequence is empty or
            /// whitespace.
            /// </summary>
            public override bool Validate(List<string> errors)
            {
                bool success = base.Validate(errors);
                if (this.DTMFSequenceEditorViewModel.IsInvalid || string.IsNullOrWhiteSpace(this.DTMFSequence))
                {
                    success = false;
                    errors.Add(this.TalkFactoryViewModel.Description + " Node :  DTMF Sequence is empty or contains invalid symbols");
                }

                return success;
            }

            #endregion Public Methods
        }

        #endregion DTMFDetectorViewModel

        #region class WaitForPromptsViewModel : TalkTypeViewModel

        /// <summary>
        /// Works like the single-prompt types, but keeps a list of pattern files chosen in one
        /// multi-select browse, and has no record command. The list and the threshold are stored in
        /// the factory; the lengths shown in the caption exist only in this view model.
        /// </summary>
        public class WaitForPromptsViewModel : TalkTypeViewModel
        {
            #region constructor

            public WaitForPromptsViewModel(
                    TalkFactoryViewModel TalkFactoryViewModel
                ) : base(TalkFactoryViewModel, Factories.TalkType.WaitForPrompts, "Wait for Prompts - patterns detector")
            {
                dialogService = TalkFactoryViewModel.Owner.DialogService;
                BrowseCommand = new RelayCommand(BrowseExecute);
                // Seeds the list from the factory through the private setter.
                PatternFilenames = ((Factories.TalkFactory)TalkFactoryViewModel.Factory).PatternFileNames;
                this.InitializeFileNameEditor();
                // The threshold editor is seeded from the factory's FidelityThreshold. Its
                // validator first rejects text that is not an integer, then integers outside 0 to
                // 100, each with its own message.
                thresholdEditorViewModel = new IntEditorViewModel(
                                                    3,
                                                    Threshold,
                                                    (value) =>
                                                    {
                                                        int result;
                                                        if (!int.TryParse(value, out result))
                                                            return "Enter a valid non-negative integer.";
                                                        if (result < 0 || result > 100)
                                                            return "Enter a valid integer between 0 and 100.";
                                                        return string.Empty;
                                                    }
                                                    );

                thresholdEditorViewModel.Changed += (s, e) => { Threshold = thresholdEditorViewModel.Value; };
            }

            #endregion constructor

            #region public properties

            public IntEditorViewModel ThresholdEditorViewModel
            {
                get
                {
                    return thresholdEditorViewModel;
                }
            }

            public int Threshold
            {
                get
                {
                    return ((Factories.TalkFactory)TalkFactoryViewModel.Factory).FidelityThreshold;
                }
                set
                {
                    ((Factories.TalkFactory)TalkFactoryViewModel.Factory).FidelityThreshold = value;
                    TalkFactoryViewModel.RaiseModified();
                }
            }
            /// <summary>
            /// Private, so only the constructor and BrowseExecute replace the list. The comparison
            /// is by reference, so assigning a new list always counts as a change, even if it holds
            /// the same names.
            /// </summary>
            private List<string> PatternFilenames
            {
                get
                {
                    return patternFilenames;
                }
                set
                {
                    if (patternFilenames != value)
                    {
                        ((Factories.TalkFactory)TalkFactoryViewModel.Factory).PatternFileNames = value;
                        patternFilenames = value;
                        TalkFactoryViewModel.RaiseModified();
                        RaisePropertyChanged("IsPatternFilenamesEmpty");
                        RaisePropertyChanged("PatternFilenamesString");
                    }
                }
            }

            public string PatternFilenamesString
            {
                get
                {
                    var prompts = "";
                    // Lengths are known only for files chosen in this session, so a list loaded
                    // from the factory shows no lines until Browse. Entries are joined with
                    // line breaks.
                    for (int i = 0; i < Math.Min(patternFileLens.Count, patternFilenames.Count); i++)
                    {
                        // Example: two files of 3 and 65 seconds give "a.wav - 00:00:03" and
                        // "b.wav - 00:01:05".
                        prompts += ((i != 0) ? Environment.NewLine : "") + string.Format("{0} - {1}", patternFilenames[i], patternFileLens[i].ToString(@"hh\:mm\:ss"));
                    }
                    return prompts;
                }
            }

            /// <summary>
            /// Empty means the list has no entries; a list of blank names still counts as
            /// non-empty.
            /// </summary>
            public bool IsPatternFilenamesEmpty
            {
                get
                {
                    return patternFilenames.Count == 0;
                }
            }

            public RelayCommand BrowseCommand { get; private set; }
            #endregion public properties
            #region private members
            private readonly IntEditorViewModel thresholdEditorViewModel;

            private readonly IDialogService dialogService;
            private List<TimeSpan> patternFileLens = new List<TimeSpan>();
            private List<string> patternFilenames = new List<string>();

            /// <summary>
            /// Multi-select picker. Each chosen file is checked and copied in turn, and its name
            /// and length are collected in new lists. The stored list is replaced only after every
            /// file succeeds, so an error leaves the previous list in place, while files copied
            /// before the error stay in the script folder.
            /// </summary>
            private void BrowseExecute()
            {
                var dialog = new OpenFileDialog();
                dialog.Filter = "Windows audio file (wav) (*.wav)|*.wav";
                dialog.Multiselect = true;
                var result = dialog.ShowDialog();
                if (result.HasValue && result.Value)
                {
                    try
                    {
                        var new_file_names = new List<string>();
                        var file_lens = new List<TimeSpan>();
                        foreach (var file_name in dialog.FileNames)
                        {
                            TimeSpan len;
                            var new_file_name = CopyWavFileToScriptAndGetName(file_name, out len);
                            new_file_names.Add(new_file_name);
                            file_lens.Add(len);
                        }
                       
                        // Lengths are assigned before names, so the PatternFilenamesString
                        // notification raised by the setter pairs the new names with the new
                        // lengths.
                        patternFileLens = file_lens;
                        PatternFilenames = new_file_names;
                    }
                    catch (Exception e)
                    {
                        MessageBox.Show(e.Message);
                    }
                }
            }

            #endregion private members
            /// <summary>
            /// Requires an editor holding a valid threshold, a stored threshold between 1 and 100,
            /// and at least one pattern file.
            /// </summary>
            public override bool Validate(List<string> errors)
            {
                bool success = base.Validate(errors);
                if (ThresholdEditorViewModel.IsInvalid || Threshold < 1 || Threshold > 100)
                {
                    success = false;
                    errors.Add(TalkFactoryViewModel.Description + " Node :  Threshold must be an integer value between 1 and 100");
                }
                if (patternFilenames.Count == 0)
                {
                    success = false;
                    errors.Add(TalkFactoryViewModel.Description + " Node :  no pattern files sellected");
                }

                return success;
            }
        }

        #endregion class WaitForPromptsViewModel : TalkTypeViewModel

        #region class WaitForPrompt2ViewModel : TalkTypeViewModel

        /// <summary>
        /// One pattern file plus a threshold for TalkType.WaitForPrompt2, with both browse and
        /// record. It follows the same flow and uses the same factory properties as
        /// WaitForPromptViewModel.
        /// </summary>
        public class WaitForPrompt2ViewModel : TalkTypeViewModel
        {
            #region constructor

            public WaitForPrompt2ViewModel(
                    TalkFactoryViewModel TalkFactoryViewModel
                ) : base(TalkFactoryViewModel, Factories.TalkType.WaitForPrompt2, "Wait for Prompt - pattern detector")
            {
                dialogService = TalkFactoryViewModel.Owner.DialogService;
                BrowseCommand = new RelayCommand(BrowseExecute);
                RecordCommand = new RelayCommand(RecordExecute);
                // Cached copy of the factory's PatternFileName, used by the setter's change test.
                patternFilename = ((Factories.TalkFactory)TalkFactoryViewModel.Factory).PatternFileName;
                this.InitializeFileNameEditor();
                // The threshold editor is created after InitializeFileNameEditor and seeded with
                // the factory's FidelityThreshold.
                thresholdEditorViewModel = new IntEditorViewModel(
                                                    3,
                                                    Threshold,
                                                    (value) =>
                                                    {
                                                        int result;
                                                        if (!int.TryParse(value, out result))
                                                            return "Enter a valid non-negative integer.";
                                                        if (result < 0 || result > 100)
                                                            return "Enter a valid integer between 0 and 100.";
                                                        return string.Empty;
                                                        
                                                    }                                             
                                                    );
                thresholdEditorViewModel.Changed += (s, e) => { Threshold = thresholdEditorViewModel.Value; };
            }
            #endregion constructor

            #region public properties

            public IntEditorViewModel ThresholdEditorViewModel
            {
                get
                {
                    return thresholdEditorViewModel;
                }
            }

            public int Threshold
            {
                get
                {
                    return ((Factories.TalkFactory)TalkFactoryViewModel.Factory).FidelityThreshold;
                }
                set
                {
                    ((Factories.TalkFactory)TalkFactoryViewModel.Factory).FidelityThreshold = value;
                    TalkFactoryViewModel.RaiseModified();
                }
            }

            public string PatternFilename
            {
                get
                {
                    return patternFilename;
                }
                private set
                {
                    if (patternFilename != value)
                    {
                        ((Factories.TalkFactory)TalkFactoryViewModel.Factory).PatternFileName = value;
                        patternFilename = value;
                        TalkFactoryViewModel.RaiseModified();
                        RaisePropertyChanged("IsPatternFilenameEmpty");
                        RaisePropertyChanged("PatternFileCaption");
                    }
                }
            }

            /// <summary>
            /// Null, empty and whitespace-only names all count as empty.
            /// </summary>
            public bool IsPatternFilenameEmpty
            {
                get
                {
                    return string.IsNullOrWhiteSpace(patternFilename);
                }
            }

            public string PatternFileCaption
            {
                get
                {
                    return string.Format("{0} - {1}", patternFilename, patternFileLen.ToString(@"hh\:mm\:ss"));
                }
            }

            public RelayCommand BrowseCommand { get; private set; }

            /// <summary>
            /// One-file picker. Errors from the format check or the copy are shown in a message box
            /// and leave the name unchanged.
            /// </summary>
            private void BrowseExecute()
            {
                var dialog = new OpenFileDialog();
                dialog.Filter = "Windows audio file (wav) (*.wav)|*.wav";
                var result = dialog.ShowDialog();
                if (result.HasValue && result.Value)
                {
                    try
                    {
                        PatternFilename = CopyWavFileToScriptAndGetName(dialog.FileName, out patternFileLen);
                    }
                    catch (Exception e)
                    {
                        MessageBox.Show(e.Message);
                    }
                }
            }

            public RelayCommand RecordCommand { get; private set; }
            /// <summary>
            /// Opens the recorder with the stored pattern preloaded if the file exists. On Ok the
            /// length is set before the name, so the caption refresh shows both.
            /// </summary>
            private void RecordExecute()
            {
                var vm = new RecordFileViewModel(dialogService, this.TalkFactoryViewModel.Owner);
                var factory = ((Factories.TalkFactory)TalkFactoryViewModel.Factory);
                var fn = Path.Combine(TalkFactoryViewModel.Owner.ScriptPath, factory.PatternFileName);
                if (File.Exists(fn))
                {
                    vm.LoadWavFile(fn);
                }

                dialogService.Show(vm);
                if (vm.DialogResult == RecordFileViewModelDialogResult.Ok)
                {
                    patternFileLen = vm.FileLen;
                    PatternFilename = vm.Filename;
                }
            }

            #endregion public properties
            /// <summary>
            /// Requires a threshold between 1 and 100 and a non-empty pattern name, on top of the
            /// base file-name check.
            /// </summary>
            public override bool Validate(List<string> errors)
            {
                bool success = base.Validate(errors);
                if (ThresholdEditorViewModel.IsInvalid || Threshold < 1 || Threshold > 100)
                {
                    success = false;
                    errors.Add(TalkFactoryViewModel.Description + " Node :  Threshold must be an integer value between 1 and 100");
                }
                if (string.IsNullOrWhiteSpace(PatternFilename))
                {
                    success = false;
                    errors.Add(TalkFactoryViewModel.Description + " Node :  Pattern file name is empty");
                }

                return success;
            }
            #region private members
            private readonly IntEditorViewModel thresholdEditorViewModel;

            private readonly IDialogService dialogService;
            private string patternFilename = string.Empty;
            private TimeSpan patternFileLen = TimeSpan.Zero;
            #endregion private members

        }

        #endregion class WaitForPrompt2ViewModel : TalkTypeViewModel

        #region class WaitForPromptViewModel : TalkTypeViewModel

        /// <summary>
        /// One pattern file plus a threshold for TalkType.WaitForPrompt. It parallels
        /// WaitForPrompt2ViewModel and shares the same factory properties, so both types see the
        /// same file and threshold.
        /// </summary>
        public class WaitForPromptViewModel : TalkTypeViewModel
        {
            #region constructor

            public WaitForPromptViewModel(
                    TalkFactoryViewModel TalkFactoryViewModel
                ) : base(TalkFactoryViewModel, Factories.TalkType.WaitForPrompt, "Wait for Prompt")
            {
                dialogService = TalkFactoryViewModel.Owner.DialogService;
                BrowseCommand = new RelayCommand(BrowseExecute);
                RecordCommand = new RelayCommand(RecordExecute);
                patternFilename = ((Factories.TalkFactory)TalkFactoryViewModel.Factory).PatternFileName;
                this.InitializeFileNameEditor();
                // Threshold editor with the same validator as the other prompt types; each
                // accepted value is written back through Threshold.
                thresholdEditorViewModel = new IntEditorViewModel(
                                                    3,
                                                    Threshold,
                                                    (value) =>
                                                    {
                                                        int result;
                                                        if (!int.TryParse(value, out result))
                                                            return "Enter a valid non-negative integer.";
                                                        if (result < 0 || result > 100)
                                                            return "Enter a valid integer between 0 and 100.";
                                                        return string.Empty;
                                                    }
                                                    );
                thresholdEditorViewModel.Changed += (s, e) => { Threshold = thresholdEditorViewModel.Value; };
            }
            #endregion constructor

            #region public properties

            public IntEditorViewModel ThresholdEditorViewModel
            {
                get
                {
                    return thresholdEditorViewModel;
                }
            }

            public int Threshold
            {
                get
                {
                    return ((Factories.TalkFactory)TalkFactoryViewModel.Factory).FidelityThreshold;
                }
                set
                {
                    ((Factories.TalkFactory)TalkFactoryViewModel.Factory).FidelityThreshold = value;
                    TalkFactoryViewModel.RaiseModified();
                }
            }

            public string PatternFilename
            {
                get
                {
                    return patternFilename;
                }
                private set
                {
                    if (patternFilename != value)
                    {
                        ((Factories.TalkFactory)TalkFactoryViewModel.Factory).PatternFileName = value;
                        patternFilename = value;
                        TalkFactoryViewModel.RaiseModified();
                        RaisePropertyChanged("IsPatternFilenameEmpty");
                        RaisePropertyChanged("PatternFileCaption");
                    }
                }
            }

            public string PatternFileCaption
            {
                get
                {
                    return string.Format("{0} - {1}", patternFilename, patternFileLen.ToString(@"hh\:mm\:ss"));
                }
            }

            public bool IsPatternFilenameEmpty
            {
                get
                {
                    return string.IsNullOrWhiteSpace(patternFilename);
                }
            }

            public RelayCommand BrowseCommand { get; private set; }

            /// <summary>
            /// Copies the picked WAV into the script folder and stores its bare name; errors keep
            /// the old name and are shown to the user.
            /// </summary>
            private void BrowseExecute()
            {
                var dialog = new OpenFileDialog();
                dialog.Filter = "Windows audio file (wav) (*.wav)|*.wav";
                var result = dialog.ShowDialog();
                if (result.HasValue && result.Value)
                {
                    try
                    {
                        PatternFilename = CopyWavFileToScriptAndGetName(dialog.FileName, out patternFileLen);
                    }
                    catch (Exception e)
                    {
                        MessageBox.Show(e.Message);
                    }
                }
            }

            public RelayCommand RecordCommand { get; private set; }
            /// <summary>
            /// Opens the recorder preloaded with the current pattern file, if it exists; on Ok it
            /// stores the length and then the name.
            /// </summary>
            private void RecordExecute()
            {
                var vm = new RecordFileViewModel(dialogService, this.TalkFactoryViewModel.Owner);
                var factory = ((Factories.TalkFactory)TalkFactoryViewModel.Factory);
                var fn = Path.Combine(TalkFactoryViewModel.Owner.ScriptPath, factory.PatternFileName);
                if (File.Exists(fn))
                {
                    vm.LoadWavFile(fn);
                }

                dialogService.Show(vm);
                if (vm.DialogResult == RecordFileViewModelDialogResult.Ok)
                {
                    patternFileLen = vm.FileLen;
                    PatternFilename = vm.Filename;
                }
            }

            #endregion public properties
            /// <summary>
            /// Requires a valid threshold between 1 and 100 and a pattern file name.
            /// </summary>
            public override bool Validate(List<string> errors)
            {
                bool success = base.Validate(errors);
                if (ThresholdEditorViewModel.IsInvalid || Threshold < 1 || Threshold > 100)
                {
                    success = false;
                    errors.Add(TalkFactoryViewModel.Description + " Node :  Threshold must be an integer value between 1 and 100");
                }
                if (string.IsNullOrWhiteSpace(PatternFilename))
                {
                    success = false;
                    errors.Add(TalkFactoryViewModel.Description + " Node :  Pattern file name is empty");
                }

                return success;
            }
            #region private members
            private readonly IntEditorViewModel thresholdEditorViewModel;

            private readonly IDialogService dialogService;
            private string patternFilename = string.Empty;
            private TimeSpan patternFileLen = TimeSpan.Zero;
            #endregion private members

        }

        #endregion class WaitForPromptViewModel : TalkTypeViewModel

        #region class WaveformViewModel : ViewModelBase

        /// <summary>
        /// Carries a waveform position in seconds, computed from the clicked X in
        /// HandleLeftMouseDown.
        /// </summary>
        public class PlaybackNavigationEventArgs :EventArgs
        {
            private readonly double time;

            public PlaybackNavigationEventArgs(double time)
            {
                this.time = time;
            }

            public double Time
            {
                get
                {
                    return this.time;
                }
            }
        }

        /// <summary>
        /// Turns streamed 16-bit samples into per-pixel vertical bars and tracks three markers: the
        /// end of the recording, the playback position and a mouse highlight. Samples that arrive
        /// before the view size is known are cached and drawn once ResetViewSize supplies it.
        /// Coordinates map a fixed time window, from timeLeft to timeRight, across viewWidth.
        /// </summary>
        public class WaveformViewModel : ViewModelBase
        {
            #region internal members

            /// <summary>
            /// frequency sets how many samples make one second, and maxTime sets the right edge of
            /// the window. Example: 8000 Hz and 30 s give timePerSample = 0.000125 s and a window
            /// from 0 to 30 s.
            /// </summary>
            internal WaveformViewModel(int frequency, double maxTime, double minLevel, double maxLevel)
            {
                this.frequency = frequency;
                this.timePerSample = 1.0 / this.frequency;
                this.timeLeft = 0;
                this.timeRight = maxTime;
                this.levelBottom = minLevel;
                this.levelTop = maxLevel;
            }

            #endregion internal members

            public string TimeLeftUi
            {
                get
                {
                    return string.Format("{0:0} sec", timeLeft);
                }
            }

            /// <summary>
            /// Shows the right edge in whole seconds, for example "max 30 sec" for the recorder's
            /// 30-second window.
            /// </summary>
            public string TimeRightUi
            {
                get
                {
                    return string.Format("max {0:0} sec", timeRight);
                }
            }

            /// <summary>
            /// Time window in seconds and the signal range mapped onto the view; the constructor
            /// overwrites all four defaults.
            /// </summary>
            private double timeLeft = 0;
            private double timeRight = 30;
            private double levelTop = 1.2;
            private double levelBottom = -1.2;
            private int frequency;
            private double timePerSample;
            /// <summary>
            /// Width of one bucket in pixels; 1 gives one bar per pixel column.
            /// </summary>
            private readonly double pixelPrecision = 1;

            /// <summary>
            /// NaN until ResetViewSize is called. Add treats a NaN width as the signal to cache
            /// samples instead of drawing them.
            /// </summary>
            private double viewWidth = double.NaN;
            private double viewHeight = double.NaN;
            /// <summary>
            /// Samples received before the view size is known.
            /// </summary>
            private readonly List<short> cachedSamples = new List<short>();

            /// <summary>
            /// Index of the bucket that the current DrawableSample belongs to; -1 before the first
            /// sample.
            /// </summary>
            private int bucketIndex = -1;

            /// <summary>
            /// The bucket currently collecting samples; null forces a new bucket on the next
            /// sample.
            /// </summary>
            private DrawableSample drawableSample = null;

            /// <summary>
            /// Stores the new size and, if samples were cached, draws them now. Add runs before
            /// Clear because it enumerates the cache. Buckets already drawn keep the X positions
            /// computed for the previous size.
            /// </summary>
            internal void ResetViewSize(double viewWidth, double viewHeight)
            {
                this.viewWidth = viewWidth;
                this.viewHeight = viewHeight;

                if (cachedSamples.Count > 0)
                {
                    Add(cachedSamples);
                    cachedSamples.Clear();
                }
            }

            /// <summary>
            /// Clears all buckets and the sample counter, so the next Add starts again at time
            /// zero. It also hides both markers and raises WaveformChanged so the view redraws.
            /// </summary>
            internal void ResetWaveform()
            {
                drawableSamples.Clear();
                bucketIndex = -1;
                drawableSample = null;
                sampleCount = 0;

                RecordingX = 0;
                RecordingTime = 0;
                IsRecordingNavigationVisible = false;

                PlaybackX = 0;
                PlaybackTime = 0;
               
                IsPlaybackNavigationVisible = false;

                WaveformChanged.Raise(this);
            }

            

            /// <summary>
            /// Number of samples drawn since the last ResetWaveform; multiplied by timePerSample,
            /// it gives the time of the next sample.
            /// </summary>
            private int sampleCount = 0;

            internal event EventHandler WaveformChanged;

            /// <summary>
            /// Appends samples to the drawing. Each sample's time decides its bucket: a new bucket
            /// starts when the time passes the midpoint to the next bucket, and the sample's Y is
            /// folded into that bucket's minimum and maximum. After the batch, the recording marker
            /// moves to the end of the drawn audio and WaveformChanged is raised once.
            /// </summary>
            internal void Add(IEnumerable<short> samples)
            {
                if (double.IsNaN(viewWidth))
                {
                    cachedSamples.AddRange(samples);
                }
                else
                {
                    // Seconds covered by one bucket. Example: a 0 to 30 s window on a 600-pixel
                    // view gives 0.05 s, which at 8000 Hz is 400 samples per bucket.
                    double pixelTime = pixelPrecision * (timeRight - timeLeft) / viewWidth;

                    foreach (var sample in samples)
                    {
                        double yAxis = sample;
                        // Time of this sample, measured from the start of the recording.
                        double timeMiddle = sampleCount * timePerSample;

                        // A bucket spans from half a bucket before its centre to half a bucket
                        // after it. With 0.05 s buckets, bucket 0 takes samples up to 0.025 s, and
                        // the sample at 0.025125 s opens bucket 1.
                        if ((drawableSample == null) || (timeMiddle > timeLeft + bucketIndex * pixelTime + 0.5 * pixelTime))
                        {
                            // Rounds the time to the nearest bucket centre: 0.025125 / 0.05 =
                            // 0.5025, and adding 0.5 then flooring gives 1.
                            bucketIndex = (int)Math.Floor(0.5 + timeMiddle / pixelTime);
                            // X in pixels of the bucket centre. In the 600-pixel example, bucket 1
                            // sits at 20 px/s × 0.05 s = 1 px.
                            drawableSample = new DrawableSample { X = viewWidth / (timeRight - timeLeft) * (timeLeft + bucketIndex * pixelTime) };
                            drawableSamples.Add(drawableSample);
                        }

                        // Scales the sample into pixels, with the midline at half the height and
                        // larger samples at smaller Y. With levels from -32768 to 32767 (range
                        // 65535) and a 120-pixel view, 32767 maps to about 60 - 50 = 10, so full
                        // scale stays short of the edges, and 0 maps to 60.
                        double y = (-0.5) * viewHeight / (0.6) / (levelTop - levelBottom) * yAxis + 0.5 * viewHeight;
                        drawableSample.Add(y);
                        sampleCount += 1;
                    }

                    // Places the recording marker at the time just after the last sample. After
                    // 8000 samples at 8000 Hz that is 1.0 s, which is 20 px in the 600-pixel
                    // example.
                    RecordingX = viewWidth / (timeRight - timeLeft) * (timeLeft + sampleCount * timePerSample);
                    RecordingTime = timeLeft + sampleCount * timePerSample;
                    IsRecordingNavigationVisible = true;

                    WaveformChanged.Raise(this);
                }
            }

            private readonly List<DrawableSample> drawableSamples = new List<DrawableSample>();

            /// <summary>
            /// The same list that Add appends to and ResetWaveform clears, exposed for drawing.
            /// </summary>
            internal List<DrawableSample> DrawableSamples
            {
                get
                {
                    return drawableSamples;
                }
            }

            private double recordingX = 0;
            private bool isRecordingNavigationVisible = false;
            private double recordingTime = 0;

            /// <summary>
            /// The marker position setters notify on every assignment, while the visibility setters
            /// notify only on a change.
            /// </summary>
            public double RecordingX
            {
                get
                {
                    return recordingX;
                }
                private set
                {
                    recordingX = value;
                    RaisePropertyChanged("RecordingX");
                }
            }

            public bool IsRecordingNavigationVisible
            {
                get
                {
                    return isRecordingNavigationVisible;
                }
                private set
                {
                    if (!Object.Equals(isRecordingNavigationVisible, value))
                    {
                        isRecordingNavigationVisible = value;
                        RaisePropertyChanged("IsRecordingNavigationVisible");
                    }
                }
            }
            /// <summary>
            /// The setter raises only RecordingTimeUi, the formatted text with one decimal, such as
            /// "1.0 sec".
            /// </summary>
            public double RecordingTime
            {
                get
                {
                    return recordingTime;
                }
                private set
                {
                    recordingTime = value;
                    RaisePropertyChanged("RecordingTimeUi");
                }
            }

            public string RecordingTimeUi
            {
                get
                {
                    return string.Format("{0:0.0} sec", recordingTime);
                }
            }

            private double playbackX = 0;

            public double PlaybackX
            {
                get
                {
                    return playbackX;
                }
                private set
                {
                    playbackX = value;
                    RaisePropertyChanged("PlaybackX");
                }
            }

            private bool isPlaybackNavigationVisible = false;

            public bool IsPlaybackNavigationVisible
            {
                get
                {
                    return isPlaybackNavigationVisible;
                }
                private set
                {
                    if (!Object.Equals(isPlaybackNavigationVisible, value))
                    {
                        isPlaybackNavigationVisible = value;
                        RaisePropertyChanged("IsPlaybackNavigationVisible");
                    }
                }
            }

           

            /// <summary>
            /// Places the playback marker at a time in seconds and shows it. The X has no timeLeft
            /// offset, which matches HandleLeftMouseDown's mapping in reverse: 15 s on a 600-pixel,
            /// 30-second view gives X = 300.
            /// </summary>
            public void SetPlaybackTime(double time)
            {
                PlaybackX = viewWidth / (timeRight - timeLeft) * time;
                IsPlaybackNavigationVisible = true;
                PlaybackTime = time;
            }

            /// <summary>
            /// Hides the playback marker and returns its position and time to zero, so the next
            /// PlayExecute starts from sample 0.
            /// </summary>
            public void ResetPlaybackTime()
            {
                PlaybackX = 0;
                IsPlaybackNavigationVisible = false;
                PlaybackTime = 0;
            }

            private double playbackTime = 0;

            public double PlaybackTime
            {
                get
                {
                    return playbackTime;
                }
                private set
                {
                    playbackTime = value;
                    RaisePropertyChanged("PlaybackTimeUi");
                }
            }

            public string PlaybackTimeUi
            {
                get
                {
                    return string.Format("{0:0.0} sec", playbackTime);
                }
            }

            private double mouseOverHighlightingX = 0;

            public double MouseOverHighlightingX
            {
                get
                {
                    return mouseOverHighlightingX;
                }
                private set
                {
                    mouseOverHighlightingX = value;
                    RaisePropertyChanged("MouseOverHighlightingX");
                }
            }

            private bool isMouseOverHighlightingVisible = false;

            public bool IsMouseOverHighlightingVisible
            {
                get
                {
                    return isMouseOverHighlightingVisible;
                }
                private set
                {
                    if (!Object.Equals(isMouseOverHighlightingVisible, value))
                    {
                        isMouseOverHighlightingVisible = value;
                        RaisePropertyChanged("IsMouseOverHighlightingVisible");
                    }
                }
            }

            /// <summary>
            /// Raised when the user clicks in the view; the recorder moves the playback marker to
            /// the time the event carries.
            /// </summary>
            public event EventHandler<PlaybackNavigationEventArgs> PlaybackNavigationRequested;

            /// <summary>
            /// Shows the highlight only over the part already recorded. Moving past recordingX
            /// leaves the last highlight where it was until HandleMouseLeave hides it.
            /// </summary>
            public void HandleMouseMove(Point mousePoint)
            {
                if (mousePoint.X <= recordingX)
                {
                    MouseOverHighlightingX = mousePoint.X;
                    IsMouseOverHighlightingVisible = true;
                }
            }

            /// <summary>
            /// Converts the clicked X to seconds: X = 300 on a 600-pixel, 30-second view gives 15
            /// s. The time is not limited to the recorded length; PlayExecute restarts from zero if
            /// it lies beyond the buffer.
            /// </summary>
            public void HandleLeftMouseDown(Point mousePoint)
            {
                var time = mousePoint.X * (timeRight - timeLeft) / viewWidth;
                PlaybackNavigationRequested.Raise(this, new PlaybackNavigationEventArgs(time));
            }

            /// <summary>
            /// Hides the highlight and resets its position to zero.
            /// </summary>
            public void HandleMouseLeave()
            {
              IsMouseOverHighlightingVisible = false;
              MouseOverHighlightingX = 0;
            }
        }

        #endregion class WaveformViewModel : ViewModelBase

        #region class RecordFileViewModel : ClosableViewModel

        /// <summary>
        /// Recorder states; each command's CanExecute is defined in terms of these.
        /// </summary>
        public enum RecordFileViewModelState
        {
            Idle,
            Recording,
            Playback,
            PlaybackPaused
        }

        /// <summary>
        /// Outcome the caller reads once the recorder has closed; it starts as Cancel.
        /// </summary>
        public enum RecordFileViewModelDialogResult
        {
            Ok,
            Cancel
        }

        /// <summary>
        /// Recording dialog. It captures audio from a chosen microphone into a WaveBuffer, plays it
        /// back through a chosen speaker, draws it through WaveformViewModel, and saves it into the
        /// graph's script folder on Ok. Capture and playback share one buffer, and State controls
        /// which commands are enabled.
        /// </summary>
        public class RecordFileViewModel : ClosableViewModel, IDialogViewModel
        {
            #region Private data
          
            private readonly IDialogService dialogService;
            private readonly CallFlowGraphViewModel graphViewModel;

            private readonly WaveformViewModel waveformViewModel;
          
            /// <summary>
            /// Width of the waveform window in seconds; the buffer below is sized to 30 seconds by
            /// its own literal.
            /// </summary>
            private readonly int maxRecordingTime = 30;
            /// <summary>
            /// Samples per second, used to turn sample positions into seconds and back; it is the
            /// same rate that _testWaveFormat requires of browsed files.
            /// </summary>
            private readonly int frequency = 8000;
            private readonly BulkObservableCollection<InputWaveDevice> microphones = new BulkObservableCollection<InputWaveDevice>();
            private readonly ReadOnlyObservableCollection<InputWaveDevice> readonlyMicrophones;
            private readonly BulkObservableCollection<OutputWaveDevice> speakers = new BulkObservableCollection<OutputWaveDevice>();
            private readonly ReadOnlyObservableCollection<OutputWaveDevice> readonlySpeakers;
         
            private InputWaveDevice selectedMicrophone = null;
            private OutputWaveDevice selectedSpeaker = null;
            private RecordFileViewModelState state = RecordFileViewModelState.Idle;
            private readonly RelayCommand recordCommand;
            private readonly RelayCommand stopCommand;
            private readonly RelayCommand playCommand;
            private readonly RelayCommand pauseCommand;
            private readonly RelayCommand saveCommand;
            private readonly RelayCommand okCommand;
            private readonly RelayCommand cancelCommand;
        
            /// <summary>
            /// A single buffer written by waveCapture and read by wavePlayer, so playback plays the
            /// latest recording or loaded file.
            /// </summary>
            private readonly WaveBuffer waveBuffer;
            private readonly WaveCapture waveCapture;
            private readonly WavePlayer wavePlayer;
            #endregion Private data

            #region constructor

            /// <summary>
            /// Wires up the waveform's click event, builds the commands, lists the devices and
            /// picks the first of each kind as the default. It then creates capture and playback
            /// over the shared buffer and subscribes to their events.
            /// </summary>
            internal RecordFileViewModel(IDialogService dialogService, CallFlowGraphViewModel graph_view_model)
            {
                graphViewModel = graph_view_model;
                this.dialogService = dialogService;
                waveformViewModel = new WaveformViewModel(frequency, maxRecordingTime, Int16.MinValue, Int16.MaxValue);
                waveformViewModel.PlaybackNavigationRequested += HandleWaveformViewModelPlaybackNavigationRequested;
                recordCommand = new RelayCommand(RecordExecute, RecordCanExecute);
                stopCommand = new RelayCommand(StopExecute, StopCanExecute);
                playCommand = new RelayCommand(PlayExecute, PlayCanExecute);
                pauseCommand = new RelayCommand(PauseExecute, PauseCanExecute);
                saveCommand = new RelayCommand(SaveExecute, SaveCanExecute);
                okCommand = new RelayCommand(OkExecute, OkCanExecute);
                cancelCommand = new RelayCommand(CancelExecute);
           
                microphones.AddRange(WaveCapture.GetSystemInputDevices());
                readonlyMicrophones = new ReadOnlyObservableCollection<InputWaveDevice>(microphones);
                // With no microphone, selectedMicrophone stays null, which disables RecordCommand
                // and sets ErrorMessage.
                if (Microphones.Count > 0) selectedMicrophone = microphones[0];

                speakers.AddRange(WavePlayer.GetSystemOutputDevices());
                readonlySpeakers = new ReadOnlyObservableCollection<OutputWaveDevice>(speakers);
                if (speakers.Count > 0) selectedSpeaker = speakers[0];

                // Wraps the dispatcher of the thread that constructs this view model; capture and
                // playback both receive it.
                var dispetcherWrapper = new WindowsDispatcherWrapper(Dispatcher.CurrentDispatcher);
                waveBuffer = new WaveBuffer(TimeSpan.FromSeconds(30));
                // The capture object reports level, progress and stop through the handlers below.
                waveCapture = new WaveCapture(waveBuffer, dispetcherWrapper);
                waveCapture.SignalLvlUpdated += HandleWaveCaptureSignalLvlUpdated;
                waveCapture.RecordingProgress += HandleWaveCaptureRecordingProgress;
                waveCapture.RecordingStopped += HandleWaveCaptureRecordingStopped;
                // A device is handed over only when one exists.
                if (selectedMicrophone != null) waveCapture.InputDevice = selectedMicrophone;
             
                // The player reads from the same buffer and reports its position and its stop.
                wavePlayer = new WavePlayer(waveBuffer, dispetcherWrapper);
                wavePlayer.PlaybackProgress += HandleWavePlayerPlaybackProgress;
                wavePlayer.PlayingStopped += HandleWavePlayerPlaybackStopped;
                if (selectedSpeaker != null) wavePlayer.OutputDevice = selectedSpeaker;
            }

            #endregion constructor

            #region public properties

            public WaveformViewModel WaveformViewModel
            {
                get
                {
                    return waveformViewModel;
                }
            }

            /// <summary>
            /// Moves the playback marker to the clicked time. Nothing plays until Play, which reads
            /// PlaybackTime.
            /// </summary>
            private void HandleWaveformViewModelPlaybackNavigationRequested(object sender, PlaybackNavigationEventArgs e)
            {
                waveformViewModel.SetPlaybackTime(e.Time);
            }

            #region microphone / speaker selection

            public ReadOnlyObservableCollection<InputWaveDevice> Microphones
            {
                get
                {
                    return readonlyMicrophones;
                }
            }
            /// <summary>
            /// Switching the microphone hands it to the capture object, refreshes ErrorMessage and
            /// re-evaluates RecordCommand, whose CanExecute needs a microphone.
            /// </summary>
            public InputWaveDevice SelectedMicrophone
            {
                get
                {
                    return selectedMicrophone;
                }
                set
                {
                    selectedMicrophone = value;
                    waveCapture.InputDevice = value;

                    RaisePropertyChanged("SelectedMicrophone");
                    RaisePropertyChanged("ErrorMessage");
                    recordCommand.RaiseCanExecuteChanged();
                }
            }

            public ReadOnlyObservableCollection<OutputWaveDevice> Speakers
            {
                get
                {
                    return readonlySpeakers;
                }
            }

            /// <summary>
            /// Passes the speaker to the player and refreshes ErrorMessage, which also controls Ok.
            /// </summary>
            public OutputWaveDevice SelectedSpeaker
            {
                get
                {
                    return selectedSpeaker;
                }
                set
                {
                    selectedSpeaker = value;
                    wavePlayer.OutputDevice = selectedSpeaker;

                    RaisePropertyChanged("SelectedSpeaker");
                    RaisePropertyChanged("ErrorMessage");
                }
            }

            #endregion microphone / speaker selection

            #region RecordCommand

            public ICommand RecordCommand
            {
                get
                {
                    return recordCommand;
                }
            }

            /// <summary>
            /// Clears the drawing and the buffer before recording, so the new take starts at time
            /// zero. State becomes Recording before capture starts, which disables Record, Play,
            /// Pause and Ok and enables Stop.
            /// </summary>
            private void RecordExecute()
            {
                waveformViewModel.ResetWaveform();
                waveBuffer.ResetBuffer();
                this.State = RecordFileViewModelState.Recording;
                waveCapture.StartRecording();
            }

            /// <summary>
            /// Needs a microphone and either the Idle or the PlaybackPaused state.
            /// </summary>
            private bool RecordCanExecute()
            {
                return 
                    (SelectedMicrophone != null) && 
                    ((state == RecordFileViewModelState.Idle) || (state == RecordFileViewModelState.PlaybackPaused));
            }

            #endregion RecordCommand

            #region StopCommand

            public ICommand StopCommand
            {
                get
                {
                    return stopCommand;
                }
            }

            /// <summary>
            /// Ends whatever is running. In Playback the state becomes Idle before wavePlayer.Stop,
            /// so the stop handler sees Idle and resets the playback marker. When paused, the
            /// player has already stopped, so only the marker is reset.
            /// </summary>
            private void StopExecute()
            {
                if (state == RecordFileViewModelState.Recording)
                {
                    waveCapture.StopRecording();
                    this.State = RecordFileViewModelState.Idle;
                }
                else if (state == RecordFileViewModelState.Playback)
                {
                    State = RecordFileViewModelState.Idle;
                    wavePlayer.Stop();
                }
                else if (state == RecordFileViewModelState.PlaybackPaused)
                {
                    waveformViewModel.ResetPlaybackTime();
                    State = RecordFileViewModelState.Idle;
                }
            }

            private bool StopCanExecute()
            {
                return
                    ((state == RecordFileViewModelState.Recording) ||
                    (state == RecordFileViewModelState.Playback) ||
                    (state == RecordFileViewModelState.PlaybackPaused));
            }

            #endregion StopCommand

            #region PlayCommand

            public ICommand PlayCommand
            {
                get
                {
                    return playCommand;
                }
            }

            /// <summary>
            /// Starts playback at the marker's position: a PlaybackTime of 2.5 s at 8000 Hz gives
            /// sample 20000. A start at or past the end of the buffer falls back to 0, so a click
            /// beyond the recording restarts playback from the beginning.
            /// </summary>
            private void PlayExecute()
            {
                if  (waveBuffer.ByteCount > 0)
                {
                    int playbackStartSample = (int)(frequency * waveformViewModel.PlaybackTime);
                    if (playbackStartSample >= waveBuffer.SampleCount)
                    {
                        playbackStartSample = 0;
                    }
                    wavePlayer.Start(playbackStartSample);
                    State = RecordFileViewModelState.Playback;
                }
            }

            /// <summary>
            /// Needs audio in the buffer and either the Idle or the PlaybackPaused state.
            /// </summary>
            private bool PlayCanExecute()
            {
                return
                    ((state == RecordFileViewModelState.Idle) || (state == RecordFileViewModelState.PlaybackPaused))
                    &&
                    (waveBuffer.ByteCount > 0);
            }

            #endregion PlayCommand

            #region PauseCommand

            public ICommand PauseCommand
            {
                get
                {
                    return pauseCommand;
                }
            }

            /// <summary>
            /// State is set to PlaybackPaused before Stop, so HandleWavePlayerPlaybackStopped skips
            /// its reset and the marker stays where playback stopped, ready for the next Play.
            /// </summary>
            private void PauseExecute()
            {
                State = RecordFileViewModelState.PlaybackPaused;
                wavePlayer.Stop();
            }

            private bool PauseCanExecute()
            {
                return (state == RecordFileViewModelState.Playback);
            }

            #endregion PauseCommand

            #region SaveCommand

            public ICommand SaveCommand
            {
                get
                {
                    return saveCommand;
                }
            }

            private void SaveExecute()
            {
            }

            private bool SaveCanExecute()
            {
                return true;
            }

            #endregion SaveCommand

            #region OkCommand

            public ICommand OkCommand
            {
                get
                {
                    return okCommand;
                }
            }

            /// <summary>
            /// Saves the buffer as Filename in the script folder and closes. If the file exists,
            /// the user is asked: Yes deletes and rewrites it and reports Ok, No closes without
            /// writing and reports Cancel, and Cancel keeps the dialog open. For a new file, the
            /// folder is created if needed, the file is written, and the graph is told through
            /// RaiseFileAdded.
            /// </summary>
            private void OkExecute()
            {
                try
                {
                    // Filename holds only a name, so the file lands directly in ScriptPath.
                    var file_name = Path.Combine(graphViewModel.ScriptPath, Filename);
                    var result = MessageBoxResult.None;
                    if (File.Exists(file_name))
                    {
                        result = MessageBox.Show("File " + file_name + " already exists. Rewrite file?", "Rewrite file", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                    }
                    // None means no prompt was shown, so the file is new.
                    dialogResult = result == MessageBoxResult.None || result == MessageBoxResult.Yes ? RecordFileViewModelDialogResult.Ok : RecordFileViewModelDialogResult.Cancel;
                    if (result != MessageBoxResult.Cancel)
                    {
                        if (result == MessageBoxResult.Yes)
                        {
                            File.Delete(file_name);
                            waveBuffer.SaveToFile(file_name);
                        }
                        else if (result == MessageBoxResult.None)
                        {
                            var path_name = Path.GetDirectoryName(file_name);
                            if (!string.IsNullOrWhiteSpace(path_name) &&
                                !Directory.Exists(path_name)) Directory.CreateDirectory(path_name);
                            waveBuffer.SaveToFile(file_name);
                            graphViewModel.RaiseFileAdded(Filename);
                        }

                        // The devices are released before the dialog closes.
                        waveCapture.ShutDown();
                        wavePlayer.ShutDown();
                        RaiseCloseRequested();
                    }

                }
                catch (Exception e)
                {
                    // Exceptions for which IsTerminal returns true are rethrown; others are shown
                    // in a message box and the dialog stays open.
                    if (e.IsTerminal()) throw;
                    MessageBox.Show(e.Message);
                }
            }

            /// <summary>
            /// Ok is enabled only when nothing is recording or playing, ErrorMessage is empty (both
            /// devices present and a valid name), and the buffer holds samples.
            /// </summary>
            private bool OkCanExecute()
            {
                return 
                    ((state == RecordFileViewModelState.Idle) || (state == RecordFileViewModelState.PlaybackPaused)) &&
                    string.Empty == ErrorMessage &&
                    waveBuffer.SampleCount > 0;
            }

            #endregion OkCommand

            #region CancelCommand

            public ICommand CancelCommand
            {
                get
                {
                    return cancelCommand;
                }
            }

            /// <summary>
            /// Stops any capture or playback, reports Cancel and releases both devices before
            /// asking to close. In PlaybackPaused nothing is running, so only the shutdown applies.
            /// </summary>
            private void CancelExecute()
            {
                if (state == RecordFileViewModelState.Recording)
                {
                    waveCapture.StopRecording();
                    this.State = RecordFileViewModelState.Idle;
                }
                else if (state == RecordFileViewModelState.Playback)
                {
                    State = RecordFileViewModelState.Idle;
                    wavePlayer.Stop();
                }

                dialogResult = RecordFileViewModelDialogResult.Cancel;
                waveCapture.ShutDown();
                wavePlayer.ShutDown();
                RaiseCloseRequested();
            }

            #endregion CancelCommand

            /// <summary>
            /// Only notifies; MicrophoneLevel reads the current level from the capture object.
            /// </summary>
            private void HandleWaveCaptureSignalLvlUpdated(object sender, ValueEventArgs<double> e)
            {
                RaisePropertyChanged("MicrophoneLevel");
            }

            public double MicrophoneVolume
            {
                get
                {
                    return waveCapture.InputDeviceVolume;
                }
                set
                {
                    waveCapture.InputDeviceVolume = value;
                    RaisePropertyChanged("MicrophoneVolume");
                }
            }

            public double MicrophoneLevel
            {
                get
                {
                    return waveCapture.SignalLvl;
                }
            }

            /// <summary>
            /// Forwards each captured block to the waveform, which draws it at the next sample
            /// times.
            /// </summary>
            private void HandleWaveCaptureRecordingProgress(object sender, RefEventArgs<short[]> e)
            {
               waveformViewModel.Add(e.Reference);
            }

            /// <summary>
            /// Derives the length from the buffer: 120000 samples at 8000 Hz give 15 s. Returning
            /// to Idle re-enables Play and Ok.
            /// </summary>
            private void HandleWaveCaptureRecordingStopped(object sender, EventArgs e)
            {
                FileLen = TimeSpan.FromSeconds((double)waveBuffer.SampleCount / (double)waveBuffer.WaveFormat.SampleRate);
                State = RecordFileViewModelState.Idle;
            }

           
            /// <summary>
            /// Converts the player's sample position to seconds, for example 12000 / 8000 = 1.5 s,
            /// and moves the marker there.
            /// </summary>
            private void HandleWavePlayerPlaybackProgress(object sender, ValueEventArgs<int> e)
            {
                var time = e.Value / (double)frequency;
                waveformViewModel.SetPlaybackTime(time);
            }

            /// <summary>
            /// Resets the marker and returns to Idle in every state except PlaybackPaused. A pause
            /// therefore keeps the marker, while the end of playback or a Stop rewinds it.
            /// </summary>
            private void HandleWavePlayerPlaybackStopped(object sender, StoppedEventArgs e)
            {
                if ((state == RecordFileViewModelState.Playback) ||
                    (state == RecordFileViewModelState.Idle) ||
                    (state == RecordFileViewModelState.Recording)
                    )
                {
                    waveformViewModel.ResetPlaybackTime();
                    State = RecordFileViewModelState.Idle;
                }
            }


            /// <summary>
            /// On a change, re-evaluates five commands and raises the two state-derived properties;
            /// assigning the current state does nothing.
            /// </summary>
            public RecordFileViewModelState State
            {
                get
                {
                    return state;
                }
                private set
                {
                    if (state != value)
                    {
                        state = value;

                        playCommand.RaiseCanExecuteChanged();
                        recordCommand.RaiseCanExecuteChanged();
                        stopCommand.RaiseCanExecuteChanged();
                        pauseCommand.RaiseCanExecuteChanged();
                        okCommand.RaiseCanExecuteChanged();
                        RaisePropertyChanged("IsRecording");
                        RaisePropertyChanged("IsDeviceSelectionAvailable");
                    }
                }
            }

            public bool IsRecording
            {
                get
                {
                    return state == RecordFileViewModelState.Recording;
                }
            }

            /// <summary>
            /// Device selection is open only while nothing is recording or playing.
            /// </summary>
            public bool IsDeviceSelectionAvailable
            {
                get
                {
                    return (state == RecordFileViewModelState.Idle) || (RecordFileViewModelState.PlaybackPaused == state);
                }
            }


            /// <summary>
            /// The first matching problem wins. Missing devices are reported before file-name
            /// problems, so ErrorMessage stays non-empty and Ok disabled while no speaker exists,
            /// even if a microphone does.
            /// </summary>
            public string ErrorMessage
            {
                get
                {
                    if (selectedMicrophone == null && selectedSpeaker == null) return "No audio devices found. Recording is not available.";
                    if (selectedMicrophone == null) return "No microphones found. Recording is no available.";
                    if (selectedSpeaker == null) return "No playback devices found. Recording is disabled.";
                    if (string.IsNullOrWhiteSpace(filename)) return "File Name is empty.";
                    // Any character from Path.GetInvalidFileNameChars makes the name invalid.
                    if (filename.ToCharArray().Intersect(Path.GetInvalidFileNameChars()).Count() > 0) return "File Name contains invalid characters.";
                    return string.Empty;
                }
            }

            private string filename = "Voice.wav";
            /// <summary>
            /// The setter keeps only the last path segment, so "C:\rec\Voice.wav" becomes
            /// "Voice.wav". A change re-evaluates Ok and refreshes ErrorMessage.
            /// </summary>
            public string Filename
            {
                get
                {
                    return filename;
                }
                set
                {
                    string fileName = Path.GetFileName(value);
                    if (filename != fileName)
                    {
                        filename = fileName;
                        okCommand.RaiseCanExecuteChanged();
                        RaisePropertyChanged("ErrorMessage");
                    }
                }
            }

            /// <summary>
            /// Set when a recording stops or a file is loaded; the caller reads it after Ok.
            /// </summary>
            public TimeSpan FileLen { get; private set; }

            private RecordFileViewModelDialogResult dialogResult = RecordFileViewModelDialogResult.Cancel;

            public RecordFileViewModelDialogResult DialogResult { get { return dialogResult; } }

            #endregion public properties

            /// <summary>
            /// Loads an existing WAV file into the buffer, redraws it, takes over its name and
            /// length, and leaves the recorder Idle with the marker at zero. Errors are shown in a
            /// message box; steps completed before the failure stay completed.
            /// </summary>
            public void LoadWavFile(string file_name)
            {
                try
                {
                    waveBuffer.LoadFromFile(file_name);
                    // One short per sample; BlockCopy copies ByteCount bytes of the raw buffer
                    // into the array.
                    var samples = new short[waveBuffer.SampleCount];
                    Buffer.BlockCopy(waveBuffer.Buffer, 0, samples, 0, waveBuffer.ByteCount);
                    waveformViewModel.ResetWaveform();
                    waveformViewModel.Add(samples);
                    // The full path is passed in, but the setter keeps only the file name.
                    Filename = file_name;
                    if (waveBuffer != null && waveBuffer.WaveFormat.SampleRate > 0)
                    {
                       FileLen = TimeSpan.FromSeconds((double)waveBuffer.SampleCount / (double)waveBuffer.WaveFormat.SampleRate);
                    }
                    waveformViewModel.ResetPlaybackTime();
                    // Passing through Recording makes the State setter see a change even if the
                    // state was already Idle. The commands are therefore re-evaluated now that the
                    // buffer holds samples.
                    State = RecordFileViewModelState.Recording;
                    State = RecordFileViewModelState.Idle;
                }
                catch (Exception e)
                {
                    MessageBox.Show(e.Message);
                }
            }
        }
    
        #endregion class RecordFileViewModel : ClosableViewModel

        #region VoiceRecorderViewModel

        /// <summary>
        /// Records incoming audio for the node, using the shared file-name prefix setting plus the
        /// SkipDTMF and SkipSilence flags, all stored in the factory.
        /// </summary>
        public class VoiceRecorderViewModel : TalkTypeViewModel
        {
            #region Constructor

            public VoiceRecorderViewModel(TalkFactoryViewModel TalkFactoryViewModel)
                : base(TalkFactoryViewModel, Factories.TalkType.VoiceRecorder, "Voice Recorder")
            {
                this.InitializeFileNameEditor();
            }

            #endregion Constructor

            #region Public Properties

            /// <summary>
            /// Shares the factory's SkipDTMF with the DTMF detector; the setter raises Modified
            /// only on a change.
            /// </summary>
            public bool SkipDTMF
            {
                get
                {
                    return ((Factories.TalkFactory)TalkFactoryViewModel.Factory).SkipDTMF;
                }
                set
                {
                    if (((Factories.TalkFactory)TalkFactoryViewModel.Factory).SkipDTMF != value)
                    {
                        ((Factories.TalkFactory)TalkFactoryViewModel.Factory).SkipDTMF = value;
                        TalkFactoryViewModel.RaiseModified();
                    }
                }
            }

            public bool SkipSilence
            {
                get
                {
                    return ((Factories.TalkFactory)TalkFactoryViewModel.Factory).SkipSilence;
                }
                set
                {
                    if (((Factories.TalkFactory)TalkFactoryViewModel.Factory).SkipSilence != value)
                    {
                        ((Factories.TalkFactory)TalkFactoryViewModel.Factory).SkipSilence = value;
                        TalkFactoryViewModel.RaiseModified();
                    }
                }
            }
            #endregion Public Properties
        }

        #endregion VoiceRecorderViewModel

        #region VoiceSenderViewModel

        /// <summary>
        /// Plays a WAV file to the call. The file is browsed or recorded, and its name is stored as
        /// the factory's FileNameToSend, separate from the pattern name the prompt and PESQ types
        /// use. There is no file-name editor, so the base check passes and only an empty file name
        /// fails.
        /// </summary>
        public class VoiceSenderViewModel : TalkTypeViewModel
        {
            #region Constructor

            internal VoiceSenderViewModel(TalkFactoryViewModel TalkFactoryViewModel)
                : base(TalkFactoryViewModel, Factories.TalkType.VoiceSender, "Voice Sender")
            {
                dialogService = TalkFactoryViewModel.Owner.DialogService;
                BrowseCommand = new RelayCommand(BrowseExecute);
                RecordCommand = new RelayCommand(RecordExecute);
                // Seeds the cached name; the length stays zero until a file is browsed or
                // recorded.
                filename = ((Factories.TalkFactory)TalkFactoryViewModel.Factory).FileNameToSend;
            }

            #endregion Constructor

            #region Public properties
            /// <summary>
            /// A change updates the factory, marks the node modified and refreshes IsFilenameEmpty
            /// and FileCaption.
            /// </summary>
            public string Filename
            {
                get
                {
                    return filename;
                }
                private set
                {
                    if (filename != value)
                    {
                        ((Factories.TalkFactory)TalkFactoryViewModel.Factory).FileNameToSend = value;
                        filename = value;
                        TalkFactoryViewModel.RaiseModified();
                        RaisePropertyChanged("IsFilenameEmpty");
                        RaisePropertyChanged("FileCaption");
                    }
                }
            }

            public bool IsFilenameEmpty
            {
                get
                {
                    return string.IsNullOrWhiteSpace(filename);
                }
            }

            public string FileCaption
            {
                get
                {
                    return string.Format("{0} - {1}", filename, fileLen.ToString(@"hh\:mm\:ss"));
                }
            }

            /// <summary>
            /// Stored as a factory flag; the setter raises Modified only on a change.
            /// </summary>
            public bool LoopPlayback
            {
                get
                {
                    return ((Factories.TalkFactory)TalkFactoryViewModel.Factory).LoopPlayback;
                }
                set
                {
                    if (((Factories.TalkFactory)TalkFactoryViewModel.Factory).LoopPlayback != value)
                    {
                        ((Factories.TalkFactory)TalkFactoryViewModel.Factory).LoopPlayback = value;
                        TalkFactoryViewModel.RaiseModified();
                    }
                }
                
            }
            #endregion Public properties

            #region Commands

            public RelayCommand BrowseCommand
            {
                get; 
                private set;
            }
            
            /// <summary>
            /// Picks one WAV file, checks it, copies it into the script folder and stores its bare
            /// name. Errors are shown in a message box and leave the name unchanged.
            /// </summary>
            private void BrowseExecute()
            {
                var dialog = new OpenFileDialog();
                dialog.Filter = "Windows audio file (wav) (*.wav)|*.wav";
                var result = dialog.ShowDialog();
                if (result.HasValue && result.Value)
                {
                    try
                    {
                        Filename = CopyWavFileToScriptAndGetName(dialog.FileName, out fileLen);
                    }
                    catch (Exception e)
                    {
                        MessageBox.Show(e.Message);
                    }
                }
            }

            public RelayCommand RecordCommand
            {
                get; 
                private set;
            }

            /// <summary>
            /// Opens the recorder with the current send file preloaded if it exists in the script
            /// folder. On Ok it stores the length first and then the name, so FileCaption updates
            /// with the new length.
            /// </summary>
            private void RecordExecute()
            {
                var vm = new RecordFileViewModel(dialogService, this.TalkFactoryViewModel.Owner);
                var factory = ((Factories.TalkFactory)TalkFactoryViewModel.Factory);
                var fn = Path.Combine(TalkFactoryViewModel.Owner.ScriptPath, factory.FileNameToSend);
                if (File.Exists(fn))
                {
                    vm.LoadWavFile(fn);
                }

                dialogService.Show(vm);
                if (vm.DialogResult == RecordFileViewModelDialogResult.Ok)
                {
                    fileLen = vm.FileLen;
                    Filename = vm.Filename;
                }
            }

            #endregion Commands

            #region Private data

            private readonly IDialogService dialogService;
            private TimeSpan fileLen = TimeSpan.Zero;
            private string filename = string.Empty;

            #endregion Private data

            public override bool Validate(List<string> errors)
            {
                bool success = base.Validate(errors);
                if (string.IsNullOrWhiteSpace(this.Filename))
                {
                    success = false;
                    errors.Add(this.TalkFactoryViewModel.Description + " Node :  Sent file name is empty");
                }
                return success;
            }
        }
        #endregion VoiceSenderViewModel

        #region DTMFSenderViewModel

        /// <summary>
        /// Sends a DTMF sequence with configurable tone and pause lengths in milliseconds and an
        /// out-of-band flag. The sequence is the same factory property that DTMFDetectorViewModel
        /// edits.
        /// </summary>
        public class DTMFSenderViewModel : TalkTypeViewModel
        {
            #region Private Members

            private StringEditorViewModel _dtmfSequenceEditorViewModel;
            private readonly IntEditorViewModel pauseDurationEditorViewModel;
            private readonly IntEditorViewModel symbolDurationEditorViewModel;

            #endregion Private Members

            #region Constructor

            internal DTMFSenderViewModel(TalkFactoryViewModel TalkFactoryViewModel)
                : base(TalkFactoryViewModel, Factories.TalkType.DTMFSender, "Send DTMF")
            {
                // Same sequence rules as the detector: at most 50 characters, and only the sixteen
                // DTMF symbols.
                _dtmfSequenceEditorViewModel = new StringEditorViewModel(
                                                 1000,
                                                 DTMFSequence,
                                                 (value) =>
                                                 {
                                                     if (value.Length > 50)
                                                         return "No more then 50 characters.";
                                                     if (!_testDTMFSequence(value))
                                                         return "DTMF Sequence contains invalid symbols";
                                                     return string.Empty;
                                                 },
                                                 ""
                                                 );

                _dtmfSequenceEditorViewModel.Changed += (s, e) => DTMFSequence = _dtmfSequenceEditorViewModel.Value;

                // Pause editor accepting any integer above zero; the value is stored in the
                // factory as a TimeSpan.
                pauseDurationEditorViewModel = new IntEditorViewModel(
                                                    9,
                                                    PauseDurationMs,
                                                    (value) =>
                                                    {
                                                        int result;
                                                        if (!int.TryParse(value, out result) || result <= 0)
                                                        {
                                                            return "Enter a valid positive integer.";
                                                        }

                                                        return string.Empty;
                                                    }
                                                    );
                pauseDurationEditorViewModel.Changed += (s, e) => {
                    PauseDurationMs = pauseDurationEditorViewModel.Value;
                };

                // Symbol-duration editor with the same positive-integer rule; each accepted value
                // goes through SymbolDurationMs.
                symbolDurationEditorViewModel = new IntEditorViewModel(
                                                    9,
                                                    SymbolDurationMs,
                                                    (value) =>
                                                    {
                                                        int result;
                                                        if (!int.TryParse(value, out result) || result <= 0)
                                                        {
                                                            return "Enter a valid positive integer.";
                                                        }
                                                        return string.Empty;
                                                    }
                                                    );

                symbolDurationEditorViewModel.Changed += (s, e) =>
                {
                    SymbolDurationMs = symbolDurationEditorViewModel.Value;
                };
                
            }

            #endregion Constructor

            #region Public Properties

            public StringEditorViewModel DTMFSequenceEditorViewModel
            {
                get
                {
                    return _dtmfSequenceEditorViewModel;
                }
            }
            public string DTMFSequence
            {
                get
                {
                    return ((Factories.TalkFactory)TalkFactoryViewModel.Factory).DTMFSequence;
                }
                set
                {
                    if (((Factories.TalkFactory)TalkFactoryViewModel.Factory).DTMFSequence != value)
                    {
                        ((Factories.TalkFactory)TalkFactoryViewModel.Factory).DTMFSequence = value;
                        TalkFactoryViewModel.RaiseModified();
                    }
                }
            }

            public bool OutOfBandDTMF
            {
                get
                {
                    return ((Factories.TalkFactory)TalkFactoryViewModel.Factory).OutOfBandDTMF;
                }
                set
                {
                    if (((Factories.TalkFactory)TalkFactoryViewModel.Factory).OutOfBandDTMF != value)
                    {
                        ((Factories.TalkFactory)TalkFactoryViewModel.Factory).OutOfBandDTMF = value;
                        TalkFactoryViewModel.RaiseModified();
                    }
                }
            }

            public IntEditorViewModel PauseDurationEditorViewModel
            {
                get
                {
                    return pauseDurationEditorViewModel;
                }
            }
            /// <summary>
            /// An int view in milliseconds of the factory's DTMFPause TimeSpan. The getter
            /// truncates, so 120.7 ms reads back as 120.
            /// </summary>
            public int PauseDurationMs
            {
                get
                {
                    return (int)((Factories.TalkFactory)TalkFactoryViewModel.Factory).DTMFPause.TotalMilliseconds;
                }
                set
                {
                    ((Factories.TalkFactory)TalkFactoryViewModel.Factory).DTMFPause = TimeSpan.FromMilliseconds(value);
                    TalkFactoryViewModel.RaiseModified();
                }
            }

            public IntEditorViewModel SymbolDurationEditorViewModel
            {
                get
                {
                    return symbolDurationEditorViewModel;
                }
            }
            /// <summary>
            /// The same truncating millisecond view over DTMFSymbolDuration.
            /// </summary>
            public int SymbolDurationMs
            {
                get
                {
                    return (int)((Factories.TalkFactory)TalkFactoryViewModel.Factory).DTMFSymbolDuration.TotalMilliseconds;
                }
                set
                {
                    ((Factories.TalkFactory)TalkFactoryViewModel.Factory).DTMFSymbolDuration = TimeSpan.FromMilliseconds(value);
                    TalkFactoryViewModel.RaiseModified();
                }
            }
            #endregion Public Properties

            /// <summary>
            /// Sequence, pause and symbol duration are each checked and each adds its own message;
            /// both durations must be positive in the editor and in the factory.
            /// </summary>
            public override bool Validate(List<string> errors)
            {
                bool success = base.Validate(errors);
                if (this.DTMFSequenceEditorViewModel.IsInvalid || string.IsNullOrWhiteSpace(this.DTMFSequence))
                {
                    success = false;
                    errors.Add(this.TalkFactoryViewModel.Description + " Node :  DTMF Sequence is empty or contains invalid symbols");
                }
                if (pauseDurationEditorViewModel.IsInvalid || this.PauseDurationMs <= 0)
                {
                    success = false;
                    errors.Add(this.TalkFactoryViewModel.Description + " Node :  Pause duration must be a positive integer value");
                }
                if (symbolDurationEditorViewModel.IsInvalid || this.SymbolDurationMs <= 0)
                {
                    success = false;
                    errors.Add(this.TalkFactoryViewModel.Description + " Node :  Symbol duration must be a positive integer value");
                }

                return success;
            }
        }
        #endregion DTMFSenderViewModel

        #region class WaitForSilenceViewModel : TalkTypeViewModel

        /// <summary>
        /// Waits for a period of silence whose length, in whole seconds, is kept in the factory's
        /// SilenceDuration; it also carries the shared file-name setting.
        /// </summary>
        public class WaitForSilenceViewModel : TalkTypeViewModel
        {
            #region constructor

            public WaitForSilenceViewModel(
                    TalkFactoryViewModel TalkFactoryViewModel
                ) : base(TalkFactoryViewModel, Factories.TalkType.WaitForSilence, "Wait for Silence")
            {
                this.InitializeFileNameEditor();

                // The editor accepts integers above zero; non-numbers, zero and negatives all get
                // the same message.
                silenceDurationEditorViewModel = new IntEditorViewModel(
                                                    5,
                                                    SilenceDurationSec,
                                                    (value) =>
                                                    {
                                                        int result;
                                                        if (!int.TryParse(value, out result))
                                                            return "Enter a valid positive integer.";
                                                        
                                                        if (!(result > 0))
                                                            return "Enter a valid positive integer.";
                                                        
                                                        return string.Empty;
                                                    }
                                                    );

                silenceDurationEditorViewModel.Changed += (s, e) => { SilenceDurationSec = silenceDurationEditorViewModel.Value; };
            }

            #endregion constructor

            #region public properties

            public IntEditorViewModel SilenceDurationEditorViewModel
            {
                get
                {
                    return silenceDurationEditorViewModel;
                }
            }

            /// <summary>
            /// Whole seconds over the TimeSpan. The getter truncates, so 2.9 s reads back as 2.
            /// </summary>
            public int SilenceDurationSec
            {
                get
                {
                    return (int)((Factories.TalkFactory)TalkFactoryViewModel.Factory).SilenceDuration.TotalSeconds;
                }
                set
                {
                    ((Factories.TalkFactory)TalkFactoryViewModel.Factory).SilenceDuration = TimeSpan.FromSeconds(value);
                    TalkFactoryViewModel.RaiseModified();
                }
            }

            #endregion public properties
            #region private members

            private readonly IntEditorViewModel silenceDurationEditorViewModel;

            #endregion private members
            /// <summary>
            /// Fails when the editor holds invalid text or the stored duration is zero or less.
            /// </summary>
            public override bool Validate(List<string> errors)
            {
                bool success = base.Validate(errors);
                if (silenceDurationEditorViewModel.IsInvalid || SilenceDurationSec <= 0)
                {
                    success = false;
                    errors.Add(TalkFactoryViewModel.Description + " Node :  Silence Duration must be a valid positive integer");
                }

                return success;
            }
        }

        #endregion class WaitForSilenceViewModel : TalkTypeViewModel

        #region class WaitForSoundViewModel : TalkTypeViewModel

        /// <summary>
        /// Waits for sound for a duration in whole seconds, edited with the same rules as the
        /// silence duration, plus the shared file-name setting.
        /// </summary>
        public class WaitForSoundViewModel : TalkTypeViewModel
        {
            #region constructor

            public WaitForSoundViewModel(
                    TalkFactoryViewModel TalkFactoryViewModel
                ) : base(TalkFactoryViewModel, Factories.TalkType.WaitForSound, "Wait for Sound")
            {
                this.InitializeFileNameEditor();

                // The duration editor accepts only integers above zero, and each accepted value is
                // written through SoundDurationSec.
                soundDurationEditorViewModel = new IntEditorViewModel(
                                                    5,
                                                    SoundDurationSec,
                                                    (value) =>
                                                    {
                                                        int result;
                                                        if (!int.TryParse(value, out result))
                                                            return "Enter a valid positive integer.";

                                                        if (!(result > 0))
                                                            return "Enter a valid positive integer.";

                                                        return string.Empty;
                                                    }
                                                    );

                soundDurationEditorViewModel.Changed += (s, e) => { SoundDurationSec = soundDurationEditorViewModel.Value; };
            }

            #endregion constructor

            #region public properties

            public IntEditorViewModel SoundDurationEditorViewModel
            {
                get
                {
                    return soundDurationEditorViewModel;
                }
            }

            /// <summary>
            /// Whole seconds over a TimeSpan in the factory; the getter truncates fractional
            /// seconds.
            /// </summary>
            public int SoundDurationSec
            {
                get
                {
                    return (int)((Factories.TalkFactory)TalkFactoryViewModel.Factory).SilenceDuration.TotalSeconds;
                }
                set
                {
                    ((Factories.TalkFactory)TalkFactoryViewModel.Factory).SilenceDuration = TimeSpan.FromSeconds(value);
                    TalkFactoryViewModel.RaiseModified();
                }
            }
            #endregion public properties

            #region private members

            private readonly IntEditorViewModel soundDurationEditorViewModel;

            #endregion private members

            #region public methods

            /// <summary>
            /// The duration must be accepted by the editor and be positive in the factory.
            /// </summary>
            public override bool Validate(List<string> errors)
            {
                bool success = base.Validate(errors);
                if (soundDurationEditorViewModel.IsInvalid || SoundDurationSec <= 0)
                {
                    success = false;
                    errors.Add(TalkFactoryViewModel.Description + " Node :  Sound Duration must be a valid positive integer");
                }

                return success;
            }

            #endregion public methods
        }

        #endregion class WaitForSoundViewModel : TalkTypeViewModel

        #region drawing helpers

        /// <summary>
        /// One vertical bar of the waveform: its X position, plus the largest and smallest Y of all
        /// samples folded into it by Add.
        /// </summary>
        internal class DrawableSample
        {
            /// <summary>
            /// TopY starts at the lowest double and BottomY at the highest, so the first Add sets
            /// both to that sample's Y.
            /// </summary>
            public DrawableSample()
            {
                X = double.NaN;
                TopY = double.MinValue;
                BottomY = double.MaxValue;
            }

            public double X { get; set; }
            public double TopY { get; set; }
            public double BottomY { get; set; }

            /// <summary>
            /// The two end points of the bar, used to draw a line between them.
            /// </summary>
            public Point TopPoint
            {
                get
                {
                    return new Point(X, TopY);
                }
            }

            public Point BottomPoint
            {
                get
                {
                    return new Point(X, BottomY);
                }
            }

            public bool IsEmpty
            {
                get
                {
                    return Double.IsNaN(TopY);
                }
            }

            /// <summary>
            /// Widens the bar to include y: after Add(10) and Add(40), TopY is 40 and BottomY is
            /// 10.
            /// </summary>
            public void Add(double y)
            {
                TopY = Math.Max(TopY, y);
                BottomY = Math.Min(BottomY, y);
            }
        }
        #endregion drawing helpers
    }
}
