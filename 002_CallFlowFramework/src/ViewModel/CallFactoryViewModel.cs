/*
 * Wraps a call node's factory in editor view models: text and integer editors hold what the user
 * types, and their Changed events copy values back into the factory through CallName and
 * TimeoutSec, whose setters mark the node modified. IntEditorViewModel keeps a committed integer
 * apart from its display text. BeginEditing snapshots the text, CommitEditing validates it and
 * only then parses it into Value, and RollbackEditing restores the snapshot and commits again.
 * TimeoutEditorViewModel limits that editor to positive whole seconds. Validate collects every
 * field's error into one list, so all problems are reported together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using BuildingBlocksForThreadedDesigns.Extensions;
using CallFlowFramework.Factories;

namespace CallFlowFramework.ViewModel
{
    /// <summary>
    /// The wrapped factory must be a NamedCallFlowNodeFactory, because CallName casts with 'as' and
    /// then dereferences the result.
    /// </summary>
    public abstract class CallFactoryViewModel : NodeFactoryViewModel
    {
        StringEditorViewModel _callNameEditorViewModel;
        IntEditorViewModel _timeoutEditorViewModel;
        CallParametersViewModel _callParametersViewModel;

        /// <summary>
        /// Reads CallName and TimeoutSec as starting values, so it has to run after base(...) has
        /// set Factory. Both constructors call it there.
        /// </summary>
        void _initializeEditorViewModels()
        {
            _callNameEditorViewModel = new StringEditorViewModel(
                maxLength: 1000,
                value: this.CallName,
                validate: value =>
                {
                    // Rejects a backslash or a double quote anywhere in the name. An empty name
                    // passes this rule and is caught by Validate instead.
                    if (value.Contains("\\") || value.Contains("\""))
                        return "Invalid symbols";
                    if (value.Length > 50)
                        return "No more then 50 characters.";
                    return string.Empty;
                },
                placeholder: "<e.g. Call 1>");
            // Each Changed notification writes the editor's Value back through the CallName
            // setter, which also calls RaiseModified.
            _callNameEditorViewModel.Changed += (s, e) => this.CallName = _callNameEditorViewModel.Value;
            _timeoutEditorViewModel = new TimeoutEditorViewModel(
                timeout_sec: this.TimeoutSec);
            // IntEditorViewModel raises Changed on text edits and validity flips as well as on
            // commit. Until a commit, this handler reassigns the last committed number.
            _timeoutEditorViewModel.Changed += (s, e) => this.TimeoutSec = _timeoutEditorViewModel.Value;
            // Created last and given this instance, because its own editor reads the prefix
            // through this.Factory.
            _callParametersViewModel = new CallParametersViewModel(this);
        }
        public StringEditorViewModel CallNameEditorViewModel { get { return _callNameEditorViewModel; } }
        public IntEditorViewModel TimeoutEditorViewModel { get { return _timeoutEditorViewModel; } }


        public string CallName
        {
            get { return (Factory as NamedCallFlowNodeFactory).CallName; }
            set {
                (Factory as NamedCallFlowNodeFactory).CallName = value;
                RaiseModified();
            }
        }

        public CallParametersViewModel CallParametersViewModel { get { return _callParametersViewModel; } }


        /// <summary>
        /// Runs every check without stopping early. For example, a blank name with timeout 0 adds
        /// two messages, plus any that CallParametersViewModel appends. The method returns false if
        /// any check failed.
        /// </summary>
        public override bool Validate(List<string> errors)
        {
            bool result = true;
            // IsNullOrWhiteSpace catches the empty name that the editor's rule lets through.
            if (CallNameEditorViewModel.IsInvalid || string.IsNullOrWhiteSpace(CallName))
            {
                result = false;
                errors.Add(Description + " Node :  Call Name is empty or invalid");
            }
            // Text the editor rejected leaves TimeoutSec at its last committed number, so the
            // editor flag is needed to report it alongside the stored value.
            if (TimeoutEditorViewModel.IsInvalid || TimeoutSec <= 0)
            {
                result = false;
                errors.Add(Description + " Node :  Timeout must be a positive integer value");
            }
            if(!CallParametersViewModel.Validate(errors))
            {
                result = false;
            }
            return result;
        }

        #region Constructors

        public CallFactoryViewModel(CallFlowGraphViewModel owner) 
        :base(owner)    {   _initializeEditorViewModels(); }


        public CallFactoryViewModel(CallFlowNodeFactory factory, CallFlowGraphViewModel owner)
        :base(factory, owner) {   _initializeEditorViewModels();    }

        #endregion Constructors
    }

    /// <summary>
    /// Holds two representations: value is the last committed integer, and valueUi is the text
    /// being edited. They are brought back in line by a successful CommitEditing, by setting Value,
    /// or by BeginEditing on a valid editor.
    /// </summary>
    public class IntEditorViewModel : GalaSoft.MvvmLight.ViewModelBase
    {
        readonly int maxLength;
        int value;
        string valueUi;
        /// <summary>
        /// Snapshot taken by BeginEditing and restored by RollbackEditing.
        /// </summary>
        string backedupValueUi;
        readonly Func<string, string> validate;
        readonly GalaSoft.MvvmLight.Command.RelayCommand increaseCommand;
        readonly GalaSoft.MvvmLight.Command.RelayCommand decreaseCommand;
        bool isEditing = false;
        string warning = string.Empty;
        bool isInvalid = false;

        /// <summary>
        /// Validates the starting text with the caller's rule. If it fails, the editor starts
        /// already editing, flagged invalid, with the warning set. For example, the timeout editor
        /// given 0 starts with 'Enter a valid positive integer.'
        /// </summary>
        internal IntEditorViewModel(int maxLength, int value, Func<string, string> validate)
        {
            this.maxLength = maxLength;
            this.value = value;
            this.valueUi = value.ToString();
            this.validate = validate;
            this.increaseCommand = new GalaSoft.MvvmLight.Command.RelayCommand(
                execute: new Action(this.IncreaseExecute),
                canExecute: new Func<bool>(this.IncreaseCanExecute));
            this.decreaseCommand = new GalaSoft.MvvmLight.Command.RelayCommand(
                execute: new Action(this.DecreaseExecute),
                canExecute: new Func<bool>(this.DecreaseCanExecute));

            var message = this.validate.Invoke(this.ValueUi);
            if (message != string.Empty)
            {
                this.IsEditing = true;
                this.IsInvalid = true;
                this.Warning = message;
            }
        }

        public int MaxLength { get { return this.maxLength; } }

        /// <summary>
        /// Updates the text through SetValueUi, which raises PropertyChanged but not Changed.
        /// Pushing a value in from code therefore does not trigger the handlers that write back to
        /// the factory.
        /// </summary>
        public int Value
        {
            get { return this.value; }
            set
            {
                if (this.value != value)
                {
                    this.value = value;
                    this.SetValueUi(this.value.ToString());
                }
            }
        }
        public event EventHandler Changed;

        /// <summary>
        /// Every assignment raises Changed, even when the text is unchanged, while Value stays the
        /// same until CommitEditing.
        /// </summary>
        public string ValueUi
        {
            get { return this.valueUi; }
            set
            {
                this.valueUi = value;
                this.RaisePropertyChanged("ValueUi");
                this.Changed.Raise(this);
            }
        }
        void SetValueUi(string newValueUi)
        {
            if (this.valueUi != newValueUi)
            {
                this.valueUi = newValueUi;
                this.RaisePropertyChanged("ValueUi");
            }
        }

        public bool IsEditing
        {
            get
            {
                return this.isEditing;
            }
            private set
            {
                if (this.isEditing != value)
                {
                    this.isEditing = value;
                    this.IsEditingChanged.Raise(this);
                }
            }
        }
        public event EventHandler IsEditingChanged;


        /// <summary>
        /// If already editing, this only retakes the snapshot. Otherwise, a valid editor first
        /// rewrites the text from the committed value, discarding leftovers. An invalid editor
        /// keeps the rejected text so it can be corrected.
        /// </summary>
        public void BeginEditing()
        {
            if (this.IsEditing)
            {
                this.backedupValueUi = this.valueUi;
            }
            else
            {
                if (this.IsValid)
                {
                    this.SetValueUi(this.value.ToString());
                }
                this.backedupValueUi = this.valueUi;
                this.IsEditing = true;
            }
        }
        /// <summary>
        /// The validate rule must return an empty string only for text that int.Parse accepts,
        /// because the parse here is unguarded. On failure the editor stays in editing mode with
        /// the warning set and value unchanged. Committing '30' over 30 raises no Changed for the
        /// value, though one still fires if IsInvalid flips back to false.
        /// </summary>
        public void CommitEditing()
        {
            var message = this.validate.Invoke(this.ValueUi);
            if (message == string.Empty)
            {
                this.IsInvalid = false;
                this.Warning = string.Empty;
                var newValue = int.Parse(this.ValueUi);
                if (newValue != this.value)
                {
                    this.value = newValue;
                    this.Changed.Raise(this);
                }
                this.IsEditing = false;
            }
            else
            {
                this.IsInvalid = true;
                this.Warning = message;
            }
        }
        /// <summary>
        /// Restores the snapshot through the public setter, which raises Changed, then commits it.
        /// If the snapshot fails validation, the editor remains invalid and editing.
        /// </summary>
        public void RollbackEditing()
        {
            this.ValueUi = this.backedupValueUi;
            this.CommitEditing();
        }

        public string Warning
        {
            get { return this.warning; }
            private set
            {
                if (this.warning != value)
                {
                    this.warning = value;
                    this.RaisePropertyChanged("Warning");
                }
            }
        }

        /// <summary>
        /// A change raises notifications for both IsInvalid and the derived IsValid, plus Changed,
        /// so listeners see validity flips even when the number is unchanged.
        /// </summary>
        public bool IsInvalid
        {
            get
            {
                return this.isInvalid;
            }
            private set
            {
                if (this.isInvalid != value)
                {
                    this.isInvalid = value;
                    this.RaisePropertyChanged("IsInvalid");
                    this.RaisePropertyChanged("IsValid");
                    this.Changed.Raise(this);
                }
            }
        }
        public bool IsValid
        {
            get
            {
                return !this.IsInvalid;
            }
        }

        public ICommand IncreaseCommand { get { return this.increaseCommand; } }
        /// <summary>
        /// Works on the uncommitted text: '41' becomes '42' and raises Changed and
        /// IncrementedOrDecremented, but Value stays 41 until CommitEditing. Non-numeric text does
        /// nothing. In an unchecked context, int.MaxValue wraps to int.MinValue.
        /// </summary>
        void IncreaseExecute()
        {
            int valueUi;
            if (int.TryParse(this.valueUi, out valueUi))
            {
                valueUi++;
                this.ValueUi = valueUi.ToString();
                this.IncrementedOrDecremented.Raise(this);
            }
        }
        /// <summary>
        /// Enabled only while the current text parses as an int.
        /// </summary>
        bool IncreaseCanExecute()
        {
            int valueUi;
            return int.TryParse(this.valueUi, out valueUi);
        }
        public ICommand DecreaseCommand { get { return this.decreaseCommand; } }
        /// <summary>
        /// Mirror of IncreaseExecute with no range check here: '1' becomes '0', and the timeout
        /// rule rejects that only on commit.
        /// </summary>
        void DecreaseExecute()
        {
            int valueUi;
            if (int.TryParse(this.valueUi, out valueUi))
            {
                valueUi--;
                this.ValueUi = valueUi.ToString();
                this.IncrementedOrDecremented.Raise(this);
            }
        }
        bool DecreaseCanExecute()
        {
            int valueUi;
            return int.TryParse(this.valueUi, out valueUi);
        }
        public event EventHandler IncrementedOrDecremented;
    }

    /// <summary>
    /// Accepts only text that parses to a positive int, which also meets CommitEditing's int.Parse
    /// precondition. A MaxLength of 9 allows at most 999999999 as digit-only text, below
    /// int.MaxValue 2147483647.
    /// </summary>
    public class TimeoutEditorViewModel : IntEditorViewModel
    {
        public TimeoutEditorViewModel(int timeout_sec)
            : base(
                maxLength: 9,
                value: timeout_sec,
                validate: value =>
                {
                    int parsed;
                    // TryParse with default styles accepts surrounding whitespace and a sign. So '
                    // 5' passes, while '-5' parses but fails the next check.
                    if (!int.TryParse(value, out parsed))
                        return "Enter a valid positive integer.";
                    if (parsed <= 0)
                        return "Enter a valid positive integer.";
                    return string.Empty;
                })
        {
        }
    }
}
