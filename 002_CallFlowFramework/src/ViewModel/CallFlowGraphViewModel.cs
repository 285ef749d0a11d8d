/*
 * Holds the editable state of a call-flow script: an ordered list of step view models, the
 * telephony settings for one of three areas, and the licensing server address and port. The
 * constructor reads a CallFlowGraph, wraps each of its factories in a matching view model and
 * wires their Modified and SelectionRequested events into this object; GetGraph later rebuilds a
 * new graph from that state. Changes to steps, settings or licensing values all funnel into the
 * single Modified event. Validate checks the licensing values, the active telephony area and every
 * step, collecting messages into one list. Commands add new steps, copy a licence file into the
 * script directory and open a help document.
 */
using BuildingBlocksForThreadedDesigns.Extensions;
using BuildingBlocksForThreadedDesigns.General;
using CallFlowFramework.Dialogs;
using CallFlowFramework.Factories;
using CallFlowFramework.Infrastructure;
using CallFlowFramework.TelephonyConfigurations;
using CallFlowFramework.ViewModel;
using CallFlowFramework.ViewModel.TelephonySettings;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Windows;

namespace CallFlowFramework.ViewModel
{
    /// <summary>
    /// View model behind the call-flow editor; it owns the step collection and the three settings
    /// view models, and is the parent passed to every step view model it creates.
    /// </summary>
    public class CallFlowGraphViewModel : ViewModelBase
    {
        /// <summary>
        /// Relative path of the help document, combined with the directory of the executing
        /// assembly in ViewHelpExecute.
        /// </summary>
        private const string _helpFileName = "Manual/LanmeBexVoice User Guide.pdf";
        /// <summary>
        /// Maps the exact runtime type of a model factory to a builder for its view model; used
        /// only when loading an existing graph, since the add commands construct blank view models
        /// directly.
        /// </summary>
        private Dictionary<Type, Func<CallFlowNodeFactory, NodeFactoryViewModel>> _createViewModel;


        /// <summary>
        /// All three settings areas are created up front and kept alive, so switching
        /// SelectedSettingIndex keeps what was typed in the others, and GetGraph copies every one
        /// of them whatever type is selected.
        /// </summary>
        private SipSettingsViewModel _sipSettings;
        private SkinnySettingsViewModel _skinnySettings;
        private SipProvisioningSettingsViewModel _sipProvisioningSettings;

        /// <summary>
        /// Zero-based index of the active settings area; it equals the TelephonyType value minus
        /// one (0 SIP, 1 Skinny, 2 SipProvisioning, as the switches in the setter and in Validate
        /// agree).
        /// </summary>
        private int _selectedSettingIndex = 0;

        /// <summary>
        /// Defaults only; the constructor overwrites both from the graph being loaded.
        /// </summary>
        private string _licensingServerIP = "127.0.0.1";
        private int _licensingServerPort = 11010;

        #region Events

        /// <summary>
        /// Single change notification for the whole editor; raised for edits in any step or
        /// settings area, for step additions and removals, for setting switches and for licensing
        /// value changes.
        /// </summary>
        public event EventHandler Modified;

        /// <summary>
        /// Shared handler that forwards a Modified event from a child view model as this object's
        /// own Modified, with this object as sender.
        /// </summary>
        private void _handleSomethingModified(object sender, EventArgs e)
        {
            this.Modified.Raise(this);
        }

        /// <summary>
        /// Makes selection exclusive: the step raising the request becomes the only selected one.
        /// The previously selected step is committed first, so its pending edits are saved before
        /// the selection moves away from it.
        /// </summary>
        private void _handleNodeSelectionRequested(object sender, EventArgs e)
        {
            NodeFactoryViewModel selected = this.SelectedNodeFactoryViewModel;
            if (selected != null)
            {
                selected.Commit();
            }

            // Comparing each item with the sender clears every other flag, so at most one step
            // stays selected through this path.
            foreach (NodeFactoryViewModel nfvm in NodeFactoryViewModels)
                nfvm.IsSelected = (nfvm == sender);

            // Both properties are computed from IsSelected flags and have no backing field, so
            // they must be announced by hand after the flags change.
            this.RaisePropertyChanged("SelectedNodeFactoryViewModel");
            this.RaisePropertyChanged("IsNodeFactoryViewModelSelected");
        }

