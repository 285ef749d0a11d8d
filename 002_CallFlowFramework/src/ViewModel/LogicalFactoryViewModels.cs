using CallFlowFramework.Factories;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace CallFlowFramework.ViewModel
{
    /// <summary>
    /// Wait for register view model
    /// </summary>
    public class WaitForRegisterFactoryViewModel : NodeFactoryViewModel
    {
        IntEditorViewModel _timeoutEditorViewModel;

        /// <summary>
        /// Default constructor - builds a node factory view model
        /// with a default factory
        /// </summary>
        /// <param name="owner"></param>
        public WaitForRegisterFactoryViewModel(CallFlowGraphViewModel owner) : 
            base(owner)
        {
            _initializeEditorViewModels();
        }

        /// <summary>
        /// Model based constructor
        /// </summary>
        /// <param name="factory"></param>
        /// <param name="owner"></param>
        public WaitForRegisterFactoryViewModel(CallFlowNodeFactory factory, CallFlowGraphViewModel owner)
            : base(factory, owner)
        {
            _initializeEditorViewModels();
        }

        /// <summary>
        /// Initialize the editors
        /// </summary>
        private void _initializeEditorViewModels()
        {
            // The editor starts from the stored TimeoutSec, and each change is written straight
            // back to it.
            _timeoutEditorViewModel = new TimeoutEditorViewModel(TimeoutSec);
            // Without this handler, editor changes would never reach TimeoutSec.
            _timeoutEditorViewModel.Changed += (s, e) => TimeoutSec = _timeoutEditorViewModel.Value;
        }

        /// <summary>
        /// Create the default factory
        /// </summary>
        protected override CallFlowNodeFactory CreateDefaultFactory()
        {
            // Used only when no factory is passed in, via the owner-only constructor.
            return new RegisterFactory();
        }

        /// <summary>
        /// Timeout Editor model
        /// </summary>
        public IntEditorViewModel TimeoutEditorViewModel
        {
            get { return _timeoutEditorViewModel; }
        }

        /// <summary>
        /// Validate the state of the node
        /// </summary>
        /// <param name="errors"></param>
        public override bool Validate(List<string> errors)
        {
            bool valid = true;
                        // Both the editor state and the stored value are checked, so a value is
                        // rejected if the text fails or the number is zero or negative.
                        if (TimeoutEditorViewModel.IsInvalid || TimeoutSec <= 0)
            {
                valid = false;
                // Description prefixes the message, giving e.g. "Register Action Node :  Timeout
                // must be a positive integer value".
                errors.Add(this.Description + " Node :  Timeout must be a positive integer value");
            }

            return valid;
        }

        /// <summary>
        /// Description of the factory
        /// </summary>
        public override string Description
        {
            get { return "Register Action"; }
        }
    }

    /// <summary>
    /// Wait for Hang up View Model
    /// </summary>
    public class WaitForHangupFactoryViewModel : NodeFactoryViewModel
    {
        StringEditorViewModel _callNameEditorViewModel;
        IntEditorViewModel _timeoutEditorViewModel;

        /// <summary>
        /// Default constructor - builds a node factory view model
        /// with a default factory
        /// </summary>
        /// <param name="owner"></param>
        public WaitForHangupFactoryViewModel(CallFlowGraphViewModel owner) :
            base(owner)
        {
            _initializeEditorViewModels();
        }

        /// <summary>
        /// Model based constructor
        /// </summary>
        /// <param name="factory"></param>
        /// <param name="owner"></param>
        public WaitForHangupFactoryViewModel(CallFlowNodeFactory factory, CallFlowGraphViewModel owner)
            : base(factory, owner)
        {
            _initializeEditorViewModels();
        }

        /// <summary>
        /// Initialize the editors
        /// </summary>
        private void _initializeEditorViewModels()
        {
            // Runs after the base constructor, because the editors are seeded from CallName and
            // TimeoutSec, and CallName reads Factory. Characters are checked before length, so a
            // 60-character name containing a quote reports only "Invalid symbols". An empty result
            // means the text is accepted.
            _callNameEditorViewModel = new StringEditorViewModel(1000, CallName,
                (string value) => value.Contains("\\") || value.Contains("\"") ? "Invalid symbols" : value.Length > 50 ? "No more then 50 characters." : string.Empty,
                "<e.g. Call 1>");
            _callNameEditorViewModel.Changed += (s, e) => CallName = _callNameEditorViewModel.Value;

            _timeoutEditorViewModel = new TimeoutEditorViewModel(TimeoutSec);
            _timeoutEditorViewModel.Changed += (s, e) => TimeoutSec = _timeoutEditorViewModel.Value;

        }

        /// <summary>
        /// Create the default factory
        /// </summary>
        protected override CallFlowNodeFactory CreateDefaultFactory()
        {
            return new WaitForHangupFactory();
        }

        /// <summary>
        /// Name editor model
        /// </summary>
        public StringEditorViewModel CallNameEditorViewModel
        {
            get { return _callNameEditorViewModel; }
        }

        /// <summary>
        /// Accessor to access name from editor model
        /// </summary>
        public string CallName
        {
            // Factory must be a WaitForHangupFactory. Any other type makes the cast yield null,
            // and this line then throws NullReferenceException.
            get { return (Factory as WaitForHangupFactory).CallName; }
            // RaiseModified runs on every edit, because the Changed handler above routes each
            // accepted editor value through this setter.
            set { (Factory as WaitForHangupFactory).CallName = value; RaiseModified(); }
        }

        /// <summary>
        /// Timeout Editor model
        /// </summary>
        public IntEditorViewModel TimeoutEditorViewModel
        {
            get { return _timeoutEditorViewModel; }
        }

        /// <summary>
        /// Validate the state of the node
        /// </summary>
        /// <param name="errors"></param>
        public override bool Validate(List<string> errors)
        {
            bool valid = true;
            // Null, empty and whitespace-only names fail here even though the editor's own rule
            // accepts an empty string.
            if (CallNameEditorViewModel.IsInvalid || string.IsNullOrWhiteSpace(CallName))
            {
                valid = false;
                // With this Description the message reads "Wait for Hang up Node :  Call Name is
                // empty or invalid".
                errors.Add(this.Description + " Node :  Call Name is empty or invalid");
            }

            // Checks run independently, so one call can add both messages. The caller must pass a
            // non-null list.
            if (this.TimeoutEditorViewModel.IsInvalid || TimeoutSec <= 0)
            {
                valid = false;
                errors.Add(this.Description + " Node :  Timeout must be a positive integer value");
            }

            return valid;
        }

        /// <summary>
        /// Description of the factory
        /// </summary>
        public override string Description
        {
            get { return "Wait for Hang up"; }
        }
    }

    /// <summary>
    /// UnHold Factory ViewModel
    /// </summary>
    public class UnHoldFactoryViewModel : NodeFactoryViewModel
    {
        StringEditorViewModel _callNameEditorViewModel;
        IntEditorViewModel _timeoutEditorViewModel;

        /// <summary>
        /// Default constructor - builds a node factory view model
        /// with a default factory
        /// </summary>
        /// <param name="owner"></param>
        public UnHoldFactoryViewModel(CallFlowGraphViewModel owner) :
            base(owner)
        {
            _initializeEditorViewModels();
        }

        /// <summary>
        /// Model based constructor
        /// </summary>
        /// <param name="factory"></param>
        /// <param name="owner"></param>
        public UnHoldFactoryViewModel(CallFlowNodeFactory factory, CallFlowGraphViewModel owner)
            : base(factory, owner)
        {
            _initializeEditorViewModels();
        }

        /// <summary>
        /// Initialize the editors
        /// </summary>
        private void _initializeEditorViewModels()
        {
            // Runs after the base constructor, because the editors are seeded from CallName and
            // TimeoutSec, and CallName reads Factory. The rule matches the hang-up step: backslash
            // or double quote are rejected, then anything over 50 characters, so "Call 1" passes
            // and 51 characters fail.
            _callNameEditorViewModel = new StringEditorViewModel(1000, CallName,
                (string value) => value.Contains("\\") || value.Contains("\"") ? "Invalid symbols" : value.Length > 50 ? "No more then 50 characters." : string.Empty,
                "<e.g. Call 1>");
            _callNameEditorViewModel.Changed += (s, e) => CallName = _callNameEditorViewModel.Value;

            _timeoutEditorViewModel = new TimeoutEditorViewModel(TimeoutSec);
            _timeoutEditorViewModel.Changed += (s, e) => TimeoutSec = _timeoutEditorViewModel.Value;

        }

        /// <summary>
        /// Create the default factory
        /// </summary>
        protected override CallFlowNodeFactory CreateDefaultFactory()
        {
            return new UnholdFactory();
        }

        /// <summary>
        /// Name editor model
        /// </summary>
        public StringEditorViewModel CallNameEditorViewModel
        {
            get { return _callNameEditorViewModel; }
        }

        /// <summary>
        /// Accessor to access name from editor model
        /// </summary>
        public string CallName
        {
            // Factory must be an UnholdFactory. Any other type makes the cast yield null, and this
            // line then throws NullReferenceException.
            get { return (Factory as UnholdFactory).CallName; }
            set { (Factory as UnholdFactory).CallName = value; RaiseModified(); }
        }

        /// <summary>
        /// Timeout Editor model
        /// </summary>
        public IntEditorViewModel TimeoutEditorViewModel
        {
            get { return _timeoutEditorViewModel; }
        }

        /// <summary>
        /// Validate the state of the node
        /// </summary>
        /// <param name="errors"></param>
        public override bool Validate(List<string> errors)
        {
            bool valid = true;
            // Same rules as the hang-up step: the editor flag plus a null or whitespace check on
            // the stored name.
            if (CallNameEditorViewModel.IsInvalid || string.IsNullOrWhiteSpace(CallName))
            {
                valid = false;
                errors.Add(this.Description + " Node :  Call Name is empty or invalid");
            }

            // Adds a second message independently of the name check, so both can be reported
            // together.
            if (this.TimeoutEditorViewModel.IsInvalid || TimeoutSec <= 0)
            {
                valid = false;
                errors.Add(this.Description + " Node :  Timeout must be a positive integer value");
            }

            return valid;
        }

        /// <summary>
        /// Description of the factory
        /// </summary>
        public override string Description
        {
            get { return "Unhold Action"; }
        }
    }

    /// <summary>
    /// Wait Duration View Model
    /// </summary>
    public class WaitDurationFactoryViewModel : NodeFactoryViewModel
    {
        private IntEditorViewModel _durationEditorViewModel;

        /// <summary>
        /// Default constructor - builds a node factory view model
        /// with a default factory
        /// </summary>
        /// <param name="owner"></param>
        public WaitDurationFactoryViewModel(CallFlowGraphViewModel owner) :
            base(owner)
        {
            _initializeEditorViewModels();
        }

        /// <summary>
        /// Model based constructor
        /// </summary>
        /// <param name="factory"></param>
        /// <param name="owner"></param>
        public WaitDurationFactoryViewModel(CallFlowNodeFactory factory, CallFlowGraphViewModel owner)
            : base(factory, owner)
        {
            _initializeEditorViewModels();
        }

        /// <summary>
        /// Initialize the editors
        /// </summary>
        private void _initializeEditorViewModels()
        {
            // TryParse fails on non-numeric text and on values outside the Int32 range, so "12a"
            // and "99999999999" get the message, and so does "-5" below. Zero passes here.
            _durationEditorViewModel = new IntEditorViewModel(9, TimeoutSec, (string value) => 
            {
                int number;
                if (!Int32.TryParse(value, out number))
                    return "Enter a valid non-negative integer.";
                if (number < 0)
                    return "Enter a valid non-negative integer.";
                return string.Empty;
            });
            // Writes every change back to TimeoutSec. Validate later rejects values the editor
            // still allows.
            _durationEditorViewModel.Changed += (s, e) => TimeoutSec = _durationEditorViewModel.Value;
        }

        /// <summary>
        /// Create the default factory
        /// </summary>
        protected override CallFlowNodeFactory CreateDefaultFactory()
        {
            return new WaitDurationFactory();
        }

        /// <summary>
        /// Validate the state of the node
        /// </summary>
        /// <param name="errors"></param>
        public override bool Validate(List<string> errors)
        {
            bool valid = true;

            // The editor accepts 0, so a zero duration is caught only by the TimeoutSec check.
            // IsInvalid covers text the editor rejected.
            if (_durationEditorViewModel.IsInvalid || TimeoutSec <= 0)
            {
                valid = false;
                errors.Add(this.Description + " Node :  Timeout must be a positive integer value");
            }

            return valid;
        }

        /// <summary>
        /// Description of the factory
        /// </summary>
        public override string Description
        {
            get { return "Wait Action"; }
        }

        /// <summary>
        /// Duration Editor model
        /// </summary>
        public IntEditorViewModel DurationEditorViewModel
        {
            get { return _durationEditorViewModel; }
        }
    }
}
