/*
 * Edits a hold node in the same way as the other single-call nodes: a HoldFactory (made by
 * CreateDefaultFactory if none is given) holds the data. Editor view models for the call name and
 * timeout push each change back through the matching property, which updates the factory and
 * raises the modified notification. Validate reports a bad or blank call name and a non-positive
 * timeout separately.
 */
using CallFlowFramework.Factories;
using GalaSoft.MvvmLight.Command;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CallFlowFramework.ViewModel
{
    public class HoldFactoryViewModel : NodeFactoryViewModel
    {
        private StringEditorViewModel _callNameEditorViewModel;
        private IntEditorViewModel _timeoutEditorViewModel;

        private void _initializeEditorViewModels()
        {
            // A backslash or double quote is reported before length is checked. Names longer than
            // 50 characters fail, while an empty name passes this rule and is caught later by
            // Validate.
            _callNameEditorViewModel = new StringEditorViewModel(1000, CallName, (value) =>
            {
                if (value.Contains("\\") || value.Contains("\""))
                    return @"Invalid symbols";
                else if (value.Length > 50)
                    return @"No more then 50 characters.";
                return string.Empty;
            }, @"<e.g. Call 1>");
            // Routing the value through CallName keeps the factory and the modified flag in step
            // with the editor.
            _callNameEditorViewModel.Changed += (s, e) => { CallName = _callNameEditorViewModel.Value; };
            _timeoutEditorViewModel = new TimeoutEditorViewModel(TimeoutSec);
            _timeoutEditorViewModel.Changed += (s, e) => { TimeoutSec = _timeoutEditorViewModel.Value; };
        }

        protected override CallFlowNodeFactory CreateDefaultFactory()
        {
            return new HoldFactory();
        }

        public StringEditorViewModel CallNameEditorViewModel { get { return _callNameEditorViewModel; } }

        public string CallName
        {
            // The getter and setter read and write HoldFactory.CallName directly, with no copy
            // kept in this class. Factory has to be a HoldFactory for the cast to be non-null.
            get { return (Factory as HoldFactory).CallName; }
            set
            {
                (Factory as HoldFactory).CallName = value;
                RaiseModified();
            }
        }

        public IntEditorViewModel TimeoutEditorViewModel { get { return _timeoutEditorViewModel; } }
        /// <summary>
        /// Each failing field adds its own message prefixed with the Description, "Hold Action".
        /// For example, a blank name together with a timeout of 0 adds two entries and returns
        /// false.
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
            get { return "Hold Action"; }
        }

        /// <summary>
        /// The base constructor sets up Factory before the editors read CallName and TimeoutSec
        /// from it.
        /// </summary>
        public HoldFactoryViewModel(CallFlowGraphViewModel owner) : base(owner) { _initializeEditorViewModels(); }
        public HoldFactoryViewModel(CallFlowNodeFactory factory, CallFlowGraphViewModel owner)
            : base(factory, owner)
        { _initializeEditorViewModels(); }
    }
}
