/*
 * View model for the Answer node. It edits the call name and the timeout, and writes each change
 * straight to the AnswerFactory held by the base class, raising Modified. Each editor's Changed
 * event pushes its value back through these properties. Validate reports an empty or invalid name
 * and a timeout that is not positive.
 */
using GalaSoft.MvvmLight.Command;
using System;
using System.Collections.Generic;
using global::CallFlowFramework.Factories;

namespace CallFlowFramework.ViewModel
{
    public class AnswerFactoryViewModel : NodeFactoryViewModel
	{
        private StringEditorViewModel _callNameEditorViewModel;
        private IntEditorViewModel _timeoutEditorViewModel;

        private void _initializeEditorViewModels()
        {
            // The validator rejects a backslash or double quote and more than 50 characters. An
            // empty string means the value is valid, and the last argument is the placeholder
            // text.
            _callNameEditorViewModel = new StringEditorViewModel(1000, CallName, value => {
                if (value.Contains("\\") || value.Contains("\""))
                    return "Invalid symbols";
                else if (value.Length > 50)
                    return "No more then 50 characters.";
                return string.Empty;
                }, "<e.g. Call 1>");
            _callNameEditorViewModel.Changed += (s, e) => CallName = _callNameEditorViewModel.Value;

            _timeoutEditorViewModel = new TimeoutEditorViewModel(TimeoutSec);
            _timeoutEditorViewModel.Changed += (s, e) => TimeoutSec = _timeoutEditorViewModel.Value;
        }

        protected override CallFlowNodeFactory CreateDefaultFactory()
        {
            return new AnswerFactory();
        }

        public StringEditorViewModel CallNameEditorViewModel
        {
            get
            {
                return _callNameEditorViewModel;
            }
        }

        /// <summary>
        /// The name of the call to be answered.
        /// </summary>
        public string CallName
        {
            get
            {
                // Assumes the base Factory is an AnswerFactory. CreateDefaultFactory guarantees
                // this for the one-argument constructor.
                return (Factory as AnswerFactory).CallName;
            }
            set
            {
                (Factory as AnswerFactory).CallName = value;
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

        public override bool Validate(List<string> errors)
        {
            bool passed = true;
            // A whitespace-only name passes the editor's validator but still fails here.
            if (CallNameEditorViewModel.IsInvalid || string.IsNullOrWhiteSpace(CallName)) 
            {
                passed = false;
                errors.Add(Description + " Node :  Call Name is empty or invalid");
            }
            // TimeoutSec truncates Factory.Timeout to whole seconds, so a timeout of 0.5 s reads
            // as 0 and fails.
            if (this.TimeoutEditorViewModel.IsInvalid || TimeoutSec <= 0)
            {
                passed = false;
                errors.Add(Description + " Node :  Timeout must be a positive integer value");
            }
            return passed;
        }

        public override string Description
        {
            get { return "Answer"; }
        }

        public AnswerFactoryViewModel(CallFlowGraphViewModel owner)
            : base(owner)
        {
            // The editors are created after the base constructor has set Factory, because they
            // read CallName and TimeoutSec from it.
            _initializeEditorViewModels();
        }

        public AnswerFactoryViewModel(CallFlowNodeFactory factory, CallFlowGraphViewModel owner)
            : base(factory, owner)
        {
            _initializeEditorViewModels();
        }
	}
}
