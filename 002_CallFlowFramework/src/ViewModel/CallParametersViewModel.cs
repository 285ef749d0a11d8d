/*
 * Edits the file-name prefix used for whole-call recordings on a call node. A string editor
 * rejects characters not allowed in file names and text over 200 characters. Its Changed event
 * writes the value into the owning node's CallFactory and marks that node modified. Validate
 * appends an error, prefixed with the owner's Description, when the editor holds rejected text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using CallFlowFramework.Factories;
using System.IO;
using Microsoft.Win32;
using Logging;
using CallFlowFramework.Nodes;
using CallFlowFramework.Helpers;


namespace CallFlowFramework.ViewModel
{
    public class CallParametersViewModel : GalaSoft.MvvmLight.ViewModelBase
    {
        protected readonly CallFactoryViewModel CallFactoryViewModel;

        StringEditorViewModel _wholeCallRecordFileNamePrefixEditor;


        internal CallParametersViewModel(CallFactoryViewModel call_factory_view_model)
            :base()
        {
            // Must be assigned before the editors are built, because the prefix getter reads
            // through this owner's Factory, which has to be a CallFactory.
            CallFactoryViewModel = call_factory_view_model;
            _initializeEditorViewModels();
        }

        void _initializeEditorViewModels()
        {
            _wholeCallRecordFileNamePrefixEditor = new StringEditorViewModel(
                maxLength: 1000,
                value: this.WholeCallRecordFileNamePrefix,
                validate: value =>
                {
                    if (!_validateFileName(value))
                        return "Invalid symbols in file name.";
                    if (value.Length > 200)
                        return "No more then 200 characters.";
                    return string.Empty;
                },
                placeholder: "");
            _wholeCallRecordFileNamePrefixEditor.Changed += (s, e) => this.WholeCallRecordFileNamePrefix = _wholeCallRecordFileNamePrefixEditor.Value;
        }
        /// <summary>
        /// Returns false at the first listed character found. An empty string passes, so an empty
        /// prefix is accepted.
        /// </summary>
        bool _validateFileName(string value)
        {
            string[] symbols = { "\\", ":", "*", "?", "\"", "<", ">", "|" };
            foreach (string symbol in symbols)
            {
                if (value.Contains(symbol))
                    return false;
            }
            return true;
        }


        public StringEditorViewModel WholeCallRecordFileNamePrefixEditor { get { return _wholeCallRecordFileNamePrefixEditor; } }
        public string WholeCallRecordFileNamePrefix
        {
            get { return (CallFactoryViewModel.Factory as CallFactory).WholeCallRecordFileNamePrefix; }
            set {
                (CallFactoryViewModel.Factory as CallFactory).WholeCallRecordFileNamePrefix = value;
                CallFactoryViewModel.RaiseModified();
            }
        }
        public virtual bool Validate(List<string> errors)
        {
            bool result = true;
            // Only the editor flag is checked here, so an empty or whitespace-only prefix counts
            // as valid.
            if (WholeCallRecordFileNamePrefixEditor.IsInvalid)
            {
                result = false;
                errors.Add(CallFactoryViewModel.Description + " Node :  File Name Prefix contains invalid symbols");
            }
            return result;
        }

    }
}
