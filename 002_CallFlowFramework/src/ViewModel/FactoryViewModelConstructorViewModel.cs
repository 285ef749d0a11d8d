/*
 * Describes one kind of node that can be created: it bundles the command that builds a new factory
 * view model with its node type, icon resource key, name and an optional description that defaults
 * to an empty string. All values are set once in the constructor and are read-only to outside code
 * afterwards.
 */
using GalaSoft.MvvmLight;
using System.Windows.Input;

namespace CallFlowFramework.ViewModel
{
    public class FactoryViewModelConstructorViewModel : ViewModelBase
    {
        private string iconResourceKey;

        public string Description { get; private set; }
        public string Name { get; private set; }
        public string IconResourceKey { get { return iconResourceKey; } }
        public NodeType NodeType { get; private set; }
        public ICommand CreateNewFactoryViewModelCommand { get; private set; }

        public FactoryViewModelConstructorViewModel
            (ICommand create_factory_vm, NodeType nodeType, string iconResourceKey, string name, string description = "")
        {
            CreateNewFactoryViewModelCommand = create_factory_vm;
            NodeType = nodeType;
            Name = name;
            this.iconResourceKey = iconResourceKey;
            Description = description;
        }
    }
}
