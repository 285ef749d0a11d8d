using CallFlowFramework.Factories;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using System;
using System.Collections.Generic;
using BuildingBlocksForThreadedDesigns.Extensions;

namespace CallFlowFramework.ViewModel
{
	/// <summary>
	/// Used to propagate notifications that involve selection, removal and re-ordering of node view models.
	/// </summary>
	public abstract class NodeFactoryViewModel : ViewModelBase
	{
		private bool isSelected = false;

		#region Internal Interface
		public event EventHandler SelectionRequested;

		/// <summary>
		/// Raised when the underlying factory is modified.
		/// </summary>
		public event System.EventHandler Modified;
		/// <summary>
		/// This notifies listeners after any change to the factory, as with TimeoutSec and
		/// CallName.
		/// </summary>
		internal void RaiseModified()
		{
			if (Modified != null)
				Modified(this, EventArgs.Empty);
		}

		public CallFlowNodeFactory Factory { get; private set; }
		public RelayCommand Select { get; private set; }
        public RelayCommand Remove { get; private set; }
        public RelayCommand MoveUp { get; private set; }
        public RelayCommand MoveDown { get; private set; }
		public CallFlowGraphViewModel Owner { get; private set; }

		public NodeFactoryViewModel(CallFlowGraphViewModel owner)
		{
			// This calls the abstract CreateDefaultFactory from the base constructor, before
			// derived constructor bodies run. Overrides must not depend on derived fields.
			CommonInitialization(CreateDefaultFactory(), owner);
		}

		public NodeFactoryViewModel(CallFlowNodeFactory factory, CallFlowGraphViewModel owner)
		{
			CommonInitialization(factory, owner);
		}

		/// <summary>
		/// Called by factory-shared constructor.
		/// </summary>
		private void CommonInitialization(CallFlowNodeFactory factory, CallFlowGraphViewModel owner)
		{
			Owner = owner;
			Select = new RelayCommand(() => SelectionRequested.Raise(this));
			Factory = factory;
			// Removal and reordering act on the owner's collection, so the owner sees the change
			// through that collection.
			Remove = new RelayCommand(() => Owner.NodeFactoryViewModels.Remove(this));
			MoveUp = new RelayCommand(() =>
			{
                int idx = Owner.NodeFactoryViewModels.IndexOf(this);
                // The first item cannot move up. It is removed and reinserted one position
                // earlier, for example from index 2 to index 1.
                if (idx > 0)
                {
                    idx--;
                    Owner.NodeFactoryViewModels.Remove(this);
                    Owner.NodeFactoryViewModels.Insert(idx, this);
                }
			});
			MoveDown = new RelayCommand(() =>
			{
                int idx = Owner.NodeFactoryViewModels.IndexOf(this);
                // The last item cannot move down. After removal, inserting at idx+1 places the
                // item one position later.
                if (idx < Owner.NodeFactoryViewModels.Count-1)
                {
                    idx++;
                    Owner.NodeFactoryViewModels.Remove(this);
                    Owner.NodeFactoryViewModels.Insert(idx, this);
                }
			});
		}

        /// <summary>
        /// Writes export timeout to the underlying {Factory}.
        /// </summary>
        public virtual void Commit() { }
		#endregion
		#region Derived Interface
		/// <summary>
		/// The name of the underlying FCC type.
		/// </summary>
		public abstract string Description { get; }
		protected abstract CallFlowNodeFactory CreateDefaultFactory();

        /// <summary>
        /// Returns true if node factory validation succeeds or false otherwise.  A non-null argument will be populated with validation error messages.
        /// </summary>
        public abstract bool Validate(List<string> errors);

		#endregion
		#region Derived Partial Interface
		/// <summary>
		/// Override to change this property from a value of string.Empty.
		/// </summary>
		public virtual string HelpMessage { get { return string.Empty; } }
        #endregion

        #region Concrete Partial Interface
        /// <summary>
        /// Maintains the desired period of time to wait for the anticipated response before continuing execution.
        /// </summary>
        public int TimeoutSec
        {
            get
            {
                // Fractional seconds are truncated, for example 2.9 s reads as 2.
                return (int)Factory.Timeout.TotalSeconds;
            }
            set
            {
                Factory.Timeout = TimeSpan.FromSeconds(value);
                RaiseModified();
            }
        }
        #endregion
        public bool IsSelected
        {
            get
            {
                return isSelected;
            }
            set
            {
                if (isSelected != value)
                {
                    isSelected = value;
                    RaisePropertyChanged("IsSelected");
                }
            }
        }

        private bool _isInvalid = false;
        public bool IsInvalid
        {
            get
            {
                return _isInvalid;
            }
            set
            {
                if (_isInvalid != value)
                {
                    _isInvalid = value;
                    RaisePropertyChanged("IsInvalid");
                }
            }
        }

        public bool IsHelpMessageNotEmpty
        {
            get
            {
                // An override that returns null counts as not empty.
                return HelpMessage != string.Empty;
            }
        }
	}
}
