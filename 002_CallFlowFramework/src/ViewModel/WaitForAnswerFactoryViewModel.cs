/*
 * Edits the node that waits for an answered event. The node's data lives in a
 * WaitForAnswerFactory, which CreateDefaultFactory provides when none is passed in. Call-name and
 * timeout editors send their changes back through CallName and TimeoutSec, which updates the
 * factory and raises the modified notification. Validate lists every failing field with the
 * "Answered Event" prefix.
 */
using CallFlowFramework.Factories;

namespace CallFlowFramework.ViewModel
{
    public class WaitForAnswerFactoryViewModel : NodeFactoryViewModel
    {
        private StringEditorViewModel _callNameEditorViewModel;
        private IntEditorViewModel _timeoutEditorViewModel;

        private void _initializeEditorViewModels()
        {
            // This is the same call-name rule as the other call nodes: a backslash or double quote
            // fails first, then any length over 50. A blank name passes this rule, which is why
            // Validate checks for whitespace separately.
            _callNameEditorViewModel = new StringEditorViewModel(1000, CallName, (value) =>
            {
                if (value.Contains("\\") || value.Contains("\""))
                    return @"Invalid symbols";
                else if (value.Length > 50)
                    return @"No more then 50 characters.";
                return string.Empty;
            }, @"<e.g. Call 1>");
            // The write-back goes through CallName so RaiseModified is called.
            _callNameEditorViewModel.Changed += (s, e) => { CallName = _callNameEditorViewModel.Value; };
            _timeoutEditorViewModel = new TimeoutEditorViewModel(TimeoutSec);
            _timeoutEditorViewModel.Changed += (s, e) => { TimeoutSec = _timeoutEditorViewModel.Value; };
        }
        protected override CallFlowNodeFactory CreateDefaultFactory()
        {
            return new WaitForAnswerFactory();
        }

        public StringEditorViewModel CallNameEditorViewModel { get { return _callNameEditorViewModel; } }
        public string CallName
        {
            // The name is stored only on the WaitForAnswerFactory. The as cast is null if Factory
            // is any other type.
            get { return (Factory as WaitForAnswerFactory).CallName; }
            set
            {
                (Factory as WaitForAnswerFactory).CallName = value;
                RaiseModified();
            }
        }
        public IntEditorViewModel TimeoutEditorViewModel { get { return _timeoutEditorViewModel; } }
        /// <summary>
        /// The two checks are independent, so both messages can appear together. The result is
        /// false when at least one check fails.
        /// </summary>
        public override bool Validate(System.Collections.Generic.List<string> errors)
        {
            bool result = true;
            if (CallNameEditorViewModel.IsInvalid || string.IsNullOrWhiteSpace(CallName))
            {
                result = false;
                errors.Add(Description + " Node :  Call Name is empty or invalid");
            }

            if (TimeoutEditorViewModel.IsInvalid || TimeoutSec <= 0)
            {
                result = false;
                errors.Add(Description + " Node :  Timeout must be a positive integer value");
            }
            return result;
        }

        public override string Description
        {
            get { return "Answered Event"; }
        }

        /// <summary>
        /// The editors are initialized after the base constructor, because their starting values
        /// come from Factory.
        /// </summary>
        public WaitForAnswerFactoryViewModel(CallFlowGraphViewModel owner) : base(owner) { _initializeEditorViewModels(); }
        public WaitForAnswerFactoryViewModel(CallFlowNodeFactory factory, CallFlowGraphViewModel owner)
            : base(factory, owner)
        { _initializeEditorViewModels(); }
    }
}
