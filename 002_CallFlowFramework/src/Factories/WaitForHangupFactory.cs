/*
 * Factory for a WaitForHangup step, built empty or from an XML image; Create makes a WaitForHangup
 * node from its call name, timeout and the given context.
 */
using System.Xml.Linq;
using CallFlowFramework.Nodes;

namespace CallFlowFramework.Factories
{
    public class WaitForHangupFactory : NamedCallFlowNodeFactory
    {
        public override CallFlowNode Create(CallFlowContext ctx)
        {
            return new WaitForHangup(CallName, ctx, Timeout);
        }

        public WaitForHangupFactory(XElement image)
            : base(image)
        {
        }

        public WaitForHangupFactory()
            : base()
        {
        }
    }
}
