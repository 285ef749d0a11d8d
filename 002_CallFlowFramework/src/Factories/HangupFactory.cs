/*
 * Factory for a Hangup step, built empty or from an XML image; Create makes a Hangup node from its
 * call name, timeout and the given context.
 */
using System.Xml.Linq;
using CallFlowFramework.Nodes;

namespace CallFlowFramework.Factories
{
    public class HangupFactory : NamedCallFlowNodeFactory
    {
        public override CallFlowNode Create(CallFlowContext ctx)
        {
            return new Hangup(CallName, ctx, Timeout);
        }

        public HangupFactory(XElement image)
            : base(image)
        {
        }

        public HangupFactory()
            : base()
        {
        }
    }
}
