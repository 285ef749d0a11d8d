/*
 * Factory for a WaitForAnswer step, built empty or from an XML image; Create makes a WaitForAnswer
 * node from its call name, timeout and the given context.
 */
using System.Xml.Linq;
using CallFlowFramework.Nodes;

namespace CallFlowFramework.Factories
{
    public class WaitForAnswerFactory : NamedCallFlowNodeFactory
    {
        public override CallFlowNode Create(CallFlowContext ctx)
        {
            return new WaitForAnswer(CallName, ctx, Timeout);
        }

        public WaitForAnswerFactory(XElement image)
            : base(image)
        {
        }

        public WaitForAnswerFactory()
            : base()
        {
        }
    }
}
