using System;
using BuildingBlocksForThreadedDesigns.Extensions;

namespace CallFlowFramework.ViewModel
{
    /// <summary>
    /// Text field with separate text and committed value, the string twin of IntEditorViewModel:
    /// the text may hold anything, and Value only changes on a successful commit. Every text
    /// change from the view commits at once, so the warning follows the typing.
    /// </summary>
    public class StringEditorViewModel : GalaSoft.MvvmLight.ViewModelBase
    {
        readonly int maxLength;
        string value;
        string valueUi;
        readonly Func<string, string> validate;
        readonly string placeholder;
        string warning = string.Empty;
        bool isInvalid = false;

        internal StringEditorViewModel(int maxLength, string value, Func<string, string> validate, string placeholder)
        {
            this.maxLength = maxLength;
            // A null value from the factory is shown and committed as empty text.
            this.value = value ?? string.Empty;
            this.valueUi = this.value;
            this.validate = validate;
            this.placeholder = placeholder;

            var message = this.validate.Invoke(this.ValueUi);
            if (message != string.Empty)
            {
                this.IsInvalid = true;
                this.Warning = message;
            }
        }

        public int MaxLength { get { return this.maxLength; } }

        /// <summary>
        /// Text shown while the field is empty.
        /// </summary>
        public string Placeholder { get { return this.placeholder; } }

        public string Value
        {
            get { return this.value; }
            set
            {
                // Setting Value updates the text without raising Changed, so a programmatic write
                // does not echo back to the factory.
                if (this.value != value)
                {
                    this.value = value;
                    this.SetValueUi(this.value);
                }
            }
        }
        public event EventHandler Changed;

        public string ValueUi
        {
            get { return this.valueUi; }
            set
            {
                this.SetValueUi(value ?? string.Empty);
                this.CommitEditing();
            }
        }
        void SetValueUi(string newValueUi)
        {
            if (this.valueUi != newValueUi)
            {
                this.valueUi = newValueUi;
                this.RaisePropertyChanged("ValueUi");
                this.RaisePropertyChanged("IsEmpty");
            }
        }

        /// <summary>
        /// True while the text is empty, so the view can show the placeholder.
        /// </summary>
        public bool IsEmpty
        {
            get { return this.valueUi == string.Empty; }
        }

        /// <summary>
        /// Valid text becomes Value (raising Changed when it differs); invalid text keeps the
        /// last committed Value and shows the warning.
        /// </summary>
        public void CommitEditing()
        {
            var message = this.validate.Invoke(this.ValueUi);
            if (message == string.Empty)
            {
                this.IsInvalid = false;
                this.Warning = string.Empty;
                if (this.valueUi != this.value)
                {
                    this.value = this.valueUi;
                    this.Changed.Raise(this);
                }
            }
            else
            {
                this.IsInvalid = true;
                this.Warning = message;
            }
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
                    // As in IntEditorViewModel, invalid-state flips also raise Changed.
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
    }
}
