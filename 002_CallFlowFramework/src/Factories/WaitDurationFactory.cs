/*
 * Factory for a WaitDuration step; Create passes only the context and stored timeout, with no call
 * name, because the base factory holds none.
 */
using System.Xml.Linq;
using CallFlowFramework.Nodes;

namespace CallFlowFramework.Factories
{
    public class WaitDurationFactory : CallFlowNodeFactory
    {
        public override CallFlowNode Create(CallFlowContext ctx)
        {
            return new WaitDuration(ctx, Timeout);
        }

        public WaitDurationFactory(XElement image)
            : base(image)
        {
        }

        public WaitDurationFactory()
            : base()
        {
        }
    }
}