        /// <summary>
        /// Raised through GenerateScriptActionCommand; this class does not build the script itself
        /// but leaves that to whoever subscribes.
        /// </summary>
        public event EventHandler GenerateScriptAction;

        public event EventHandler<RefEventArgs<string>> FileAdded;
        /// <summary>
        /// Announces a file created in the script directory; AddLicenseExecute calls it only when
        /// the licence file did not exist before.
        /// </summary>
        internal void RaiseFileAdded(string file_name)
        {
            this.FileAdded.Raise(this, new RefEventArgs<string>(file_name));
        }

        public event EventHandler<RefEventArgs<string>> FileRemoved;

        internal void RaiseFileRemoved(string file_name)
        {
            this.FileRemoved.Raise(this, new RefEventArgs<string>(file_name));
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Order matters here: the settings view models must exist before SelectedSettingIndex is
        /// set, because the setter reads them, and the initial steps are wired by hand before the
        /// CollectionChanged handler is attached, so loading a graph does not raise Modified for
        /// every step.
        /// </summary>
        public CallFlowGraphViewModel(CallFlowGraph graph, string script_path)
        {
            this.ScriptPath = script_path;
            // The command only relays the request as an event.
            this.GenerateScriptActionCommand = new RelayCommand(() =>
            {
                this.GenerateScriptAction.Raise(this);
            });

            this.AddLicenseCommand = new RelayCommand(AddLicenseExecute);
            this.ViewHelpCommand = new RelayCommand(ViewHelpExecute);

            // The editor starts from the port the file holds. The validator returns an empty
            // string for a valid entry and a message otherwise. Accepted ports are 1 to 65535.
            _licensingServerPort = graph.LicensingServerPort;
            this.LicensingServerPortViewModel =
                new IntEditorViewModel(5, this.LicensingServerPort, (value) =>
                {
                    int port;
                    // Worked cases for the validator: "abc" and "0" give the positive-integer
                    // message, "70000" gives the upper-limit message, and "5060" gives the empty
                    // string.
                    if (!int.TryParse(value, out port)) return "Enter a valid positive integer.";
                    if (port <= 0) return "Enter a valid positive integer.";
                    if (port > 65535) return "Port number must less than 65536.";

                    return String.Empty;
                });

            // Every accepted edit is pushed into LicensingServerPort, whose setter raises
            // Modified.
            this.LicensingServerPortViewModel.Changed +=
                (s, e) => this.LicensingServerPort = this.LicensingServerPortViewModel.Value;

            _sipSettings = new SipSettingsViewModel(graph);
            _skinnySettings = new SkinnySettingsViewModel(graph);
            _sipProvisioningSettings = new SipProvisioningSettingsViewModel(graph);

            // A graph whose TelephonyType does not map to index 0, 1 or 2 makes the setter throw,
            // so the constructor fails for such a graph.
            this.SelectedSettingIndex = (int)graph.TelephonyType - 1;

            _sipSettings.Modified += this._handleSomethingModified;
            _skinnySettings.Modified += this._handleSomethingModified;
            _sipProvisioningSettings.Modified += this._handleSomethingModified;

            // The application name and this assembly's version are passed to the DialogService
            // constructor.
            this.DialogService = new DialogService(new ApplicationInfo("LanmeBex VOICE", this.GetType().Assembly.GetName().Version));

            // Must run before the step list is built; it also fills Constructors.
            _initializeCommands();

            _createViewModel = new Dictionary<Type, Func<CallFlowNodeFactory, NodeFactoryViewModel>>();
            _createViewModel.Add(typeof(AnswerFactory), (f) =>
            {
                return new AnswerFactoryViewModel(f, this);
            });

            _createViewModel.Add(typeof(MakeCallFactory), (f) =>
            {
                return new MakeCallFactoryViewModel(f, this);
            });

            _createViewModel.Add(typeof(SmsFactory), (f) =>
            {
                return new SmsFactoryViewModel(f, this);
            });

            _createViewModel.Add(typeof(HangupFactory), (f) =>
            {
                return new HangupFactoryViewModel(f, this);
            });

            _createViewModel.Add(typeof(HoldFactory), (f) =>
            {
                return new HoldFactoryViewModel(f, this);
            });

            _createViewModel.Add(typeof(RegisterFactory), (f) =>
            {
                return new RegisterFactoryViewModel(f, this);
            });

            _createViewModel.Add(typeof(UnholdFactory), (f) =>
            {
                return new UnHoldFactoryViewModel(f, this);
            });

            _createViewModel.Add(typeof(TalkFactory), (f) =>
            {
                return new TalkFactoryViewModel(f, this);
            });

            _createViewModel.Add(typeof(WaitDurationFactory), (f) =>
            {
                return new WaitDurationFactoryViewModel(f, this);
            });

            _createViewModel.Add(typeof(WaitForAnswerFactory), (f) =>
            {
                return new WaitForAnswerFactoryViewModel(f, this);
            });

            _createViewModel.Add(typeof(WaitForCallFactory), (f) =>
            {
                return new WaitForCallFactoryViewModel(f, this);
            });

            _createViewModel.Add(typeof(WaitForHangupFactory), (f) =>
            {
                return new WaitForHangupFactoryViewModel(f, this);
            });

            this.LicensingServerIP = graph.LicensingServerIP;
            this.LicensingServerPort = graph.LicensingServerPort;
            this.NodeFactoryViewModels = new ObservableCollection<NodeFactoryViewModel>();

            foreach (CallFlowNodeFactory factory in graph)
            {
                // Looks up the factory's exact type, so a type missing from the map, including a
                // subclass of a mapped type, makes the Dictionary indexer throw
                // KeyNotFoundException and stops the load.
                NodeFactoryViewModel vm = _createViewModel[factory.GetType()].Invoke(factory);
                vm.Modified += this._handleSomethingModified;
                vm.SelectionRequested += this._handleNodeSelectionRequested;

                this.NodeFactoryViewModels.Add(vm);
            }

            // After loading, every later change to the list goes through this handler: added items
            // are wired and removed items unwired, so a removed step no longer reaches Modified or
            // selection handling.
            this.NodeFactoryViewModels.CollectionChanged += (s, e) =>
            {
                NodeFactoryViewModel vm;
                // Only Add and Remove attach or detach handlers; for any other action the handler
                // still raises Modified and the property notifications below.
                if (e.Action == NotifyCollectionChangedAction.Add)
                {
                    foreach (object item in e.NewItems)
                    {
                        vm = (NodeFactoryViewModel)item;
                        vm.Modified += this._handleSomethingModified;
                        vm.SelectionRequested += this._handleNodeSelectionRequested;
                    }
                }
                else if (e.Action == NotifyCollectionChangedAction.Remove)
                {
                    foreach (object item in e.OldItems)
                    {
                        vm = (NodeFactoryViewModel)item;
                        vm.Modified -= this._handleSomethingModified;
                        vm.SelectionRequested -= this._handleNodeSelectionRequested;
                    }
                }

                // IsEmpty and the selection properties depend on the list contents, so they are
                // re-announced after every change, for example when the selected step is removed.
                this.Modified.Raise(this);
                this.RaisePropertyChanged("IsEmpty");
                this.RaisePropertyChanged("SelectedNodeFactoryViewModel");
                this.RaisePropertyChanged("IsNodeFactoryViewModelSelected");
            };

        }

        #endregion

        #region Commands

        /// <summary>
        /// Each add command appends a blank step view model built with this object as parent; the
        /// append fires CollectionChanged, which wires the new step and raises Modified. The same
        /// command instances are then placed in the Constructors list, so a palette entry and its
        /// command always add the same kind of step.
        /// </summary>
        private void _initializeCommands()
        {
            this.RegisterCommand = new RelayCommand(() => this.NodeFactoryViewModels.Add(new RegisterFactoryViewModel(this)));
            this.AnswerCommand = new RelayCommand(() => this.NodeFactoryViewModels.Add(new AnswerFactoryViewModel(this)));
            this.MakeCallCommand = new RelayCommand(() => this.NodeFactoryViewModels.Add(new MakeCallFactoryViewModel(this)));
            this.SmsCommand = new RelayCommand(() => this.NodeFactoryViewModels.Add(new SmsFactoryViewModel(this)));
            this.HangupCommand = new RelayCommand(() => this.NodeFactoryViewModels.Add(new HangupFactoryViewModel(this)));
            this.HoldCommand = new RelayCommand(() => this.NodeFactoryViewModels.Add(new HoldFactoryViewModel(this)));
            this.UnholdCommand = new RelayCommand(() => this.NodeFactoryViewModels.Add(new UnHoldFactoryViewModel(this)));
            this.TalkCommand = new RelayCommand(() => this.NodeFactoryViewModels.Add(new TalkFactoryViewModel(this)));
            this.WaitDurationCommand = new RelayCommand(() => this.NodeFactoryViewModels.Add(new WaitDurationFactoryViewModel(this)));
            this.WaitForCallCommand = new RelayCommand(() => this.NodeFactoryViewModels.Add(new WaitForCallFactoryViewModel(this)));
            this.WaitForAnswerCommand = new RelayCommand(() => this.NodeFactoryViewModels.Add(new WaitForAnswerFactoryViewModel(this)));
            this.WaitForHangupCommand = new RelayCommand(() => this.NodeFactoryViewModels.Add(new WaitForHangupFactoryViewModel(this)));

            var list = new List<FactoryViewModelConstructorViewModel>();
            // Each entry pairs a command with a node category, an icon resource key, a display
            // title and a description.
            list.Add(new FactoryViewModelConstructorViewModel(this.RegisterCommand, NodeType.Action, "Icon-Register",
                "Register",
                "Registers a line with the given ID."));

            list.Add(new FactoryViewModelConstructorViewModel(AnswerCommand, NodeType.Action, "Icon-Answer",
                "Answer",
                "Answers the first incoming call that is in the ringing state."));

            list.Add(new FactoryViewModelConstructorViewModel(MakeCallCommand, NodeType.Action, "Icon-MakeCall",
                "Make Call",
                "Initiates an outbound call to the given number."));

            list.Add(new FactoryViewModelConstructorViewModel(SmsCommand, NodeType.Action, "Icon-MakeCall",
                "SMS",
                "Sends an SMS message to the given number."));

            list.Add(new FactoryViewModelConstructorViewModel(this.HangupCommand, NodeType.Action, "Icon-Hangup",
                "Hang Up",
                "Terminates a call."));

            list.Add(new FactoryViewModelConstructorViewModel(HoldCommand, NodeType.Action, "Icon-Hold",
                "Hold",
                "Holds an active call (only active calls are suitable for this operation.)"));

            list.Add(new FactoryViewModelConstructorViewModel(UnholdCommand, NodeType.Action, "Icon-Unhold",
                "Unhold",
                "Unholds a held call (calls that are held by the remote party are not suitable for this operation)."));

            list.Add(new FactoryViewModelConstructorViewModel(TalkCommand, NodeType.Talk, "Icon-Talk",
                "Talk",
                "Implements a set of behaviours which deal with the actual audio such as voice quality measurements."));

            list.Add(new FactoryViewModelConstructorViewModel(WaitDurationCommand, NodeType.Event, "Icon-WaitDuration",
                "Wait Duration",
                "Blocks the virtual user for the given duration."));

            list.Add(new FactoryViewModelConstructorViewModel(WaitForCallCommand, NodeType.Event, "Icon-MakeCall",
                "Wait for Call",
                "Blocks the virtual user until incoming call has been received."));

            list.Add(new FactoryViewModelConstructorViewModel(WaitForAnswerCommand, NodeType.Event, "Icon-Answer",
                "Wait for Answer",
                "Blocks the virtual user until a call has been answered."));

            list.Add(new FactoryViewModelConstructorViewModel(WaitForHangupCommand, NodeType.Event, "Icon-Hangup",
                "Wait for Hang Up",
                "Blocks the virtual user until a call has been terminated."));


            // Exposed as Constructors, in the order built here.
            this.Constructors = list;
        }

        public RelayCommand RegisterCommand { get; private set; }
        public RelayCommand AnswerCommand { get; private set; }
        public RelayCommand MakeCallCommand { get; private set; }
        public RelayCommand SmsCommand { get; private set; }
        public RelayCommand HangupCommand { get; private set; }
        public RelayCommand HoldCommand { get; private set; }
        public RelayCommand UnholdCommand { get; private set; }
        public RelayCommand TalkCommand { get; private set; }
        public RelayCommand WaitDurationCommand { get; private set; }
        public RelayCommand WaitForCallCommand { get; private set; }
        public RelayCommand WaitForAnswerCommand { get; private set; }
        public RelayCommand WaitForHangupCommand { get; private set; }

        #endregion

        #region ViewModel Properties

        /// <summary>
        /// Computed on every read as the first step whose IsSelected flag is set; it is null when
        /// the list is empty or nothing is selected.
        /// </summary>
        public NodeFactoryViewModel SelectedNodeFactoryViewModel
        {
            get
            {
                return this.NodeFactoryViewModels.FirstOrDefault((nfvm) => nfvm.IsSelected);
            }
        }

        public bool IsNodeFactoryViewModelSelected
        {
            get
            {
                return this.SelectedNodeFactoryViewModel != null;
            }
        }

        public IDialogService DialogService { get; private set; }

        public ObservableCollection<NodeFactoryViewModel> NodeFactoryViewModels { get; private set; }

        /// <summary>
        /// Holds whichever settings view model matches SelectedSettingIndex; it is replaced only by
        /// that setter.
        /// </summary>
        public object ActiveSettingsArea { get; private set; }

        /// <summary>
        /// Setting the index swaps the visible settings area and raises Modified even when the
        /// value is unchanged. Any value other than 0, 1 or 2 throws after the field has already
        /// been stored.
        /// </summary>
        public int SelectedSettingIndex
        {
            get
            {
                return _selectedSettingIndex;
            }
            set
            {
                _selectedSettingIndex = value;
                switch (value)
                {
                    case 0:
                        this.ActiveSettingsArea = _sipSettings; break;
                    case 1:
                        this.ActiveSettingsArea = _skinnySettings; break;
                    case 2:
                        this.ActiveSettingsArea = _sipProvisioningSettings; break;
                    default:
                        throw new Exception("Invalid Telephony Type");
                }

                this.RaisePropertyChanged("ActiveSettingsArea");
                this.Modified.Raise(this);
            }
        }

        /// <summary>
        /// Returns true only if every check passes; errors always comes back as a new list, and
        /// checking goes on after a failure so that all messages are gathered in one pass.
        /// </summary>
        public bool Validate(out List<string> errors)
        {
            bool result = true;

            errors = new List<string>();

            IPAddress addr;
            if (!IPAddress.TryParse(this.LicensingServerIP, out addr))
            {
                result = false;
                errors.Add("BRIVEVIO Licensing Server IP address is invalid");
            }

            // Checks both the editor's own state and the stored number, in case they differ.
            if (this.LicensingServerPortViewModel.IsInvalid || this.LicensingServerPort <= 0 || this.LicensingServerPort > 65535)
            {
                result = false;
                errors.Add("BRIVEVIO Licensing Server port is invalid");
            }

            // Check telephony settings
            if (!this.IsEmpty)
            {
                // Telephony checks run only when the graph has steps, and only for the active
                // area; the other two areas may hold incomplete values without failing validation.
                switch ((TelephonyType)(_selectedSettingIndex + 1))
                {
                    case TelephonyType.SIP:
                        if (String.IsNullOrWhiteSpace(_sipSettings.Domain))
                        {
                            result = false;
                            errors.Add("Domain is empty");
                        }
                        if (String.IsNullOrWhiteSpace(_sipSettings.LineId))
                        {
                            result = false;
                            errors.Add("Line ID is empty");
                        }
                        // The user name is required only when the flow contains at least one
                        // Register step.
                        if (String.IsNullOrWhiteSpace(_sipSettings.UserName)
                            && this.NodeFactoryViewModels.Any(factory_vm => factory_vm is RegisterFactoryViewModel))
                        {
                            result = false;
                            errors.Add("User Name is empty");
                        }
                        break;
                    case TelephonyType.Skinny:
                        if (String.IsNullOrWhiteSpace(_skinnySettings.DeviceId))
                        {
                            result = false;
                            errors.Add("Device Id is empty");
                        }
                        if (String.IsNullOrWhiteSpace(_skinnySettings.UccmAddress))
                        {
                            result = false;
                            errors.Add("UCCM Address is empty");
                        }

                        IPAddress uccm_addr;
                        // An empty address fails both this parse and the emptiness check above, so
                        // it produces two messages: "UCCM Address is empty" and "UCCM IP Address
                        // is invalid".
                        if (!IPAddress.TryParse(_skinnySettings.UccmAddress, out uccm_addr))
                        {
                            result = false;
                            errors.Add("UCCM IP Address is invalid");
                        }
                        if (_skinnySettings.PortEditorViewModel.IsInvalid)
                        {
                            result = false;
                            errors.Add("UCCM Port is invalid");
                        }

                        // Indexing the first step is possible here because this block runs only
                        // when the list is not empty.
                        if (!(this.NodeFactoryViewModels[0] is RegisterFactoryViewModel))
                        {
                            result = false;
                            errors.Add("Registration must be the first step for Cisco scenarios");
                        }

                        break;

                    case TelephonyType.SipProvisioning:
                        // The id must parse as a Guid; for example, a plain number string fails
                        // and adds the message below.
                        Guid provision_id;
                        if (String.IsNullOrWhiteSpace(_sipProvisioningSettings.ProvisioningId)
                            || !Guid.TryParse(_sipProvisioningSettings.ProvisioningId, out provision_id))
                        {
                            result = false;
                            errors.Add("Provisioning Id is empty or invalid");
                        }
                        if (String.IsNullOrWhiteSpace(_sipProvisioningSettings.LineId))
                        {
                            result = false;
                            errors.Add("LineId is empty");
                        }
                        break;
                }
            }

            // Check callflow steps
            foreach (NodeFactoryViewModel nfvm in this.NodeFactoryViewModels)
            {
                // Each step's invalid flag is reset before its own check so that a flag from an
                // earlier run does not stay set. The step appends its own messages to the shared
                // list, and an exception it throws is turned into a message and an invalid mark,
                // so one bad step cannot stop the others from being checked.
                nfvm.IsInvalid = false;
                try
                {
                    bool node_valid = nfvm.Validate(errors);
                    nfvm.IsInvalid = !node_valid;
                    result &= node_valid;
                }
                catch (Exception ex)
                {
                    nfvm.IsInvalid = true;
                    errors.Add(ex.Message);
                    result = false;
                }
            }

            return result;
        }

        #endregion

        #region View Model Collections

        /// <summary>
        /// Also gates the telephony checks in Validate.
        /// </summary>
        public bool IsEmpty
        {
            get
            {
                return (this.NodeFactoryViewModels.Count == 0);
            }
        }

        /// <summary>
        /// Palette entries built by _initializeCommands; the list is assigned once and not
        /// observable.
        /// </summary>
        public IEnumerable<FactoryViewModelConstructorViewModel> Constructors { get; private set; }

        #endregion

        #region Script path

        public RelayCommand GenerateScriptActionCommand { get; private set; }
        /// <summary>
        /// Directory that AddLicenseExecute copies the licence file into; set once by the
        /// constructor.
        /// </summary>
        public string ScriptPath { get; private set; }
        #endregion

        #region Model transformation

        /// <summary>
        /// Builds a new graph rather than updating the one the constructor read. Steps are added in
        /// list order using each view model's Factory, and the telephony type is the setting index
        /// plus one.
        /// </summary>
        public CallFlowGraph GetGraph()
        {
            CallFlowGraph graph = new CallFlowGraph();

            foreach (NodeFactoryViewModel vm in this.NodeFactoryViewModels)
            {
                graph.Add(vm.Factory);
            }

            graph.TelephonyType = (TelephonyType)(this.SelectedSettingIndex + 1);

            // SIP
            graph.LineId = _sipSettings.LineId;
            graph.AuthUsername = _sipSettings.UserName;
            graph.Password = _sipSettings.Password;
            graph.Proxy = _sipSettings.Proxy;
            graph.Domain = _sipSettings.Domain;
            graph.StunHost = _sipSettings.Stun;
            graph.UseStun = _sipSettings.UseStun;

            // Skinny
            graph.UccmAddress = _skinnySettings.UccmAddress;
            graph.UccmPort = _skinnySettings.UccmPort;
            graph.DeviceId = _skinnySettings.DeviceId;

            // A device type name missing from the lookup table falls back to the 7960 device type
            // instead of failing.
            if (CallFlowGraph.SkinnyDeviceTypeNames.ContainsKey(_skinnySettings.DeviceTypeName))
            {
                graph.DeviceType = CallFlowGraph.SkinnyDeviceTypeNames[_skinnySettings.DeviceTypeName];
            }
            else
            {
                graph.DeviceType = SkinnyDeviceType.Cisco_7960;
            }

            // SIP Provisioning
            Guid provisioning_id = Guid.Empty;
            // The return value is ignored: when parsing fails, the out value TryParse leaves
            // behind is stored, and Validate is where a bad id gets reported.
            Guid.TryParse(_sipProvisioningSettings.ProvisioningId, out provisioning_id);
            graph.ProvisioningId = provisioning_id;
            graph.ProvisioningLineId = _sipProvisioningSettings.LineId;

            graph.LicensingServerIP = this.LicensingServerIP;
            graph.LicensingServerPort = this.LicensingServerPort;

            return graph;
        }
        #endregion

        #region Add support

        public RelayCommand AddLicenseCommand { get; set; }

        /// <summary>
        /// Copies a file the user picks into ScriptPath under a fixed licence file name. If a
        /// licence is already there and the user picked a different file, the old one is deleted
        /// first, because File.Copy without overwrite throws when the target exists; picking the
        /// existing target itself does nothing. FileAdded is raised only when the file is new, so
        /// replacing a licence is not announced again. Any copy failure is shown in an error
        /// message box and not rethrown.
        /// </summary>
        private void AddLicenseExecute()
        {
            OpenFileDialog fileDialog = new OpenFileDialog();

            fileDialog.Filter = "LanmeBex license file (lic) (*.*)|*.*";

            bool? result = fileDialog.ShowDialog();
            if (result.HasValue && result.Value)
            {
                try
                {
                    string source_filename = fileDialog.FileName;
                    string destName = Path.Combine(ScriptPath, "BRIVEVIOLicence.lic");
                    if (File.Exists(destName))
                    {
                        if (destName != source_filename)
                        {
                            File.Delete(destName);
                            File.Copy(source_filename, destName);
                        }
                    }
                    else
                    {
                        File.Copy(source_filename, destName);
                        RaiseFileAdded(destName);
                    }
                    
                }
                catch (Exception ex)
                {
                    MessageBox.Show(string.Format("Can't copy licence file {0} to the script directory with reason {1}", fileDialog.FileName, ex.Message), "Licence Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }

        }
        /// <summary>
        /// The setter stores any string and raises Modified; Validate is the only place that checks
        /// it as an IP address.
        /// </summary>
        public string LicensingServerIP 
        {
            get
            {
                return _licensingServerIP;
            }
            set
            {
                _licensingServerIP = value;
                this.Modified.Raise(this);
            }
        }

        /// <summary>
        /// Text editor bound to the port; its Changed event feeds LicensingServerPort, and Validate
        /// reads its IsInvalid flag.
        /// </summary>
        public IntEditorViewModel LicensingServerPortViewModel { get; private set; }
        /// <summary>
        /// The setter accepts any number, including values outside 1 to 65535, and raises Modified;
        /// range checking happens in the editor's validator and in Validate.
        /// </summary>
        public int LicensingServerPort 
        {
            get
            {
                return _licensingServerPort;
            }
            set
            {
                _licensingServerPort = value;
                this.Modified.Raise(this);
            }
        }

        public RelayCommand ViewHelpCommand { get; set; }

        /// <summary>
        /// Resolves the help document next to the executing assembly: CodeBase is a file URI, so
        /// LocalPath turns it into a filesystem path before taking its directory.
        /// </summary>
        private void ViewHelpExecute()
        {
            var uri = new Uri(Assembly.GetExecutingAssembly().CodeBase);
            var projectDirectory = Path.GetDirectoryName(uri.LocalPath);
            var helpPath = Path.Combine(projectDirectory, _helpFileName);

            // A missing help file is ignored without any message; an existing one is opened
            // through Process.Start with the document path.
            if (File.Exists(helpPath))
            {
                System.Diagnostics.Process.Start(helpPath);
            }
        }
        #endregion

    }
}
