/*
 * Factory for an Unhold step, built empty or from an XML image; Create makes an Unhold node from
 * its call name, timeout and the given context.
 */
using System.Xml.Linq;
using CallFlowFramework.Nodes;

namespace CallFlowFramework.Factories
{
    public class UnholdFactory : NamedCallFlowNodeFactory
    {
        public override CallFlowNode Create(CallFlowContext ctx)
        {
            return new Unhold(CallName, ctx, Timeout);
        }

        public UnholdFactory(XElement image)
            : base(image)
        {
        }

        public UnholdFactory()
            : base()
        {
        }
    }
}
