/*
 * A base for view models that ask their view to close: subclasses call RaiseCloseRequested, which
 * raises CloseRequested through the Raise extension.
 */
using System;
using BuildingBlocksForThreadedDesigns.Extensions;
using GalaSoft.MvvmLight;

namespace CallFlowFramework.Dialogs
{
    public abstract class ClosableViewModel : ViewModelBase, IClosableViewModel
    {
        public event EventHandler CloseRequested;

        protected void RaiseCloseRequested()
        {
            CloseRequested.Raise(this);
        }
    }
}
