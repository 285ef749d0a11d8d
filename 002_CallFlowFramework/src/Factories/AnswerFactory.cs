/*
 * Factory for an Answer step, built empty or from an XML image; Create makes an Answer node from
 * its call name, timeout and the given context.
 */
using System.Xml.Linq;
using CallFlowFramework.Nodes;

namespace CallFlowFramework.Factories
{
    public class AnswerFactory : NamedCallFlowNodeFactory
    {
        public override CallFlowNode Create(CallFlowContext ctx)
        {
            return new Answer(CallName, ctx, Timeout);
        }

        public AnswerFactory(XElement image)
            : base(image)
        {
        }

        public AnswerFactory()
            : base()
        {
        }
    }
}
