/*
 * Edits a register node, whose only editable value is the timeout. The timeout editor writes each
 * change back through TimeoutSec, which is inherited from the base class. CreateDefaultFactory
 * supplies a RegisterFactory when none is given. Validate has a single rule: the editor must hold
 * valid input and the stored timeout must be above zero.
 */
using CallFlowFramework.Factories;
using GalaSoft.MvvmLight.Command;
using System;
using System.Collections.Generic;

namespace CallFlowFramework.ViewModel
{
    public class RegisterFactoryViewModel : NodeFactoryViewModel
    {
        private IntEditorViewModel _timeoutEditorViewModel;

        private void _initializeEditorViewModels()
        {

            // The editor is seeded with the current TimeoutSec. Its Changed handler keeps that
            // value in step with the editor afterwards.
            _timeoutEditorViewModel = new TimeoutEditorViewModel(TimeoutSec);
            _timeoutEditorViewModel.Changed += (s, e) => { TimeoutSec = _timeoutEditorViewModel.Value; };
        }    
        
        protected override CallFlowNodeFactory CreateDefaultFactory()
        {
            return new RegisterFactory();
        }

        public IntEditorViewModel TimeoutEditorViewModel { get { return _timeoutEditorViewModel; } }         

        /// <summary>
        /// A timeout of 0 or less, or an editor marked invalid, adds one message and returns false.
        /// Otherwise the errors list is left unchanged.
        /// </summary>
        public override bool Validate(List<String> errors)
        {
            Boolean result = true;
            if (TimeoutEditorViewModel.IsInvalid || TimeoutSec <= 0)
            {
                result = false;
                errors.Add(Description + " Node :  Timeout must be a positive integer value");
            }
            return result;
        }

        public override string Description
        {
            get { return "Register"; }
        }

        /// <summary>
        /// The help text is a fixed string returned on every read.
        /// </summary>
        public override String HelpMessage
        {
            get { return @"Boy desirous families prepared gay reserved add ecstatic say. Replied joy age visitor nothing cottage. Mrs door paid led loud sure easy read. Hastily at perhaps as neither or ye fertile tedious visitor. Use fine bed none call busy dull when. Quiet ought match my right by table means. Principles up do in me favourable affronting. Twenty mother denied effect we to do on."; }
        }

        /// <summary>
        /// The editor is created only after the base constructor has set up the factory that
        /// TimeoutSec reads.
        /// </summary>
        public RegisterFactoryViewModel(CallFlowGraphViewModel owner) : base(owner) { _initializeEditorViewModels(); }
        public RegisterFactoryViewModel(CallFlowNodeFactory factory, CallFlowGraphViewModel owner)
            : base(factory, owner)
        { _initializeEditorViewModels(); }
    }
}
