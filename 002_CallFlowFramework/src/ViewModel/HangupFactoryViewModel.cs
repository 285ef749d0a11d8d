/*
 * Edits a hang-up node by wrapping a HangupFactory, which CreateDefaultFactory supplies when no
 * factory is passed in. It exposes one editor view model for the call name and one for the
 * timeout. Each editor's Changed handler writes its value back through CallName or TimeoutSec, so
 * the factory is updated and the modified notification is raised. Validate checks both fields and
 * appends one message for each field that fails.
 */
using CallFlowFramework.Factories;
using GalaSoft.MvvmLight.Command;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CallFlowFramework.ViewModel
{
    public class HangupFactoryViewModel : NodeFactoryViewModel
    {
        private StringEditorViewModel _callNameEditorViewModel;
        private IntEditorViewModel _timeoutEditorViewModel;

        private void _initializeEditorViewModels()
        {
            // The rule rejects a backslash or double quote first, then anything over 50
            // characters, and returns an empty string for a valid value. For example, "Call\"1"
            // gives "Invalid symbols" and a 51-character name gives the length message, but an
            // empty name passes here.
            _callNameEditorViewModel = new StringEditorViewModel(1000, CallName, (value) =>
            {
                if (value.Contains("\\") || value.Contains("\""))
                    return @"Invalid symbols";
                else if (value.Length > 50)
                    return @"No more then 50 characters.";
                return string.Empty;
            }, @"<e.g. Call 1>");
            // Assigning through the CallName property, rather than straight to the factory, is
            // what triggers RaiseModified.
            _callNameEditorViewModel.Changed += (s, e) => { CallName = _callNameEditorViewModel.Value; };
            _timeoutEditorViewModel = new TimeoutEditorViewModel(TimeoutSec);
            _timeoutEditorViewModel.Changed += (s, e) => { TimeoutSec = _timeoutEditorViewModel.Value; };
        }
        protected override CallFlowNodeFactory CreateDefaultFactory()
        {
            return new HangupFactory();
        }

        public StringEditorViewModel CallNameEditorViewModel { get { return _callNameEditorViewModel; } }
        public string CallName
        {
            // The wrapped HangupFactory is the only store of the name, so the getter and setter
            // both go to it. The as cast gives null if Factory is some other factory type.
            get { return (Factory as HangupFactory).CallName; }
            set
            {
                (Factory as HangupFactory).CallName = value;
                RaiseModified();
            }
        }
        public IntEditorViewModel TimeoutEditorViewModel { get { return _timeoutEditorViewModel; } }         
        /// <summary>
        /// Both checks always run, so one call can add two messages, and the result is false if
        /// either check fails. The whitespace test catches an empty name, which the editor's own
        /// rule accepts. The timeout test rejects 0 and negative values.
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
            get { return "Hang up"; }
        }

        /// <summary>
        /// The base constructor runs first. The editors are built afterwards because their starting
        /// values are read from Factory.
        /// </summary>
        public HangupFactoryViewModel(CallFlowGraphViewModel owner) : base(owner) { _initializeEditorViewModels(); }
        public HangupFactoryViewModel(CallFlowNodeFactory factory, CallFlowGraphViewModel owner)
            : base(factory, owner)
        { _initializeEditorViewModels(); }
    }
}
