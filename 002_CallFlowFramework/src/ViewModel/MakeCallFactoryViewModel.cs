/*
 * Edits a dial node: it builds on the call-node view model and adds an extension editor bound to
 * MakeCallFactory.Extension. Edits in that editor flow back through Ext into the factory and raise
 * the modified notification. Validate runs the base checks first and then adds its own check for
 * the extension.
 */
using CallFlowFramework.Factories;
using GalaSoft.MvvmLight.Command;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CallFlowFramework.ViewModel
{
    public class MakeCallFactoryViewModel : CallFactoryViewModel
    {
        private StringEditorViewModel _extensionEditorViewModel;

        private void _initializeEditorViewModels()
        {
            // The extension rule rejects a backslash or double quote, then any value longer than
            // 25 characters. For example, a 26-character value gives "Too long". An empty value
            // passes this rule.
            _extensionEditorViewModel = new StringEditorViewModel(
                10000,
                Ext,
                (value) =>
                {
                    if (value.Contains("\\") || value.Contains("\""))
                        return @"Invalid symbols";
                    else if (value.Length > 25)
                        return @"Too long";
                    return string.Empty;
                }
                , @"<enter ext.>");
            // The value is written back through Ext so the factory is updated and RaiseModified
            // fires.
            _extensionEditorViewModel.Changed += (s, e) => { Ext = _extensionEditorViewModel.Value; };
        }
        protected override CallFlowNodeFactory CreateDefaultFactory()
        {
            return new MakeCallFactory();
        }

        public StringEditorViewModel ExtensionEditorViewModel { get { return _extensionEditorViewModel; } }
        public string Ext
        {
            // The Ext property maps onto the factory's Extension property.
            get { return (Factory as MakeCallFactory).Extension; }
            set
            {
                (Factory as MakeCallFactory).Extension = value;
                RaiseModified();
            }
        }

        /// <summary>
        /// The base errors are added to the list first. A failure in either the base checks or the
        /// extension check makes the result false.
        /// </summary>
        public override bool Validate(List<string> errors)
        {
            var result = base.Validate(errors);
            if (ExtensionEditorViewModel.IsInvalid || string.IsNullOrWhiteSpace(Ext))
            {
                result = false;
                errors.Add(Description + " Node :  Extension is empty or invalid");
            }
            return result;
        }

        public override string Description
        {
            get { return "Dial Action"; }
        }

        /// <summary>
        /// The editor is built after the base constructor, because it reads Ext from Factory.
        /// </summary>
        public MakeCallFactoryViewModel(CallFlowGraphViewModel owner) : base(owner) { _initializeEditorViewModels(); }
        public MakeCallFactoryViewModel(CallFlowNodeFactory factory, CallFlowGraphViewModel owner) : base(factory, owner) { _initializeEditorViewModels(); }
    }
}
