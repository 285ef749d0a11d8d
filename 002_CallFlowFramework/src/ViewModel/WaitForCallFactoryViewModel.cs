/*
 * Defines the wait-for-call node by supplying only a default WaitForCallFactory and the label
 * "Wait for Call". Everything else, including validation, comes from CallFactoryViewModel.
 */
using CallFlowFramework.Factories;
using GalaSoft.MvvmLight.Command;

namespace CallFlowFramework.ViewModel
{
    public class WaitForCallFactoryViewModel : CallFactoryViewModel
    {
        protected override CallFlowNodeFactory CreateDefaultFactory()
        {
            return new WaitForCallFactory();
        }

        public override string Description
        {
            get { return "Wait for Call"; }
        }

        public WaitForCallFactoryViewModel(CallFlowGraphViewModel owner) : base(owner) { }
        public WaitForCallFactoryViewModel(CallFlowNodeFactory factory, CallFlowGraphViewModel owner) : base(factory, owner) { }

    }
}
