/*
 * Factory for a WaitForCall step; Create passes the call name, timeout and the whole-call record
 * prefix from its CallFactory base to a new WaitForCall node.
 */
using System.Xml.Linq;
using CallFlowFramework.Nodes;

namespace CallFlowFramework.Factories
{
    public class WaitForCallFactory : CallFactory
    {
        public override CallFlowNode Create(CallFlowContext ctx)
        {
            return new WaitForCall(CallName, ctx, Timeout, WholeCallRecordFileNamePrefix);
        }

        public WaitForCallFactory(XElement image)
            : base(image)
        {
        }

        public WaitForCallFactory()
            : base()
        {
        }
    }
}
