/*
 * Factory for a Hold step, built empty or from an XML image; Create makes a Hold node from its
 * call name, timeout and the given context.
 */
using System.Xml.Linq;
using CallFlowFramework.Nodes;
namespace CallFlowFramework.Factories
{
    public class HoldFactory : NamedCallFlowNodeFactory
    {
        public override CallFlowNode Create(CallFlowContext ctx)
        {
            return new Hold(CallName, ctx, Timeout);
        }

        public HoldFactory(XElement image)
            : base(image)
        {
        }

        public HoldFactory()
            : base()
        {
        }
    }
}
